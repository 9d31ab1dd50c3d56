/*
 * Holds the same business fields as CloudRegistryBusiness, but without CheckedAt or Stale, as an
 * immutable record.
 */
namespace TelvoBex.Cloud;

/// <summary>
/// Only the five trailing contact fields are optional, and they default to null when omitted.
/// </summary>
public sealed record CloudRegistryContribution(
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
    string? Phone = null,
    string? Email = null,
    string? ContactPerson = null,
    string? Website = null,
    string? Activity = null);
