namespace TelvoBex.Features.SalesBook;

/// <summary>
/// Grupimet e Regjistrit të Shitjeve.
/// </summary>
public static class SalesBookGroupings
{
    public const string Sale = "sale";

    public const string Day = "day";

    public const string Client = "client";
    public const string ClientDay = "client-day";

    public static readonly IReadOnlyList<string> All = [Sale, Day, Client, ClientDay];

    /// <summary>Kthen grupimin e normalizuar; vlera boshe jep grupimin sipas datës.</summary>
    public static string Normalize(string? raw)
    {
        // Null and surrounding whitespace reduce to empty, and matching ignores case, so " Day "
        // gives "day".
        var value = (raw ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0)
        {
            return Day;
        }

        // The error message names the four groupings in the user's language; keep it in step with
        // All.
        if (!All.Contains(value))
        {
            throw new ArgumentException("Grupimi nuk njihet: shitje, datë, klient ose klient dhe datë.");
        }

        return value;
    }
}
