namespace TelvoBex.Features.Partners;

/// <summary>
/// The stored origin value must match exactly.
/// </summary>
public static class PartnerOrigins
{
    /// <summary>Imported from another POS — these expose the author fields in the ספקים form.</summary>
    public const string OptiFisk = "OptiFisk";
}
