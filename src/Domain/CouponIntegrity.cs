using System.Globalization;
using Atk;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Domain;

/// <summary>
/// Kontrolli i kuponit kundrejt kopjes së nënshkruar.
///
/// Çdo fushë e rreshtit në DB krahasohet me protobuf-in e nënshkruar:
/// numri, tipi, koha, NUIKF, totalet, TVSH-ja, zbritja, referenca, artikujt, pagesat dhe grupet.
/// </summary>
public static class CouponIntegrity
{
    /// <summary>Statusi i verifikimit: sa u kontrolluan, sa pa kopje të nënshkruar,
    /// sa me çelës të vjetër dhe cili kupon nuk përputhet, nëse gjendet.</summary>
    public sealed record Result(bool Ok, int Checked, int Unsigned, int LegacyKey,
        ulong? BadCouponNumber, string? Reason);

    /// <summary>Null nëse rreshti i DB-së përputhet me kopjen e nënshkruar;
    /// përndryshe përshkrimi i mospërputhjes së parë.</summary>
    public static string? Mismatch(Coupon row, PosCoupon signed)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(signed);

        // Checks stop at the first difference, and only that one is reported.
        if (signed.CouponId != row.CouponNumber)
            return $"numri {row.CouponNumber} ≠ {signed.CouponId} në payload";
        if ((int)signed.Type != (int)row.Type)
            return $"tipi {row.Type} ≠ {signed.Type}";
        if (signed.Time != row.IssuedAtUnix)
            return $"koha {row.IssuedAtUnix} ≠ {signed.Time}";
        if (!string.Equals(signed.VerificationNo, row.Nuikf, StringComparison.Ordinal))
            return "NUIKF " + row.Nuikf + " ≠ " + signed.VerificationNo;
        if (signed.Total != row.TotalMinor)
            return "totali " + Money(row.TotalMinor) + " ≠ " + Money(signed.Total);
        if (signed.TotalTax != row.TotalTaxMinor)
            return "TVSH " + Money(row.TotalTaxMinor) + " ≠ " + Money(signed.TotalTax);
        if (signed.TotalNoTax != row.TotalNoTaxMinor)
            return "pa TVSH " + Money(row.TotalNoTaxMinor) + " ≠ " + Money(signed.TotalNoTax);
        // Zbritja pranohet ose vetëm si zbritje e kokës, ose e kombinuar me zbritjet e rreshtave.
        long lineDiscountSum = row.Lines.Sum(l => { long mc = l.DiscountMicro != 0 ? l.DiscountMicro : l.DiscountMinor * 100; return mc < 0 ? -mc : 0; });
        // Rounded half up to minor units, e.g. 12,345 micro gives (12,345 + 50) / 100 = 123.
        long headerCombined = row.TotalDiscountMinor + (lineDiscountSum + 50) / 100;
        // Either the header discount alone or the header plus line discounts is accepted; the
        // message always shows the combined value.
        if (signed.TotalDiscount != row.TotalDiscountMinor && signed.TotalDiscount != headerCombined)
            return "zbritja " + Money(headerCombined) + " ≠ " + Money(signed.TotalDiscount);
        if (signed.ReferenceNo != (row.ReferenceCouponNumber ?? 0))
            return $"referenca {row.ReferenceCouponNumber ?? 0} ≠ {signed.ReferenceNo}";

        // Items are paired by position after sorting by LineNo, so the signed list must be in the
        // same order.
        var lines = row.Lines.OrderBy(l => l.LineNo).ToList();
        if (signed.Items.Count != lines.Count)
            return $"{lines.Count} artikuj ≠ {signed.Items.Count} në payload";
        for (int i = 0; i < lines.Count; i++)
        {
            CouponLine l = lines[i];
            CouponItem it = signed.Items[i];
            // Micro is preferred; when it is not positive, the minor value is converted (x100).
            long lineMicro = l.LineTotalMicro > 0 ? l.LineTotalMicro : l.LineTotalMinor * 100;
            if (it.Total != lineMicro)
                return $"artikulli {l.LineNo} shuma {lineMicro} ≠ {it.Total} në payload";
            if (it.Quantity != l.Quantity)
                return $"artikulli {l.LineNo} sasia {l.Quantity} ≠ {it.Quantity}";
            if (!string.Equals(it.TaxRate, l.VatLetter, StringComparison.OrdinalIgnoreCase))
                return $"artikulli {l.LineNo} TVSH {l.VatLetter} ≠ {it.TaxRate}";
            // Emri krahasohet ordinal, jo kulturalisht.
            if (!string.Equals(it.Name, l.Name, StringComparison.Ordinal))
                return $"artikulli {l.LineNo} emri ndryshon";
        }

        // Sorting by (method, amount) makes the payment order irrelevant while duplicates still
        // count.
        var headerPays = row.Payments.Select(p => (Method: (int)p.Method, p.AmountMinor)).OrderBy(x => x).ToList();
        var signedPays = signed.Payments.Select(p => (Method: (int)p.Type, p.Amount)).OrderBy(x => x).ToList();
        if (!headerPays.SequenceEqual(signedPays))
            return "pagesat ndryshojnë nga payload-i";

        // Grupet e TVSH-së renditen para krahasimit, që rendi i tyre të mos ketë rëndësi.
        var headerGroups = row.TaxGroups
            .Select(g => (g.VatLetter.ToUpperInvariant(), g.TotalForTaxMinor, g.TotalTaxMinor))
            .OrderBy(x => x).ToList();
        // The tax rate is uppercased on both sides, so letter case does not cause a mismatch.
        var signedGroups = signed.TaxGroups
            .Select(g => (g.TaxRate.ToUpperInvariant(), g.TotalForTax, g.TotalTax))
            .OrderBy(x => x).ToList();
        if (!headerGroups.SequenceEqual(signedGroups))
            return "grupet e TVSH-së ndryshojnë nga payload-i";

        return null;
    }

    /// <summary>
    /// Integer minor units are converted to decimal with two places, e.g. 12345 gives "123.45",
    /// using invariant culture so the separator is always a period.
    /// </summary>
    private static string Money(long minor)
        => ((decimal)minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);
}
