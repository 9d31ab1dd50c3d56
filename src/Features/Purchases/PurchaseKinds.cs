/*
 * Names the four accepted purchase kinds as string constants and collects them in All, a
 * case-sensitive set used for membership checks.
 */
namespace TelvoBex.Features.Purchases;

/// <summary>შესყიდვის ტიპები: Domestic, Import, ServiceAbroad, Farmer.</summary>
public static class PurchaseKinds
{
    public const string Domestic = "Domestic";
    public const string Import = "Import";
    public const string ServiceAbroad = "ServiceAbroad";
    /// <summary>ფერმერისგან შესყიდვა.</summary>
    public const string Farmer = "Farmer";

    public static readonly HashSet<string> All = [Domestic, Import, ServiceAbroad, Farmer];
}
