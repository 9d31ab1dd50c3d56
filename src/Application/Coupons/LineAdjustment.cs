/*
 * Turns a sale line's optional cashier discount or surcharge into one signed adjustment and merges
 * it with any catalog promo amount. Both public entry points call the private Resolve. It picks
 * the discount or surcharge helper, works it out on the gross after the promo, then combines the
 * two. The only difference between the entry points is the scale: 1 for cents and 100 for
 * hundredths of a cent, which decides how the micro and minor fields are converted.
 */
namespace TelvoBex.Application.Coupons;

/// <summary>
/// Resolves optional per-line cashier discount/surcharge and combines it with promo.
/// </summary>
public static partial class LineAdjustment
{
    public static (string? Kind, long AmountMinor) Resolve(long listGross, (string Kind, long AmountMinor)? promo, SaleLineRequest line)
        => Resolve(listGross, promo, line, amountScale: 1);

    /// <summary>Hundredth-of-a-cent (10⁻⁴ EUR) variant — per-line table uses micro amounts.</summary>
    public static (string? Kind, long AmountMicro) ResolveMicro(long listGrossMicro, (string Kind, long AmountMicro)? promo, SaleLineRequest line)
        => Resolve(listGrossMicro, promo, line, amountScale: 100);

    /// <summary>
    /// The core: a line takes either a cashier discount or a cashier surcharge, never both. Either
    /// is computed on the gross after the catalog promo (promo amounts are negative), and the two
    /// are combined into one signed adjustment. A promo alone keeps its own label; a combination is
    /// labelled by its sign ("Ulje" below zero, "Rritje" above), and a net zero is no adjustment.
    /// </summary>
    private static (string? Kind, long AmountMinor) Resolve(long listGross, (string Kind, long Amount)? promo, SaleLineRequest line, long amountScale)
    {
        var hasDiscount = line.DiscountPercent is not null || line.DiscountAmountMicro is not null || line.DiscountAmountMinor is not null;
        var hasSurcharge = line.SurchargePercent is not null || line.SurchargeAmountMicro is not null || line.SurchargeAmountMinor is not null;
        // A field counts as soon as it is set, even to zero, so a zero discount next to a
        // surcharge still throws.
        if (hasDiscount && hasSurcharge)
            throw new ArgumentException("A line takes either a discount (ulje) or a surcharge (rritje), not both.");

        var promoAmount = promo?.Amount ?? 0L;
        // Percentages and the discount limit use this gross rather than the list gross: with a
        // list of 1000 and a promo of -100 the gross is 900, so 10% off is 90.
        var actualGross = listGross + promoAmount;
        var (kind, amount) = hasSurcharge
            ? ResolveCashierSurcharge(actualGross, line, amountScale)
            : ResolveCashierDiscount(actualGross, line, amountScale);

        if (kind is null)
            return promo is { } only ? (only.Kind, only.Amount) : (null, 0);
        if (promo is null)
            return (kind, amount);

        // Example: a promo of -100 plus a discount of -90 gives -190, labelled Ulje. A promo of
        // -100 plus a 20% surcharge on 900 (180) gives 80, labelled Rritje.
        var total = promoAmount + amount;
        return total == 0 ? (null, 0) : (total < 0 ? "Ulje" : "Rritje", total);
    }

    private static (string? Kind, long AmountMinor) ResolveCashierDiscount(long actualGross, SaleLineRequest line, long amountScale)
    {
        long amountMinor;
        string kind;

        if (line.DiscountPercent is { } pct)
        {
            if (pct == 0m)
                return (null, 0);
            // DiscountFromPercent rejects a percent above 100 and rounds half away from zero to
            // whole units of the current scale.
            amountMinor = FiscalMoney.DiscountFromPercent(actualGross, pct);
            kind = $"Ulje {FiscalMoney.FormatPercent(pct)}%";
        }
        else if (line.DiscountAmountMicro is { } micro)
        {
            if (micro < 0)
                throw new ArgumentException("DiscountAmountMicro must be >= 0.");
            if (micro == 0)
                return (null, 0);
            // At scale 100 the micro value is kept as it is. At scale 1 it is rounded to cents, so
            // 12350 becomes 124.
            amountMinor = FromMicro(micro, amountScale);
            kind = "Ulje";
        }
        else if (line.DiscountAmountMinor is { } givenMinor)
        {
            if (givenMinor < 0)
                throw new ArgumentException("DiscountAmountMinor must be >= 0.");
            if (givenMinor == 0)
                return (null, 0);
            // A cent amount is scaled up, so 12 becomes 1200 at micro scale.
            amountMinor = givenMinor * amountScale;
            kind = "Ulje";
        }
        else
        {
            return (null, 0);
        }

        // The discount must leave a positive line: on a gross of 900, a discount of 900 or more
        // throws.
        if (amountMinor >= actualGross)
            throw new ArgumentException("Line discount must be less than the line total.");

        return (kind, -amountMinor);
    }

    private static long FromMicro(long micro, long amountScale)
        => amountScale == 100 ? micro : FiscalMoney.MinorFromMicro(micro);

    private static (string? Kind, long AmountMinor) ResolveCashierSurcharge(long actualGross, SaleLineRequest line, long amountScale)
    {
        long amountMinor;
        string kind;

        if (line.SurchargePercent is { } pct)
        {
            if (pct == 0m)
                return (null, 0);
            // The surcharge percent also goes through DiscountFromPercent, so it is limited to
            // 0–100.
            amountMinor = FiscalMoney.DiscountFromPercent(actualGross, pct);
            kind = $"Rritje {FiscalMoney.FormatPercent(pct)}%";
        }
        else if (line.SurchargeAmountMicro is { } micro)
        {
            if (micro < 0)
                throw new ArgumentException("SurchargeAmountMicro must be >= 0.");
            if (micro == 0)
                return (null, 0);
            amountMinor = FromMicro(micro, amountScale);
            kind = "Rritje";
        }
        else if (line.SurchargeAmountMinor is { } givenMinor)
        {
            if (givenMinor < 0)
                throw new ArgumentException("SurchargeAmountMinor must be >= 0.");
            if (givenMinor == 0)
                return (null, 0);
            amountMinor = givenMinor * amountScale;
            kind = "Rritje";
        }
        else
        {
            return (null, 0);
        }

        // A percent surcharge can round to zero on a small gross, for example 1% of 40 is 0.4,
        // which gives no adjustment.
        if (amountMinor <= 0)
            return (null, 0);

        return (kind, amountMinor);
    }
}
