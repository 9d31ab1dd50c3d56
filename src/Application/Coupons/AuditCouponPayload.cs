/*
 * Flattens a coupon into one audit string of key=value pairs joined by "|". From appends the keys
 * in a fixed order: header fields, then the optional business, branch, device and operator keys,
 * then lines, discount, totals, taxes, payments and trailing flags. The Lines, Taxes and Payments
 * helpers each join their items with "; " inside a single value. Clean trims free text and
 * replaces pipes and line breaks so that no value can split the outer format. Numbers are written
 * with the invariant culture, so the output does not depend on the machine locale.
 */
using System.Globalization;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Application.Coupons;

public static class AuditCouponPayload
{
    /// <summary>
    /// Related Branch, Business, PosDevice and Operator objects are read through null checks, so a
    /// coupon without them still produces a payload and just omits those keys.
    /// </summary>
    public static string From(Coupon c, ITelradorClock clock)
    {
        var telrador = TelradorId(c);
        var op = c.Operator;
        // "D4" left-pads the daily number to four digits, so 7 is written as "0007".
        var p = new List<string>{
            "lloji=" + TypeLabel(c.Type),
            "nr=" + c.CouponNumber.ToString(CultureInfo.InvariantCulture),
            "nrDitor=" + c.DailyNumber.ToString("D4", CultureInfo.InvariantCulture),
            "nuikf=" + c.Nuikf,
            "data=" + clock.FormatLocal(c.IssuedAt),
            "kohaUnix=" + c.IssuedAtUnix.ToString(CultureInfo.InvariantCulture),
        };
        // The business keys appear only when both the branch and its business are present.
        var b = c.Branch?.Business;
        if (b != null)
        {
            p.Add("nui=" + b.Nui.ToString(CultureInfo.InvariantCulture));
            p.Add("biznesi=" + Clean(b.Name));
        }
        var branch = c.Branch;
        if (branch != null) p.Add("njesia=" + branch.AtkBranchId.ToString(CultureInfo.InvariantCulture));
        if (c.PosDevice is { } pos)
        {
            p.Add("pos=" + pos.AtkPosId.ToString(CultureInfo.InvariantCulture));
            if (pos.ApplicationId is { } appId) p.Add("aplikimi=" + appId.ToString(CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrWhiteSpace(telrador)) p.Add("telrador=" + telrador);
        if (op != null && !string.IsNullOrWhiteSpace(op.Name)) p.Add("operator=" + Clean(op.Name));
        if (op != null && !string.IsNullOrWhiteSpace(op.Code)) p.Add("operatorKodi=" + Clean(op.Code));
        p.Add("artikuj=" + Lines(c));
        // Coupon totals are after discount, so the subtotal is rebuilt by adding the discount
        // back: a total of 900 minor plus a discount of 100 gives a subtotal of 1000.
        if (c.TotalDiscountMinor > 0)
        {
            var subtotalMinor = c.TotalMinor + c.TotalDiscountMinor;
            p.Add("nentotal=" + FiscalMoney.FormatSubtotal(FiscalMoney.TotalEuro(subtotalMinor)));
            p.Add("ulje=" + FiscalMoney.FormatTotal(c.TotalDiscountMinor));
            if (!string.IsNullOrWhiteSpace(c.TotalDiscountLabel))
                p.Add("uljeEtiketa=" + Clean(c.TotalDiscountLabel));
        }
        p.Add("total=" + FiscalMoney.FormatTotal(c.TotalMinor));
        p.Add("tvsh=" + FiscalMoney.FormatTotal(c.TotalTaxMinor));
        p.Add("paTvsh=" + FiscalMoney.FormatTotal(c.TotalNoTaxMinor));
        p.Add("tatime=" + Taxes(c));
        p.Add("pagesa=" + Payments(c));
        if (c.ReferenceCouponNumber is { } r) p.Add("ref=" + r.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(c.CancelReason)) p.Add("arsye=" + Clean(c.CancelReason));
        p.Add("offline=" + (c.IsOffline ? "1" : "0"));
        if (c.IsExchange) p.Add("nderrim=1");
        if (!string.IsNullOrWhiteSpace(c.FreeText)) p.Add("tekst=" + Clean(c.FreeText));
        // The block coupon number is written only when a block code exists, padded to two digits
        // (3 becomes "03").
        if (!string.IsNullOrWhiteSpace(c.TaxBlockCode)){ p.Add("bllok=" + Clean(c.TaxBlockCode)); if (c.TaxBlockCouponNo is { } t) p.Add("nrBlloku=" + t.ToString("D2",CultureInfo.InvariantCulture)); }
        // This value uses default interpolation formatting, not the invariant culture used
        // elsewhere.
        p.Add($"dergimi={c.TransmitStatus}");
        if (c.AtkTransactionId is { } tr) p.Add("atkTransaksion=" + tr.ToString(CultureInfo.InvariantCulture));
        return string.Join("|", p);
    }

    /// <summary>
    /// Any unlisted type falls back to the sale label.
    /// </summary>
    static string TypeLabel(FiscalCouponType type) => type switch { FiscalCouponType.Sale => "KUPON FISKAL", FiscalCouponType.Cancel => "KUPON FISKAL I ANULUAR", FiscalCouponType.Return => "KUPON FISKAL KTHIMI", _ => "KUPON FISKAL" };
    /// <summary>
    /// Lines are ordered by LineNo. The discount uses the micro amount when it is non-zero,
    /// otherwise the minor amount. The line sum uses the stored minor total when the micro total is
    /// zero or negative, is recomputed from unit price and quantity when there is no discount, and
    /// otherwise uses the micro total.
    /// </summary>
    static string Lines(Coupon c) => string.Join("; ", c.Lines.OrderBy(l=>l.LineNo).Select(l=>{
        var discountText = l.DiscountMinor == 0 && l.DiscountMicro == 0 ? "" : " " + Clean(l.DiscountLabel) + " " + FiscalMoney.FormatSignedUnit(l.DiscountMicro != 0 ? FiscalMoney.LineEuro(l.DiscountMicro) : FiscalMoney.TotalEuro(l.DiscountMinor));
        var lineSumText = l.LineTotalMicro <= 0
            ? FiscalMoney.FormatTotal(l.LineTotalMinor)
            : l.DiscountMinor == 0 && l.DiscountMicro == 0
                ? FiscalMoney.FormatLineSum(FiscalMoney.LineSumEuro(l.UnitPriceMinor, l.Quantity))
                : FiscalMoney.FormatLineSum(FiscalMoney.LineEuro(l.LineTotalMicro));
        var categoryText = string.IsNullOrWhiteSpace(l.CategoryCode) ? "" : " [" + Clean(l.CategoryCode) + "]";
        return $"{Clean(l.Name)} x{FiscalMoney.FormatQuantity(l.Quantity)} {Clean(l.UnitCode)} @{FiscalMoney.FormatUnit(l.UnitPriceMinor)}={lineSumText}{l.VatLetter}{categoryText}{discountText}".Trim();}));
    static string Payments(Coupon c) => string.Join("; ", c.Payments.Select(p=>$"{p.Method}:{FiscalMoney.FormatTotal(p.AmountMinor)}"));
    static string Taxes(Coupon c) => string.Join("; ", c.TaxGroups.Select(g=>$"{g.VatLetter}:{FiscalMoney.FormatTotal(g.TotalForTaxMinor)}+{FiscalMoney.FormatTotal(g.TotalTaxMinor)}"));
    /// <summary>
    /// An explicit device identifier wins. Otherwise one is composed from branch, NUI and POS, so
    /// 3, 123 and 7 give "3-123-7". The result is null if any of the three is missing.
    /// </summary>
    static string? TelradorId(Coupon c) => !string.IsNullOrWhiteSpace(c.PosDevice?.TelradorIdentifier) ? c.PosDevice!.TelradorIdentifier : c.Branch==null || c.PosDevice==null || c.Branch.Business==null ? null : $"{c.Branch.AtkBranchId}-{c.Branch.Business.Nui}-{c.PosDevice.AtkPosId}";
    /// <summary>
    /// Whitespace-only input becomes empty, and "a|b\nc" becomes "a/b c".
    /// </summary>
    static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Replace('|','/').Replace('\r',' ').Replace('\n',' ');
}
