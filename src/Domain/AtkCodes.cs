namespace TelvoBex.Domain;

/// <summary>Kodet e kategorisë për ATK: kodi lokal PML dërgohet si PM; mungesa e kodit
/// dërgohet si TT ("Të tjera").</summary>
public static class AtkCodes
{
    /// <summary>
    /// Only this local code is renamed; every other non-null code passes through unchanged, and a
    /// null code becomes TT.
    /// </summary>
    public const string MielliLocal = "PML";
    public const string MielliAtk = "PM";

    /// <summary>Kodi i kategorisë për ATK; mungesa do të thotë TT.</summary>
    public static string CategoryForAtk(string localCode)
        => string.Equals(localCode, MielliLocal, StringComparison.OrdinalIgnoreCase) ? MielliAtk : localCode ?? "TT";
}
