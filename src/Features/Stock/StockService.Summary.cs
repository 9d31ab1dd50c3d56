using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Features.Stock;

public sealed partial class StockService
{
    /// <summary>Përmbledhje e shpejtë për panelin: sa artikuj, sa nën minimum, sa me gjendje negative, sa lote të skaduara ose që skadojnë.</summary>
    public async Task<StockSummaryDto> SummaryAsync(CancellationToken ct = default)
    {
        await RefreshAsync(ct);
        var balances = await db.StockBalances.AsNoTracking().ToDictionaryAsync(b => b.StockItemId, b => b.QuantityMilli, ct);
        var tracked = await db.StockItems.AsNoTracking().Where(i => i.TracksStock)
            .Select(i => new { i.Id, i.MinQuantityMilli }).ToListAsync(ct);
        var negative = 0;
        var belowMinimum = 0;
        foreach (var i in tracked)
        {
            // A tracked item with no balance counts as 0. It is counted below its minimum whenever
            // the minimum is above 0.
            var q = balances.GetValueOrDefault(i.Id);
            if (q < 0) negative++;
            if (i.MinQuantityMilli is { } m && q < m) belowMinimum++;
        }
        // Today and the warning limit are local calendar days, written in the same yyyy-MM-dd form
        // as expiry dates, so ordinal comparison works.
        var today = clock.ToLocal(clock.UtcNow).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var soon = clock.ToLocal(clock.UtcNow).AddDays(ExpiryWarningDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var lots = await db.Set<StockLot>().AsNoTracking().Where(l => l.QuantityMilli > 0 && l.ExpiryDate != null)
            .Select(l => l.ExpiryDate!).ToListAsync(ct);
        // Expired means strictly before today. A lot expiring today counts as expiring, not
        // expired.
        var expired = lots.Count(d => string.CompareOrdinal(d, today) < 0);
        // Every lot up to 30 days ahead, limit included; the expired lots count here too.
        var expiring = lots.Count(d => string.CompareOrdinal(d, soon) <= 0);
        return new StockSummaryDto(tracked.Count, negative, belowMinimum, expired, expiring);
    }
}
