/*
 * Defines the role names as string constants and maps stored role values onto them. Normalize
 * turns a numeric code from 1 to 7, or a name in any letter case, into the canonical name. The Is
 * checks compare only normalized values, so "3", "admin" and "Admin" are treated alike.
 */
namespace TelvoBex.Domain.Enums;

/// <summary>
/// Operator roles.
///
/// Business role types:
/// - Cashier = operator, fiscal coupons only
/// - Manager = operator
/// - Admin = administrator of the business
/// - Administrator = system administrator (code 00)
/// - Atk = ATK user (code ATK)
/// </summary>
public static class OperatorRoles
{
    public const string Cashier = "Cashier";
    public const string Manager = "Manager";
    public const string Admin = "Admin";
    public const string Administrator = "Administrator";
    public const string Atk = "Atk";
    public const string Accountant = "Accountant";
    public const string Waiter = "Waiter";

    public const string AdministratorCode = "00";
    public const string AtkCode = "ATK";
    public const string BusinessAdminName = "Admin i biznesit";

    /// <summary>
    /// True for both Admin and Administrator; for example, "4" normalizes to Administrator and
    /// passes.
    /// </summary>
    public static bool IsAdmin(string role)
    {
        var r = Normalize(role);
        return r is Admin or Administrator;
    }

    public static bool IsAdministrator(string role) =>
        Normalize(role) == Administrator;

    public static bool IsAtk(string role) =>
        Normalize(role) == Atk;

    /// <summary>
    /// True for the two system roles, Administrator and Atk, but not for the business Admin.
    /// </summary>
    public static bool IsSystem(string role)
    {
        var r = Normalize(role);
        return r is Administrator or Atk;
    }

    /// <summary>
    /// Unknown non-blank values come back trimmed but otherwise unchanged, so a custom role name
    /// survives. Null, empty or whitespace input becomes Cashier.
    /// </summary>
    public static string Normalize(string? role)
    {
        var r = (role ?? "").Trim();
        // Numeric codes are checked first, after trimming, so " 2 " gives Manager.
        if (r == "1") return Cashier;
        if (r == "2") return Manager;
        if (r == "3") return Admin;
        if (r == "4") return Administrator;
        if (r == "5") return Atk;
        if (r == "6") return Accountant;
        if (r == "7") return Waiter;

        if (string.Equals(r, Cashier, StringComparison.OrdinalIgnoreCase)) return Cashier;
        if (string.Equals(r, Manager, StringComparison.OrdinalIgnoreCase)) return Manager;
        if (string.Equals(r, Admin, StringComparison.OrdinalIgnoreCase)) return Admin;
        if (string.Equals(r, Administrator, StringComparison.OrdinalIgnoreCase)) return Administrator;
        if (string.Equals(r, Atk, StringComparison.OrdinalIgnoreCase)) return Atk;
        if (string.Equals(r, Accountant, StringComparison.OrdinalIgnoreCase)) return Accountant;
        if (string.Equals(r, Waiter, StringComparison.OrdinalIgnoreCase)) return Waiter;
        if (!string.IsNullOrWhiteSpace(r)) return r;
        return Cashier;
    }
}
