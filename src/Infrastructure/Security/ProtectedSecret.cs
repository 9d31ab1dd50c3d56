/*
 * Both helpers return null and empty unchanged and rely on the protector's own marker check, so
 * protecting protected text or unprotecting plain text returns the value as it was.
 */
namespace TelvoBex.Infrastructure.Security;

public static class ProtectedSecret
{
    public static string? ProtectIfPlain(IDataAtRestProtector protector, string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        if (protector.IsProtectedString(value))
            return value;

        return protector.ProtectString(value);
    }

    public static string? UnprotectIfNeeded(IDataAtRestProtector protector, string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        if (!protector.IsProtectedString(value))
            return value;

        return protector.UnprotectString(value);
    }
}
