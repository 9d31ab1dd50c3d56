using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Stock;

/// <summary>Setări referitoare la stoc pentru operațiunile de vânzare.<br/>
/// Un singur rând, cu Id=1.</summary>
public sealed class StockSaleSetting
{
    /// <summary>
    /// The single settings row always uses Id 1; a second row would not be read as the setting.
    /// </summary>
    [Key] public int Id { get; set; } = 1;

    /// <summary><see cref="SellWithoutStockModes"/>: "warn" sau "block".</summary>
    [Required, MaxLength(10)]
    public string SellWithoutStock { get; set; } = SellWithoutStockModes.Warn;

    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Valori acceptate pentru SellWithoutStock.</summary>
public static class SellWithoutStockModes
{
    public const string Warn = "warn";
    public const string Block = "block";
    /// <summary>
    /// Incoming values should be checked against this list; anything else exceeds neither limit but
    /// is not a known mode.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Warn, Block];
}

public sealed class StockSaleSettingConfiguration : IEntityTypeConfiguration<StockSaleSetting>
{
    public void Configure(EntityTypeBuilder<StockSaleSetting> e)
    {
        e.ToTable("StockSaleSettings");
        e.HasKey(x => x.Id);
        // Id-ul rândului unic e fix, niciodată generat.
        e.Property(x => x.Id).ValueGeneratedNever();
        // Length 10 fits both modes; keep it in step with the MaxLength attribute above.
        e.Property(x => x.SellWithoutStock).HasMaxLength(10).IsRequired();
    }
}
