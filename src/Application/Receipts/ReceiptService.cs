using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using TelvoBex.Atk;
using TelvoBex.Persistence;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Printing;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Application.Receipts;

/// <summary>Generates the fiscal receipt – kuponi fiskal – for the till preview and browser printing.</summary>
public sealed class ReceiptService : IReceiptService
{
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    private readonly IOptions<AtkOptions> _atkOptions;
    private readonly IOptions<TaxpayerHeaderOptions> _taxpayerOptions;
    private readonly Setup.IBusinessLogoStore _logos;

    public ReceiptService(
        TelradorDbContext db,
        ITelradorClock clock,
        IOptions<AtkOptions> atkOptions,
        IOptions<TaxpayerHeaderOptions> taxpayerOptions,
        Setup.IBusinessLogoStore logos)
    {
        _db = db;
        _clock = clock;
        _atkOptions = atkOptions;
        _taxpayerOptions = taxpayerOptions;
        _logos = logos;
    }

    public async Task<ReceiptDocument?> GetAsync(
        Guid couponId,
        bool isCopy = false,
        CancellationToken ct = default)
    {
        var coupon = await LoadAsync(couponId, ct);
        if (coupon is null)
        {
            return null;
        }

        var referenced = await LoadReferencedSaleAsync(coupon, ct);

        var posDevice = coupon.PosDevice;
        // The device's own branch wins over the branch stored on the coupon, and that branch's
        // business wins over the coupon's business, so the header follows the till that issued the
        // ticket.
        var branch = posDevice.Branch ?? coupon.Branch;
        var business = branch.Business ?? coupon.Business;
        // Without a stored TELRADOR identifier, one is composed as branch-NUI-device, e.g.
        // 12-810000001-3.
        var telradorId = string.IsNullOrWhiteSpace(posDevice.TelradorIdentifier)
            ? $"{branch.AtkBranchId}-{business.Nui}-{posDevice.AtkPosId}"
            : posDevice.TelradorIdentifier;

        // The first settings row by Id decides the language. With no row, null goes to
        // NormalizeLanguage.
        var language = Setup.TillSettingsService.NormalizeLanguage(await _db.TillSettings
            .AsNoTracking().OrderBy(x => x.Id).Select(x => x.UiLanguage).FirstOrDefaultAsync(ct));
        var tx = ReceiptStrings.For(language);

        string? referenceLabel = null;
        // The `is > 0` pattern rules out both null and zero, the two ways "no reference" is
        // stored.
        if (coupon.ReferenceCouponNumber is > 0)
        {
            // Without the loaded sale only the referenced number can be shown. With it, the label
            // gives its four-digit daily number and issue time.
            referenceLabel = referenced is null
                ? $"{tx.ReferenceCoupon} " + Coupons.CouponNumbering.FormatChronological(coupon.ReferenceCouponNumber.Value)
                : $"{tx.ReferenceCoupon} {referenced.DailyNumber:D4} {tx.ReferenceDate} {_clock.FormatLocal(referenced.IssuedAt)}";
        }

        // Block data comes from this coupon first, then from the referenced sale, else it is left
        // off the ticket.
        var block = !string.IsNullOrWhiteSpace(coupon.TaxBlockCode)
            ? coupon
            : referenced is not null && !string.IsNullOrWhiteSpace(referenced.TaxBlockCode)
                ? referenced
                : null;

        // ToDictionaryAsync throws if two rates share a letter. A letter missing here later prints
        // as rate 0 through GetValueOrDefault.
        var vatRates = await _db.VatRates.AsNoTracking()
            .ToDictionaryAsync(x => x.Letter, x => x.RatePercent, ct);

        var stateAtIssue = await VatStateAtIssueAsync(coupon, business, ct);

        var taxpayer = _taxpayerOptions.Value;
        // A configured NUI of 0 lets the configured header fill gaps for any business. Otherwise
        // it only does so for the matching NUI.
        var sameNui = taxpayer.Nui == 0 || taxpayer.Nui == business.Nui;

        // If every candidate is a placeholder, the business name is still used as it stands.
        var taxpayerName = FirstNonEmpty(business.Name, sameNui ? taxpayer.Name : null) ?? business.Name;
        var city = FirstNonEmpty(branch.City, business.City, sameNui ? taxpayer.City : null) ?? "";
        // The city is the last resort for the address line, so a header never prints without a
        // location.
        var address = FirstNonEmpty(branch.Address, business.Address, sameNui ? taxpayer.Address : null, city) ?? "";
        var phone = FirstNonEmpty(branch.Phone, business.Phone, sameNui ? taxpayer.Phone : null) ?? "";
        // ATK branch ids are server-assigned and zero until the branch has been
        // sent to the register; presenting the numeric NUI as the branch number is
        // wrong and misleads the customer. Empty is honest.
        var unitNumber = branch.AtkBranchId is 0 ? "" : branch.AtkBranchId.ToString();
        var unitName = CouponHeaderAligner.IsDummyUnitName(branch.Name, branch.AtkBranchId)
            ? taxpayerName
            : branch.Name;

        // A refund re-prints the sale it reverses: same body, current ticket's details.
        var isRefund = referenced is not null && coupon.Type is FiscalCouponType.Return or FiscalCouponType.Cancel;
        // For a refund, the body is the referenced sale: lines, totals, VAT, payments and discount
        // come from the sale. Number, date, keys, QR and operator stay this coupon's.
        var body = isRefund ? referenced! : coupon;

        // A refund ticket lists what is going back – and, while the sale was amended, only
        // the part that went back this time. Negative, like STORNIM: this ticket refunds it.
        IReadOnlyList<ReceiptLineDto>? returnedLines = null;
        decimal? returnTotal = null;
        decimal? refundRemaining = null;
        // Only a Return gets its own returned lines and balance; a Cancel just re-prints the
        // referenced sale.
        if (coupon.Type == FiscalCouponType.Return && referenced is not null)
        {
            returnedLines = coupon.Lines.OrderBy(x => x.LineNo).Select(ToReturnedLine).ToList();
            // Forced negative whatever sign TotalMinor was stored with, so 1250 and -1250 minor
            // both print as -12.50.
            returnTotal = -Math.Abs(Coupons.FiscalMoney.TotalEuro(coupon.TotalMinor));
            // Other returns against the same sale number, excluding this coupon, ordered by issue
            // time and creation, feed the remaining balance.
            var earlier = await ReturnTotals.EarlierReturnTotalsAsync(
                _db, referenced.CouponNumber, coupon.Id, coupon.IssuedAtUnix, coupon.CreatedAt, ct);
            refundRemaining = ReturnTotals.RemainingEuro(referenced.TotalMinor, earlier, coupon.TotalMinor);
        }

        return new ReceiptDocument(
            coupon.Id,
            taxpayerName,
            unitName,
            address,
            city,
            phone,
            business.Nui.ToString(),
            stateAtIssue.vatNumber,
            FormatWorker(coupon.Operator.Name, coupon.Operator.Code),
            TitleOf(coupon, tx),
            coupon.IsOffline,
            isCopy || coupon.IsCopy,
            _atkOptions.Value.Environment == AtkEnvironment.Test,
            referenceLabel,
            coupon.CancelReason,
            body.Lines.OrderBy(x => x.LineNo).Select(ToLine).ToList(),
            Coupons.FiscalMoney.TotalEuro(body.TotalMinor),
            FormatPayments(body.Payments, tx),
            body.TaxGroups.OrderBy(x => x.VatLetter).Select(g => new ReceiptVatDto(
                g.VatLetter,
                vatRates.GetValueOrDefault(g.VatLetter),
                Coupons.FiscalMoney.TotalEuro(g.TotalTaxMinor))).ToList(),
            Coupons.FiscalMoney.TotalEuro(body.TotalNoTaxMinor),
            // Shown chronologically: the server's 1,000,000,000 base is an artefact of
            // its sequence, and a minus sign against "stream" never printed on tickets.
            Coupons.CouponNumbering.FormatChronological(coupon.CouponNumber),
            _clock.FormatLocal(coupon.IssuedAt),
            telradorId,
            coupon.Nuikf,
            coupon.DailyNumber.ToString("D4"),
            coupon.QrPayload ?? "",
            $"/api/coupons/{coupon.Id}/qr.png",
            $"/api/coupons/{coupon.Id}/preview",
            // Printed only when the cashier wrote something; an absent line is no line.
            coupon.FreeText,
            body.TotalDiscountMinor > 0 ? SubtotalEuro(body) : null,
            body.TotalDiscountMinor > 0 ? body.TotalDiscountLabel ?? tx.Discount : null,
            body.TotalDiscountMinor > 0
                ? Coupons.FiscalMoney.TotalEuro(-body.TotalDiscountMinor) : null,
            coupon.Type == FiscalCouponType.Return
                ? $"{tx.ReturnedItems} - {coupon.Lines.Count}"
                : $"{tx.Items} - {body.Lines.Count}",
            returnedLines,
            returnTotal,
            refundRemaining,
            null,
            null,
            null,
            block is null
                ? null
                : [
                    new ReceiptPairDto(tx.BlockCode, block.TaxBlockCode!),
                    new ReceiptPairDto(tx.BlockNo, block.TaxBlockCouponNo.GetValueOrDefault().ToString("D2"))
                ],
            true,
            true,
            true,
            false,
            unitNumber,
            _logos.PublicUrl,
            MarkOf(coupon, tx),
            stateAtIssue.asVatPayer,
            language);
    }

    /// <summary>
    /// Whether the taxpayer traded under its VAT number when the coupon was issued, and that
    /// number.
    ///
    /// A coupon that recorded its state keeps it. Otherwise the state just before the first
    /// registration change after the coupon was created applies, or the business's current
    /// one when there has been none since.
    /// </summary>
    private async Task<(bool asVatPayer, string vatNumber)> VatStateAtIssueAsync(
        Coupon coupon, Business business, CancellationToken ct)
    {
        if (coupon.IssuedAsVatPayer is { } asVatPayer)
        {
            // A recorded flag is taken to come with its VAT number; the pair is returned as
            // stored.
            return (asVatPayer, coupon.IssuedVatNumber!);
        }

        // Every registration-change entry is loaded and filtered in memory, so the cost grows with
        // the audit history rather than with this coupon.
        var changes = await _db.AuditLogs.AsNoTracking()
            .Where(x => x.Action == "Business.VatRegistrationChanged")
            .Select(x => new { x.At, x.Details })
            .ToListAsync(ct);

        // This takes the first change strictly after the coupon was created. Its recorded "before"
        // state is the one in force at issue. Later changes do not matter.
        var latest = changes.Where(x => x.At > coupon.CreatedAt).OrderBy(x => x.At).FirstOrDefault();

        return latest is null
            ? (business.IsVatPayer, business.VatNumber)
            : TelvoBex.Application.Setup.VatRegistrationService.StateBefore(latest.Details);
    }

    public async Task<ReceiptDocument?> GetByPublicKeyAsync(string key, CancellationToken ct = default)
    {
        // A null key is treated like an empty one and finds nothing.
        var value = (key ?? "").Trim();
        if (value.Length == 0)
        {
            return null;
        }

        // A GUID is taken as a coupon id and never looked up as a key.
        if (Guid.TryParse(value, out var id))
        {
            return await GetAsync(id, ct: ct);
        }

        // The exact match runs first. The lower-cased comparison only runs when it finds nothing,
        // since that form is unlikely to use an index.
        var byKey = await _db.Coupons.AsNoTracking()
            .Where(x => x.Nuikf == value)
            .Select(x => (Guid?)x.Id)
            .FirstOrDefaultAsync(ct)
            // Some registers return the key with different casing on the way back.
            ?? await _db.Coupons.AsNoTracking()
                .Where(x => x.Nuikf.ToLower() == value.ToLower())
                .Select(x => (Guid?)x.Id)
                .FirstOrDefaultAsync(ct);

        return byKey is { } couponId ? await GetAsync(couponId, ct: ct) : null;
    }

    public async Task<byte[]?> GetQrPngAsync(Guid couponId, CancellationToken ct = default)
    {
        var payload = await _db.Coupons.AsNoTracking()
            .Where(x => x.Id == couponId)
            .Select(x => x.QrPayload)
            .FirstOrDefaultAsync(ct);

        // A blank payload yields no image rather than an empty QR code.
        return string.IsNullOrWhiteSpace(payload)
            ? null
            : QrPng.FromPayload(payload!, 6);
    }

    private async Task<Coupon?> LoadAsync(Guid id, CancellationToken ct)
    {
        return await _db.Coupons.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups)
            .Include(x => x.Business)
            .Include(x => x.Branch)
            .Include(x => x.PosDevice).ThenInclude(x => x.Branch).ThenInclude(x => x!.Business)
            .Include(x => x.Operator)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>The sale a refund reverses, by the number the refund's payload points at.</summary>
    private async Task<Coupon?> LoadReferencedSaleAsync(Coupon coupon, CancellationToken ct)
    {
        if (coupon.ReferenceCouponNumber is not { } refNo || refNo == 0)
        {
            return null;
        }

        // The register recycles coupon numbers, and several sales may carry the same number.
        // Prefer the one from the refund's own device, so a recycled number resolves to the
        // right receipt.
        var sameDevice = await QueryReferencedSales()
            .FirstOrDefaultAsync(x => x.CouponNumber == refNo && x.PosDeviceId == coupon.PosDeviceId, ct);

        // This is a fallback across all devices, ordered by Id so the same number always resolves
        // to the same row rather than whatever the database returns first.
        var found = sameDevice ?? await QueryReferencedSales()
            .OrderBy(x => x.Id)
            .FirstOrDefaultAsync(x => x.CouponNumber == refNo, ct);

        // A match that is not a Sale yields null, so a cancel or return pointing at another refund
        // prints its own body and gets no refund balance.
        return found is { Type: FiscalCouponType.Sale } ? found : null;
    }

    private IQueryable<Coupon> QueryReferencedSales() =>
        _db.Coupons.AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.TaxGroups);

    /// <summary>The refunded goods, reproduced negative so they balance the ticket.</summary>
    private static ReceiptLineDto ToReturnedLine(CouponLine line)
    {
        // Only the amounts are negated; quantity and unit price stay as sold. The discount (stored
        // negative) turns positive, so the rows add up to the refund total.
        var b = ToLine(line);
        return b with
        {
            LineTotal = -Math.Abs(b.LineTotal),
            DiscountAmount = b.DiscountAmount is { } d ? -d : null,
        };
    }

    /// <summary>The pre-discount sum. Computed the way atk does rather than read back from
    /// the signed header fields, which carry its summation drift.</summary>
    private static decimal SubtotalEuro(Coupon body) =>
        Coupons.FiscalMoney.LineEuro(Coupons.FiscalMoney.SubtotalMicro(
            body.Lines.Sum(l => l.LineTotalMicro > 0
                ? l.LineTotalMicro
                : Coupons.FiscalMoney.MicroFromMinor(l.LineTotalMinor)), body.TotalMinor, body.TotalDiscountMinor));

    private static ReceiptLineDto ToLine(CouponLine line)
    {
        // Totals are printed in euros the way ATK does, rendered from the full-precision
        // micro-euro value: rounding at each display stage drops or adds a cent on
        // large-quantity lines (1137,73 X 0,44865).
        return new ReceiptLineDto(
            Name: line.Name,
            Quantity: line.Quantity,
            UnitPrice: Coupons.FiscalMoney.UnitEuro(line.UnitPriceMinor),
            LineTotal: Coupons.FiscalMoney.LineSumEuro(line.UnitPriceMinor, line.Quantity),
            Vat: line.VatLetter,
            DiscountLabel: line.DiscountLabel,
            DiscountAmount: line.DiscountMicro != 0
                ? Coupons.FiscalMoney.LineEuro(line.DiscountMicro)
                : line.DiscountMinor != 0
                    ? Coupons.FiscalMoney.TotalEuro(line.DiscountMinor)
                    : null);
    }

    /// <summary>
    /// The ticket heading.
    ///
    /// This is the label the customer reads, so a coupon marked Exchange prints as the
    /// sale it is next to the ATK flag, never as the cancel or refund it also carries.
    /// </summary>
    public static string TitleOf(Coupon coupon) =>
        TitleOf(coupon, ReceiptStrings.Default);

    public static string TitleOf(Coupon coupon, ReceiptStrings tx)
    {
        // Exchange is checked before the type, because an exchange coupon also carries the Cancel
        // or Return type.
        if (coupon.IsExchange)
        {
            return tx.TitleSale;
        }

        return coupon.Type switch
        {
            FiscalCouponType.Cancel => tx.TitleCancel,
            FiscalCouponType.Return => tx.TitleReturn,
            _ => tx.TitleSale
        };
    }

    /// <summary>Ticket flag; printed only for an exchange.</summary>
    private static string? MarkOf(Coupon coupon, ReceiptStrings tx)
    {
        return coupon.IsExchange ? tx.Exchange : null;
    }

    /// <summary>"Name code" banner line; an explicit name leads, a bare code stands alone.</summary>
    internal static string FormatWorker(string? name, string? code)
    {
        var n = (name ?? "").Trim();
        var c = (code ?? "").Trim();
        if (c.Length == 0)
        {
            return n;
        }

        if (n.Length == 0)
        {
            return c;
        }

        // The till labels a worker as "Name (CODE)"; one that predates the name
        // carries its code in the name too, and then the banner reads it twice.
        if (n.Contains(c, StringComparison.OrdinalIgnoreCase))
        {
            return n;
        }

        return $"{n} {c}";
    }

    private static string FormatPayments(IEnumerable<CouponPayment> payments, ReceiptStrings tx)
    {
        var items = payments.ToList();
        if (items.Count == 0)
        {
            // A coupon with no stored payments prints as cash.
            return tx.PayCash;
        }

        string Name(PaymentMethod method) => method switch
        {
            PaymentMethod.Cash => tx.PayCash,
            PaymentMethod.CreditCard => tx.PayCard,
            PaymentMethod.Voucher => tx.PayVoucher,
            PaymentMethod.Cheque => tx.PayCheque,
            PaymentMethod.CryptoCurrency => tx.PayCrypto,
            _ => tx.PayOther
        };

        if (items.Count == 1)
        {
            // With a single medium the amount is left out, since it equals the total.
            return Name(items[0].Method);
        }

        // Several media: one per line, each with its share, so the customer sees how much
        // of the bill went where.
        return string.Join("\n", items.Select(p =>
            Name(p.Method) + " " + Coupons.FiscalMoney.FormatTotal(p.AmountMinor)));
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            // IsPlaceholder decides what counts as empty, and the value returned is trimmed.
            if (!CouponHeaderAligner.IsPlaceholder(v))
            {
                return v!.Trim();
            }
        }

        return null;
    }
}
