/*
 * Holds one business registry entry as an immutable record, so two instances compare equal when
 * every field matches.
 */
namespace TelvoBex.Cloud;

/// <summary>
/// CheckedAt and Stale must be given alongside the identity fields, while the five trailing contact
/// fields are optional and default to null.
/// </summary>
public sealed record CloudRegistryBusiness(
    string Nui,
    string Name,
    string TradeName,
    string BusinessType,
    string FiscalNumber,
    string Address,
    string Municipality,
    string Place,
    string Status,
    string Source,
    DateTimeOffset CheckedAt,
    bool Stale,
    string? Phone = null,
    string? Email = null,
    string? ContactPerson = null,
    string? Website = null,
    string? Activity = null);
