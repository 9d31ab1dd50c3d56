/*
 * Issues fiscal coupons of four kinds (sale, cancel of a sale, full or partial return of a sale,
 * and a back-dated sale copied from a tax block) and reads them back. Each issuing method first
 * validates the request and resolves the POS device, operator, active VAT rates, lines and
 * payments. All issuing methods then hand off to IssueAndSubmitAsync, which numbers the coupon,
 * builds and signs the ATK PosCoupon, and saves it with its lines, payments, tax groups and audit
 * rows in one SaveChanges. Only after that save does it submit to ATK or queue the coupon in the
 * outbox, and it always ends with a bounded cloud push. Every method shares one DbContext's change
 * tracking, and the static LayoutNoted set is shared by all instances in the process.
 */
using TelvoBex.Application.Cloud;
using TelvoBex.Application.Catalog;
using TelvoBex.Application.Licensing;
using TelvoBex.Application.Outbox;
using TelvoBex.Application.Outages;
using TelvoBex.Application.Setup;
using TelvoBex.Application.Ledger;
using TelvoBex.Application.Integrity;
using TelvoBex.Atk;
using TelvoBex.Atk.Models;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace TelvoBex.Application.Coupons;

/// <summary>
/// Holds a single DbContext, and every method saves through it, so one instance should not run two
/// of these methods at once; EF Core contexts do not support concurrent operations.
/// </summary>
public sealed class CouponService : ICouponService
{
    /// <summary>
    /// Process-wide and shared by every instance, keyed by (AtkBranchId, AtkPosId); only TryAdd is
    /// used, so the "layout does not fit" log line in NextCouponNumberAsync is written once per
    /// pair per process. The bool value is never read.
    /// </summary>
    private static readonly ConcurrentDictionary<(ulong Unit, ulong Pos), bool> LayoutNoted = new();

    private readonly TelradorDbContext db;
    private readonly IFiscalKeyStore keys;
    private readonly IFiscalSigner signer;
    private readonly IAtkClient atk;
    private readonly ITelradorClock clock;
    private readonly AtkRuntimeState runtime;
    private readonly ICloudCouponSyncService cloudCoupons;
    private readonly ITillSettingsService tillSettings;
    private readonly ITechnicalOutageService outages;
    private readonly SiatkClockSync siatkClock;
    private readonly IFiscalIntegrityGuard integrity;
    private readonly ILicenseService license;
    private readonly OutboxSignal outboxSignal;
    private readonly ICouponLedger ledger;
    private readonly IOutboxService outbox;
    private readonly ILogger<CouponService> logger;
    private readonly IEnumerable<ISaleCheck> saleChecks;
    private readonly IEnumerable<ICouponFollowUp> followUps;

    /// <summary>
    /// Both hook collections are optional; a null argument becomes an empty sequence, so the loops
    /// over checks and follow-ups run without null tests.
    /// </summary>
    public CouponService(TelradorDbContext db, IFiscalKeyStore keys, IFiscalSigner signer,
        IAtkClient atk, ITelradorClock clock, AtkRuntimeState runtime,
        ICloudCouponSyncService cloudCoupons, ITillSettingsService tillSettings,
        ITechnicalOutageService outages, SiatkClockSync siatkClock, IFiscalIntegrityGuard integrity,
        ILicenseService license, OutboxSignal outboxSignal, ICouponLedger ledger,
        IOutboxService outbox, ILogger<CouponService> logger,
        IEnumerable<ISaleCheck>? saleChecks = null, IEnumerable<ICouponFollowUp>? followUps = null)
    {
        this.db = db;
        this.keys = keys;
        this.signer = signer;
        this.atk = atk;
        this.clock = clock;
        this.runtime = runtime;
        this.cloudCoupons = cloudCoupons;
        this.tillSettings = tillSettings;
        this.outages = outages;
        this.siatkClock = siatkClock;
        this.integrity = integrity;
        this.license = license;
        this.outboxSignal = outboxSignal;
        this.ledger = ledger;
        this.outbox = outbox;
        this.logger = logger;
        this.saleChecks = saleChecks ?? [];
        this.followUps = followUps ?? [];
    }

    /// <summary>
    /// A sale runs in a fixed order: gates, then request resolution, then sale checks, then
    /// issuing. Any exception before IssueAndSubmitAsync leaves no coupon behind.
    /// </summary>
    public async Task<CouponDto> SaleAsync(SaleRequest request, CancellationToken ct = default)
    {
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new ArgumentException("At least one line is required.");
        }

        // The integrity and licence gates run before any database read, so a blocked till fails
        // before it looks up the POS or articles.
        await integrity.EnsureCanIssueAsync(ct);
        license.RequireAllowed();

        EnsureOnboarded();
        var pos = await ResolvePosAsync(request.PosDeviceId, ct);
        var business = pos.Branch.Business;
        var branch = pos.Branch;
        var op = await ResolveOperatorAsync(business.Id, request.OperatorId, ct);
        var vatRates = await LoadVatRatesAsync(ct);

        // ResolveLinesAsync applies per-line discounts and promos; ApplyTotalDiscount then
        // replaces entries of the same list in place, so the total below already includes both
        // kinds of discount.
        var resolvedLines = await ResolveLinesAsync(request.Lines, business.Id, vatRates, business.IsVatPayer, ct);
        var (totalDiscount, totalDiscountLabel) = ApplyTotalDiscount(resolvedLines, request, vatRates);
        // The total is summed from the VAT groups rather than from line minors, which makes it
        // equal to the Total that IssueAndSubmitAsync later signs; payments are checked against
        // this figure.
        var total = TotalMinorOf(resolvedLines);
        if (total <= 0)
        {
            throw new ArgumentException("Coupon total after discounts must be > 0.");
        }

        var enabledPay = await tillSettings.GetEnabledMethodsAsync(ct);
        // A debt sale puts PaymentMethod.Other into a new copy of the enabled set, so Other is
        // allowed even when the till has not enabled it, and the set from the settings service is
        // not modified.
        if (request.DebtPartnerId != null)
        {
            enabledPay = new HashSet<PaymentMethod>(enabledPay) { PaymentMethod.Other };
        }
        var payments = ResolvePayments(request.Payments, total, enabledPay);
        // The amount going on debt is the sum of all Other payments; it is 0 whenever no debt
        // partner is given.
        var debtAmountMinor = request.DebtPartnerId == null ? 0L :
            payments.Where(p => p.Method == PaymentMethod.Other).Sum(p => p.AmountMinor);
        // With a debt partner, at least some positive amount must be paid as Other, otherwise the
        // request is refused.
        if (request.DebtPartnerId != null && debtAmountMinor <= 0)
        {
            throw new ArgumentException("Shënoni sa shkon në borxh.");
        }

        // Materialised once so that the checks before issuing and the notifications after it go to
        // the same list.
        var checks = (saleChecks ?? []).ToList();
        var options = new SaleCheckOptions(request.AllowWithoutStock,
            request.AllowWithoutStockReason, op.Id, request.DebtPartnerId, debtAmountMinor);
        // Checks run one after another and may throw to stop the sale before any coupon exists.
        // request.Lines[i] pairs with resolvedLines[i] because ResolveLinesAsync emits one line
        // per request line in order, and ApplyTotalDiscount only replaces entries at the same
        // index.
        foreach (var ch in checks)
        {
            await ch.CheckSaleAsync(resolvedLines.Select((l, i) => new SaleCheckLine(
                l.ArticleId, l.Name, (decimal)l.Quantity, request.Lines[i].Included)).ToList(), options, ct);
        }

        CouponDto issued;
        try
        {
            issued = await IssueAndSubmitAsync(FiscalCouponType.Sale, pos, business, branch, op,
                resolvedLines, payments, null, null, request.FreeText, totalDiscount, totalDiscountLabel, ct,
                exchange: request.Exchange);
        }
        catch (AtkRejectedException rejected)
        {
            // A rejected coupon is already saved with status Dead, so each check is still told
            // about it, using the id and number carried by the exception, before the rejection is
            // rethrown.
            foreach (var ch in checks)
            {
                await ch.SaleIssuedAsync(rejected.CouponId, rejected.CouponNumber, ct);
            }
            throw;
        }
        // Success path: each check is given the issued coupon's id and number.
        foreach (var ch in checks)
        {
            await ch.SaleIssuedAsync(issued.Id, issued.CouponNumber, ct);
        }
        return issued;
    }

    /// <summary>
    /// A price preview. It skips the integrity, licence, onboarding and operator steps, resolves no
    /// payments and never saves, but it prices the lines with the same helpers as SaleAsync.
    /// </summary>
    public async Task<SaleQuoteDto> QuoteAsync(SaleRequest request, CancellationToken ct = default)
    {
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new ArgumentException("At least one line is required.");
        }

        var pos = await ResolvePosAsync(request.PosDeviceId, ct);
        var business = pos.Branch.Business;
        var vatRates = await LoadVatRatesAsync(ct);
        var lines = await ResolveLinesAsync(request.Lines, business.Id, vatRates, business.IsVatPayer, ct);

        // Read before ApplyTotalDiscount, which rewrites the line totals; moving this line after
        // that call would report the subtotal already net of the total discount.
        var subtotal = lines.Sum(l => l.MicroOrFromMinor);
        var (totalDiscount, totalDiscountLabel) = ApplyTotalDiscount(lines, request, vatRates);
        // Groups are built from the discounted lines, so gross and tax match what a real sale
        // would sign. Net is then derived as gross minus tax.
        var groups = BuildTaxGroups(lines);
        var gross = groups.Sum(g => g.GrossMinor);
        var tax = groups.Sum(g => g.TaxMinor);

        return new SaleQuoteDto(
            subtotal,
            totalDiscount,
            totalDiscountLabel,
            gross,
            tax,
            gross - tax,
            lines.Select((l, i) => new SaleQuoteLineDto(
                i,
                l.Name,
                l.VatLetter,
                l.MicroOrFromMinor,
                l.DiscountMicroOrFromMinor,
                l.DiscountLabel)).ToList(),
            groups.Select(g => new CouponTaxGroupDto(g.VatLetter, g.NetMinor, g.TaxMinor)).ToList());
    }

    /// <summary>
    /// Cancels a whole sale. The reason is required, the original must be an accepted or queued
    /// SALE, and it must have no earlier cancel or return. Its lines, payments and total discount
    /// are replayed in full.
    /// </summary>
    public async Task<CouponDto> CancelAsync(CancelRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new ArgumentException("Reason is required.");
        }

        await integrity.EnsureCanIssueAsync(ct);
        license.RequireAllowed();

        EnsureOnboarded();
        var original = await LoadOriginalSaleAsync(request.CouponId, request.CouponNumber, ct);
        await EnsureCanCancelAsync(original, ct);

        var pos = original.PosDevice;
        var business = pos.Branch.Business;
        var branch = pos.Branch;
        var op = await ResolveOperatorAsync(business.Id, request.OperatorId, ct);
        var vatRates = await LoadVatRatesAsync(ct);

        // Full original quantities are used, so FromOriginalLine scales each line by a ratio of 1
        // and the amounts are rebuilt from the stored values.
        var lines = LinesFromOriginal(original.Lines, vatRates);
        // Payments are copied unchanged from the original, so the cancel balances against the same
        // methods and amounts.
        var payments = original.Payments.Select(p => (p.Method, p.AmountMinor)).ToList();
        var after = (followUps ?? []).ToList();

        try
        {
            // The cancel refers to the original by its coupon number, carries the trimmed reason,
            // and has no free text.
            var cancel = await IssueAndSubmitAsync(FiscalCouponType.Cancel, pos, business, branch, op,
                lines, payments, original.CouponNumber, request.Reason.Trim(), null,
                original.TotalDiscountMinor, original.TotalDiscountLabel, ct);
            // Follow-ups are told about the cancel only after the cancel coupon has been issued
            // and saved.
            foreach (var f in after)
            {
                await f.CancelledAsync(original.Id, cancel.Id, cancel.CouponNumber, op.Id, ct);
            }
            return cancel;
        }
        catch (AtkRejectedException rejected)
        {
            // ATK vendosi: nuk ka kupon anulimi (me referencë) — apliko pasojën e anulimit.
            foreach (var f in after)
            {
                await f.CancelledAsync(original.Id, rejected.CouponId, rejected.CouponNumber, op.Id, ct);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns part or all of a sale. Several returns per sale are allowed, each limited to the
    /// quantity not yet returned on each line.
    /// </summary>
    public async Task<CouponDto> ReturnAsync(ReturnRequest request, CancellationToken ct = default)
    {
        EnsureOnboarded();
        await integrity.EnsureCanIssueAsync(ct);
        license.RequireAllowed();
        var original = await LoadOriginalSaleAsync(request.CouponId, request.CouponNumber, ct);
        await EnsureCanReturnAsync(original, ct);

        var pos = original.PosDevice;
        var business = pos.Branch.Business;
        var branch = pos.Branch;
        var op = await ResolveOperatorAsync(business.Id, request.OperatorId, ct);
        var vatRates = await LoadVatRatesAsync(ct);

        // Maps each original LineNo to the quantity still returnable after earlier returns.
        var remaining = await RemainingReturnQtyAsync(original, ct);
        var lines = ResolveReturnLines(original, remaining, request.Lines, vatRates);
        // Recomputed through VAT groups, so the return total matches the signed total of the
        // return coupon.
        var total = TotalMinorOf(lines);
        if (total <= 0)
        {
            throw new InvalidOperationException("Nothing left to return on this coupon.");
        }

        // The original total discount is scaled to the returned share; for example, an original
        // discount of 100 on a total of 1000, with 250 returned, gives round(100 × 250 / 1000) =
        // 25.
        var returnDiscount = ScaleTotalDiscount(original, total);

        var enabledPay = await tillSettings.GetEnabledMethodsAsync(ct);
        var after = (followUps ?? []).ToList();
        var onAccount = 0L;
        // Each follow-up is asked in turn how much of the part still not placed goes back on
        // account. With a total of 1000, a first answer of 300 means the next follow-up is offered
        // 700.
        foreach (var f in after)
        {
            onAccount += await f.ReturnOnAccountAsync(original.Id, total - onAccount, ct);
        }
        // Clamped to [0, total], so a negative or oversized answer cannot produce a negative
        // payment or one that exceeds the total.
        onAccount = Math.Clamp(onAccount, 0L, total);
        List<(PaymentMethod Method, long AmountMinor)> payments;
        // Three cases: everything on account becomes one Other payment; nothing on account gets
        // the till's default method; a mix, such as 300 of 1000, becomes Other 300 plus the
        // default method for 700.
        if (onAccount == total)
        {
            payments = [(PaymentMethod.Other, total)];
        }
        else if (onAccount <= 0)
        {
            // With no payments requested, ResolvePayments picks Cash if it is enabled, otherwise
            // the enabled method with the lowest enum value.
            payments = ResolvePayments(null, total, enabledPay);
        }
        else
        {
            var splitPayments = new List<(PaymentMethod Method, long AmountMinor)> { (PaymentMethod.Other, onAccount) };
            splitPayments.AddRange(ResolvePayments(null, total - onAccount, enabledPay));
            payments = splitPayments;
        }

        try
        {
            // The discount label is passed only when the original had a total discount, so an
            // undiscounted sale never gets a label on its return.
            var returned = await IssueAndSubmitAsync(FiscalCouponType.Return, pos, business, branch, op,
                lines, payments, original.CouponNumber, null, request.FreeText,
                returnDiscount,
                original.TotalDiscountMinor > 0 ? original.TotalDiscountLabel : null, ct,
                exchange: request.Exchange);
            foreach (var f in after)
            {
                await f.ReturnedAsync(original.Id, returned.Id, returned.CouponNumber, onAccount, op.Id, ct);
            }
            return returned;
        }
        catch (AtkRejectedException rejected)
        {
            foreach (var f in after)
            {
                await f.ReturnedAsync(original.Id, rejected.CouponId, rejected.CouponNumber, onAccount, op.Id, ct);
            }
            throw;
        }
    }

    /// <summary>
    /// Registers a sale that was first written on a tax block. It uses the issue time entered by
    /// the user, skips the clock-alignment warnings, and rejects a tax-block number already used in
    /// the same business. No total discount is applied.
    /// </summary>
    public async Task<CouponDto> TaxBlockSaleAsync(TaxBlockSaleRequest request, CancellationToken ct = default)
    {
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new ArgumentException("At least one line is required.");
        }

        await integrity.EnsureCanIssueAsync(ct);
        license.RequireAllowed();
        EnsureOnboarded();

        var code = TaxBlockRules.NormalizeCode(request.TaxBlockCode);
        var blockNo = TaxBlockRules.NormalizeCouponNo(request.TaxBlockCouponNo);
        // The entered local time is parsed in the clock's time zone; the current local time of day
        // is passed along to the parser as well.
        var issuedAt = TaxBlockRules.ParseIssuedAtLocal(request.IssuedAtLocal, clock.TimeZoneId, clock.LocalNow.TimeOfDay);
        var pos = await ResolvePosAsync(request.PosDeviceId, ct);

        // The entered time is checked against the current UTC time before any duplicate lookup or
        // line resolution.
        TaxBlockRules.EnsureIssuedAtAllowed(issuedAt, clock.UtcNow);

        // Это НЕ номер основной кассы — в общей таблице без отдельного типа
        // фискального документа (Coupons.md § 8.2). Уникальность — (Business, Tax-block код, Tax-block номер).
        var dup = await db.Coupons.AnyAsync(
            x => x.BusinessId == pos.Branch.BusinessId && x.TaxBlockCode == code && x.TaxBlockCouponNo == blockNo, ct);
        // The duplicate test is scoped to the business and the normalised code and number, so the
        // same block number may appear under another code.
        if (dup)
        {
            throw new InvalidOperationException("This tax-block coupon number is already registered.");
        }

        var business = pos.Branch.Business;
        var branch = pos.Branch;
        var op = await ResolveOperatorAsync(business.Id, request.OperatorId, ct);
        var vatRates = await LoadVatRatesAsync(ct);

        // No ApplyTotalDiscount call here: tax-block coupons always carry a total discount of 0
        // and no label.
        var resolvedLines = await ResolveLinesAsync(request.Lines, business.Id, vatRates, business.IsVatPayer, ct);
        var total = TotalMinorOf(resolvedLines);
        if (total <= 0)
        {
            throw new ArgumentException("Coupon total after discounts must be > 0.");
        }

        var enabledPay = await tillSettings.GetEnabledMethodsAsync(ct);
        var payments = ResolvePayments(request.Payments, total, enabledPay);
        var freeText = string.IsNullOrWhiteSpace(request.FreeText) ? null : request.FreeText.Trim();

        // The parsed time overrides the issue time, and skipClockAligned suppresses the skew and
        // OS-change warnings. A non-null issue time also disables the monotone check and
        // NoteIssued inside IssueAndSubmitAsync.
        return await IssueAndSubmitAsync(FiscalCouponType.Sale, pos, business, branch, op,
            resolvedLines, payments, null, null, freeText, 0, null, ct,
            issuedAt, skipClockAligned: true, taxBlockCode: code, taxBlockCouponNo: blockNo);
    }

    /// <summary>
    /// Shared issuing path. It gathers clock warnings, numbers the coupon, builds and signs the ATK
    /// payload, and saves everything in one SaveChanges. It then records integrity, ledger and
    /// audit entries, and finally either submits online or queues offline. It returns the DTO, or
    /// throws AtkRejectedException once the coupon is saved as Dead.
    /// </summary>
    private async Task<CouponDto> IssueAndSubmitAsync(
        FiscalCouponType type, PosDevice pos, Business business, Branch branch, Operator op,
        IReadOnlyList<ResolvedLine> resolvedLines,
        IReadOnlyList<(PaymentMethod Method, long AmountMinor)> payments,
        ulong? referenceCouponNumber, string? cancelReason, string? freeText,
        long totalDiscountMinor, string? totalDiscountLabel,
        CancellationToken ct,
        DateTimeOffset? issuedAtOverride = null, bool skipClockAligned = false,
        string? taxBlockCode = null, int? taxBlockCouponNo = null, bool exchange = false)
    {
        // createdAt is always the real current time, while issuedAt is the override when one is
        // given; only issuedAt goes into the signed Time and the numbering.
        var createdAt = clock.UtcNow;
        var issuedAt = issuedAtOverride ?? createdAt;
        var unixTime = clock.ToUnixSeconds(issuedAt);

        // Warnings are gathered before the save but written as audit rows only after it, so the
        // coupon already exists when they are recorded.
        var clockWarnings = new List<(string Action, string Details, string Message)>();
        if (!skipClockAligned)
        {
            NoteClockSkew(clockWarnings);
            NoteOsClockChanged(clockWarnings);
        }
        // Runs only for coupons issued now; a back-dated tax-block coupon would usually be earlier
        // than the POS's latest coupon and would always trip this check.
        if (issuedAtOverride == null)
        {
            await NoteClockNotMonotoneAsync(pos.Id, issuedAt, clockWarnings, ct);
        }

        // The first non-empty message is shown to the caller; a PreviousCouponAhead warning has an
        // empty message, so it is audited but never shown.
        string? clockWarning = clockWarnings.Select(w => w.Message).FirstOrDefault(m => !string.IsNullOrEmpty(m));

        CouponDto WithClockWarning(Coupon issued) =>
            clockWarning != null ? ToDto(issued) with { ClockWarning = clockWarning } : ToDto(issued);

        // The ledger is told whether any outbox item is still Pending or Failed before a number is
        // allocated; any throw from it stops issuance before anything is saved.
        this.ledger.EnsureCanIssue(await db.OutboxItems.AnyAsync(
            x => x.Status == TelvoBex.Domain.Enums.TransmitStatus.Pending
                 || x.Status == TelvoBex.Domain.Enums.TransmitStatus.Failed, ct));

        // The coupon number, daily number and NUIKF are all derived from rows already stored, so
        // they are fixed before the entity is built.
        var couponNumber = await NextCouponNumberAsync(business.Id, branch, pos, ct);
        var dailyNumber = await NextDailyNumberAsync(pos.Id, issuedAt, ct);
        var nuikf = await NewUniqueNuikfAsync(ct);

        // Totals come from the VAT groups: gross is the sum of group gross values, tax the sum of
        // group taxes, and net is the difference between the two.
        var groups = BuildTaxGroups(resolvedLines);
        var total = groups.Sum(g => g.GrossMinor);
        var totalTax = groups.Sum(g => g.TaxMinor);
        var totalNoTax = total - totalTax;

        // A POS without ApplicationId throws here, before anything is saved. A missing reference
        // is sent as 0, and the signed total discount is derived from the coupon-level discount
        // together with every line's micro discount.
        var atkCoupon = BuildPosCoupon(business.Nui, couponNumber, branch.AtkBranchId, LocationOf(branch), op.Code,
            pos.AtkPosId, pos.ApplicationId ?? throw new InvalidOperationException("POS has no ApplicationId — complete onboarding."),
            nuikf, unixTime, resolvedLines, payments, groups, total, totalTax, totalNoTax, type, referenceCouponNumber ?? 0,
            FiscalMoney.AtkTotalDiscountMinor(totalDiscountMinor,
                resolvedLines.Select(l => l.DiscountMicroOrFromMinor)));

        // The citizen coupon and its QR are derived from the same PosCoupon that is signed, so the
        // printed QR and the submitted payload describe the same coupon.
        var citizenCoupon = FiscalCouponCodec.ToCitizenCoupon(atkCoupon);
        // The encoded payload and its signature are kept on the entity; the online submit below
        // sends exactly these two strings.
        var (posCouponBase64, signatureBase64) = FiscalCouponCodec.SignPosCoupon(atkCoupon, signer);
        var qr = FiscalCouponCodec.BuildCitizenQr(citizenCoupon, signer);

        // Every new coupon starts as Pending and not offline; the transmission branches below move
        // it to Sent, Dead or offline Pending.
        var entity = new Coupon
        {
            BusinessId = business.Id,
            BranchId = branch.Id,
            PosDeviceId = pos.Id,
            OperatorId = op.Id,
            CouponNumber = couponNumber,
            DailyNumber = dailyNumber,
            Nuikf = nuikf,
            Type = type,
            ReferenceCouponNumber = referenceCouponNumber,
            CancelReason = cancelReason,
            IssuedAtUnix = atkCoupon.Time,
            IssuedAt = issuedAt,
            TotalMinor = total,
            TotalTaxMinor = totalTax,
            TotalNoTaxMinor = totalNoTax,
            TotalDiscountMinor = totalDiscountMinor,
            TotalDiscountLabel = string.IsNullOrWhiteSpace(totalDiscountLabel) ? null : totalDiscountLabel.Trim(),
            IsOffline = false,
            IsExchange = exchange,
            TransmitStatus = TelvoBex.Domain.Enums.TransmitStatus.Pending,
            FreeText = string.IsNullOrWhiteSpace(freeText) ? null : freeText.Trim(),
            TaxBlockCode = taxBlockCode,
            TaxBlockCouponNo = taxBlockCouponNo,
            IssuedAsVatPayer = business.IsVatPayer,
            IssuedVatNumber = business.IsVatPayer ? business.VatNumber : null,
            QrPayload = qr,
            PosCouponBase64 = posCouponBase64,
            SignatureBase64 = signatureBase64,
            CreatedAt = createdAt,
        };

        // Only lines with LineNo 0 (new sale lines) get consecutive numbers 1, 2, 3 and so on.
        // Cancel and return lines keep their original numbers, which is how
        // RemainingReturnQtyAsync matches returned lines to sale lines.
        int lineNo = 1;
        foreach (var l in resolvedLines)
        {
            entity.Lines.Add(new CouponLine
            {
                LineNo = l.LineNo > 0 ? l.LineNo : lineNo++,
                Name = l.Name,
                UnitCode = l.UnitCode,
                Quantity = l.Quantity,
                UnitPriceMinor = l.UnitPriceMinor,
                LineTotalMinor = l.LineTotalMinor,
                LineTotalMicro = l.MicroOrFromMinor,
                VatLetter = l.VatLetter,
                CategoryCode = l.CategoryCode,
                ArticleId = l.ArticleId,
                DiscountLabel = l.DiscountLabel,
                DiscountMinor = l.DiscountMinor,
                DiscountMicro = l.DiscountMicro,
                PromoMicro = l.PromoMicro,
            });
        }

        foreach (var pay in payments)
        {
            entity.Payments.Add(new CouponPayment { Method = pay.Method, AmountMinor = pay.AmountMinor });
        }

        foreach (var g in groups)
        {
            entity.TaxGroups.Add(new CouponTaxGroup
            {
                VatLetter = g.VatLetter,
                TotalForTaxMinor = g.NetMinor,
                TotalTaxMinor = g.TaxMinor,
            });
        }

        // The navigation properties are set to the already-loaded objects before Add, so the
        // tracked coupon carries its operator, POS and branch.
        entity.Operator = op;
        entity.PosDevice = pos;
        entity.Branch = branch;
        this.db.Coupons.Add(entity);

        // The audit payload is built once and reused for both the audit row and the ledger entry.
        var payload = AuditCouponPayload.From(entity, this.clock);
        // Tax-block coupons are audited under one fixed action; the others use the coupon type in
        // the action name. The entity's Id is read after Add.
        this.db.AuditLogs.Add(new AuditLog
        {
            OperatorId = op.Id,
            Action = taxBlockCode == null ? $"Coupon.{type}" : "Coupon.TaxBlock",
            EntityType = "Coupon",
            EntityId = entity.Id.ToString(),
            Details = payload,
            At = createdAt,
        });

        // The first save commits the coupon, its lines, payments, tax groups and audit row
        // together. From this point the coupon exists whatever happens during transmission.
        await db.SaveChangesAsync(ct);

        // Once the coupon is committed, caller cancellation is dropped, so the integrity record,
        // ledger entry, warnings and transmission state are not cut off halfway.
        ct = CancellationToken.None;
        await this.integrity.RecordIssuedAsync(entity, ct);

        // A ledger failure does not undo or block the coupon; it only adds an audit row below.
        var ledgerWrite = this.ledger.AppendCoupon(entity, payload);
        // Audited when the primary write failed, or when a secondary is configured and its write
        // failed; the action name tells which of the two failed.
        if (!ledgerWrite.PrimaryOk
            || (ledgerWrite.SecondaryConfigured && !ledgerWrite.SecondaryOk))
        {
            this.db.AuditLogs.Add(new AuditLog
            {
                OperatorId = op.Id,
                Action = ledgerWrite.PrimaryOk ? "Ledger.SecondaryWriteFailed" : "Ledger.WriteFailed",
                EntityType = "Coupon",
                EntityId = entity.Id.ToString(),
                Details = $"coupon={couponNumber}|error={Truncate(ledgerWrite.Error, 300)}",
                At = createdAt,
            });
            await this.db.SaveChangesAsync(ct);
        }

        // Each gathered clock warning becomes its own audit row that points at the saved coupon.
        if (clockWarnings.Count > 0)
        {
            foreach (var (action, details, _) in clockWarnings)
            {
                this.db.AuditLogs.Add(new AuditLog
                {
                    OperatorId = op.Id,
                    Action = action,
                    EntityType = "Coupon",
                    EntityId = entity.Id.ToString(),
                    Details = $"coupon={couponNumber}|{details}",
                    At = createdAt,
                });
            }
            await db.SaveChangesAsync(ct);
        }

        // The issue time is reported to the clock sync only when it is the real current time, not
        // a back-dated tax-block time.
        if (issuedAtOverride == null)
        {
            this.siatkClock.NoteIssued(issuedAt);
        }

        // The finally block pushes to the cloud mirror on every exit, including the
        // forced-offline, queued and rejected paths.
        try
        {
            // Forced offline queues every coupon without contacting ATK and records an outage.
            if (this.runtime.ForceOffline)
            {
                QueueOffline(entity, "ATK forced offline (development).");
                await db.SaveChangesAsync(ct);
                await this.outages.NoteUnreachableAsync("ATK forced offline (development).", "Forced", ct);
                return WithClockWarning(entity);
            }

            // Submission is first-in, first-out: if older coupons are still Pending or Failed, the
            // outbox is drained first, and this coupon goes straight to ATK only if nothing is
            // left pending.
            bool queueBehind = await db.OutboxItems.AnyAsync(
                x => x.Status == TelvoBex.Domain.Enums.TransmitStatus.Pending
                     || x.Status == TelvoBex.Domain.Enums.TransmitStatus.Failed, ct);
            if (queueBehind)
            {
                queueBehind = !await TryDrainOutboxNowAsync(ct);
            }

            // The coupon is queued behind the backlog, and the outbox worker is signalled after
            // the save.
            if (queueBehind)
            {
                QueueOffline(entity, "Në radhë pas kuponëve të pa-dërguar (FIFO).");
                await db.SaveChangesAsync(ct);
                outboxSignal.Notify();
                return WithClockWarning(entity);
            }

            // Counts the online attempt before the call, so QueueOffline keeps Attempts at 1 if
            // this attempt turns out to be transient.
            entity.TransmitAttempts = 1;

            AtkApiResult<AtkPosCouponResponse> result;
            try
            {
                result = await atk.SubmitPosCouponAsync(new AtkPosCouponRequest
                {
                    Details = posCouponBase64,
                    Signature = signatureBase64,
                }, ct);
            }
            catch (Exception ex)
            {
                // Exceptions are folded into a failed result with status code 0 and a described
                // error, so they go through the same transient-or-rejected decision below.
                result = new AtkApiResult<AtkPosCouponResponse>(false, 0, null, AtkAvailability.Describe(ex), null);
            }

            if (result.Ok)
            {
                entity.TransmitStatus = TelvoBex.Domain.Enums.TransmitStatus.Sent;
                entity.TransmittedAt = clock.UtcNow;
                entity.AtkTransactionId = result.Data?.TryTransactionId();
                entity.AtkMessage = result.Data?.Message;
                entity.LastTransmitError = null;
                await db.SaveChangesAsync(ct);
                // The transmit entry goes to the ledger only after the Sent status is saved.
                this.ledger.AppendTransmit(entity);
                await this.outages.NoteRestoredAsync(ct);
                return WithClockWarning(entity);
            }

            // A transient status queues the coupon for a later retry and records the outage with
            // the reason shown.
            if (AtkAvailability.IsTransient(result.StatusCode))
            {
                // The error or raw body is trimmed and cut to 500 characters; when both are blank,
                // a fixed message is used instead.
                var reason = Truncate(result.Error ?? result.RawBody, 500) ?? "ATK i paarritshëm.";
                QueueOffline(entity, reason);
                await db.SaveChangesAsync(ct);
                await this.outages.NoteUnreachableAsync(reason, "Internet", ct);
                return WithClockWarning(entity);
            }

            // Any other failure is a definite rejection. The coupon stays stored as Dead, and the
            // outage is marked restored because ATK did answer.
            entity.TransmitStatus = TelvoBex.Domain.Enums.TransmitStatus.Dead;
            entity.LastTransmitError = Truncate(result.Error ?? result.RawBody, 500);
            await db.SaveChangesAsync(ct);
            await this.outages.NoteRestoredAsync(ct);
            // The exception carries the saved coupon's id and number, which SaleAsync, CancelAsync
            // and ReturnAsync pass on to their hooks.
            throw new AtkRejectedException(
                entity.Id,
                entity.CouponNumber,
                result.StatusCode,
                entity.LastTransmitError,
                $"ATK rejected {type} ({result.StatusCode}): {entity.LastTransmitError}");
        }
        finally
        {
            await TryPushCloudAsync(ct);
        }
    }

    /// <summary>
    /// Gives the outbox flush at most 6 seconds, linked to the caller's token. It returns true only
    /// if nothing is still pending, and any timeout or failure counts as not drained.
    /// </summary>
    private async Task<bool> TryDrainOutboxNowAsync(CancellationToken ct)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            var drained = await outbox.FlushAsync(bounded.Token);
            return drained.StillPending == 0;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            logger.LogInformation("Outbox drain before a new coupon timed out; the coupon joins the queue.");
            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Outbox drain before a new coupon failed; the coupon joins the queue.");
            return false;
        }
    }

    /// <summary>
    /// Best-effort mirror push limited to 3 seconds. Its failures and timeouts are logged and
    /// swallowed, so they never change the result of issuing.
    /// </summary>
    private async Task TryPushCloudAsync(CancellationToken ct)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await cloudCoupons.PushPendingAsync(bounded.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            logger.LogInformation("CouponMirror push is slow; heartbeat will retry.");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "CouponMirror push failed; heartbeat will retry.");
        }
    }

    /// <summary>
    /// Marks the coupon offline Pending and adds an outbox item and an audit row, all on the
    /// tracked context. It does not save; every caller runs SaveChanges right after.
    /// </summary>
    private void QueueOffline(Coupon entity, string error)
    {
        entity.IsOffline = true;
        entity.TransmitStatus = TelvoBex.Domain.Enums.TransmitStatus.Pending;
        entity.LastTransmitError = error;
        // At least one attempt is always recorded; the online path has already set it to 1 before
        // a transient failure.
        if (entity.TransmitAttempts == 0)
        {
            entity.TransmitAttempts = 1;
        }
        // The outbox item copies the attempt count and error from the coupon and takes the
        // coupon's issue time as its creation time.
        db.OutboxItems.Add(new OutboxItem
        {
            CouponId = entity.Id,
            Status = TelvoBex.Domain.Enums.TransmitStatus.Pending,
            Attempts = entity.TransmitAttempts,
            CreatedAt = entity.IssuedAt,
            LastError = error,
        });
        this.db.AuditLogs.Add(new AuditLog
        {
            OperatorId = entity.OperatorId,
            Action = "Coupon.OfflineQueued",
            EntityType = "Coupon",
            EntityId = entity.Id.ToString(),
            Details = AuditCouponPayload.From(entity, this.clock) + "|offlineArsye=" + error,
            At = entity.IssuedAt,
        });
        logger.LogWarning("Coupon {CouponNumber} ({Type}) queued offline: {Reason}",
            entity.CouponNumber, entity.Type, error);
    }

    /// <summary>
    /// Read-only fetch with lines, payments and tax groups; returns null when no coupon has the id.
    /// </summary>
    public async Task<CouponDto?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var c = await db.Coupons.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        return c == null ? null : ToDto(c);
    }

    /// <summary>
    /// take is clamped to 1–300, so 0 becomes 1 and 1000 becomes 300; coupons are returned newest
    /// first by signed issue time.
    /// </summary>
    public async Task<IReadOnlyList<CouponDto>> ListAsync(int take = 20, CancellationToken ct = default)
    {
        take = Math.Clamp(take, 1, 300);
        var list = await db.Coupons.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups)
            .OrderByDescending(x => x.IssuedAtUnix)
            .Take(take)
            .ToListAsync(ct);
        return list.Select(ToDto).ToList();
    }

    /// <summary>
    /// Same shape as ListAsync but limited to coupons that have a tax-block code.
    /// </summary>
    public async Task<IReadOnlyList<CouponDto>> ListTaxBlockAsync(int take = 50, CancellationToken ct = default)
    {
        take = Math.Clamp(take, 1, 300);
        var list = await db.Coupons.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups)
            .Where(x => x.TaxBlockCode != null)
            .OrderByDescending(x => x.IssuedAtUnix)
            .Take(take)
            .ToListAsync(ct);
        return list.Select(ToDto).ToList();
    }

    /// <summary>
    /// Loads the sale to cancel or return, tracked and with PosDevice, Branch and Business, because
    /// those objects are reused as the POS and business of the new coupon. The id wins when both
    /// keys are given, and a number of 0 counts as absent.
    /// </summary>
    private async Task<Coupon> LoadOriginalSaleAsync(Guid? couponId, ulong? couponNumber, CancellationToken ct)
    {
        if (couponId == null && (couponNumber == null || couponNumber == 0))
        {
            throw new ArgumentException("CouponId or CouponNumber is required.");
        }

        var query = db.Coupons
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups)
            .Include(x => x.PosDevice)
                .ThenInclude(p => p.Branch)
                    .ThenInclude(b => b.Business)
            .AsQueryable();

        var original = couponId != null
            ? await query.FirstOrDefaultAsync(x => x.Id == couponId.Value, ct)
            : await query.FirstOrDefaultAsync(x => x.CouponNumber == couponNumber!.Value, ct);

        if (original == null)
        {
            throw new InvalidOperationException("Original coupon not found.");
        }

        // Only SALE coupons qualify, so a cancel or return can never refer to another cancel or
        // return.
        if (original.Type != FiscalCouponType.Sale)
        {
            throw new InvalidOperationException("Only a SALE coupon can be cancelled or returned.");
        }

        // Accepted by ATK: usable. Next, an offline coupon that is not Dead is still waiting in
        // the queue and is usable too; everything else, such as a Dead online coupon, is refused.
        if (original.TransmitStatus == TelvoBex.Domain.Enums.TransmitStatus.Sent)
        {
            return original;
        }

        if (original.IsOffline && original.TransmitStatus != TelvoBex.Domain.Enums.TransmitStatus.Dead)
        {
            return original;
        }

        throw new InvalidOperationException("Original coupon was not accepted by ATK.");
    }

    /// <summary>
    /// A single query fetches the types of every cancel or return that refers to this sale's
    /// number. An existing cancel is reported before an existing return.
    /// </summary>
    private async Task EnsureCanCancelAsync(Coupon original, CancellationToken ct)
    {
        var existing = await db.Coupons
            .AsNoTracking()
            .Where(x => x.ReferenceCouponNumber == original.CouponNumber &&
                        (x.Type == FiscalCouponType.Cancel || x.Type == FiscalCouponType.Return))
            .Select(x => x.Type)
            .ToListAsync(ct);

        if (existing.Contains(FiscalCouponType.Cancel))
        {
            throw new InvalidOperationException("This SALE is already cancelled.");
        }

        if (existing.Contains(FiscalCouponType.Return))
        {
            throw new InvalidOperationException("This SALE already has a return — cancel is not allowed.");
        }
    }

    /// <summary>
    /// Only a cancel blocks a return; earlier returns are allowed and are limited later by the
    /// remaining quantities.
    /// </summary>
    private async Task EnsureCanReturnAsync(Coupon original, CancellationToken ct)
    {
        if (await db.Coupons.AnyAsync(
                x => x.ReferenceCouponNumber == original.CouponNumber && x.Type == FiscalCouponType.Cancel, ct))
        {
            throw new InvalidOperationException("This SALE is cancelled — cannot return.");
        }
    }

    /// <summary>
    /// Starts from each original line's quantity keyed by LineNo and subtracts every earlier return
    /// line with the same LineNo. For example, 5 sold with returns of 2 and 1 leaves 2. Return
    /// lines whose number is not on the original are ignored.
    /// </summary>
    private async Task<Dictionary<int, float>> RemainingReturnQtyAsync(Coupon original, CancellationToken ct)
    {
        var remaining = original.Lines.ToDictionary(x => x.LineNo, x => x.Quantity);
        var returns = await db.Coupons
            .AsNoTracking()
            .Include(x => x.Lines)
            .Where(x => x.ReferenceCouponNumber == original.CouponNumber && x.Type == FiscalCouponType.Return)
            .ToListAsync(ct);

        foreach (var ret in returns)
        {
            foreach (var line in ret.Lines)
            {
                if (remaining.ContainsKey(line.LineNo))
                {
                    remaining[line.LineNo] -= line.Quantity;
                }
            }
        }

        return remaining;
    }

    /// <summary>
    /// A null request returns everything still returnable; an empty list is refused. Each pick is
    /// turned into a scaled line by FromOriginalLine.
    /// </summary>
    private static List<ResolvedLine> ResolveReturnLines(
        Coupon original,
        IReadOnlyDictionary<int, float> remaining,
        IReadOnlyList<ReturnLineRequest>? requested,
        IReadOnlyDictionary<string, VatRate> vatRates)
    {
        IEnumerable<(CouponLine Line, float Qty)> picks;
        if (requested == null)
        {
            // The 0.0001 threshold treats float residue left by earlier subtractions as fully
            // returned.
            picks = original.Lines
                .Where(x => remaining.GetValueOrDefault(x.LineNo) > 0.0001f)
                .Select(x => (x, remaining[x.LineNo]));
        }
        else
        {
            if (requested.Count == 0)
            {
                throw new ArgumentException("Select at least one item quantity to return.");
            }

            // The projection is lazy, so these validation exceptions are raised when the picks are
            // enumerated by the OrderBy below.
            picks = requested.Select(r =>
            {
                var orig = original.Lines.FirstOrDefault(x => x.LineNo == r.LineNo)
                    ?? throw new ArgumentException($"Line {r.LineNo} is not on the original coupon.");
                if (r.Quantity <= 0f)
                {
                    throw new ArgumentException("Return quantity must be > 0.");
                }

                var rem = remaining.GetValueOrDefault(orig.LineNo);
                // The same 0.0001 tolerance lets a request match a remaining quantity that float
                // subtraction has left slightly under its true value.
                if (r.Quantity > rem + 0.0001f)
                {
                    throw new ArgumentException($"Return quantity {r.Quantity} exceeds remaining {rem} on line {orig.LineNo}.");
                }

                return (orig, r.Quantity);
            });
        }

        // Ordered by LineNo, as the cancel path does: the signed items are paired with the stored
        // lines in that order.
        var resolved = picks.OrderBy(p => p.Line.LineNo).Select(p => FromOriginalLine(p.Line, p.Qty, vatRates)).ToList();

        // Reached when nothing was requested and every line is already fully returned.
        if (resolved.Count == 0)
        {
            throw new InvalidOperationException("Nothing left to return on this coupon.");
        }

        return resolved;
    }

    /// <summary>
    /// Replays all lines at their full quantity in LineNo order; used by the cancel path.
    /// </summary>
    private static List<ResolvedLine> LinesFromOriginal(IEnumerable<CouponLine> lines, IReadOnlyDictionary<string, VatRate> vatRates)
    {
        return lines.OrderBy(x => x.LineNo)
            .Select(x => FromOriginalLine(x, x.Quantity, vatRates))
            .ToList();
    }

    /// <summary>
    /// Rebuilds a stored line for a cancel or return by scaling the total, discount and promo by
    /// quantity / original quantity. For example, returning 1 of 4 gives a ratio of 0.25, so a
    /// micro total of 2,000,000 becomes 500,000. The unit price is kept, and the rate is looked up
    /// among the currently active VAT rates.
    /// </summary>
    private static ResolvedLine FromOriginalLine(CouponLine line, float quantity, IReadOnlyDictionary<string, VatRate> vatRates)
    {
        if (!vatRates.TryGetValue(line.VatLetter, out var rate))
        {
            throw new InvalidOperationException($"VatLetter '{line.VatLetter}' is invalid.");
        }

        decimal lineRatio = (decimal)quantity / (decimal)line.Quantity;
        // The stored micro total is used when positive; otherwise the minor total is converted to
        // micro before scaling. Midpoints round away from zero.
        long lineTotalMicro = (long)decimal.Round(
            (decimal)(line.LineTotalMicro > 0 ? line.LineTotalMicro : FiscalMoney.MicroFromMinor(line.LineTotalMinor)) * lineRatio,
            MidpointRounding.AwayFromZero);
        long lineTotalMinor = FiscalMoney.MinorFromMicro(lineTotalMicro);
        long lineDiscountMinor = (long)decimal.Round(line.DiscountMinor * lineRatio, MidpointRounding.AwayFromZero);
        // Any non-zero micro discount, whether a discount or a surcharge, is used as stored; only
        // 0 falls back to the minor value.
        long lineDiscountMicro = (long)decimal.Round(
            (decimal)(line.DiscountMicro != 0 ? line.DiscountMicro : FiscalMoney.MicroFromMinor(line.DiscountMinor)) * lineRatio,
            MidpointRounding.AwayFromZero);
        long linePromoMicro = (long)decimal.Round((decimal)line.PromoMicro * lineRatio, MidpointRounding.AwayFromZero);

        // VAT is split again on the scaled minor total rather than being scaled from the stored
        // net and tax.
        var (net, tax) = FiscalMoney.SplitInclusiveVat(lineTotalMinor, rate.RatePercent);

        return new ResolvedLine(
            line.ArticleId,
            line.Name,
            line.UnitCode,
            quantity,
            line.UnitPriceMinor,
            lineTotalMinor,
            line.VatLetter,
            line.CategoryCode ?? "TT",
            net,
            tax,
            line.LineNo,
            line.DiscountLabel,
            lineDiscountMinor,
            lineTotalMicro,
            rate.RatePercent,
            lineDiscountMicro,
            linePromoMicro);
    }

    /// <summary>
    /// Issuing requires a private key, a certificate, readable metadata and a ready signer; each
    /// missing piece throws before any data is read.
    /// </summary>
    private void EnsureOnboarded()
    {
        if (!keys.HasPrivateKey || !keys.HasCertificate || keys.ReadMetadata() == null)
        {
            throw new InvalidOperationException("POS is not onboarded. Complete PKI first.");
        }

        if (!signer.IsReady)
        {
            throw new InvalidOperationException("Fiscal signer is not ready.");
        }
    }

    /// <summary>
    /// Only active devices are considered. An explicit id must match; otherwise the device matching
    /// the key metadata's POS id and ApplicationId is used. Failing that, the only active device is
    /// taken, and zero or several active devices throw.
    /// </summary>
    private async Task<PosDevice> ResolvePosAsync(Guid? posDeviceId, CancellationToken ct)
    {
        var query = db.PosDevices
            .Include(x => x.Branch)
                .ThenInclude(b => b.Business)
            .Where(x => x.IsActive);

        if (posDeviceId != null)
        {
            var id = posDeviceId.Value;
            return await query.FirstOrDefaultAsync(x => x.Id == id, ct)
                ?? throw new InvalidOperationException("POS device not found.");
        }

        var meta = keys.ReadMetadata();
        if (meta != null)
        {
            var byAtk = await query
                .FirstOrDefaultAsync(x => x.AtkPosId == meta.PosId && x.ApplicationId == meta.ApplicationId, ct);
            if (byAtk != null)
            {
                return byAtk;
            }
        }

        var all = await query.ToListAsync(ct);
        if (all.Count == 1)
        {
            return all[0];
        }

        if (all.Count == 0)
        {
            throw new InvalidOperationException("No active POS device. Complete onboarding first.");
        }

        throw new InvalidOperationException("Multiple POS devices — provide PosDeviceId.");
    }

    /// <summary>
    /// A missing operator id throws UnauthorizedAccessException, while an id that is unknown,
    /// inactive or from another business throws "not found".
    /// </summary>
    private async Task<Operator> ResolveOperatorAsync(Guid businessId, Guid? operatorId, CancellationToken ct)
    {
        var id = operatorId ?? throw new UnauthorizedAccessException("Operator session required.");
        return await db.Operators
            .FirstOrDefaultAsync(x => x.Id == id && x.BusinessId == businessId && x.IsActive, ct)
            ?? throw new InvalidOperationException("Operator not found.");
    }

    /// <summary>
    /// Active rates only, keyed by letter with case ignored; two active rows whose letters differ
    /// only in case make ToDictionary throw.
    /// </summary>
    private async Task<Dictionary<string, VatRate>> LoadVatRatesAsync(CancellationToken ct)
    {
        var rows = await db.VatRates.AsNoTracking()
            .Where(x => x.IsActive)
            .ToListAsync(ct);
        return rows.ToDictionary(x => x.Letter, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns request lines into priced lines in the same order, with one article query per article
    /// line. Every line gets LineNo 0, so IssueAndSubmitAsync numbers them.
    /// </summary>
    private async Task<List<ResolvedLine>> ResolveLinesAsync(
        IReadOnlyList<SaleLineRequest> lines,
        Guid businessId,
        IReadOnlyDictionary<string, VatRate> vatRates,
        bool isVatPayer,
        CancellationToken ct)
    {
        var result = new List<ResolvedLine>(lines.Count);

        foreach (var line in lines)
        {
            if (line.Quantity <= 0)
            {
                throw new ArgumentException("Quantity must be > 0.");
            }

            string name;
            long unitPriceMinor;
            string vatLetter;
            string unitCode;
            string categoryCode;
            Guid? articleId = null;
            Article? article = null;

            // Article lines take name, price, VAT letter, unit and category from the article,
            // which must belong to the business, be active, and not be waiting for VAT
            // confirmation.
            if (line.ArticleId != null)
            {
                var artId = line.ArticleId.Value;
                article = await db.Articles.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == artId && x.BusinessId == businessId, ct)
                    ?? throw new InvalidOperationException($"Article {artId} not found.");
                if (!article.IsActive)
                {
                    throw new InvalidOperationException($"Article '{article.Name}' is inactive.");
                }
                if (article.VatLetterPending)
                {
                    throw new InvalidOperationException(
                        $"Artikulli '{article.Name}' pret normën e TVSH-së: biznesi u regjistrua në TVSH. " +
                        "Admin-i duhet ta konfirmojë me butonin “Konfirmo normat” te njoftimi lart.");
                }

                name = article.Name;
                // A line included in a menu is priced at 0, while its article still supplies the
                // name and VAT data.
                unitPriceMinor = line.Included ? 0L : article.UnitPriceMinor;
                vatLetter = article.VatLetter;
                unitCode = article.UnitCode;
                categoryCode = article.CategoryCode;
                articleId = article.Id;
            }
            else
            {
                // Free-form lines must not be marked as included and must give a name and a
                // non-negative unit price.
                if (line.Included)
                {
                    throw new ArgumentException("A line included in a menu needs its article.");
                }
                if (string.IsNullOrWhiteSpace(line.Name))
                {
                    throw new ArgumentException("Line Name is required when ArticleId is omitted.");
                }
                if (line.UnitPriceMinor == null)
                {
                    throw new ArgumentException("UnitPriceMinor is required when ArticleId is omitted.");
                }
                if (line.UnitPriceMinor < 0)
                {
                    throw new ArgumentException("UnitPriceMinor must be >= 0.");
                }

                name = line.Name.Trim();
                unitPriceMinor = line.UnitPriceMinor!.Value;
                // Blank fields get defaults: the VAT letter follows the payer status, the unit
                // becomes EA and the category TT; values that are given are trimmed and
                // upper-cased.
                vatLetter = string.IsNullOrWhiteSpace(line.VatLetter)
                    ? VatLetterRules.DefaultLetter(isVatPayer)
                    : line.VatLetter.Trim().ToUpperInvariant();
                unitCode = string.IsNullOrWhiteSpace(line.UnitCode) ? "EA" : line.UnitCode.Trim().ToUpperInvariant();
                categoryCode = string.IsNullOrWhiteSpace(line.CategoryCode) ? "TT" : line.CategoryCode.Trim().ToUpperInvariant();
            }

            // The letter must be an active rate and must also be allowed for the business's
            // VAT-payer status.
            if (!vatRates.TryGetValue(vatLetter, out var rate))
            {
                throw new ArgumentException($"VatLetter '{vatLetter}' is invalid.");
            }

            if (!VatLetterRules.IsAllowed(isVatPayer, vatLetter))
            {
                throw new ArgumentException(VatLetterRules.RejectMessage(vatLetter));
            }

            var lineTotalMicro = FiscalMoney.LineTotalMicro(unitPriceMinor, line.Quantity);
            // Promotions are looked up only for article lines that are not included, using the
            // current local time.
            var promo = article != null && !line.Included
                ? TelvoBex.Application.Catalog.ArticlePromo.TryLineDiscountMicro(article, line.Quantity, clock.LocalNow)
                : null;

            string? discountLabel = null;
            long adjustmentMicro = 0L;
            // Included lines may not carry any discount or surcharge field, in either percent or
            // amount form.
            if (line.Included)
            {
                if (line.DiscountPercent != null || line.DiscountAmountMinor != null
                    || line.DiscountAmountMicro != null || line.SurchargePercent != null
                    || line.SurchargeAmountMinor != null || line.SurchargeAmountMicro != null)
                {
                    throw new ArgumentException(
                        $"'{name}' is included in a menu: it takes no ulje or rritje.");
                }
            }
            else
            {
                (discountLabel, adjustmentMicro) =
                    LineAdjustment.ResolveMicro(lineTotalMicro, promo, line);
            }

            long adjustedMicro = lineTotalMicro + adjustmentMicro;
            // Included lines are exempt because their price is 0 by design; every other line must
            // stay above 0 after adjustment.
            if (adjustedMicro <= 0 && !line.Included)
            {
                throw new ArgumentException(
                    $"Line '{name}' total after ulje/rritje must be > 0.");
            }

            long lineTotalMinor = FiscalMoney.MinorFromMicro(adjustedMicro);
            var (net, tax) = FiscalMoney.SplitInclusiveVat(lineTotalMinor, rate.RatePercent);

            // The adjustment is stored twice, rounded to minor as DiscountMinor and exact as
            // DiscountMicro; PromoMicro is the promo's second value, or 0 when there is no promo.
            result.Add(new ResolvedLine(
                articleId,
                name,
                unitCode,
                line.Quantity,
                unitPriceMinor,
                lineTotalMinor,
                vatLetter,
                categoryCode,
                net,
                tax,
                0,
                discountLabel,
                FiscalMoney.MinorFromMicro(adjustmentMicro),
                adjustedMicro,
                rate.RatePercent,
                adjustmentMicro,
                promo?.Item2 ?? 0L));
        }

        return result;
    }

    /// <summary>
    /// Spreads a coupon-wide discount over the lines in micro units, proportionally to each line's
    /// total. The last positive line takes the remainder, so the shares add up exactly. For
    /// example, lines of 1000 and 2000 with a discount of 300 get 100 and 200.
    /// </summary>
    private static (long discount, string? label) ApplyTotalDiscount(
        List<ResolvedLine> lines, SaleRequest request, IReadOnlyDictionary<string, VatRate> vatRates)
    {
        // A percent cannot be combined with either amount field. When both amount fields are
        // given, the micro amount wins because it is tested first.
        if (request.TotalDiscountPercent != null &&
            (request.TotalDiscountAmountMinor != null || request.TotalDiscountAmountMicro != null))
        {
            throw new ArgumentException("Use either TotalDiscountPercent or TotalDiscountAmountMinor, not both.");
        }

        var subtotal = lines.Sum(x => x.MicroOrFromMinor);
        string? label;
        long totalDiscount;

        if (request.TotalDiscountPercent is decimal pct)
        {
            if (pct == 0)
            {
                return (0, null);
            }

            totalDiscount = FiscalMoney.DiscountFromPercent(subtotal, pct);
            label = $"ULJE {FiscalMoney.FormatPercent(pct)}%";
        }
        else if (request.TotalDiscountAmountMicro is long micro)
        {
            if (micro < 0)
            {
                throw new ArgumentException("TotalDiscountAmountMicro must be >= 0.");
            }

            if (micro == 0)
            {
                return (0, null);
            }

            totalDiscount = micro;
            label = "ULJE";
        }
        else if (request.TotalDiscountAmountMinor is long total)
        {
            if (total < 0)
            {
                throw new ArgumentException("TotalDiscountAmountMinor must be >= 0.");
            }

            if (total == 0)
            {
                return (0, null);
            }

            totalDiscount = FiscalMoney.MicroFromMinor(total);
            label = "ULJE";
        }
        else
        {
            return (0, null);
        }

        // Catches a percent that yields a non-positive amount, which then means no discount.
        if (totalDiscount <= 0)
        {
            return (0, null);
        }

        // The discount must be strictly below the subtotal, so at least something remains to pay.
        if (totalDiscount >= subtotal)
        {
            throw new ArgumentException("Total discount must be less than the subtotal.");
        }

        long remaining = totalDiscount;
        int lastPositive = lines.FindLastIndex(l => l.MicroOrFromMinor > 0);

        for (int i = 0; i < lines.Count; i++)
        {
            var li = lines[i];
            var lb = li.MicroOrFromMinor;
            if (lb <= 0)
            {
                continue;
            }

            // Non-last lines get round(lineTotal × discount / subtotal); the last positive line
            // takes whatever is still left.
            long share = i == lastPositive
                ? remaining
                : (long)decimal.Round((decimal)lb * totalDiscount / subtotal, MidpointRounding.AwayFromZero);
            // Rounding up could otherwise give away more than is left, and a later line would then
            // go negative.
            if (share > remaining)
            {
                share = remaining;
            }

            remaining -= share;
            var lb2 = lb - share;
            // Any line pushed to zero or below is refused instead of being dropped.
            if (lb2 <= 0)
            {
                throw new ArgumentException("Total discount would zero a line.");
            }

            if (!vatRates.TryGetValue(li.VatLetter, out var rate))
            {
                throw new ArgumentException($"VatLetter '{li.VatLetter}' is invalid.");
            }

            var tmin = FiscalMoney.MinorFromMicro(lb2);
            var (n, t) = FiscalMoney.SplitInclusiveVat(tmin, rate.RatePercent);
            // Each entry is replaced with its discounted total and a fresh VAT split, and the
            // caller's list is changed in place. The per-line discount fields keep only line-level
            // adjustments.
            lines[i] = li with
            {
                LineTotalMinor = tmin,
                LineTotalMicro = lb2,
                NetMinor = n,
                TaxMinor = t,
                RatePercent = rate.RatePercent,
            };
        }

        return (FiscalMoney.MinorFromMicro(totalDiscount), label);
    }

    /// <summary>
    /// The original discount is scaled by returnedTotal / original total. Zero is returned when
    /// there was no discount or the original total is not positive.
    /// </summary>
    private static long ScaleTotalDiscount(Coupon original, long returnedTotal)
    {
        if (original.TotalDiscountMinor <= 0 || original.TotalMinor <= 0)
        {
            return 0;
        }

        return (long)decimal.Round(
            (decimal)original.TotalDiscountMinor * returnedTotal / original.TotalMinor,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Groups lines by VAT letter with case ignored and orders them by letter. Each group's gross
    /// comes from the summed micro totals and is then split with the rate of the group's first
    /// line. Because every line takes its rate from the same dictionary by letter, all lines in a
    /// group share one rate.
    /// </summary>
    private static List<ResolvedTaxGroup> BuildTaxGroups(IReadOnlyList<ResolvedLine> lines)
    {
        return lines
            .GroupBy(x => x.VatLetter, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                long grouped = FiscalMoney.GroupMinorFromMicro(g.Select(x => x.MicroOrFromMinor));
                var (net, tax) = FiscalMoney.SplitInclusiveVat(grouped, g.First().RatePercent);
                return new ResolvedTaxGroup(g.Key.ToUpperInvariant(), net, tax, grouped);
            })
            .ToList();
    }

    /// <summary>
    /// Uses the same grouping as the signed coupon, so validation totals and issued totals cannot
    /// drift apart.
    /// </summary>
    private static long TotalMinorOf(IReadOnlyList<ResolvedLine> lines)
    {
        return BuildTaxGroups(lines).Sum(g => g.GrossMinor);
    }

    /// <summary>
    /// Validates payments against the total. With no payments, the full total goes to Cash if
    /// enabled, otherwise to the lowest enabled method. Each method must be defined, non-default
    /// and enabled; a missing amount means the full total; the amounts must add up exactly to the
    /// total.
    /// </summary>
    private static List<(PaymentMethod Method, long AmountMinor)> ResolvePayments(
        IReadOnlyList<SalePaymentRequest>? payments,
        long total,
        IReadOnlySet<PaymentMethod> enabled)
    {
        if (enabled.Count == 0)
        {
            throw new ArgumentException("Nuk ka mënyrë pagese të aktivizuar.");
        }

        if (payments == null || payments.Count == 0)
        {
            var method = enabled.Contains(PaymentMethod.Cash)
                ? PaymentMethod.Cash
                : enabled.OrderBy(x => (int)x).First();
            return [(method, total)];
        }

        var result = new List<(PaymentMethod Method, long AmountMinor)>(payments.Count);
        foreach (var p in payments)
        {
            if (!Enum.IsDefined(p.Method) || p.Method == default)
            {
                throw new ArgumentException("Payment Method is invalid.");
            }

            if (!enabled.Contains(p.Method))
            {
                throw new ArgumentException("Kjo mënyrë pagese nuk është e aktivizuar.");
            }

            // Because a missing amount counts as the full total, a 600 payment plus one with no
            // amount sums to 1600 on a total of 1000 and is refused.
            var amount = p.AmountMinor ?? total;
            if (amount <= 0)
            {
                throw new ArgumentException("Payment AmountMinor must be > 0.");
            }

            result.Add((p.Method, amount));
        }

        var sum = result.Sum(x => x.AmountMinor);
        if (sum != total)
        {
            throw new ArgumentException($"Payments ({sum}) must equal coupon total ({total}).");
        }

        return result;
    }

    /// <summary>
    /// Maps the resolved data onto the ATK protobuf coupon. Coupon type and payment method are cast
    /// by numeric value, so the local enums must share numbers with the ATK ones. Item totals are
    /// sent in micro units, while payments and tax groups are sent in minor units.
    /// </summary>
    private static global::Atk.PosCoupon BuildPosCoupon(
        ulong nui,
        ulong couponId,
        ulong branchId,
        string location,
        string operatorCode,
        ulong posId,
        ulong applicationId,
        string nuikf,
        long unixTime,
        IReadOnlyList<ResolvedLine> lines,
        IReadOnlyList<(PaymentMethod Method, long AmountMinor)> payments,
        IReadOnlyList<ResolvedTaxGroup> taxGroups,
        long total,
        long totalTax,
        long totalNoTax,
        FiscalCouponType type,
        ulong referenceNo,
        long totalDiscount)
    {
        var coupon = new global::Atk.PosCoupon
        {
            BusinessId = nui,
            CouponId = couponId,
            BranchId = branchId,
            Location = location,
            OperatorId = operatorCode,
            PosId = posId,
            ApplicationId = applicationId,
            VerificationNo = nuikf,
            Type = (global::Atk.CouponType)type,
            Time = unixTime,
            Total = total,
            TotalTax = totalTax,
            TotalNoTax = totalNoTax,
            TotalDiscount = totalDiscount,
            ReferenceNo = referenceNo,
        };

        foreach (var l in lines)
        {
            coupon.Items.Add(new global::Atk.CouponItem
            {
                // The unit price sent is derived from the stored unit price, the quantity and the
                // final micro total, so it reflects any line adjustment.
                Name = l.Name,
                Price = FiscalMoney.EffectiveUnitPriceMicro(l.UnitPriceMinor, l.Quantity, l.MicroOrFromMinor),
                Unit = l.UnitCode,
                Quantity = l.Quantity,
                Total = l.MicroOrFromMinor,
                TaxRate = l.VatLetter,
                Type = AtkCodes.CategoryForAtk(l.CategoryCode),
            });
        }

        foreach (var p in payments)
        {
            coupon.Payments.Add(new global::Atk.Payment
            {
                Type = (global::Atk.PaymentType)p.Method,
                Amount = p.AmountMinor,
            });
        }

        foreach (var g in taxGroups)
        {
            coupon.TaxGroups.Add(new global::Atk.TaxGroup
            {
                TaxRate = g.VatLetter,
                TotalForTax = g.NetMinor,
                TotalTax = g.TaxMinor,
            });
        }

        return coupon;
    }

    /// <summary>
    /// Adds a warning only when the clock sync reports skew right now. The size is the absolute OS
    /// skew, and its sign picks the direction word in the message.
    /// </summary>
    private void NoteClockSkew(List<(string Action, string Details, string Message)> warnings)
    {
        if (!siatkClock.IsSkewedNow())
        {
            return;
        }

        var sync = clock.Sync;
        var seconds = Math.Abs(sync.OsSkewSeconds);
        var ahead = sync.OsSkewSeconds > 0;
        warnings.Add(
            ("Clock.SkewWarned",
             $"skewSeconds={seconds:0.#}|max={sync.MaxSkewSeconds}",
             $"Ora e kompjuterit është {FormatClockDifference(seconds)} {(ahead ? "përpara" : "prapa")} SIATK. Kuponi u lëshua; rregulloni orën."));
    }

    /// <summary>
    /// Rounds to whole seconds and drops leading zero units, with singular forms for 1. For
    /// example, 3725.4 gives 1 h 2 min 5 s, 61 gives 1 min 1 s, and 0 gives "0 sekonda".
    /// </summary>
    public static string FormatClockDifference(double seconds)
    {
        static string Sec(long n) => n == 1 ? "1 sekondë" : $"{n} sekonda";
        static string Min(long n) => n == 1 ? "1 minutë" : $"{n} minuta";
        static string Hour(long n) => n == 1 ? "1 orë" : $"{n} orë";

        long total = (long)Math.Round(Math.Abs(seconds));
        long hh = total / 3600;
        long mm = (total % 3600) / 60;
        long ss = total % 60;
        if (hh > 0) return $"{Hour(hh)} {Min(mm)} {Sec(ss)}";
        if (mm > 0) return $"{Min(mm)} {Sec(ss)}";
        return Sec(ss);
    }

    /// <summary>
    /// Warns only when the clock sync recorded an OS time change; the change size and time go into
    /// the audit details.
    /// </summary>
    private void NoteOsClockChanged(List<(string Action, string Details, string Message)> warnings)
    {
        var sync = clock.Sync;
        if (sync.OsChangedSeconds is not { } changed)
        {
            return;
        }

        warnings.Add(
            ("Clock.OsTimeChangedIssue",
             $"changedSeconds={changed:0}|changedAt={sync.OsChangedAt:u}",
             "Ora e Windows u ndryshua ndërsa arka ishte offline. Koha e kuponit mund të mos jetë e saktë; sigurohuni që ora e kompjuterit është e saktë."));
    }

    /// <summary>
    /// Compares the new issue time with the latest issue time already stored for this POS. An equal
    /// time passes, and an earlier one is flagged. If a fresh sync shows the skew within limits,
    /// the earlier coupon is taken as the one that was ahead, and the warning is audit-only.
    /// </summary>
    private async Task NoteClockNotMonotoneAsync(
        Guid posDeviceId,
        DateTimeOffset issuedAt,
        List<(string Action, string Details, string Message)> warnings,
        CancellationToken ct)
    {
        // Projected to long? so that MaxAsync returns null for a POS with no coupons instead of
        // throwing on an empty sequence.
        var maxUnix = await db.Coupons
            .AsNoTracking()
            .Where(x => x.PosDeviceId == posDeviceId)
            .Select(x => (long?)x.IssuedAtUnix)
            .MaxAsync(ct);

        if (maxUnix == null)
        {
            return;
        }

        var last = maxUnix.Value;
        var issuedUnix = clock.ToUnixSeconds(issuedAt);
        if (issuedUnix >= last)
        {
            return;
        }

        var sync = clock.Sync;
        bool verifiedBySiatk = sync.Fresh && Math.Abs(sync.OsSkewSeconds) <= sync.MaxSkewSeconds;
        warnings.Add((
            verifiedBySiatk ? "Clock.PreviousCouponAhead" : "Clock.NotMonotone",
            $"issuedAtUnix={issuedUnix}|last={last}|verifiedBySiatk={(verifiedBySiatk ? 1 : 0)}",
            verifiedBySiatk
                ? ""
                : "Ora e kompjuterit është para kuponit të fundit. Kuponi u lëshua; rregulloni orën."));
    }

    /// <summary>
    /// When the unit/POS pair does not fit CouponNumbering's layout, numbering falls back to
    /// business-wide max + 1: stored numbers {5, 9} give 10, and none gives 1. Otherwise the
    /// numbers issued on this POS, plus a resume counter from key metadata for the same POS, go to
    /// CouponNumbering.Next.
    /// </summary>
    private async Task<ulong> NextCouponNumberAsync(Guid businessId, Branch branch, PosDevice pos, CancellationToken ct)
    {
        if (!CouponNumbering.Supports(branch.AtkBranchId, pos.AtkPosId))
        {
            if (LayoutNoted.TryAdd((branch.AtkBranchId, pos.AtkPosId), true))
            {
                logger.LogInformation("Unit {Unit} / POS {Pos} do not fit the unit·pos·counter coupon id layout; numbering per business instead.", branch.AtkBranchId, pos.AtkPosId);
            }

            var ids = await db.Coupons
                .AsNoTracking()
                .Where(x => x.BusinessId == businessId)
                .Select(x => (long)x.CouponNumber)
                .ToListAsync(ct);
            return (ulong)((ids.Count == 0 ? 0L : ids.Max()) + 1L);
        }

        var counters = await db.Coupons
            .AsNoTracking()
            .Where(x => x.PosDeviceId == pos.Id)
            .Select(x => (long)x.CouponNumber)
            .ToListAsync(ct);

        var meta = keys.ReadMetadata();
        ulong? resume = meta != null && meta.PosId == pos.AtkPosId
            ? meta.CouponCounterResume
            : null;

        return CouponNumbering.Next(
            branch.AtkBranchId,
            pos.AtkPosId,
            counters.Select(x => (ulong)x),
            resume);
    }

    /// <summary>
    /// Counts this POS's coupons whose signed time falls within the issue time's local calendar day
    /// [start, end) and adds 1, so three earlier coupons that day make this one number 4.
    /// </summary>
    private async Task<uint> NextDailyNumberAsync(Guid posDeviceId, DateTimeOffset issuedAt, CancellationToken ct)
    {
        var local = clock.ToLocal(issuedAt);
        var dayStart = new DateTimeOffset(local.Date, local.Offset);
        var dayEnd = dayStart.AddDays(1);
        var startUnix = dayStart.ToUniversalTime().ToUnixTimeSeconds();
        var endUnix = dayEnd.ToUniversalTime().ToUnixTimeSeconds();
        var count = await db.Coupons.CountAsync(
            x => x.PosDeviceId == posDeviceId && x.IssuedAtUnix >= startUnix && x.IssuedAtUnix < endUnix, ct);
        return (uint)(count + 1);
    }

    /// <summary>
    /// Draws up to 8 candidates and checks each against every stored coupon; if all 8 already
    /// exist, issuing stops before anything is saved.
    /// </summary>
    private async Task<string> NewUniqueNuikfAsync(CancellationToken ct)
    {
        for (var i = 0; i < 8; i++)
        {
            var value = Nuikf.New16();
            var exists = await db.Coupons.AnyAsync(x => x.Nuikf == value, ct);
            if (!exists)
            {
                return value;
            }
        }

        throw new InvalidOperationException("Could not allocate a unique NUIKF.");
    }

    /// <summary>
    /// Uses the city unless it is blank or "-", then the branch name, then a fixed fallback, so the
    /// location is never empty.
    /// </summary>
    private static string LocationOf(Branch branch)
    {
        var city = branch.City?.Trim();
        if (!string.IsNullOrWhiteSpace(city) && city != "-")
        {
            return city;
        }

        var name = branch.Name?.Trim();
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return "Kosove";
    }

    /// <summary>
    /// Blank input, including whitespace, is returned unchanged; anything else is trimmed and then
    /// cut to max characters.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var t = value.Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// GrossMinor is the VAT-inclusive group total; NetMinor and TaxMinor are its split.
    /// </summary>
    private sealed record ResolvedTaxGroup(string VatLetter, long NetMinor, long TaxMinor, long GrossMinor);

    /// <summary>
    /// In-memory line shared by the sale, cancel and return paths. LineNo 0 marks a new line to be
    /// numbered at issue, and a LineTotalMicro of 0 means the micro total is derived from the minor
    /// total.
    /// </summary>
    private sealed record ResolvedLine(
        Guid? ArticleId,
        string Name,
        string UnitCode,
        float Quantity,
        long UnitPriceMinor,
        long LineTotalMinor,
        string VatLetter,
        string CategoryCode,
        long NetMinor,
        long TaxMinor,
        int LineNo = 0,
        string? DiscountLabel = null,
        long DiscountMinor = 0,
        long LineTotalMicro = 0,
        decimal RatePercent = 0m,
        long DiscountMicro = 0,
        long PromoMicro = 0)
    {
        /// <summary>
        /// Every total, group and signed item reads the line amount through this property, so lines
        /// without a micro total still price consistently.
        /// </summary>
        public long MicroOrFromMinor => LineTotalMicro > 0 ? LineTotalMicro : FiscalMoney.MicroFromMinor(LineTotalMinor);

        /// <summary>
        /// A zero micro discount falls back to the minor discount converted to micro.
        /// </summary>
        public long DiscountMicroOrFromMinor => DiscountMicro == 0 ? FiscalMoney.MicroFromMinor(DiscountMinor) : DiscountMicro;
    }

    /// <summary>
    /// Lines are sorted by LineNo, and the tax-block flag is true when a non-blank code is present.
    /// The clock warning is left null here and is filled only by WithClockWarning.
    /// </summary>
    private static CouponDto ToDto(Coupon x) => new(
        x.Id,
        x.CouponNumber,
        x.DailyNumber,
        x.Nuikf,
        x.Type,
        x.ReferenceCouponNumber,
        x.CancelReason,
        x.IssuedAt,
        x.TotalMinor,
        x.TotalTaxMinor,
        x.TotalNoTaxMinor,
        x.IsOffline,
        x.TransmitStatus,
        x.AtkTransactionId,
        x.AtkMessage,
        x.LastTransmitError,
        x.QrPayload,
        x.TotalDiscountMinor,
        x.TotalDiscountLabel,
        x.Lines.OrderBy(l => l.LineNo).Select(l => new CouponLineDto(
            l.LineNo,
            l.Name,
            l.UnitCode,
            l.Quantity,
            l.UnitPriceMinor,
            l.LineTotalMinor,
            l.VatLetter,
            l.CategoryCode,
            l.DiscountLabel,
            l.DiscountMinor,
            l.LineTotalMicro,
            l.DiscountMicro,
            l.ArticleId)).ToList(),
        x.Payments.Select(p => new CouponPaymentDto(p.Method, p.AmountMinor)).ToList(),
        x.TaxGroups.Select(g => new CouponTaxGroupDto(g.VatLetter, g.TotalForTaxMinor, g.TotalTaxMinor)).ToList(),
        !string.IsNullOrWhiteSpace(x.TaxBlockCode),
        x.TaxBlockCode,
        x.TaxBlockCouponNo,
        null);
}
