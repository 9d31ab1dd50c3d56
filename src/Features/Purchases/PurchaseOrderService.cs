/*
 * Creates, lists, cancels, renders and emails purchase orders to suppliers, and builds reorder
 * proposals from stock levels and recent sales. Each change loads or builds the entity on the
 * shared context and adds an AuditLog row, and one SaveChangesAsync call writes both. Every path
 * that returns an order finishes with GetAsync, which builds the DTO from the stored lines, the
 * partner and the article SKUs. ProposalAsync combines stock balances, sale movements inside a
 * time window, the latest posted supplier per item (LastPurchasesAsync) and that supplier's last
 * price (PriceFromAsync). SendAsync and MarkSentAsync move an Open order to Sent, and CancelAsync
 * refuses orders in a received state.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TelvoBex.Application;
using TelvoBex.Application.Email;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Stock;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Purchases;

/// <summary>
/// Purchase orders — ordering sent to a supplier.
/// </summary>
public sealed class PurchaseOrderService
{
    /// <summary>
    /// Reads use AsNoTracking. Cancel, Send and MarkSent load the order tracked, so the property
    /// changes they make are written by SaveChangesAsync.
    /// </summary>
    private readonly TelradorDbContext db;
    private readonly IEmailService email;
    /// <summary>
    /// LocalNow supplies the order date and the year in the order number. UtcNow stamps CreatedAt,
    /// SentAt, CancelledAt and every audit row.
    /// </summary>
    private readonly ITelradorClock clock;

    /// <summary>
    /// These values go into AuditLog.Action. SendAction is used by both SendAsync and
    /// MarkSentAsync, and only the Details text tells the two apart.
    /// </summary>
    public const string CreateAction = "PurchaseOrder.Create";
    public const string SendAction = "PurchaseOrder.Send";
    public const string CancelAction = "PurchaseOrder.Cancel";

    /// <summary>Enough for any one supplier's usual basket without being a malformed request.</summary>
    public const int MaxLines = 500;

    public PurchaseOrderService(TelradorDbContext db, IEmailService email, ITelradorClock clock)
    {
        this.db = db;
        this.email = email;
        this.clock = clock;
    }

    // ----------------------------------------------------------------------
    // Orders
    // ----------------------------------------------------------------------

    public async Task<PurchaseOrderDto> CreateAsync(CreatePurchaseOrderRequest request, Guid? operatorId,
        CancellationToken ct = default)
    {
        // The partner must exist and be both a supplier and active. Otherwise the request fails
        // before any line is looked at.
        var partner = await db.Partners.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == request.PartnerId && p.IsSupplier && p.IsActive, ct)
            ?? throw new ArgumentException("Zgjidhni një furnitor aktiv.");

        // Zero quantities are silently accepted: the panel pre-fills the suggestion but leaves the
        // operator in control of which lines survive into the order, so a 0 is a deliberate removal.
        // Repeated lines for one stock item are merged into one line with the summed quantity (and
        // the first expected price given): a receipt gives the item's whole invoiced quantity to
        // its order line.
        var wanted = (request.Lines ?? []).Where(l => l.Quantity > 0)
            .GroupBy(l => l.StockItemId)
            .Select(g => g.First() with
            {
                Quantity = g.Sum(l => l.Quantity),
                ExpectedPriceMinor = g.FirstOrDefault(l => l.ExpectedPriceMinor > 0)?.ExpectedPriceMinor,
            })
            .ToList();
        // This check runs after zero and negative lines are dropped and duplicates are merged. For
        // example, (A, 2, no price) and (A, 3, price 150) become one line A with quantity 5 and
        // price 150. A request whose lines are all zero fails here. MaxLines counts merged lines,
        // not the lines as sent.
        if (wanted.Count == 0) throw new ArgumentException("Shtoni të paktën një artikull me sasi.");
        if (wanted.Count > MaxLines) throw new ArgumentException($"Deri në {MaxLines} rreshta.");

        // One id per merged line, for the lookup and the count check below.
        var ids = wanted.Select(l => l.StockItemId).Distinct().ToList();
        // If any requested stock item id has no row, there are fewer dictionary entries than ids,
        // and the next check rejects the whole order.
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        if (items.Count != ids.Count) throw new ArgumentException("Një artikull i porosisë nuk u gjet.");

        // The date is stored as an invariant yyyy-MM-dd string, so its first four characters are
        // the year used in the number prefix.
        var date = clock.LocalNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var year = date[..4];
        var prefix = "P-" + year + "-";
        // All of this year's numbers are loaded and parsed after the prefix, and a suffix that
        // isn't a number counts as 0. The result is the highest number plus one, or 1 if there are
        // none. Suffixes 0007 and 0012 give 13, formatted as 0013. Numbers above 9999 simply grow
        // wider.
        var max = (await db.Set<PurchaseOrder>().AsNoTracking()
            .Where(o => o.Number.StartsWith(prefix))
            .Select(o => o.Number).ToListAsync(ct))
            .Select(n => int.TryParse(n[prefix.Length..], out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1;

        // Notes are trimmed and cut to 500 characters. Notes that are empty or only whitespace are
        // stored as null.
        var order = new PurchaseOrder
        {
            PartnerId = partner.Id,
            Number = $"{prefix}{max:0000}",
            Date = date,
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim()[..Math.Min(500, request.Notes.Trim().Length)],
            CreatedAt = clock.UtcNow,
            OperatorId = operatorId,
        };
        // LineNo starts at 1 and follows the order in which each item first appeared in the
        // request, because GroupBy keeps first-occurrence order. The line copies the item name, up
        // to 200 characters, so later renames don't change the order. Only positive expected
        // prices are kept.
        var line = 0;
        foreach (var l in wanted)
        {
            var it = items[l.StockItemId];
            order.Lines.Add(new PurchaseOrderLine
            {
                LineNo = ++line, StockItemId = it.Id,
                Description = it.Name.Length > 200 ? it.Name[..200] : it.Name,
                QuantityMilli = StockService.ToMilli(l.Quantity),
                ExpectedPriceMinor = l.ExpectedPriceMinor > 0 ? l.ExpectedPriceMinor : null,
            });
        }
        db.Add(order);
        // The audit row is added to the same context, so the order and its log are saved together
        // by the single SaveChangesAsync below.
        db.AuditLogs.Add(new AuditLog { Action = CreateAction, EntityType = "PurchaseOrder", EntityId = order.Id.ToString(), OperatorId = operatorId, At = clock.UtcNow, Details = $"{order.Number} · {partner.Name} · {order.Lines.Count} rreshta" });
        await db.SaveChangesAsync(ct);
        // The order is read back through GetAsync so the caller gets the same DTO shape as from
        // every other method.
        return (await GetAsync(order.Id, ct))!;
    }

    /// <summary>
    /// Loads only the id, creation time and number of every order, sorts them in memory (newest
    /// first, ties broken by number in descending ordinal order), keeps 200, and then runs GetAsync
    /// for each one. That means several queries per listed order.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrderDto>> ListAsync(CancellationToken ct = default)
    {
        var heads = await db.Set<PurchaseOrder>().AsNoTracking()
            .Select(o => new { o.Id, o.CreatedAt, o.Number })
            .ToListAsync(ct);
        var ids = heads.OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Number, StringComparer.Ordinal)
            .Take(200).Select(o => o.Id).ToList();
        var result = new List<PurchaseOrderDto>();
        // An order that disappears between the head query and GetAsync is skipped rather than
        // added as null.
        foreach (var id in ids) if (await GetAsync(id, ct) is { } o) result.Add(o);
        return result;
    }

    /// <summary>
    /// Reorder proposal for a supplier: for each stock item, what sold in the last
    /// <paramref name="weeks"/> weeks, the weekly rate, and what to order so the stock covers
    /// <paramref name="coverWeeks"/> weeks on top of the item's minimum. Without
    /// <paramref name="all"/> only the items last bought from this supplier are listed; with it,
    /// every other tracked item that needs ordering is added.
    /// </summary>
    public async Task<IReadOnlyList<OrderProposalRowDto>> ProposalAsync(Guid partnerId, int weeks, decimal coverWeeks, bool all,
        CancellationToken ct = default)
    {
        // Clamping keeps weeks at 1 or more, so the weekly rate below never divides by zero. A
        // coverWeeks of 0 proposes only enough to reach the minimum.
        weeks = Math.Clamp(weeks, 1, 52);
        coverWeeks = Math.Clamp(coverWeeks, 0m, 52m);

        var last = await LastPurchasesAsync(ct);
        // An item is this supplier's own when its latest posted purchase came from partnerId. An
        // item that was never bought is not anyone's own, so it appears only when all is true.
        bool Own(StockItem i) => last.TryGetValue(i.Id, out var lp) && lp.PartnerId == partnerId;
        // Only items that track stock are considered. The own/all filter runs in memory because it
        // needs the dictionary of last purchases.
        var items = (await db.StockItems.AsNoTracking().Where(i => i.TracksStock).ToListAsync(ct))
            .Where(i => all || Own(i)).ToList();
        if (items.Count == 0) return [];

        var ids = items.Select(i => i.Id).ToList();
        // Balances are in thousandths. An item with no balance row reads as 0 later through
        // GetValueOrDefault.
        var onHand = await db.StockBalances.AsNoTracking().Where(b => ids.Contains(b.StockItemId))
            .ToDictionaryAsync(b => b.StockItemId, b => b.QuantityMilli, ct);
        // Sales and their cancellations/returns, from coupons and from sales invoices; the window
        // is applied in memory (OccurredAt is not comparable in SQLite).
        string[] saleTypes = [StockMovementTypes.Sale, StockMovementTypes.Return, StockMovementTypes.Cancel,
            StockMovementTypes.Invoice, StockMovementTypes.InvoiceCancel];
        // The window starts 7 × weeks days before the current UTC time.
        var since = clock.UtcNow.AddDays(-7 * weeks);
        // The window is applied after loading. The sum per item is negated, so outgoing movements
        // stored as negative count as sold, and returns or cancellations reduce that total. For
        // example, −5000 and +1000 give 4000, which is 4 units. A net positive sum is floored at
        // 0.
        var sold = (await db.StockMovements.AsNoTracking()
                .Where(m => ids.Contains(m.StockItemId) && saleTypes.Contains(m.Type))
                .Select(m => new { m.StockItemId, m.QuantityMilli, m.OccurredAt })
                .ToListAsync(ct))
            .Where(m => m.OccurredAt >= since)
            .GroupBy(m => m.StockItemId)
            .ToDictionary(g => g.Key, g => Math.Max(0, -g.Sum(m => m.QuantityMilli)));

        // Names are loaded for every supplier in the last-purchase map, not only for the items
        // listed.
        var supplierIds = last.Values.Select(l => l.PartnerId).Distinct().ToList();
        var suppliers = await db.Partners.AsNoTracking().Where(p => supplierIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var skus = await SkusAsync(ct);

        var rows = new List<OrderProposalRowDto>();
        // Rows come out sorted by item name, using the current culture and ignoring case.
        foreach (var i in items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var quantity = StockService.FromMilli(onHand.GetValueOrDefault(i.Id));
            decimal? min = i.MinQuantityMilli is { } m ? StockService.FromMilli(m) : null;
            var soldInPeriod = StockService.FromMilli(sold.GetValueOrDefault(i.Id));
            // The rate is rounded to three decimals away from zero, so 10 sold over 3 weeks gives
            // 3.333 a week.
            var weekly = Math.Round(soldInPeriod / weeks, 3, MidpointRounding.AwayFromZero);
            // Example: 14 sold in 2 weeks is 7 a week; covering 2 weeks with a minimum of 5 and
            // 8 on hand proposes 7 × 2 + 5 − 8 = 11.
            var need = weekly * coverWeeks + (min ?? 0m) - quantity;
            // Weighed goods are ordered to the gram, counted goods in whole units.
            var proposed = need <= 0 ? 0m
                : WeightUnits.Contains(i.UnitCode) ? Math.Ceiling(need * 1000m) / 1000m : Math.Ceiling(need);
            // proposed has already been rounded up: a need of 2.3401 gives 2.341 for a unit in
            // WeightUnits and 3 for a counted item. Own items are always listed, even at 0. Other
            // items, which only appear when all is true, are listed only when something should be
            // ordered.
            if (!Own(i) && proposed <= 0) continue;

            // When all is true, the last supplier can be a different partner. That partner's name
            // is shown, but the price always comes from partnerId.
            Guid? lastSupplier = last.TryGetValue(i.Id, out var lp) ? lp.PartnerId : null;
            rows.Add(new OrderProposalRowDto(i.Id, i.Name, Sku(i, skus) ?? "", i.UnitCode, quantity, min,
                soldInPeriod, weekly, proposed, lastSupplier,
                lastSupplier is { } s ? suppliers.GetValueOrDefault(s) : null,
                await PriceFromAsync(partnerId, i.Id, ct)));
        }
        return rows;
    }

    public async Task<PurchaseOrderDto?> GetAsync(Guid id, CancellationToken ct = default)
    {
        // The lines are loaded with the order. A missing order returns null, which the callers
        // pass on as "not found".
        var o = await db.Set<PurchaseOrder>().AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (o is null) return null;
        var partner = await db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == o.PartnerId, ct);
        var itemIds = o.Lines.Select(l => l.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        // Loads every article's SKU on each call, and only the ones for these lines are used.
        var skus = await SkusAsync(ct);
        return new PurchaseOrderDto(o.Id, o.PartnerId, partner?.Name ?? "", partner?.Email, o.Number, o.Date, o.Status, o.Notes, o.CreatedAt, o.SentAt, o.SentTo, o.InvoiceId,
            o.Lines.OrderBy(l => l.LineNo).Select(l =>
            {
                // If a stock item has since disappeared, the line still shows its stored
                // description, with no SKU and an empty unit. Quantities are converted from
                // thousandths by dividing by 1000.
                items.TryGetValue(l.StockItemId, out var it);
                // the article's own SKU, not the stock row's
                return new PurchaseOrderLineDto(l.Id, l.LineNo, l.StockItemId, l.Description, it is null ? null : Sku(it, skus), it?.UnitCode ?? "",
                    l.QuantityMilli / 1000m, l.ExpectedPriceMinor, l.ReceivedQuantityMilli / 1000m, l.ReceivedPriceMinor);
            }).ToList());
    }

    /// <summary>
    /// The order is loaded tracked. Cancelling an order that is already cancelled changes nothing
    /// and writes no audit row, but the current DTO is still returned. Sent orders can be
    /// cancelled.
    /// </summary>
    public async Task<PurchaseOrderDto?> CancelAsync(Guid id, Guid? operatorId, CancellationToken ct = default)
    {
        var o = await db.Set<PurchaseOrder>().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (o is null) return null;
        if (o.Status is "Received" or "PartlyReceived")
            throw new ArgumentException("Porosia është pranuar me faturë; nuk anulohet.");
        if (o.Status != "Cancelled")
        {
            o.Status = "Cancelled";
            o.CancelledAt = clock.UtcNow;
            db.AuditLogs.Add(new AuditLog { Action = CancelAction, EntityType = "PurchaseOrder", EntityId = o.Id.ToString(), OperatorId = operatorId, At = clock.UtcNow, Details = o.Number });
            await db.SaveChangesAsync(ct);
        }
        return await GetAsync(id, ct);
    }

    // ----------------------------------------------------------------------
    // PDF
    // ----------------------------------------------------------------------

    public async Task<(byte[] Bytes, string FileName)?> PdfAsync(Guid id, CancellationToken ct = default)
    {
        var o = await GetAsync(id, ct);
        if (o is null) return null;
        // When there are several businesses, the one with the lowest Id supplies the header,
        // footer and email name.
        var business = await db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstOrDefaultAsync(ct);
        var partner = await db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == o.PartnerId, ct);
        // The file name is built from the order number.
        return (Render(o, business, partner), $"porosia-{o.Number}.pdf");
    }

    /// <summary>Renders and sends. Leaves the order as it was if the email's rejected.</summary>
    public async Task<PurchaseOrderDto?> SendAsync(Guid id, string? to, Guid? operatorId, CancellationToken ct = default)
    {
        var o = await db.Set<PurchaseOrder>().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (o is null) return null;
        // Only cancelled orders are refused, so an order that was already sent or received can be
        // sent again.
        if (o.Status == "Cancelled") throw new ArgumentException("Porosia është anuluar.");

        var partner = await db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == o.PartnerId, ct);
        var destination = ((!string.IsNullOrWhiteSpace(to) ? to : partner?.Email) ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (destination.Count == 0 || destination.Any(a => !a.Contains('@')))
            throw new ArgumentException("Shkruani email-in e furnitorit (ose vendoseni te Partnerët).");

        // The PDF is built through PdfAsync from a fresh GetAsync read before anything is sent.
        var pdf = await PdfAsync(id, ct)!;
        var business = await db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstOrDefaultAsync(ct);
        // Because SentAt and the status are only set after this call, a failed send leaves the
        // tracked order unsaved and unchanged. Other failures are rethrown as ArgumentException
        // carrying the original message.
        try
        {
            await email.SendDocumentAsync(destination, $"Porosia {o.Number} · {business?.Name}",
                $"Përshëndetje,\n\nNë shtojcë është porosia {o.Number}.\n\n{business?.Name}",
                pdf!.Value.FileName, pdf.Value.Bytes, ct);
        }
        catch (Exception ex) when (ex is not ArgumentException && ex is not OperationCanceledException)
        {
            // ArgumentException is the host's refusal (placeholder address etc.) — pass it through
            // unchanged rather than wrapping it in something that hides which it was.
            throw new ArgumentException($"Email-i nuk u dërgua: {ex.Message}");
        }

        // Each successful send overwrites SentAt and SentTo. The status moves only from Open to
        // Sent, so a later send keeps any other status.
        o.SentAt = clock.UtcNow;
        o.SentTo = string.Join(", ", destination);
        if (o.Status == "Open") o.Status = "Sent";
        db.AuditLogs.Add(new AuditLog { Action = SendAction, EntityType = "PurchaseOrder", EntityId = o.Id.ToString(), OperatorId = operatorId, At = clock.UtcNow, Details = $"{o.Number} → {o.SentTo}" });
        await db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>Marks an order as sent to the supplier without producing or mailing anything — for
    /// orders placed by phone or portal.</summary>
    public async Task<PurchaseOrderDto?> MarkSentAsync(Guid id, Guid? operatorId, CancellationToken ct = default)
    {
        // Only an Open order changes. For every other status the call writes nothing and just
        // returns the DTO. SentTo is never set here.
        var o = await db.Set<PurchaseOrder>().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (o is null) return null;
        if (o.Status == "Open")
        {
            o.Status = "Sent";
            o.SentAt = clock.UtcNow;
            db.AuditLogs.Add(new AuditLog { Action = SendAction, EntityType = "PurchaseOrder", EntityId = o.Id.ToString(), OperatorId = operatorId, At = clock.UtcNow, Details = $"{o.Number} (pa email)" });
            await db.SaveChangesAsync(ct);
        }
        return await GetAsync(id, ct);
    }

    // ----------------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------------

    private static string? Sku(StockItem i, IReadOnlyDictionary<Guid, string> skus)
        => i.ArticleId is { } a ? skus.GetValueOrDefault(a) : null;

    /// <summary>
    /// An article without a SKU falls back to its barcode. This is the value the PDF prints under
    /// the barcode column.
    /// </summary>
    private Task<Dictionary<Guid, string>> SkusAsync(CancellationToken ct)
        => db.Articles.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Sku ?? a.Barcode!, ct);

    /// <summary>What this supplier last billed the stock item at, by when it was billed rather than
    /// when the line was keyed. Only posted invoices count.</summary>
    private async Task<long?> PriceFromAsync(Guid partnerId, Guid stockItemId, CancellationToken ct)
    {
        // Fetches every posted line this supplier billed for the item, then picks the latest in
        // memory. Lines are ordered by the ordinal order of the date strings, then by CreatedAt
        // ticks, then by LineNo. It returns null when the supplier never billed the item.
        var rows = await (from l in db.Set<PurchaseInvoiceLine>().AsNoTracking()
                          join i in db.Set<PurchaseInvoice>().AsNoTracking() on l.InvoiceId equals i.Id
                          where i.PartnerId == partnerId && l.StockItemId == stockItemId && i.Status == "Posted"
                          select new { l.UnitPriceMinor, i.Date, i.CreatedAt, l.LineNo })
            .ToListAsync(ct);

        return rows
            .OrderByDescending(r => r.Date, StringComparer.Ordinal)
            .ThenByDescending(r => r.CreatedAt.UtcTicks).ThenByDescending(r => r.LineNo)
            .Select(r => (long?)r.UnitPriceMinor)
            .FirstOrDefault();
    }

    /// <summary>Which supplier each stock item was last bought from, by when it was billed rather than
    /// when the line was keyed. Only posted invoices count.</summary>
    private async Task<Dictionary<Guid, LastPurchase>> LastPurchasesAsync(CancellationToken ct)
    {
        // Lines with no stock item are excluded. Rows are grouped per item and ordered with the
        // same rule as PriceFromAsync, and the first row's partner becomes that item's last
        // supplier.
        var rows = await (from l in db.Set<PurchaseInvoiceLine>().AsNoTracking()
                          join i in db.Set<PurchaseInvoice>().AsNoTracking() on l.InvoiceId equals i.Id
                          where i.Status == "Posted" && l.StockItemId != null
                          select new { ItemId = l.StockItemId!.Value, i.PartnerId, i.Date, i.CreatedAt, l.LineNo })
            .ToListAsync(ct);

        return rows.GroupBy(r => r.ItemId).ToDictionary(g => g.Key, g => new LastPurchase(g
            .OrderByDescending(r => r.Date, StringComparer.Ordinal)
            .ThenByDescending(r => r.CreatedAt.UtcTicks).ThenByDescending(r => r.LineNo)
            .First().PartnerId));
    }

    /// <summary>
    /// Whole numbers are printed with no decimals and others with up to three, for example 12 and
    /// 2.5. The invariant culture is used before NumberGrouping.Group is applied.
    /// </summary>
    private static string Qty(decimal q) => NumberGrouping.Group(q.ToString(q == decimal.Truncate(q) ? "0" : "0.###", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Builds one page template: a header with the business and the supplier, a table of the order
    /// lines, and a footer. The QuestPDF settings are global and are set again on every call.
    /// </summary>
    private static byte[] Render(PurchaseOrderDto o, Business? business, Partner? partner)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        // QuestPDF 2026.9 no longer reads installed fonts unless asked; the page names DejaVu Sans, then Arial.
        QuestPDF.Settings.UseSystemFonts = true;
        // A missing font family does not throw, so rendering still goes ahead when neither named
        // font is installed.
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        return QuestPDF.Fluent.Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(32);
            page.DefaultTextStyle(t => t.FontSize(10).FontFamily("DejaVu Sans", "Arial"));

            page.Header().Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text(business?.Name ?? "").FontSize(13).Bold();
                        if (business is not null) c.Item().Text($"NUI {business.Nui}").FontSize(9).FontColor(Colors.Grey.Darken1);
                    });
                    row.RelativeItem().AlignRight().Column(c =>
                    {
                        c.Item().AlignRight().Text("POROSI " + o.Number).FontSize(14).Bold();
                        // The stored yyyy-MM-dd date is parsed back and printed as dd.MM.yyyy.
                        c.Item().AlignRight().Text($"Data: {DateTime.ParseExact(o.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture):dd.MM.yyyy}");
                    });
                });
                col.Item().PaddingTop(12).Text("Për furnitorin:").FontSize(9).FontColor(Colors.Grey.Darken1);
                // Prefers the live partner name and falls back to the name carried in the DTO.
                col.Item().Text(partner?.Name ?? o.PartnerName).Bold();
                if (!string.IsNullOrWhiteSpace(partner?.Nui)) col.Item().Text($"NUI {partner.Nui}").FontSize(9);
            });

            page.Content().PaddingTop(16).Column(col =>
            {
                col.Item().Table(table =>
                {
                    // The five columns are line number, description, SKU or barcode, quantity and
                    // unit. Number, quantity and unit have fixed widths, and the other two share
                    // the remaining width at 5 to 2.2.
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(28);
                        c.RelativeColumn(5);
                        c.RelativeColumn(2.2f);
                        c.ConstantColumn(70);
                        c.ConstantColumn(44);
                    });
                    table.Header(h =>
                    {
                        static IContainer Head(IContainer c) => c.BorderBottom(1).PaddingVertical(4);
                        h.Cell().Element(Head).Text("Nr").Bold();
                        h.Cell().Element(Head).Text("Artikulli").Bold();
                        h.Cell().Element(Head).Text("Barkodi").Bold();
                        h.Cell().Element(Head).AlignRight().Text("Sasia").Bold();
                        h.Cell().Element(Head).PaddingLeft(6).Text("Njësia").Bold();
                    });
                    static IContainer Cell(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingVertical(4);
                    // Lines come out in LineNo order because GetAsync already sorted them. Prices
                    // are not printed.
                    foreach (var l in o.Lines)
                    {
                        table.Cell().Element(Cell).Text(l.LineNo.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        table.Cell().Element(Cell).Text(l.Description);
                        table.Cell().Element(Cell).Text(l.Sku ?? "").FontSize(9);
                        table.Cell().Element(Cell).AlignRight().Text(Qty(l.Quantity)).Bold();
                        table.Cell().Element(Cell).PaddingLeft(6).Text(l.UnitCode);
                    }
                });
                if (!string.IsNullOrWhiteSpace(o.Notes)) col.Item().PaddingTop(12).Text("Shënim: " + o.Notes);
            });

            // The footer marks the document as an order, not an invoice.
            page.Footer().AlignCenter().Text($"{business?.Name} · porosi, jo faturë").FontSize(8).FontColor(Colors.Grey.Darken1);
        })).GeneratePdf();
    }

    /// <summary>Units that are continuous quantities (weight) rather than counts.</summary>
    private static readonly HashSet<string> WeightUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        "KGN", "KGB", "GRM", "TN",
    };

    /// <summary>
    /// Holds the partner id of an item's latest posted purchase, as chosen by LastPurchasesAsync.
    /// </summary>
    private sealed record LastPurchase(Guid PartnerId);
}
