/*
 * Records, lists and cancels incoming supplier invoices, keeps their stock movements and linked
 * purchase orders in step, and stores one scanned file per invoice. CreateAsync checks the request
 * and builds each line with BuildLine. It turns stock-bearing lines into purchase movements,
 * redirecting them through article links when StockTargetsAsync finds a target. It then writes the
 * invoice, the movements, the audit entry and any order receipt in one transaction while holding
 * the StockLedger lock. CancelAsync takes the same lock and appends negated copies of those
 * movements. Every write adds an AuditLog row whose details are built with Summary and Clean.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Stock;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Purchases;

/// <summary>Faturë hyrëse nga furnitor.</summary>
public sealed class PurchaseService(TelradorDbContext db, ITelradorClock clock)
{
    private readonly TelradorDbContext _db = db;
    /// <summary>
    /// UtcNow stamps records and movements, while LocalNow supplies today's date for the
    /// future-date check and the offset used by DayOf.
    /// </summary>
    private readonly ITelradorClock _clock = clock;

    /// <summary>
    /// Action names written into AuditLog.Action for each kind of change this service makes.
    /// </summary>
    public const string CreateAction = "Purchase.Create";
    public const string CancelAction = "Purchase.Cancel";
    /// <summary>Bashkimi i foto/PDF-së me faturën.</summary>
    public const string AttachmentAction = "Purchase.Attachment";
    /// <summary>
    /// Upper bound on request lines, checked in CreateAsync before any line is built.
    /// </summary>
    public const int MaxLines = 200;
    /// <summary>Madhësia maksimale e foto/PDF-së: 5 MB.</summary>
    public const int MaxAttachmentBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Audit action for the purchase order that Receive marks when an invoice references it.
    /// </summary>
    public const string ReceiveAction = "PurchaseOrder.Received";

    // ---------------------------------------------------------------- leximi ---

    public async Task<IReadOnlyList<PurchaseSummaryDto>> ListAsync(string? from = null, string? to = null, Guid? partnerId = null, CancellationToken ct = default)
    {
        // Filters are composed onto one no-tracking query. Dates are compared as strings, which
        // orders correctly only because ParseDateOrNull normalises bounds to fixed-width
        // yyyy-MM-dd. An unparsable bound is dropped, not rejected.
        var q = _db.Set<PurchaseInvoice>().AsNoTracking();
        if (partnerId is not null) q = q.Where(p => p.PartnerId == partnerId);
        var f = ParseDateOrNull(from);
        if (f is not null) q = q.Where(p => string.Compare(p.Date, f) >= 0);
        var t = ParseDateOrNull(to);
        if (t is not null) q = q.Where(p => string.Compare(p.Date, t) <= 0);

        // Only the line count is projected, so the invoice lines themselves are never loaded for
        // the list.
        var rows = await q.Select(p => new { p, Lines = p.Lines.Count }).ToListAsync(ct);

        // emrat e furnitorëve, me një pyetje
        var partnerIds = rows.Select(r => r.p.PartnerId).Distinct().ToList();
        // Partner names and attachment presence are fetched in one batched query each, keyed by
        // the ids already loaded, instead of once per row.
        var names = await _db.Partners.AsNoTracking()
            .Where(x => partnerIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var ids = rows.Select(r => r.p.Id).ToList();
        var withFile = (await _db.Set<PurchaseAttachment>().AsNoTracking()
            .Where(a => ids.Contains(a.InvoiceId)).Select(a => a.InvoiceId).ToListAsync(ct)).ToHashSet();
        // Sorting happens in memory, newest invoice date first, and same-day invoices fall back to
        // creation time. A partner missing from the name map shows as an empty string.
        return rows.OrderByDescending(r => r.p.Date).ThenByDescending(r => r.p.CreatedAt.UtcTicks)
            .Select(r => new PurchaseSummaryDto(
                r.p.Id, r.p.PartnerId,
                names.GetValueOrDefault(r.p.PartnerId, ""), r.p.Number, r.p.Date, r.p.Kind, r.p.Status,
                r.p.NetMinor, r.p.VatMinor, r.p.GrossMinor, r.Lines, withFile.Contains(r.p.Id), r.p.CreatedAt))
            .ToList();
    }

    /// <summary>Çmimi i fundit me të cilin ky artikull është faturuar nga një furnitor
    /// (§16a.2). Merren vetëm rreshtat e faturave të postuara.</summary>
    public async Task<PurchaseLastPriceDto?> LastPriceAsync(Guid partnerId, Guid stockItemId, CancellationToken ct = default)
    {
        // All posted lines for this supplier and item are loaded. Cancelled invoices never supply
        // a last price.
        var rows = await _db.Set<PurchaseInvoiceLine>().AsNoTracking()
            .Join(_db.Set<PurchaseInvoice>().AsNoTracking(),
                l => l.InvoiceId, i => i.Id, (l, i) => new { l, i })
            .Where(h => h.i.PartnerId == partnerId && h.l.StockItemId == stockItemId
                        && h.i.Status == "Posted")
            .Select(h => new
            {
                h.l.UnitPriceMinor, h.l.VatRate, Date = h.i.Date,
                h.i.Number, h.i.CreatedAt, h.l.LineNo,
            })
            .ToListAsync(ct);

        // Newest date wins, compared ordinally. Ties go to the later-created invoice, then to the
        // higher line number, so a repeated item on one invoice yields its last line. No matching
        // rows gives null.
        var r = rows.OrderByDescending(x => x.Date, StringComparer.Ordinal)
            .ThenByDescending(x => x.CreatedAt.UtcTicks).ThenByDescending(x => x.LineNo)
            .FirstOrDefault();
        return r is null ? null : new PurchaseLastPriceDto(r.UnitPriceMinor, r.VatRate, r.Date, r.Number);
    }

    public async Task<PurchaseDto?> GetAsync(Guid id, CancellationToken ct = default)
    {
        // Returns null for an unknown id. The partner name, operator name and attachment metadata
        // are looked up separately. Operator lookup is skipped when the invoice has no OperatorId,
        // and lines are returned in LineNo order.
        var p = await _db.Set<PurchaseInvoice>().AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return null;

        var partner = await _db.Partners.AsNoTracking().Where(x => x.Id == p.PartnerId).Select(x => x.Name).FirstOrDefaultAsync(ct);
        var byName = p.OperatorId is { } oid
            ? await _db.Operators.AsNoTracking().Where(o => o.Id == oid).Select(o => o.Name).FirstOrDefaultAsync(ct) : null;
        var att = await _db.Set<PurchaseAttachment>().AsNoTracking().Where(a => a.InvoiceId == id)
            .Select(a => new { a.FileName, a.ContentType }).FirstOrDefaultAsync(ct);
        return new PurchaseDto(
            p.Id, p.PartnerId, partner ?? "", p.Number, p.Date, p.Kind, p.Status, p.Notes,
            p.NetMinor, p.VatMinor, p.GrossMinor, p.BusinessWasVatPayer, p.CreatedAt,
            p.OperatorId, byName, p.CancelledAt, p.CancelReason, att?.FileName, att?.ContentType,
            p.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseLineDto(
                l.Id, l.LineNo, l.StockItemId, l.Description, StockService.FromMilli(l.QuantityMilli),
                l.UnitPriceMinor, l.VatRate, l.Purpose, l.Deductible, l.NetMinor, l.VatMinor, l.GrossMinor,
                l.UnitCostMinor, l.CostBasis, l.LotNo, l.ExpiryDate)).ToList());
    }

    // ---------------------------------------------------------- regjistrimi ---

    /// <summary>Regjistron faturën: rreshtat me artikull që mban stok hyjnë në stok.</summary>
    public async Task<PurchaseDto> CreateAsync(CreatePurchaseRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        // Validation runs before any write, and each failure throws ArgumentException with a
        // user-facing message. The supplier must exist and be flagged both supplier and active.
        var partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(x => x.Id == request.PartnerId, ct)
            ?? throw new ArgumentException("Zgjidhni furnitorin.");
        if (!partner.IsSupplier || !partner.IsActive)
            throw new ArgumentException("Partneri nuk është furnitor aktiv.");

        // The number is trimmed and must be 1–64 characters. The date must parse as yyyy-MM-dd and
        // may not be after today's local date. Both sides use the same fixed-width format, so the
        // ordinal comparison is a date comparison.
        var number = (request.Number ?? "").Trim();
        if (number.Length is 0 or > 64) throw new ArgumentException("Shkruani numrin e faturës (deri në 64 shenja).");
        var invoiceDate = ParseDateOrNull(request.Date) ?? throw new ArgumentException("Data e faturës: dd.mm.vvvv.");
        if (string.CompareOrdinal(invoiceDate, _clock.LocalNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) > 0)
            throw new ArgumentException("Data e faturës nuk mund të jetë në të ardhmen.");

        // Kind defaults to Domestic and must be in PurchaseKinds.All. Notes are trimmed, and blank
        // notes become null.
        var kind = string.IsNullOrWhiteSpace(request.Kind) ? "Domestic" : request.Kind.Trim();
        if (!PurchaseKinds.All.Contains(kind)) throw new ArgumentException("Lloji i blerjes nuk njihet.");
        var notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        if (notes is { Length: > 500 }) throw new ArgumentException("Shënimi ka deri në 500 shenja.");

        // A null line list counts as empty, so at least one and at most MaxLines lines are
        // required.
        var requestLines = request.Lines ?? [];
        if (requestLines.Count == 0) throw new ArgumentException("Shtoni të paktën një rresht.");
        if (requestLines.Count > MaxLines) throw new ArgumentException($"Një faturë ka deri në {MaxLines} rreshta.");

        // Porosia që pranohet me këtë faturë duhet të jetë për të njëjtin furnitor.
        PurchaseOrder? order = null;
        // The order is loaded tracked, with its lines, because Receive later mutates it inside the
        // same transaction. Orders already received, partly received or cancelled are refused.
        if (request.OrderId is { } orderId)
        {
            order = await _db.Set<PurchaseOrder>().Include(o => o.Lines)
                        .FirstOrDefaultAsync(o => o.Id == orderId, ct)
                    ?? throw new ArgumentException("Porosia nuk u gjet.");
            if (order.PartnerId != request.PartnerId) throw new ArgumentException("Porosia është për një furnitor tjetër.");
            if (order.Status is "Cancelled" or "Received" or "PartlyReceived")
                throw new ArgumentException("Kjo porosi është pranuar ose anuluar.");
        }

        // Pronësia e numrit: nuk postohen dy fatura me të njëjtin numër për të njëjtin furnitor.
        var dup = await _db.Set<PurchaseInvoice>().AsNoTracking()
            .Where(x => x.PartnerId == request.PartnerId && x.Number == number && x.Status == "Posted")
            .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct);
        // Only posted invoices count as duplicates, so a cancelled invoice's number can be
        // registered again. The exception carries the existing invoice id.
        if (dup is not null) throw new DuplicatePurchaseException(dup.Value);

        // The first business by Id supplies the VAT-payer flag. That flag is copied onto the
        // invoice and drives every line's deductibility and cost basis.
        var business = await _db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Biznesi nuk është konfiguruar ende në këtë arkë.");
        var businessIsVat = business.IsVatPayer;

        await StockService.EnsureItemsAsync(_db, _clock.UtcNow, ct);
        // Requested items are fetched once into a dictionary that BuildLine uses to validate ids
        // and default descriptions.
        var itemIds = requestLines.Where(l => l.StockItemId is not null).Select(l => l.StockItemId!.Value).Distinct().ToList();
        var items = await _db.StockItems.AsNoTracking().Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        // Një artikull me recetë nuk blihet drejtpërdrejt: blihen përbërësit e tij.
        var itemArticles = items.Values.Where(i => i.ArticleId is not null).Select(i => i.ArticleId!.Value).ToList();
        // If any purchased item's article has recipe lines, the whole invoice is rejected, naming
        // that item, so only its ingredients can be bought.
        var recipeArticleId = await _db.Set<ArticleRecipeLine>().AsNoTracking().Where(x => itemArticles.Contains(x.ArticleId)).Select(x => x.ArticleId).FirstOrDefaultAsync(ct);
        if (recipeArticleId != Guid.Empty)
            throw new ArgumentException($"«{items.Values.First(i => i.ArticleId == recipeArticleId).Name}» bëhet me recetë: në blerje shënoni përbërësit e tij.");

        var now = _clock.UtcNow;
        var invoice = new PurchaseInvoice
        {
            BusinessId = business.Id,
            PartnerId = partner.Id,
            Number = number,
            Date = invoiceDate,
            Kind = kind,
            Notes = notes,
            BusinessWasVatPayer = businessIsVat,
            CreatedAt = now,
            OperatorId = operatorId,
        };

        // Line numbers start at 1 in request order, and the header totals are plain sums of the
        // per-line rounded amounts.
        var lineNo = 1;
        foreach (var line in requestLines) invoice.Lines.Add(BuildLine(line, lineNo++, items, businessIsVat));

        invoice.NetMinor = invoice.Lines.Sum(l => l.NetMinor);
        invoice.VatMinor = invoice.Lines.Sum(l => l.VatMinor);
        invoice.GrossMinor = invoice.Lines.Sum(l => l.GrossMinor);

        // Çdo rresht hyn në librin e artikullit të lidhur, ose në librin e vetë artikullit.
        var occurredAt = DayOf(invoiceDate);
        var into = await StockTargetsAsync(items.Values, ct);
        // A line becomes a movement when its item tracks stock or when StockTargetsAsync found a
        // stock-tracking target for it. Linked lines post to the target with quantity and unit
        // cost converted by the link. Unlinked lines post their own raw quantity and cost. Lines
        // without an item never move stock.
        var movements = invoice.Lines.Where(l => l.StockItemId is not null && (items[l.StockItemId.Value].TracksStock || into.ContainsKey(l.StockItemId.Value))).Select(l =>
        {
            var (target, link) = into.GetValueOrDefault(l.StockItemId!.Value);
            var stockArticleId = target?.Id ?? l.StockItemId!.Value;          // pa lidhje shpihet te vetja
            return new NewStockMovement(business.Id, stockArticleId, "Purchase",
                link?.ToStockMilli(l.QuantityMilli) ?? l.QuantityMilli, occurredAt, operatorId,
                link?.ToStockCost(l.UnitCostMinor) ?? l.UnitCostMinor, l.CostBasis, PurchaseInvoiceLineId: l.Id, LotNo: l.LotNo, ExpiryDate: l.ExpiryDate);
        }).ToList();

        // The ledger lock serialises stock writes across services. Invoice, movements, audit row
        // and order receipt are saved with one SaveChanges and one commit, so a failure leaves
        // none of them behind.
        using (await StockLedger.LockAsync(ct))
        {
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            _db.Add(invoice);
            await StockLedger.AppendAsync(_db, movements, now, ct);
            _db.AuditLogs.Add(Audit(CreateAction, invoice, Summary(invoice, partner.Name), operatorId, now));
            // Porosia kalon si e pranuar në të njëjtin transaksion me faturën.
            if (order is not null) Receive(order, invoice, operatorId, now);
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }

        // The response is re-read through GetAsync so it carries names and ordered lines exactly
        // as a later fetch would.
        return (await GetAsync(invoice.Id, ct))!;
    }

    /// <summary>Ku shpihet blerja e një artikulli të lidhur me një artikull tjetër stoku:
    /// te ai artikull, sipas lidhjes, vetëm nëse ai mban stok.</summary>
    private async Task<Dictionary<Guid, (StockItem? Target, ArticleStockLink? Link)>> StockTargetsAsync(IEnumerable<StockItem> items, CancellationToken ct)
    {
        // Only items whose article appears in the link map are considered, and with none the
        // method returns an empty map. Target stock items are loaded in one query, reduced by
        // StockService.Keepers and looked up by the link's StockArticleId. An entry is added only
        // when the target tracks stock, so links to non-tracking targets are ignored.
        var links = await StockLinkService.MapAsync(_db, ct);
        var linkedItems = items.Where(i => i.ArticleId is not null && links.ContainsKey(i.ArticleId.Value)).ToList();
        if (linkedItems.Count == 0) return new();
        var targets = linkedItems.Select(i => links[i.ArticleId!.Value].StockArticleId).Distinct().ToList();
        var byId = StockService.Keepers(await _db.StockItems.AsNoTracking().Where(i => i.ArticleId != null && targets.Contains(i.ArticleId!.Value)).ToListAsync(ct));
        var into = new Dictionary<Guid, (StockItem?, ArticleStockLink?)>();
        foreach (var i in linkedItems)
        {
            var link = links[i.ArticleId!.Value];
            if (byId.TryGetValue(link.StockArticleId, out var target) && target.TracksStock)
                into[i.Id] = (target, link);
        }
        return into;
    }

    /// <summary>Anulon një faturë të postuar: të gjitha lëvizjet rikthehen
    /// atomikisht dhe historiku mbetet plotësisht i rikonstruktueshëm.</summary>
    public async Task<PurchaseDto?> CancelAsync(Guid id, string reason, Guid? operatorId, CancellationToken ct = default)
    {
        // The reason is trimmed and must be 1–300 characters. It is stored on the invoice,
        // attached to every reversal movement and cleaned into the audit details.
        var why = (reason ?? "").Trim();
        if (why.Length == 0) throw new ArgumentException("Shkruani arsyen e anulimit.");
        if (why.Length > 300) throw new ArgumentException("Arsyeja ka deri në 300 shenja.");
        using (await StockLedger.LockAsync(ct))
        {
            // The invoice is read inside the lock and transaction so the status check and the
            // reversals see the same state. An unknown id returns null and the transaction is
            // disposed uncommitted. A second cancel throws.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            var invoice = await _db.Set<PurchaseInvoice>().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
            if (invoice is null) return null;
            if (invoice.Status == "Cancelled") throw new InvalidOperationException("Kjo faturë është anuluar tashmë.");

            var lineIds = invoice.Lines.Select(l => l.Id).ToList();
            // Reversals are built from the movements actually recorded against this invoice's
            // lines, not recomputed from the lines. This way each one negates the exact item,
            // quantity, cost and basis, including link redirection, and points back through
            // ReversesMovementId.
            var originals = await _db.StockMovements.AsNoTracking()
                .Where(m => m.PurchaseInvoiceLineId != null && lineIds.Contains(m.PurchaseInvoiceLineId.Value) && m.Type == "Purchase")
                .ToListAsync(ct);
            var now = _clock.UtcNow;
            // Rikthimi në librin e çdo artikulli që mori një rresht nga kjo faturë.
            await StockLedger.AppendAsync(_db, originals.Select(m => new NewStockMovement(
                m.BusinessId, m.StockItemId, "PurchaseCancel", -m.QuantityMilli, now, operatorId,
                m.UnitCostMinor, m.CostBasis, PurchaseInvoiceLineId: m.PurchaseInvoiceLineId, ReversesMovementId: m.Id, Reason: why)).ToList(), now, ct);
            // Porositë e lidhura me këtë faturë rikthehen: anulimi nuk duhet të lerë
            // gjë të kontabilizuar, as stok, as porosi të pranuara.
            var orders = await _db.Set<PurchaseOrder>().Include(o => o.Lines).Where(o => o.InvoiceId == invoice.Id).ToListAsync(ct);
            // Each order received by this invoice goes back to Sent, with its invoice link and
            // per-line received quantity and price cleared, so it can be received again.
            foreach (var o in orders)
            {
                o.InvoiceId = null;
                o.Status = "Sent";
                foreach (var l in o.Lines) { l.ReceivedQuantityMilli = null; l.ReceivedPriceMinor = null; }
            }

            invoice.Status = "Cancelled";
            invoice.CancelledAt = now;
            invoice.CancelledBy = operatorId;
            invoice.CancelReason = why;
            var partner = await _db.Partners.AsNoTracking().Where(x => x.Id == invoice.PartnerId).Select(x => x.Name).FirstOrDefaultAsync(ct);
            _db.AuditLogs.Add(Audit(CancelAction, invoice, Summary(invoice, partner ?? "") + $";arsye={Clean(why)}", operatorId, now));
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        // Re-read after commit, so the returned status reflects the cancellation.
        return await GetAsync(id, ct);
    }

    // ------------------------------------------------------------ porosia ---

    /// <summary>Shënon porosinë si të pranuar nga kjo faturë: për çdo rresht
    /// ruhen sasia dhe çmimi i fakturuar.</summary>
    private void Receive(PurchaseOrder order, PurchaseInvoice invoice, Guid? operatorId, DateTimeOffset now)
    {
        // Fatura mund të ketë disa rreshta për një artikull; porosia ka një.
        // Sasitë e fakturuara mblidhen.
        var invoiced = invoice.Lines.Where(l => l.StockItemId is not null)
            .GroupBy(l => l.StockItemId!.Value).ToDictionary(g => g.Key, g => (Qty: g.Sum(l => l.QuantityMilli), g.First().UnitPriceMinor));

        // Invoice quantities are summed per item, and the price comes from the first invoice line
        // for that item. Example: ordered 5000, invoiced lines of 3000 and 1000 give 4000
        // received, the order becomes PartlyReceived and the audit detail says "pjesërisht". Order
        // lines with no invoice match get quantity 0 and a null price. Invoice items not on the
        // order are ignored. Changes are persisted by the caller's SaveChanges.
        var complete = true;
        foreach (var line in order.Lines)
        {
            var (qty, price) = invoiced.TryGetValue(line.StockItemId, out var i) ? i : (0L, 0L);
            line.ReceivedQuantityMilli = qty;
            line.ReceivedPriceMinor = qty > 0 ? price : null;
            if (qty < line.QuantityMilli) complete = false;
        }

        order.InvoiceId = invoice.Id;
        order.Status = complete ? "Received" : "PartlyReceived";
        _db.AuditLogs.Add(new AuditLog
        {
            Action = ReceiveAction, EntityType = "PurchaseOrder", EntityId = order.Id.ToString(),
            OperatorId = operatorId, At = now, Details = $"{order.Number} → {invoice.Number} ({(complete ? "e plotë" : "pjesërisht")})",
        });
    }

    // ---------------------------------------- skedari (foto/PDF i faturës) ---

    /// <summary>Bashkon foto (JPEG/PNG) ose PDF-në e faturës origjinale. Zëvendëson
    /// të mëparshmen nëse ekziston; madhësi maksimale 5 MB. Mund të vendoset në çdo kohë.</summary>
    public async Task<PurchaseDto?> SetAttachmentAsync(Guid id, string fileName, string contentBase64, Guid? operatorId, CancellationToken ct = default)
    {
        // Any invoice status is accepted. The read is no-tracking because the invoice is used only
        // for its id in the audit row.
        var invoice = await _db.Set<PurchaseInvoice>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (invoice is null) return null;

        byte[] bytes;
        // Decoding, emptiness, the 5 MB limit and the type check all run before anything is
        // stored. The type comes only from the leading bytes.
        try { bytes = Convert.FromBase64String(contentBase64 ?? ""); }
        catch (FormatException) { throw new ArgumentException("Skedari nuk lexohet."); }
        if (bytes.Length == 0) throw new ArgumentException("Skedari është bosh.");
        if (bytes.Length > MaxAttachmentBytes) throw new ArgumentException("Skedari është më i madh se 5 MB.");
        var type = ContentTypeOf(bytes) ?? throw new ArgumentException("Lejohen vetëm foto (JPEG, PNG) ose PDF.");

        // Path.GetFileName drops any directory part. A blank name gets a default with an extension
        // matching the detected type. Over-long names keep their last 200 characters, so the
        // extension survives.
        var name = Path.GetFileName((fileName ?? "").Trim());   // pa shteg direktorish, edhe nëse hyn nga klienti
        if (name.Length == 0) name = "fatura" + (type == "application/pdf" ? ".pdf" : type == "image/png" ? ".png" : ".jpg");
        if (name.Length > 200) name = name[^200..];

        var now = _clock.UtcNow;
        // At most one attachment is kept per invoice. An existing row is overwritten in place,
        // including its CreatedAt, and this write runs outside the ledger lock with a single
        // SaveChanges.
        var existing = await _db.Set<PurchaseAttachment>().FirstOrDefaultAsync(a => a.InvoiceId == id, ct);
        if (existing is null)
            _db.Add(new PurchaseAttachment { InvoiceId = id, FileName = name, ContentType = type, Content = bytes, CreatedAt = now });
        else
        {
            existing.FileName = name;
            existing.ContentType = type;
            existing.Content = bytes;
            existing.CreatedAt = now;
        }
        _db.AuditLogs.Add(Audit(AttachmentAction, invoice, $"skedar={Clean(name)};lloji={type};madhesia={bytes.Length}", operatorId, now));
        await _db.SaveChangesAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>Skedari i faturës, ose <c>null</c> nëse s'ka ose s'ekziston.</summary>
    public async Task<PurchaseAttachment?> GetAttachmentAsync(Guid id, CancellationToken ct = default)
        => await _db.Set<PurchaseAttachment>().AsNoTracking().FirstOrDefaultAsync(a => a.InvoiceId == id, ct);

    /// <summary>Zbulon foto/PDF-në nga nënshkrimet e skedarëve (magic bytes), jo nga emri
    /// apo <c>Content-Type</c> që vjen nga klienti. Null = lloj i palejuar.</summary>
    public static string? ContentTypeOf(byte[] b)
    {
        // Compares the leading bytes against three fixed signatures and returns the first match. A
        // file shorter than a signature never matches it.
        bool StartsWith(params byte[] sig) => b.Length >= sig.Length && b.Take(sig.Length).SequenceEqual(sig);
        if (StartsWith(0xFF, 0xD8, 0xFF)) return "image/jpeg";
        if (StartsWith(0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return "image/png";
        if (StartsWith(0x25, 0x50, 0x44, 0x46, 0x2D)) return "application/pdf"; // %PDF-
        return null;
    }

    /// <summary>Ndërton një rresht nga sasia, çmimi dhe norma e TVSH-së. TVSH-ja zbritet
    /// vetëm te biznesi që është pagues i TVSH-së.</summary>
    public static PurchaseInvoiceLine BuildLine(PurchaseLineRequest l, int lineNo, IReadOnlyDictionary<Guid, StockItem> items, bool businessIsVatPayer)
    {
        // Quantity must be positive and price non-negative. Blank VAT rate defaults to "18" and
        // blank purpose to Resale, and both must be in their known lists. A given item id must be
        // in the supplied dictionary.
        if (l.Quantity <= 0) throw new ArgumentException($"Rreshti {lineNo}: sasia duhet të jetë mbi zero.");
        if (l.UnitPriceMinor < 0) throw new ArgumentException($"Rreshti {lineNo}: çmimi nuk mund të jetë negativ.");
        var vatRate = string.IsNullOrWhiteSpace(l.VatRate) ? "18" : l.VatRate.Trim().ToLowerInvariant();
        if (!PurchaseVatRates.All.Contains(vatRate)) throw new ArgumentException($"Rreshti {lineNo}: norma e TVSH-së nuk njihet.");
        var purpose = string.IsNullOrWhiteSpace(l.Purpose) ? "Resale" : l.Purpose.Trim();
        if (!PurchasePurposes.All.Contains(purpose)) throw new ArgumentException($"Rreshti {lineNo}: qëllimi nuk njihet.");

        StockItem? item = null;
        if (l.StockItemId is { } itemId && !items.TryGetValue(itemId, out item))
            throw new ArgumentException($"Rreshti {lineNo}: artikulli nuk u gjet.");
        var description = (l.Description ?? "").Trim();
        // A blank description falls back to the item's name, and a line with neither throws.
        if (description.Length == 0) description = item?.Name ?? throw new ArgumentException($"Rreshti {lineNo}: shkruani përshkrimin.");
        if (description.Length > 200) throw new ArgumentException($"Rreshti {lineNo}: përshkrimi ka deri në 200 shenja.");

        // Neto rrumbullakohet në qindarkë; TVSH-ja llogaritet nga neto sipas normës.
        var quantityMilli = StockService.ToMilli(l.Quantity);
        var ratePercent = PurchaseVatRates.PercentOf(vatRate);
        // Net is rounded half away from zero. Example: quantityMilli 2500 and UnitPriceMinor 399
        // give 2500 × 399 / 100000 = 9.975, so net is 10. At 18 percent, VAT is round(1.8) = 2 and
        // gross is 12.
        var net = (long)Math.Round(quantityMilli * (decimal)l.UnitPriceMinor / 100000m, MidpointRounding.AwayFromZero);
        var vat = (long)Math.Round(net * ratePercent / 100m, MidpointRounding.AwayFromZero);
        // VAT counts as deductible only for a VAT-paying business, when the request asks for it
        // and the rate is above zero.
        var deductible = businessIsVatPayer && l.Deductible && ratePercent > 0;

        // Kostoja e stokut është neto kur TVSH-ja zbritet ose norma është zero,
        // përndryshe bruto.
        var unitCostGross = (long)Math.Round(l.UnitPriceMinor * (100 + ratePercent) / 100m, MidpointRounding.AwayFromZero);
        var costNet = businessIsVatPayer && (deductible || ratePercent == 0);

        // A blank lot becomes null, and the expiry date is parsed by StockService with the line
        // number for its error message.
        var lotNo = string.IsNullOrWhiteSpace(l.LotNo) ? null : l.LotNo.Trim();
        if (lotNo is { Length: > 60 }) throw new ArgumentException($"Rreshti {lineNo}: loti ka deri në 60 shenja.");

        var line = new PurchaseInvoiceLine
        {
            LineNo = lineNo, StockItemId = item?.Id, Description = description, QuantityMilli = quantityMilli,
            UnitPriceMinor = l.UnitPriceMinor, VatRate = vatRate, Purpose = purpose, Deductible = deductible,
            NetMinor = net, VatMinor = vat, GrossMinor = net + vat,
            UnitCostMinor = costNet ? l.UnitPriceMinor : unitCostGross,
            CostBasis = costNet ? "Net" : "Gross",
            LotNo = lotNo,
            ExpiryDate = StockService.ExpiryOrNull(l.ExpiryDate, lineNo),
        };
        return line;
    }

    private DateTimeOffset DayOf(string date)
    {
        // Expects the yyyy-MM-dd string already checked by ParseDateOrNull and throws on anything
        // else.
        var d = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new DateTimeOffset(d.AddHours(12), _clock.LocalNow.Offset);
    }

    /// <summary>
    /// Accepts only exact yyyy-MM-dd after trimming and returns it re-formatted. Null, blank or any
    /// other format yields null.
    /// </summary>
    private static string? ParseDateOrNull(string? raw)
        => DateTime.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Builds the key=value;... audit text. Free-text values pass through Clean, which replaces
    /// '|', ';' and newlines so a value cannot split the separators.
    /// </summary>
    private static string Summary(PurchaseInvoice p, string partner)
        => $"furnitor={Clean(partner)};nr={Clean(p.Number)};data={p.Date};lloji={p.Kind};rreshta={p.Lines.Count};neto={p.NetMinor};tvsh={p.VatMinor};bruto={p.GrossMinor}";
    private static string Clean(string? v) => (v ?? "").Replace('|', '/').Replace(';', ',').Replace('\n', ' ');
    private static AuditLog Audit(string action, PurchaseInvoice p, string details, Guid? operatorId, DateTimeOffset at)
        => new() { Action = action, EntityType = "PurchaseInvoice", EntityId = p.Id.ToString(), Details = details, OperatorId = operatorId, At = at };
}
