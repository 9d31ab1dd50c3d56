/*
 * Issues, lists, pays and cancels sales invoices, taking the rows either from request lines or
 * from an earlier sale coupon. Create and coupon paths each check the buyer, build and total the
 * lines, then hand the invoice to SaveNewAsync. SaveNewAsync takes the stock-ledger lock, opens a
 * transaction, assigns the next yearly number and saves everything in one commit. Create also
 * writes outgoing stock movements inside that transaction, and CancelAsync later finds those
 * movements and writes opposite ones. Dates are kept as yyyy-MM-dd strings, so ordinal string
 * comparison orders them correctly.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Setup;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Features.BankAccounts;
using TelvoBex.Features.Documents;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Stock;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.SalesInvoices;

public sealed class SalesInvoiceService
{
        /// <summary>
        /// Both come from the constructor; the clock supplies local dates for invoice, due and
        /// payment dates, and UTC instants for timestamps and the till window.
        /// </summary>
        TelradorDbContext _db; ITelradorClock _clock;

        /// <summary>
        /// Action names written to AuditLogs.Action by SaveNewAsync, SetPaymentAsync and
        /// CancelAsync.
        /// </summary>
        public const string CreateAction = "SalesInvoice.Create";
        public const string PaymentAction = "SalesInvoice.Payment";
        public const string CancelAction = "SalesInvoice.Cancel";
        /// <summary>
        /// Upper limits checked by CreateAsync on request lines and by BankAccountsJsonAsync on
        /// distinct bank account ids.
        /// </summary>
        public const int MaxLines = 200;
        public const int MaxBankAccounts = 5;

        public SalesInvoiceService(TelradorDbContext db, ITelradorClock clock)
        {
                _db = db;
                _clock = clock;
        }

        /// <summary>Numëruesi vjetor i faturave të shitjes: FS-{viti}-{0000}.</summary>
        public static string NumberOf(int year, int seq) =>
                $"FS-{year}-{seq.ToString("0000", CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Local date as yyyy-MM-dd; ordinal comparison of this string against stored dates gives
        /// the same order as the calendar dates.
        /// </summary>
        private string Today => _clock.LocalNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lista e faturave, të rejat lart. <paramref name="from"/> dhe
        /// <paramref name="to"/> janë vvvv-mm-dd. Kthen vetëm të dhënat e
        /// faturës për shfaqje.
        /// </summary>
        public async Task<IReadOnlyList<SalesInvoiceSummaryDto>> ListAsync(string from = null, string to = null,
                Guid? partnerId = null, Guid? couponId = null, CancellationToken ct = default)
        {
                // Filters are added only for arguments that were supplied; with no arguments every
                // invoice is returned.
                var q = _db.Set<SalesInvoice>().AsNoTracking();
                if (partnerId.HasValue) {
                        var pid = partnerId.Value;
                        q = q.Where(x => x.PartnerId == pid);
                }
                if (couponId.HasValue) {
                        var cid = couponId.Value;
                        q = q.Where(x => x.CoveredByCouponId == cid);
                }

                // Bounds that do not parse as yyyy-MM-dd become null and drop that filter rather
                // than failing; both bounds are inclusive.
                var f = ParseDateOrNull(from);
                if (f != null) {
                        q = q.Where(x => string.Compare(x.Date, f) >= 0);
                }
                var t = ParseDateOrNull(to);
                if (t != null) {
                        q = q.Where(x => string.Compare(x.Date, t) <= 0);
                }

                // Rows are loaded first and then ordered in memory by Year and then Seq, newest
                // number first; IsOverdue is computed per row against the same today value.
                var list = await q.ToListAsync(ct);
                var today = Today;
                return list.OrderByDescending(x => x.Year).ThenByDescending(x => x.Seq)
                        .Select(x => new SalesInvoiceSummaryDto(
                                x.Id, x.Number, x.Date, x.DueDate, x.Kind, x.Status,
                                x.PartnerId, x.BuyerName, x.NetMinor, x.VatMinor, x.GrossMinor,
                                x.PaymentStatus, x.PaidOn, IsOverdue(x, today),
                                x.CoveredByCouponNumber, x.CreatedAt))
                        .ToList();
        }

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive reading, shared by
        /// BanksOf and BankAccountsJsonAsync so stored bank JSON reads back the way it was written.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>Fatura me rreshtat.</summary>
        public async Task<SalesInvoiceDto?> GetAsync(Guid id, CancellationToken ct = default)
        {
                // Lines are included here because the DTO, the VAT groups and the quantities are
                // built from them; returns null when the id is unknown.
                var x = await _db.Set<SalesInvoice>().AsNoTracking()
                        .Include(i => i.Lines)
                        .FirstOrDefaultAsync(i => i.Id == id, ct);
                if (x == null) {
                        return null;
                }

                // The creator's name is looked up only when OperatorId is set; an unknown operator
                // id leaves the name null.
                var createdBy = x.OperatorId is { } oid
                        ? await _db.Operators.AsNoTracking().Where(o => o.Id == oid).Select(o => o.Name).FirstOrDefaultAsync(ct)
                        : null;
                // Lines are sorted by LineNo so output order does not depend on database order;
                // VatGroupsOf recomputes the VAT breakdown from these lines instead of reading
                // stored group totals.
                var lines = x.Lines.OrderBy(l => l.LineNo).ToList();
                return new SalesInvoiceDto(
                        x.Id, x.Number, x.Date, x.DueDate, x.Kind, x.Status, x.PartnerId,
                        new SalesInvoicePartyDto(x.BuyerName, x.BuyerKind, x.BuyerNui, x.BuyerFiscalNumber,
                                x.BuyerPersonalNumber, x.BuyerVatNumber, x.BuyerCountry, x.BuyerForeignTaxId,
                                x.BuyerAddress, x.BuyerCity, null),
                        new SalesInvoicePartyDto(x.SellerName, null, x.SellerNui, null, null, x.SellerVatNumber,
                                null, null, x.SellerAddress, x.SellerCity, x.SellerPhone),
                        x.SellerWasVatPayer, x.CoveredByCouponId, x.CoveredByCouponNumber,
                        x.Notes, x.NetMinor, x.VatMinor, x.GrossMinor,
                        x.PaymentStatus, x.PaidOn, x.PaymentMethod, IsOverdue(x, Today),
                        x.CreatedAt, x.OperatorId, createdBy, x.CancelledAt, x.CancelReason,
                        lines.Select(l => new SalesInvoiceLineDto(
                                        l.Id, l.LineNo, l.ArticleId, l.Description, l.UnitCode,
                                        StockService.FromMilli(l.QuantityMilli), l.UnitPriceMinor, l.VatLetter,
                                        l.VatPercent, l.GrossMinor, l.DiscountMinor))
                                .ToList(),
                        VatGroupsOf(lines),
                        x.Language, BanksOf(x), x.TemplateId);
        }

        /// <summary>
        /// Reads the bank account snapshot stored on the invoice; a null or empty column, or JSON
        /// that deserializes to null, yields an empty list.
        /// </summary>
        public static IReadOnlyList<SalesInvoiceBankDto> BanksOf(SalesInvoice x) =>
                string.IsNullOrEmpty(x.BankAccountsJson)
                        ? new List<SalesInvoiceBankDto>()
                        : JsonSerializer.Deserialize<List<SalesInvoiceBankDto>>(x.BankAccountsJson, Json)
                          ?? new List<SalesInvoiceBankDto>();

        /// <summary>
        /// Builds the bank account snapshot stored on an invoice, or null when no accounts are
        /// chosen. A null id list means default accounts when defaultWhenNull is true and none
        /// otherwise; an explicit list, even an empty one, is used exactly as given.
        /// </summary>
        private async Task<string> BankAccountsJsonAsync(IReadOnlyList<Guid>? ids,
                        bool defaultWhenNull, CancellationToken ct)
        {
                // Only active accounts can be chosen, both for defaults and for explicit ids.
                var active = _db.Set<BankAccount>().AsNoTracking().Where(a => a.IsActive);
                List<BankAccount> chosen;
                if (ids == null) {
                        chosen = defaultWhenNull
                                ? await active.Where(a => a.IsDefault).ToListAsync(ct)
                                : new List<BankAccount>();
                } else {
                        // Duplicates are removed before the limit and count checks; ids A, B, A
                        // count as 2 distinct accounts.
                        var wanted = ids.Distinct().ToList();
                        if (wanted.Count > MaxBankAccounts) {
                                throw new ArgumentException($"Në një faturë shtypen deri në {MaxBankAccounts} llogari bankare.");
                        }
                        chosen = await active.Where(a => wanted.Contains(a.Id)).ToListAsync(ct);
                        // Fewer matches than distinct ids means at least one id is unknown or
                        // inactive.
                        if (chosen.Count != wanted.Count) {
                                throw new ArgumentException("Llogaria bankare nuk u gjet ose nuk është aktive.");
                        }
                        // Puts the accounts back into the order the caller listed them, since the
                        // query returns them in no set order.
                        chosen = wanted.Select(id => chosen.First(a => a.Id == id)).ToList();
                }
                // An empty choice stores null, which BanksOf reads back as an empty list.
                return chosen.Count == 0
                        ? null
                        : JsonSerializer.Serialize(chosen.Select(a =>
                                new SalesInvoiceBankDto(a.BankName, a.Iban, a.Swift, a.AccountHolder, a.Currency)).ToList(), Json);
        }

        /// <summary>Fatura e re. Numëron brenda transaksionit të ruajtjes.</summary>
        public async Task<SalesInvoiceDto> CreateAsync(CreateSalesInvoiceRequest request, Guid? operatorId,
                        CancellationToken ct = default)
        {
                // Buyer, kind, notes and due date are checked before any lines are built, so a bad
                // header fails before article and rate lookups.
                var buyer = await BuyerAsync(request.PartnerId, ct);
                // A blank kind defaults to Domestic; any other value must appear in
                // SalesInvoiceKinds.All after trimming.
                var kind = string.IsNullOrWhiteSpace(request.Kind) ? "Domestic" : request.Kind.Trim();
                if (!SalesInvoiceKinds.All.Contains(kind)) {
                        throw new ArgumentException("Lloji i faturës nuk njihet.");
                }
                var notes = NotesOf(request.Notes);
                var today = Today;
                var due = DueDateOf(request.DueDate, buyer, today);
                // A null line list is treated as empty and rejected with the same message.
                var reqLines = request.Lines ?? Array.Empty<SalesInvoiceLineRequest>();
                if (reqLines.Count == 0) {
                        throw new ArgumentException("Shtoni të paktën një rresht.");
                }
                if (reqLines.Count > MaxLines) {
                        throw new ArgumentException($"Një faturë ka deri në {MaxLines} rreshta.");
                }
                var business = await BusinessAsync(ct);
                var rates = await RatesAsync(ct);
                // Every referenced article is loaded in one query; BuildLine rejects a line whose
                // article id is not in this dictionary.
                var articleIds = reqLines.Where(l => l.ArticleId != null).Select(l => l.ArticleId!.Value).Distinct()
                        .ToList();
                var articles = await _db.Articles.AsNoTracking().Where(a => articleIds.Contains(a.Id))
                        .ToDictionaryAsync(a => a.Id, ct);
                var invoice = NewInvoice(business, buyer, kind, today, due, notes, operatorId);
                invoice.Language = TillSettingsService.NormalizeLanguage(request.Language);
                // Passing true makes a null BankAccountIds pick the default active accounts.
                invoice.BankAccountsJson = await BankAccountsJsonAsync(request.BankAccountIds, true, ct);
                invoice.TemplateId = await DocumentTemplateChoice.ForAsync(_db, "sales-invoice", request.TemplateId, buyer.InvoiceTemplateId, ct);

                // Lines are numbered from 1 in request order.
                var line = 1;
                foreach (var l in reqLines) {
                        invoice.Lines.Add(BuildLine(l, line++, articles, rates, business.IsVatPayer, kind));
                }

                // Totals are set before saving so the audit summary written in SaveNewAsync
                // carries the final net, VAT and gross.
                Total(invoice);

                // Stoku zbret për çdo rresht që sjell artikull. Lëvizja e ledgerit
                // bëhet brenda të njëjtës ruajtje (StockMovementId i rreshtit).
                await StockService.EnsureItemsAsync(_db, _clock.UtcNow, ct);
                // Stock items tied to articles are read before the lock; StockSplit decides how
                // each article's quantity is spread over one or more stock items.
                var items = await _db.StockItems.AsNoTracking().Where(i => i.ArticleId != null).ToListAsync(ct);
                var split = await StockSplit.LoadAsync(_db, StockService.Keepers(items), ct);

                // The callback runs inside SaveNewAsync after the invoice number is assigned, so
                // invoice.Number is already final when used as the movement Reason.
                await SaveNewAsync(invoice, buyer, async now => {
                        // Each article line yields one or more parts; quantities are negated
                        // because an invoice takes stock out.
                        var parts = invoice.Lines.Where(l => l.ArticleId != null)
                                .SelectMany(l => split.Parts(l.ArticleId.Value, l.QuantityMilli).Select(p => (l, p))).ToList();
                        var appended = await StockLedger.AppendAsync(_db, parts.Select(x => new NewStockMovement(
                                business.Id, x.p.Item.Id, "Invoice", -x.p.Milli, now,
                                operatorId, Reason: invoice.Number)).ToList(), now, ct);
                        // Only the first movement of a line is recorded on it; when a line splits
                        // into several parts, CancelAsync finds the remaining ones by type Invoice
                        // and a Reason equal to the invoice number.
                        for (var i = 0; i < parts.Count; i++) {
                                if (parts[i].l.StockMovementId == null) {
                                        parts[i].l.StockMovementId = appended[i].Id;
                                }
                        }
                }, operatorId, ct);
                // Re-reads the saved invoice so the caller gets the same DTO shape as GetAsync,
                // including the assigned number.
                return await GetAsync(invoice.Id, ct);
        }

        /// <summary>
        /// Sa kohë pas lëshimit të kuponit mund ta faturojë në arkë i njëjti
        /// operator; më vonë fatura bëhet te Kuponët.
        /// </summary>
        public static readonly TimeSpan TillSaleWindow = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Invoices a coupon from the till only for the operator who issued it and only within
        /// TillSaleWindow of its IssuedAt; after 15 minutes, or for another operator, the request
        /// is rejected.
        /// </summary>
        public async Task<SalesInvoiceDto> ForTillSaleAsync(TillSaleInvoiceRequest request, Guid operatorId, string? language,
                        CancellationToken ct = default)
        {
                var issued = await _db.Coupons.AsNoTracking()
                        .Where(c => c.Id == request.CouponId)
                        .Select(c => new { c.OperatorId, c.IssuedAt })
                        .FirstOrDefaultAsync(ct)
                        ?? throw new ArgumentException("Kuponi nuk u gjet.");
                // IssuedAt is compared with UtcNow, so both sides are instants and the local time
                // zone does not matter.
                if (issued.OperatorId != operatorId || _clock.UtcNow - issued.IssuedAt > TillSaleWindow) {
                        throw new ArgumentException("Fatura për blerësin e këtij kuponi bëhet te Kuponët.");
                }
                // Hands the coupon id, partner and language to FromCouponAsync and leaves the
                // other request fields null.
                return await FromCouponAsync(new SalesInvoiceFromCouponRequest(request.CouponId, null, request.PartnerId, null, language, null, null), operatorId, ct);
        }

        /// <summary>
        /// Fatura për një kupon shitjeje. Rreshtat merren nga kuponi me
        /// çmimet e tij, pasi zbriten kthimet e mëparshme. Kuponi i anuluar
        /// nuk faturohet, dhe mbi një kupon ka vetëm një faturë të lëshuar.
        /// </summary>
        public async Task<SalesInvoiceDto> FromCouponAsync(SalesInvoiceFromCouponRequest request, Guid? operatorId,
                        CancellationToken ct = default)
        {
                var buyer = await BuyerAsync(request.PartnerId, ct);
                var notes = NotesOf(request.Notes);

                // A coupon id takes precedence over a coupon number; with neither, the request is
                // rejected before any query.
                var coupon = request.CouponId is { } cid
                        ? await _db.Coupons.AsNoTracking().Include(c => c.Lines).FirstOrDefaultAsync(c => c.Id == cid, ct)
                        : request.CouponNumber is { } cn
                                ? await _db.Coupons.AsNoTracking().Include(c => c.Lines).FirstOrDefaultAsync(c => c.CouponNumber == cn, ct)
                                : throw new ArgumentException("Zgjidhni kuponin.");
                if (coupon == null) {
                        throw new ArgumentException("Kuponi nuk u gjet.");
                }
                // Return and Cancel coupons and copies cannot be invoiced.
                if (coupon.Type != FiscalCouponType.Sale || coupon.IsCopy) {
                        throw new ArgumentException("Faturë lëshohet vetëm për një kupon shitjeje.");
                }

                // Returns and cancellations are linked to the sale by its coupon number through
                // ReferenceCouponNumber.
                var refunds = await _db.Coupons.AsNoTracking().Include(c => c.Lines)
                        .Where(c => c.ReferenceCouponNumber == coupon.CouponNumber
                                    && (c.Type == FiscalCouponType.Return || c.Type == FiscalCouponType.Cancel))
                        .ToListAsync(ct);
                if (refunds.Any(c => c.Type == FiscalCouponType.Cancel)) {
                        throw new ArgumentException("Ky kupon është anuluar.");
                }
                // Sums returned quantity in thousandths and returned value per original coupon
                // line number. Absolute values are used so refund lines count the same whatever
                // their sign; a returned quantity of 1.5 counts as 1500.
                var returned = refunds.SelectMany(c => c.Lines).GroupBy(l => l.LineNo)
                        .ToDictionary(g => g.Key,
                                g => (Qty: g.Sum(l => (long)Math.Round(Math.Abs(l.Quantity) * 1000, MidpointRounding.AwayFromZero)),
                                      Gross: g.Sum(l => Math.Abs(l.LineTotalMinor))));

                // Only an Issued invoice blocks a new one, so a coupon whose invoice was cancelled
                // can be invoiced again.
                var existing = await _db.Set<SalesInvoice>().AsNoTracking()
                        .Where(x => x.CoveredByCouponId == coupon.Id && x.Status == "Issued")
                        .Select(x => new { x.Id, x.Number })
                        .FirstOrDefaultAsync(ct);
                if (existing != null) {
                        throw new DuplicateSalesInvoiceException(existing.Id, existing.Number);
                }

                var business = await BusinessAsync(ct);
                var rates = await RatesAsync(ct);
                var today = Today;
                // The payment date is the coupon's issue day in local time, since the coupon was
                // paid at the till.
                var issuedDate = _clock.ToLocal(coupon.IssuedAt).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Coupon invoices are always Domestic with no due date, and are marked Paid by
                // Coupon immediately.
                var invoice = NewInvoice(business, buyer, "Domestic", today, null, notes, operatorId);
                invoice.Language = TillSettingsService.NormalizeLanguage(request.Language);
                // False means a null BankAccountIds prints no bank accounts on a coupon invoice.
                invoice.BankAccountsJson = await BankAccountsJsonAsync(request.BankAccountIds, false, ct);
                invoice.TemplateId = await DocumentTemplateChoice.ForAsync(_db, "sales-invoice", request.TemplateId, buyer.InvoiceTemplateId, ct);
                invoice.CoveredByCouponId = coupon.Id;
                invoice.CoveredByCouponNumber = coupon.CouponNumber;
                invoice.PaymentStatus = "Paid";
                invoice.PaidOn = issuedDate;
                invoice.PaymentMethod = "Coupon";
                foreach (var l in coupon.Lines.OrderBy(l => l.LineNo)) {
                        // Quantity and gross are reduced by whatever was returned for the same
                        // coupon line number; lines with nothing left are skipped.
                        var milli = (long)Math.Round(l.Quantity * 1000, MidpointRounding.AwayFromZero);
                        var gross = l.LineTotalMinor;
                        if (returned.TryGetValue(l.LineNo, out var r)) {
                                milli -= r.Qty;
                                gross -= r.Gross;
                        }
                        // Skipping leaves no gap because the new LineNo is taken from the count of
                        // lines already added.
                        if (milli <= 0 || gross <= 0) {
                                continue;
                        }
                        // Çmimi i plotë kundrejt vlerës së rreshtit: diferenca është
                        // zbritja që dha kasa.
                        var amountMinor = (long)Math.Round(milli * (decimal)l.UnitPriceMinor / 100_000,
                                MidpointRounding.AwayFromZero);
                        invoice.Lines.Add(new SalesInvoiceLine
                        {
                                LineNo = invoice.Lines.Count + 1,
                                ArticleId = l.ArticleId,
                                Description = l.Name,
                                UnitCode = l.UnitCode,
                                QuantityMilli = milli,
                                UnitPriceMinor = l.UnitPriceMinor,
                                VatLetter = l.VatLetter,
                                VatPercent = rates.TryGetValue(l.VatLetter, out var rate) ? rate.RatePercent : 0,
                                GrossMinor = gross,
                                DiscountMinor = Math.Max(0, amountMinor - gross),
                        });
                }
                // Reached when every coupon line was fully returned.
                if (invoice.Lines.Count == 0) {
                        throw new ArgumentException("Gjithçka në këtë kupon është kthyer: nuk mbetet asgjë për faturë.");
                }
                Total(invoice);

                // Pa lëvizje stoku: stokun e ka zbritur vetë kuponi.
                await SaveNewAsync(invoice, buyer, _ => Task.CompletedTask, operatorId, ct);
                return await GetAsync(invoice.Id, ct);
        }

        /// <summary>
        /// Pagesa: shënohet ose hiqet. Anuluar s'ka pagesë, faturë me kupon ashtu.
        /// </summary>
        public async Task<SalesInvoiceDto?> SetPaymentAsync(Guid id, SalesInvoicePaymentRequest request,
                        Guid? operatorId, CancellationToken ct = default)
        {
                // Loaded with tracking so the changes below are written by SaveChangesAsync; an
                // unknown id returns null.
                var invoice = await _db.Set<SalesInvoice>().FirstOrDefaultAsync(x => x.Id == id, ct);
                if (invoice == null) {
                        return null;
                }
                if (invoice.Status == "Cancelled") {
                        throw new InvalidOperationException("Kjo faturë është anuluar.");
                }
                // Coupon invoices keep their Paid by Coupon state and cannot be changed here.
                if (invoice.CoveredByCouponId != null) {
                        throw new InvalidOperationException("Kjo faturë është paguar me kuponin.");
                }

                var now = _clock.UtcNow;
                if (request.Paid) {
                        // A blank date means today; a date that does not parse as yyyy-MM-dd is
                        // rejected.
                        var paidOn = !string.IsNullOrWhiteSpace(request.PaidOn)
                                ? ParseDateOrNull(request.PaidOn) ?? throw new ArgumentException("Data e pagesës: dd.mm.vvvv.")
                                : Today;
                        // The payment date must lie between the invoice date and today, both
                        // inclusive.
                        if (string.CompareOrdinal(paidOn, Today) > 0) {
                                throw new ArgumentException("Data e pagesës nuk mund të jetë në të ardhmen.");
                        }
                        if (string.CompareOrdinal(paidOn, invoice.Date) < 0) {
                                throw new ArgumentException("Data e pagesës nuk mund të jetë para faturës.");
                        }
                        var method = string.IsNullOrWhiteSpace(request.Method) ? "Bank" : request.Method.Trim();
                        // Coupon is refused even if listed in SalesInvoicePaymentMethods.All,
                        // because only FromCouponAsync may set it.
                        if (!SalesInvoicePaymentMethods.All.Contains(method) || method == "Coupon") {
                                throw new ArgumentException("Mënyra e pagesës nuk njihet.");
                        }
                        invoice.PaymentStatus = "Paid";
                        invoice.PaidOn = paidOn;
                        invoice.PaymentMethod = method;
                } else {
                        // Marking unpaid clears date and method, so IsOverdue can apply again once
                        // the due date passes.
                        invoice.PaymentStatus = "Unpaid";
                        invoice.PaidOn = null;
                        invoice.PaymentMethod = null;
                }

                // The audit details record the state after the change, with empty date and method
                // when unpaid.
                _db.AuditLogs.Add(Audit(PaymentAction, invoice,
                        $"nr={invoice.Number};pagesa={invoice.PaymentStatus};data={invoice.PaidOn};menyra={invoice.PaymentMethod}",
                        operatorId, now));
                await _db.SaveChangesAsync(ct);
                return await GetAsync(id, ct);
        }

        /// <summary>
        /// Anulon faturën: arsyeja, koha dhe operatori ruhen. Lëvizjet e daljes
        /// së stokut për këtë faturë kthehen me lëvizje të kundërta
        /// (ReversesMovementId).
        /// </summary>
        public async Task<SalesInvoiceDto?> CancelAsync(Guid id, string reason, Guid? operatorId,
                        CancellationToken ct = default)
        {
                // The reason must be non-empty after trimming and at most 300 characters.
                var why = (reason ?? "").Trim();
                if (why.Length == 0) {
                        throw new ArgumentException("Shkruani arsyen e anulimit.");
                }
                if (why.Length > 300) {
                        throw new ArgumentException("Arsyeja ka deri në 300 shenja.");
                }

                // Same lock-then-transaction order as SaveNewAsync, so a cancellation cannot
                // interleave with a new invoice's stock writes.
                using (await StockLedger.LockAsync(ct)) {
                        await using var tx = await _db.Database.BeginTransactionAsync(ct);
                        var invoice = await _db.Set<SalesInvoice>().Include(x => x.Lines)
                                .FirstOrDefaultAsync(x => x.Id == id, ct);
                        // Returning here disposes the transaction without committing.
                        if (invoice == null) {
                                return null;
                        }
                        if (invoice.Status == "Cancelled") {
                                throw new InvalidOperationException("Kjo faturë është anuluar tashmë.");
                        }

                        // Lëvizjet e daljes së kësaj fature.
                        var moveIds = invoice.Lines.Where(l => l.StockMovementId != null).Select(l => l.StockMovementId!.Value).ToList();
                        // Finds movements recorded on lines plus any Invoice movements whose
                        // Reason is this number and that reverse nothing, covering split lines.
                        // When no line has a movement id the query is skipped, so invoices with no
                        // article lines write no reversals.
                        var moves = moveIds.Count == 0
                                ? new List<StockMovement>()
                                : await _db.StockMovements.AsNoTracking()
                                  .Where(m => moveIds.Contains(m.Id) || m.Type == "Invoice" && m.Reason == invoice.Number
                                              && m.ReversesMovementId == null)
                                  .ToListAsync(ct);

                        var now = _clock.UtcNow;
                        // Each reversal negates the original quantity, bringing the stock back,
                        // and points to the original through ReversesMovementId.
                        await StockLedger.AppendAsync(_db, moves.Select(m => new NewStockMovement(
                                m.BusinessId, m.StockItemId, "InvoiceCancel", -m.QuantityMilli, now,
                                operatorId, ReversesMovementId: m.Id, Reason: invoice.Number + ": " + why)).ToList(), now, ct);

                        // The cancelled state and the reversals are saved in one SaveChangesAsync
                        // and committed together.
                        invoice.Status = "Cancelled";
                        invoice.CancelledAt = now;
                        invoice.CancelledBy = operatorId;
                        invoice.CancelReason = why;

                        // The reason passes through Clean so it cannot add separators to the audit
                        // details.
                        _db.AuditLogs.Add(Audit(CancelAction, invoice,
                                Summary(invoice) + ";arsye=" + Clean(why), operatorId, now));
                        await _db.SaveChangesAsync(ct);
                        await tx.CommitAsync(ct);
                }
                // The DTO is read after the lock is released.
                return await GetAsync(id, ct);
        }

        /// <summary>
        /// Normalizon një rresht: përshkrimi, çmimi, norma dhe njësia merren
        /// nga artikulli kur mungojnë; vlera rrumbullakoset.
        /// </summary>
        public static SalesInvoiceLine BuildLine(SalesInvoiceLineRequest l, int lineNo,
                        IReadOnlyDictionary<Guid, Article> articles, IReadOnlyDictionary<string, VatRate> rates,
                        bool businessIsVatPayer, string kind)
        {
                // A line with an article id must find that article in the preloaded dictionary; a
                // line without one needs its own description and price.
                Article? article = null;
                if (l.ArticleId != null && !articles.TryGetValue(l.ArticleId.Value, out article)) {
                        throw new ArgumentException($"Rreshti {lineNo}: artikulli nuk u gjet.");
                }
                if (l.Quantity <= 0) {
                        throw new ArgumentException($"Rreshti {lineNo}: sasia duhet të jetë mbi zero.");
                }
                // Quantity must be above zero and is stored in thousandths, the same unit the
                // stock ledger and StockSplit use.
                var milli = StockService.ToMilli(l.Quantity);

                var desc = (l.Description ?? "").Trim();
                if (desc.Length == 0) {
                        // A blank description falls back to the article name and fails if there is
                        // no article.
                        desc = article?.Name ?? throw new ArgumentException($"Rreshti {lineNo}: shkruani përshkrimin.");
                }
                if (desc.Length > 200) {
                        throw new ArgumentException($"Rreshti {lineNo}: përshkrimi ka deri në 200 shenja.");
                }

                // A price given on the line wins over the article price, even zero; without either
                // the line is rejected.
                var unitPrice = l.UnitPriceMinor ?? (article?.UnitPriceMinor ?? throw new ArgumentException($"Rreshti {lineNo}: shkruani çmimin."));
                if (unitPrice < 0) {
                        throw new ArgumentException($"Rreshti {lineNo}: çmimi nuk mund të jetë negativ.");
                }

                // The line's letter wins over the article's. An empty result defaults to C, which
                // must still be an active rate, allowed for the business's VAT status and, for
                // non-Domestic kinds, carry a 0 percent rate.
                var letter = VatLetterRules.Normalize(!string.IsNullOrWhiteSpace(l.VatLetter) ? l.VatLetter : article?.VatLetter);
                if (letter.Length == 0) {
                        letter = "C";
                }
                if (!rates.TryGetValue(letter, out var rate)) {
                        throw new ArgumentException($"Rreshti {lineNo}: norma e TVSH-së nuk njihet.");
                }
                if (!VatLetterRules.IsAllowed(businessIsVatPayer, letter)) {
                        throw new ArgumentException($"Rreshti {lineNo}: " + VatLetterRules.RejectMessage(letter));
                }
                if (kind != "Domestic" && rate.RatePercent != 0) {
                        throw new ArgumentException($"Rreshti {lineNo}: shërbimet jashtë vendit dhe eksportet nuk kanë TVSH (A ose C).");
                }

                // A given unit code is trimmed and upper-cased; the article's code is used as
                // stored, and EA is used when neither exists.
                var unitCode = (!string.IsNullOrWhiteSpace(l.UnitCode) ? l.UnitCode.Trim().ToUpperInvariant() : article?.UnitCode) ?? "EA";
                if (unitCode.Length > 16) {
                        throw new ArgumentException($"Rreshti {lineNo}: njësia ka deri në 16 shenja.");
                }

                // Quantity is in thousandths and the price in ten-thousandths of a euro per whole
                // unit, so dividing by 100_000 gives the line total in cents. For example, 2.5
                // units (2500 milli) at 1234 gives 2500 * 1234 / 100_000 = 30.85, which rounds
                // away from zero to 31.
                var gross = (long)Math.Round(milli * (decimal)unitPrice / 100_000, MidpointRounding.AwayFromZero);
                return new SalesInvoiceLine
                {
                        LineNo = lineNo, ArticleId = article?.Id, Description = desc, UnitCode = unitCode,
                        QuantityMilli = milli, UnitPriceMinor = unitPrice, VatLetter = letter,
                        VatPercent = rate.RatePercent, GrossMinor = gross,
                };
        }

        /// <summary>
        /// Grupet e TVSH-së të faturës: bruto, TVSH dhe neto për shkronjë+normë,
        /// me TVSH të përfshirë në çmim.
        /// </summary>
        public static IReadOnlyList<SalesInvoiceVatDto> VatGroupsOf(IEnumerable<SalesInvoiceLine> lines) =>
                lines.GroupBy(l => (l.VatLetter, l.VatPercent))
                        .OrderBy(g => g.Key.VatLetter, StringComparer.Ordinal)
                        .Select(g => {
                                // VAT is split out of the VAT-inclusive gross once per letter and
                                // percent group, not per line, so line rounding does not add up
                                // across the group.
                                var gross = g.Sum(l => l.GrossMinor);
                                var (net, vat) = FiscalMoney.SplitInclusiveVat(gross, g.Key.VatPercent);
                                return new SalesInvoiceVatDto(g.Key.VatLetter, g.Key.VatPercent, net, vat, gross);
                        })
                        .ToList();

        /// <summary>
        /// Invoice totals are sums over VAT groups; net is gross minus VAT, so net plus VAT always
        /// equals gross.
        /// </summary>
        private static void Total(SalesInvoice invoice)
        {
                var g = VatGroupsOf(invoice.Lines);
                invoice.GrossMinor = g.Sum(x => x.GrossMinor);
                invoice.VatMinor = g.Sum(x => x.VatMinor);
                invoice.NetMinor = invoice.GrossMinor - invoice.VatMinor;
        }

        /// <summary>
        /// Ruan faturën dhe zë numrin e saj brenda një transaksioni, nën
        /// bllokimin e ledgerit. Veprimi thirret brenda të njëjtit transaksion.
        /// </summary>
        private async Task SaveNewAsync(SalesInvoice invoice, Partner partner,
                Func<DateTimeOffset, Task> alsoInside, Guid? operatorId, CancellationToken ct)
        {
                // The lock is taken before the transaction, matching CancelAsync, and both are
                // held until commit so two saves cannot take the same counter value.
                using var applying = await StockLedger.LockAsync(ct);
                await using var tx = await _db.Database.BeginTransactionAsync(ct);
                // One counter row per year; the first invoice of a year creates it with Last 0, so
                // its Seq becomes 1.
                var counter = await _db.Set<SalesInvoiceCounter>().FirstOrDefaultAsync(c => c.Year == invoice.Year, ct);
                if (counter == null) {
                        counter = new SalesInvoiceCounter { Year = invoice.Year };
                        _db.Add(counter);
                }
                counter.Last++;
                invoice.Seq = counter.Last;
                // Seq 7 formats as 0007; a Seq above 9999 prints with all its digits, since the
                // format pads but does not cut.
                invoice.Number = NumberOf(invoice.Year, invoice.Seq);

                var now = _clock.UtcNow;
                invoice.CreatedAt = now;
                _db.Add(invoice);
                // The callback runs after the invoice is added and numbered but before saving, so
                // its stock movements land in the same commit; a failure there aborts the whole
                // save.
                await alsoInside(now);
                _db.AuditLogs.Add(Audit(CreateAction, invoice, Summary(invoice), operatorId, now));
                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
        }

        /// <summary>
        /// Copies buyer and seller details onto the invoice so it keeps them even if the partner or
        /// business changes later. Year comes from the first four characters of the yyyy-MM-dd
        /// date, so numbering follows the invoice date's year.
        /// </summary>
        private SalesInvoice NewInvoice(Business business, Partner partner, string kind, string today, string due,
                        string notes, Guid? operatorId) =>
                new()
                {
                        BusinessId = business.Id, Year = int.Parse(today[..4], CultureInfo.InvariantCulture),
                        Date = today, DueDate = due, Kind = kind, PartnerId = partner.Id,
                        BuyerName = string.IsNullOrWhiteSpace(partner.LegalName) ? partner.Name : partner.LegalName,
                        BuyerKind = partner.Kind, BuyerNui = partner.Nui, BuyerFiscalNumber = partner.FiscalNumber,
                        BuyerPersonalNumber = partner.PersonalNumber,
                        BuyerVatNumber = partner.IsVatPayer ? partner.VatNumber : null,
                        BuyerCountry = partner.Country, BuyerForeignTaxId = partner.ForeignTaxId,
                        BuyerAddress = partner.Address, BuyerCity = partner.City,
                        SellerName = business.Name, SellerNui = business.Nui.ToString(CultureInfo.InvariantCulture),
                        SellerVatNumber = business.IsVatPayer ? business.VatNumber : null,
                        SellerAddress = business.Address, SellerCity = business.City, SellerPhone = business.Phone,
                        SellerWasVatPayer = business.IsVatPayer, Notes = notes, OperatorId = operatorId,
                };

        /// <summary>
        /// The buyer must exist, be marked as a customer and be active.
        /// </summary>
        private async Task<Partner> BuyerAsync(Guid partnerId, CancellationToken ct)
        {
                var partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(x => x.Id == partnerId, ct)
                        ?? throw new ArgumentException("Zgjidhni blerësin.");
                if (!partner.IsCustomer || !partner.IsActive) {
                        throw new ArgumentException("Partneri nuk është blerës aktiv.");
                }
                return partner;
        }

        /// <summary>
        /// The business with the lowest Id is used as the seller; with no business row every create
        /// path fails.
        /// </summary>
        private async Task<Business> BusinessAsync(CancellationToken ct) =>
                await _db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstOrDefaultAsync(ct)
                ?? throw new InvalidOperationException("Biznesi nuk është konfiguruar ende në këtë arkë.");

        /// <summary>
        /// Letters match case-insensitively, so c and C find the same active rate.
        /// </summary>
        private async Task<Dictionary<string, VatRate>> RatesAsync(CancellationToken ct) =>
                await _db.VatRates.AsNoTracking().Where(r => r.IsActive)
                        .ToDictionaryAsync(r => r.Letter, StringComparer.OrdinalIgnoreCase, ct);

        private static string NotesOf(string raw)
        {
                // Blank notes become null; otherwise the trimmed text may be at most 500
                // characters.
                var notes = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
                if (notes != null && notes.Length > 500) {
                        throw new ArgumentException("Shënimi ka deri në 500 shenja.");
                }
                return notes;
        }

        /// <summary>
        /// Afati i pagesës: i dhënë ose nga afati i partnerit pas datës së
        /// faturës, bosh kur nuk ka afat.
        /// </summary>
        private static string DueDateOf(string raw, Partner partner, string today)
        {
                if (string.IsNullOrWhiteSpace(raw)) {
                        // The pattern is not > 0 is true for null, zero or negative terms, which
                        // all give no due date.
                        if (partner.PaymentTermsDays is not > 0) {
                                return null;
                        }
                        // With 30 payment days, the due date is the invoice date plus 30 calendar
                        // days.
                        var date = DateTime.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        return date.AddDays(partner.PaymentTermsDays.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                var d = ParseDateOrNull(raw) ?? throw new ArgumentException("Afati i pagesës: dd.mm.vvvv.");
                // A given due date may equal the invoice date but not come before it.
                if (string.CompareOrdinal(d, today) < 0) {
                        throw new ArgumentException("Afati i pagesës nuk mund të jetë para datës së faturës.");
                }
                return d;
        }

        /// <summary>E lëshuar, e pa paguar, dhe afati ka kaluar sot.</summary>
        private static bool IsOverdue(SalesInvoice x, string today) =>
                x.Status == "Issued" && x.PaymentStatus == "Unpaid" && x.DueDate != null
                && string.CompareOrdinal(x.DueDate, today) < 0;

        /// <summary>
        /// Accepts only an exact yyyy-MM-dd date after trimming; null, blank or other formats give
        /// null. Re-formatting the parsed date returns a canonical string.
        /// </summary>
        private static string ParseDateOrNull(string raw)
        {
                if (!DateTime.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var d)) {
                        return null;
                }
                return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Semicolon-separated key=value details for the create and cancel audit entries; the buyer
        /// name is cleaned so it cannot add separators.
        /// </summary>
        private static string Summary(SalesInvoice x) =>
                $"nr={x.Number};data={x.Date};lloji={x.Kind};bleresi={Clean(x.BuyerName)};kupon={x.CoveredByCouponNumber};rreshta={x.Lines.Count};neto={x.NetMinor};tvsh={x.VatMinor};bruto={x.GrossMinor}";

        /// <summary>
        /// Replaces pipe, semicolon and newline characters that would break the audit detail
        /// format; null becomes an empty string.
        /// </summary>
        private static string Clean(string v) => (v ?? "").Replace('|', '/').Replace(';', ',').Replace("\n", " ");

        /// <summary>
        /// EntityId stores the invoice Guid as a string with EntityType SalesInvoice.
        /// </summary>
        private static AuditLog Audit(string action, SalesInvoice x, string details, Guid? operatorId,
                        DateTimeOffset at) =>
                new() { Action = action, EntityType = "SalesInvoice", EntityId = x.Id.ToString(), Details = details, OperatorId = operatorId, At = at };
}
