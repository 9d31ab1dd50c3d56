namespace TelvoBex.Domain.Entities;

/// <summary>Article of a business for the cashier program.</summary>
public class Article
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BusinessId { get; set; }
    public Business Business { get; set; } = null!;

    public string Sku { get; set; } = null!;

    /// <summary>EAN/barcode for scanning at the cashier. Separate from Sku.</summary>
    public string? Barcode { get; set; }

    /// <summary>Short code of the article.</summary>
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Price in minor currency units, e.g. 250 for 2.50.
    /// </summary>
    public long UnitPriceMinor { get; set; }

    /// <summary>
    /// Set when the article's letter still has to be decided, with VatLetterWhenPayer holding the
    /// letter to use once the business is a payer.
    /// </summary>
    public bool VatLetterPending { get; set; }

    /// <summary>VAT letter to use once the business is a TVSH payer.</summary>
    public string? VatLetterWhenPayer { get; set; }

    /// <summary>
    /// Defaults to E, which IsAllowed rejects for a non-payer; callers must set C for such
    /// businesses.
    /// </summary>
    public string VatLetter { get; set; } = "E";
    public string UnitCode { get; set; } = "EA";
    public string CategoryCode { get; set; } = "TT";
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>When the row was last synced to the cloud.</summary>
    public DateTimeOffset? CloudSyncedAt { get; set; }

    public bool PromoEnabled { get; set; }
    /// <summary>
    /// Minor units like UnitPriceMinor; null means no promo price even if PromoEnabled is set.
    /// </summary>
    public long? PromoPriceMinor { get; set; }

    /// <summary>
    /// Promo window kept as free text; parsing and format are left to the code that reads it.
    /// </summary>
    public string? PromoStartsOn { get; set; }
    public string? PromoEndsOn { get; set; }
    public string? PromoDailyFrom { get; set; }
    public string? PromoDailyTo { get; set; }
    public string? PromoWeekdays { get; set; }
}
