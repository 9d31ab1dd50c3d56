using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Market;

/// <summary>
/// The figures a shop needs to sell by the right unit: how much a package holds — 50 kg of washing powder, a 1,5 l bottle, six
/// beers at 0,33 l — and who makes it. Kept beside the fiscal article rather than in it.
/// </summary>
public sealed class MarketArticleInfo
{
	/// <summary>The fiscal article these figures belong to; one row per article that has any.</summary>
	public Guid ArticleId { get; set; }

	/// <summary>
	/// How much the packaging holds, in thousandths of the unit its <see cref="NetUnit"/> names: 500 g is 500 000, 500 ml
	/// likewise. Null when the contents are not a measurable quantity — a pack of a dozen eggs, a bunch of four oranges.
	/// </summary>
	public long? NetQuantityMilli { get; set; }

	/// <summary>Which of <see cref="NetUnits"/>' units this is in.</summary>
	public string? NetUnit { get; set; }

	/// <summary>The producer named on the label. Free text.</summary>
	public string? Brand { get; set; }

	/// <summary>When the row was last changed.</summary>
	public DateTimeOffset UpdatedAt { get; set; }
}

/// <inheritdoc />
public sealed class MarketArticleInfoConfiguration : IEntityTypeConfiguration<MarketArticleInfo>
{
	/// <inheritdoc />
	public void Configure(EntityTypeBuilder<MarketArticleInfo> e)
	{
		e.ToTable("MarketArticleInfo");
		e.HasKey(x => x.ArticleId);
		// The key is the fiscal article's id, so the database must never generate one.
		e.Property(x => x.ArticleId).ValueGeneratedNever();
		e.Property(x => x.NetUnit).HasMaxLength(8);
		e.Property(x => x.Brand).HasMaxLength(80);
	}
}

/// <summary>
/// Turning a package's net quantity and a shelf price into the unit price the shelf label shows: per kilogram, litre or piece.
/// </summary>
public static class NetUnits
{
	/// <summary>Each known unit's pricing unit and how many of it make one: 1000 g to the kilogram, 1000 ml to the litre.</summary>
	public static readonly IReadOnlyDictionary<string, (string Per, decimal Unit)> All =
		new Dictionary<string, (string, decimal)> { ["g"] = ("kg", 1000m), ["kg"] = ("kg", 1m), ["ml"] = ("l", 1000m), ["l"] = ("l", 1m), ["cope"] = ("copë", 1m) };

	/// <summary>
	/// The unit price with a decimal comma (<c>250,00 €/kg</c>); null when the article has no net quantity, the unit is unknown,
	/// or the package is a single piece.
	/// </summary>
	public static string? UnitPrice(decimal price, long? netMilli, string? unit)
	{
		// Zero, negative or missing quantities and unknown units give no label rather than
		// dividing by zero.
		if (netMilli is not > 0 || unit is null || !All.TryGetValue(unit, out var u))
		{
			return null;
		}
		// Quantity in the price's unit: 500 000 g-milli is 500 g, so 500 / 1000 = 0,5 kg; six
		// pieces stored as 6000 give 6.
		var perUnit = netMilli.Value / 1000m / u.Unit;
		// A single piece would only repeat the shelf price, so no unit price is shown.
		if (unit == "cope" && perUnit == 1m)
		{
			return null;
		}
		// Example: 125,00 for 0,5 kg gives 250,00 €/kg; invariant formatting then a comma swap
		// keeps the label independent of the host culture.
		return Math.Round(price / perUnit, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " €/" + u.Per;
	}
}

/// <summary>The cash-side shape of an article's net quantity and its producer, as the till's article screen sends them.</summary>
public sealed record MarketArticleInfoDto(Guid ArticleId, decimal? NetQuantity, string? NetUnit, string? Brand);
