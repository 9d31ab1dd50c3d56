using Microsoft.EntityFrameworkCore;
using TelvoBex.Features.Purchases;

namespace TelvoBex.Features.Market;

public sealed partial class PurchasePriceService
{
    /// <summary>
    /// Kosto e fundit e artikullit para kësaj fature: nga faturat e postuara më parë
    /// (data, pastaj koha e regjistrimit, pastaj rreshti). Null kur s'ka blerje të mëparshme.
    /// </summary>
    private async Task<(long Cost, bool Net)?> CostBeforeAsync(Guid articleId, PurchaseInvoice invoice, CancellationToken ct)
    {
        List<Guid> items = await _db.StockItems.AsNoTracking()
            .Where(s => s.ArticleId == articleId)
            .Select(s => s.Id)
            .ToListAsync(ct);
        if (items.Count == 0)
        {
            return null;
        }

        var rows = await _db.Set<PurchaseInvoiceLine>().AsNoTracking()
            .Join(_db.Set<PurchaseInvoice>().AsNoTracking(), l => l.InvoiceId, i => i.Id, (l, i) => new { l, i })
            .Where(x => x.i.Status == "Posted" && x.i.Id != invoice.Id
                && x.l.StockItemId != null && items.Contains(x.l.StockItemId.Value) && x.l.UnitCostMinor > 0
                && string.Compare(x.i.Date, invoice.Date) <= 0)
            .Select(x => new { x.l.UnitCostMinor, x.l.CostBasis, x.l.LineNo, x.i.Date, x.i.CreatedAt })
            .ToListAsync(ct);

        // Dates are yyyy-MM-dd text; on the same day, only an invoice entered earlier came before
        // this one. Ticks keep entries with different offsets comparable.
        var last = rows
            .Where(r => string.CompareOrdinal(r.Date, invoice.Date) < 0 || r.CreatedAt.UtcTicks < invoice.CreatedAt.UtcTicks)
            .OrderByDescending(r => r.Date, StringComparer.Ordinal)
            .ThenByDescending(r => r.CreatedAt.UtcTicks)
            .ThenByDescending(r => r.LineNo)
            .FirstOrDefault();
        // Any basis other than "Gross" counts as net, as for the new cost.
        return last is null ? null : (last.UnitCostMinor, last.CostBasis != "Gross");
    }
}
