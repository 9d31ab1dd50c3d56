namespace TelvoBex.Domain.Enums;

/// <summary>
/// Admin and Administrator both count as admin; compare through the role policy, not with ==.
/// </summary>
public enum OperatorRole
{
    Cashier = 1,
    Manager = 2,

    /// <summary>Legacy/global admin. Application policy uses IsAdminRole to
    /// accept both token values until the ADR-023 lazy migration rewrites them.</summary>
    Admin = 3,

    Administrator = 4,
    /// <summary>
    /// A role of its own for the tax-authority account.
    /// </summary>
    Atk = 5,
}
