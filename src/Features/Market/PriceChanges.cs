using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Features.Market;

/// <summary>
/// Nje rresht i ndryshimit te cmimeve: cmimi i vjeter dhe i ri i nje artikulli, per anulim.
/// </summary>
public sealed class PriceChangeLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BatchId { get; set; }
    public Guid ArticleId { get; set; }
    public long OldPriceMinor { get; set; }
    public long NewPriceMinor { get; set; }
}

/// <summary>Tabelat e ndryshimeve te cmimeve.</summary>
public sealed class PriceChangeConfiguration : IEntityTypeConfiguration<PriceChangeBatch>, IEntityTypeConfiguration<PriceChangeLine>
{
    public void Configure(EntityTypeBuilder<PriceChangeBatch> e)
    {
        e.ToTable("PriceChangeBatches");
        e.HasKey(x => x.Id);
        e.Property(x => x.Rule).HasMaxLength(200);
        // Dita e planifikuar e zbatimit
        e.Property(x => x.PlannedFor).HasMaxLength(10);
        // Waiting is computed from the other columns, so it has no column of its own.
        e.Ignore(x => x.Waiting);
    }

    public void Configure(EntityTypeBuilder<PriceChangeLine> e)
    {
        e.ToTable("PriceChangeLines");
        e.HasKey(x => x.Id);
        // The lines of a batch are loaded by BatchId, for example when it is undone.
        e.HasIndex(x => x.BatchId);
    }
}

/// <summary>Rregulla si ndryshon cmimi dhe si rrumbullakohet.</summary>
public sealed record PriceRule(string Kind, decimal Value, string Rounding = "cent");

public static class PriceRules
{
    /// <summary>Llojet e rregullave: perqindje, shume, marzh mbi koston, cmim i ri.</summary>
    public static readonly HashSet<string> Kinds = ["percent", "amount", "markup", "set"];

    public static readonly HashSet<string> Roundings = ["cent", "5", "10", "x9", "99"];

    /// <summary>Kontrollon rregullen; hedh ArgumentException kur nuk vlen.</summary>
    public static void Check(PriceRule? rule)
    {
        if (rule is null || !Kinds.Contains(rule.Kind))
        {
            throw new ArgumentException("Zgjidhni si ndryshon çmimi: përqindje, shumë, marzh mbi koston ose çmim i ri.");
        }
        // A null rounding is treated as "cent" here, in Apply and in Describe.
        if (!Roundings.Contains(rule.Rounding ?? "cent"))
        {
            throw new ArgumentException("Rrumbullakimi nuk njihet.");
        }
        // Each case throws only when its range is broken. Values inside the range leave the switch
        // with no effect.
        switch (rule.Kind)
        {
            case "percent" when rule.Value is <= -90 or > 500: throw new ArgumentException("Përqindja: nga -90 % deri në +500 %.");
            // A zero amount is rejected because it would change no price.
            case "amount" when rule.Value is < -10000 or > 10000 or 0: throw new ArgumentException("Shuma: deri në ±10 000 €, jo zero.");
            case "markup" when rule.Value is < 0 or > 1000: throw new ArgumentException("Marzhi mbi koston: nga 0 % deri në 1000 %.");
            case "set" when rule.Value is <= 0 or > 1_000_000: throw new ArgumentException("Çmimi i ri duhet të jetë mbi zero.");
        }
    }

    /// <summary>
    /// Cmimi i ri nga rregulla, ose arsyeja pse artikulli mbetet pa ndryshim.
    /// </summary>
    public static (long? PriceMinor, string? Skipped) Apply(PriceRule rule, long priceMinor, (long Minor, bool VatIncluded)? cost, decimal vatPercent)
    {
        decimal euros;
        switch (rule.Kind)
        {
            case "percent":
                // Prices are stored in minor units of 1/10000 €. A price of 25000 (2.50 €) with
                // +10 gives 2.75 €.
                euros = priceMinor / 10000m * (1 + rule.Value / 100m);
                break;
            case "amount":
                euros = priceMinor / 10000m + rule.Value;
                break;
            case "set":
                euros = rule.Value;
                break;
            default:
                // This branch handles "markup". Without a positive purchase cost, the article is
                // skipped and is not repriced.
                if (cost is not { Minor: > 0 })
                {
                    return (null, "Pa kosto nga blerjet");
                }
                decimal baze = cost.Value.Minor / 10000m * (1 + rule.Value / 100m);
                // A cost of 20000 (2.00 €) with a 50 % markup gives 3.00 €. When the cost flag is
                // set, 20 % VAT is added, giving 3.60 €.
                euros = cost.Value.VatIncluded ? baze * (1 + vatPercent / 100m) : baze;
                break;
        }

        long rrumbullakuar = Round(euros, rule.Rounding ?? "cent");
        // Round returns cents, and multiplying by 100 converts them back to minor units. A result
        // of zero or less is reported as skipped, not applied.
        return rrumbullakuar <= 0 ? (null, "Çmimi del zero ose më pak") : (rrumbullakuar * 100, null);
    }

    /// <summary>
    /// Rrumbullakon ne cent: <c>cent</c> ne centin me te afert, <c>5</c> dhe <c>10</c> lart ne 0,05 / 0,10,
    /// <c>x9</c> dhe <c>99</c> lart ne centet qe mbarojne me 9 / 99.
    /// </summary>
    public static long Round(decimal euros, string rounding)
    {
        // Ceiling after subtracting 0.000001 stops a value that is already a whole cent from being
        // pushed up one cent. For 1.231 € this gives 124 cents. "5" then gives 125, "10" gives
        // 130, "x9" gives 129 and "99" gives 199.
        decimal cent = euros * 100m;
        var ceilCents = (long)Math.Ceiling(cent - 0.000001m);
        return rounding switch
        {
            "5" => (long)(Math.Ceiling(decimal.Divide(ceilCents, 5)) * 5),
            "10" => (long)(Math.Ceiling(decimal.Divide(ceilCents, 10)) * 10),
            "x9" => ceilCents % 10 == 9 ? ceilCents : ceilCents - ceilCents % 10 + 9,
            "99" => ceilCents % 100 == 99 ? ceilCents : ceilCents - ceilCents % 100 + 99,
            _ => (long)Math.Round(cent, MidpointRounding.AwayFromZero)
        };
    }

    /// <summary>
    /// Pershkrimi i shkurter i rregulles per shfaqje.
    /// </summary>
    public static string Describe(PriceRule rule)
    {
        // The value is formatted with the invariant culture and "." is then swapped for a comma,
        // so 12.50 shows as "12,5". Negative values keep their own minus sign, and zero gets no
        // plus.
        string n = rule.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        string valuePart = rule.Kind switch
        {
            "percent" => (rule.Value > 0 ? "+" : "") + n + " %",
            "amount" => (rule.Value > 0 ? "+" : "") + n + " €",
            "markup" => "Marzh " + n + " % mbi koston",
            _ => "Çmimi " + n + " €"
        };
        return valuePart + (rule.Rounding ?? "cent") switch
        {
            "5" => " · lart në 0,05",
            "10" => " · lart në 0,10",
            "x9" => " · lart në ,x9",
            "99" => " · lart në ,99",
            _ => ""
        };
    }
}
