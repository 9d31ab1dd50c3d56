using System.Globalization;

namespace TelvoBex.Application.Coupons;

/// <summary>
/// Fiscal amounts use int64 decimal minor units (cents). Line quantities are 3 decimal places
/// (0.001), so line totals are stored in hundredths of a cent (10⁻⁴ EUR) via <see cref="LineTotalMicro"/>.
/// </summary>
public static class FiscalMoney
{
    /// <summary>Line total micro = round(unit price × qty), qty 3 dp.</summary>
    public static long LineTotalMicro(long unitPriceMinor, float quantity)
    {
        // Negative prices and zero or negative quantities are rejected here, so the micro result
        // is never negative.
        if (unitPriceMinor < 0)
            throw new ArgumentOutOfRangeException(nameof(unitPriceMinor));
        if (quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantity));

        // The float quantity is widened to decimal before multiplying, so the product is
        // decimal-exact. For example, 250 × 0.42 gives 105 micro.
        return (long)decimal.Round((decimal)unitPriceMinor * (decimal)quantity, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>Coupon/block total minor (cents) from exact line micro sum.</summary>
    public static long MinorFromMicro(long micro) =>
        (long)decimal.Round((decimal)micro / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>Exact micro from whole cents (e.g. cash-only discount minor).</summary>
    public static long MicroFromMinor(long minor) => minor * 100L;

    /// <summary>Sum line micros without per-line rounding; round once per VAT/coupon group to minor.</summary>
    public static long GroupMinorFromMicro(IEnumerable<long> lineTotalsMicro)
        => MinorFromMicro(lineTotalsMicro.Sum());

    /// <summary>
    /// Cash unit (micro) when line total differs from list unit×qty — keeps ATK Kolicina×Cena ≈ artikli.
    /// </summary>
    public static long EffectiveUnitPriceMicro(long listUnitPriceMinor, float quantity, long lineTotalMicro)
    {
        // With no usable quantity or total, the list price stands unchanged.
        if (quantity <= 0 || lineTotalMicro <= 0)
            return listUnitPriceMinor;

        // If the list price already reproduces the line total, it is kept, so ordinary lines print
        // their catalogue price.
        if (LineTotalMicro(listUnitPriceMinor, quantity) == lineTotalMicro)
            return listUnitPriceMinor;

        // Otherwise the unit is back-computed from the total. For example, 1000 micro / 3 =
        // 333.33, which rounds to 333. The Math.Max keeps a tiny total from printing a zero unit
        // price.
        var micro = (long)decimal.Round((decimal)lineTotalMicro / (decimal)quantity, 0, MidpointRounding.AwayFromZero);
        return Math.Max(1, micro);
    }

    /// <summary>Line sum in EUR, rounded to cents.</summary>
    public static decimal LineSumEuro(long unitPriceMinor, float quantity)
        => RoundToCents(UnitEuro(unitPriceMinor) * (decimal)quantity);

    /// <summary>Round to 2 dp (thermal tax-block lines).</summary>
    public static decimal RoundToCents(decimal euros)
        => decimal.Round(euros, 2, MidpointRounding.AwayFromZero);

    /// <summary>Printed line total — always X.XX.</summary>
    public static string FormatLineSum(decimal euros)
        => RoundToCents(euros).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Micro is 10⁻⁴ EUR, so 12345 micro is 1.2345 EUR.
    /// </summary>
    public static decimal LineEuro(long lineTotalMicro) => lineTotalMicro / 10_000m;

    public static long LineTotalMinor(long unitPriceMinor, float quantity)
    {
        if (unitPriceMinor < 0)
            throw new ArgumentOutOfRangeException(nameof(unitPriceMinor));
        if (quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantity));

        // Same rounding as LineTotalMicro, but scaled straight to cents. For example, 250 × 0.42 /
        // 100 = 1.05, which rounds to 1.
        return (long)decimal.Round(
            (decimal)unitPriceMinor * (decimal)quantity / 100m,
            0,
            MidpointRounding.AwayFromZero);
    }

    public static long EffectiveUnitPriceMinor(long listUnitPriceMinor, float quantity, long lineTotalMinor)
    {
        if (quantity <= 0 || lineTotalMinor <= 0)
            return listUnitPriceMinor;

        if (LineTotalMinor(listUnitPriceMinor, quantity) == lineTotalMinor)
            return listUnitPriceMinor;

        // The result stays in micro even though the input total is in cents. For example, 100
        // cents × 100 / 3 = 3333.33, which rounds to 3333.
        var micro = (long)decimal.Round(
            (decimal)lineTotalMinor * 100m / (decimal)quantity,
            0,
            MidpointRounding.AwayFromZero);
        return Math.Max(1, micro);
    }

    /// <summary>Gross includes VAT at the line rate; returns (base net, VAT) — no double VAT.</summary>
    public static (long Net, long Vat) SplitInclusiveVat(long grossMinor, decimal ratePercent)
    {
        if (grossMinor < 0)
            throw new ArgumentOutOfRangeException(nameof(grossMinor));
        if (ratePercent < 0)
            throw new ArgumentOutOfRangeException(nameof(ratePercent));

        // At 0% the whole gross is net, which also avoids a division that would only return 0.
        if (ratePercent == 0m)
            return (grossMinor, 0L);

        // This value is the VAT share, gross × r / (100 + r). For example, 1200 at 20% gives 200.
        var net = (long)decimal.Round(
            (decimal)grossMinor * ratePercent / (100m + ratePercent),
            0,
            MidpointRounding.AwayFromZero);
        // Net is taken by subtraction, so net + VAT always equals the gross exactly.
        return (grossMinor - net, net);
    }

    public static decimal UnitEuro(long unitPriceMinor) => unitPriceMinor / 10_000m;
    public static decimal TotalEuro(long amountMinor) => amountMinor / 100m;

    /// <summary>Unit price only — at least 2 and at most 4 decimals (2.50, 0.0212).</summary>
    public static string FormatUnit(decimal euros)
        => euros.ToString("0.00##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The long is scaled by 10⁻⁴ through UnitEuro, not by 10⁻².
    /// </summary>
    public static string FormatUnit(long unitPriceMinor) => FormatUnit(UnitEuro(unitPriceMinor));

    /// <summary>`0.42 X    3.25` — quantity and unit price aligned.</summary>
    public static string FormatQtyPrice(float quantity, decimal unitPrice, string? quantityDisplay = null)
        => FormatQtyPrice(quantityDisplay ?? FormatQuantity(quantity), unitPrice);

    public static string FormatQtyPrice(string quantity, decimal unitPrice)
    {
        var price = FormatUnit(unitPrice);
        var dot = price.IndexOf('.');
        if (dot >= 0)
        {
            // The integer part is padded to 2 and the fraction to 4, so prices such as "2.50" and
            // "0.0212" line up. "2.50" becomes " 2.50  ".
            var ip = price[..dot].PadLeft(2);
            var frac = price[(dot + 1)..].PadRight(4);
            price = ip + "." + frac;
        }

        // Quantity is right-aligned in 3 characters. Longer quantities widen the column instead of
        // being cut.
        return quantity.PadLeft(3) + " X " + price;
    }

    public static string FormatTotal(long amountMinor)
        => TotalEuro(amountMinor).ToString("0.00", CultureInfo.InvariantCulture);

    public static string FormatSubtotal(decimal euros)
        => euros.ToString("0.0000", CultureInfo.InvariantCulture);

    /// <summary>Quantity without trailing ".0" for whole-number values.</summary>
    public static string FormatQuantity(float quantity)
        => quantity == MathF.Truncate(quantity)
            ? ((int)quantity).ToString(CultureInfo.InvariantCulture)
            : quantity.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Discount from percentage of gross (cents, rounded).</summary>
    public static long DiscountFromPercent(long grossMinor, decimal percent)
    {
        // Rounding is half away from zero. For example, 999 × 12.5% = 124.875, which becomes 125.
        // Because the percent is capped at 100, the result never exceeds the gross.
        if (grossMinor < 0)
            throw new ArgumentOutOfRangeException(nameof(grossMinor));
        if (percent < 0m || percent > 100m)
            throw new ArgumentOutOfRangeException(nameof(percent), "Percent must be 0–100.");

        return (long)decimal.Round(
            (decimal)grossMinor * percent / 100m,
            0,
            MidpointRounding.AwayFromZero);
    }

    public static string FormatPercent(decimal percent)
        => percent.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Parked discount is negative; surcharge positive (e.g. "-0.09" or "+6.84").</summary>
    public static string FormatSignedTotal(decimal euros)
        => euros.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);

    public static string FormatSignedUnit(decimal euros)
    {
        if (euros == 0m)
            return "0.00";
        return (euros < 0m ? "-" : "+") + FormatUnit(Math.Abs(euros));
    }

    /// <summary>
    /// ATK @3: Artikli sum of positive lines = Praznici/Popust + column sum of negative
    /// <c>@9 Iznos</c> A/B/C actually printed on the coupon.
    /// </summary>
    public static long AtkTotalDiscountMinor(long totalDiscountMinor, IEnumerable<long> lineDiscountsMicro)
        => totalDiscountMinor + MinorFromMicro(lineDiscountsMicro.Where(d => d < 0).Sum(d => -d));

    /// <summary>
    /// Parked discounts store printed minor amounts; maybe rebuild gross back to pre-discount.
    /// </summary>
    public static long SubtotalMicro(long linesMicro, long totalMinor, long totalDiscountMinor)
    {
        // With no total discount there is nothing to add back.
        if (totalDiscountMinor <= 0)
            return linesMicro;

        // Both readings are tried: the lines are either already after the discount, or before it.
        // Whichever rounds closer to the printed total is chosen.
        var discountMicro = MicroFromMinor(totalDiscountMinor);
        var errAdd = Math.Abs(MinorFromMicro(linesMicro - discountMicro) - totalMinor);
        var errKeep = Math.Abs(MinorFromMicro(linesMicro) - totalMinor);
        // On a tie the lines are kept as they are, and the discount is not added back.
        return errAdd > errKeep ? linesMicro + discountMicro : linesMicro;
    }
}
