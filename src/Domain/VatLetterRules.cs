namespace TelvoBex.Domain;

/// <summary>
/// TVSH letter rules:
/// C = Norma 0% (pa TVSH), if the business is not TVSH payer, only C is accepted.
/// A, E, D = tax codes. If the business is payer, any can be used.
/// </summary>
public static class VatLetterRules
{
    /// <summary>
    /// Ordinal, upper-case only; IsAllowed compares the normalized letter against this list, so
    /// entries must stay upper-case and trimmed.
    /// </summary>
    public static readonly string[] AllLetters = ["A", "C", "D", "E"];

    public const string NonVat = "C";

    public static string Normalize(string? letter) =>
        (letter ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// E for a VAT payer (the letter the entities default to), C for a non-payer.
    /// </summary>
    public static string DefaultLetter(bool isVatPayer) => isVatPayer ? "E" : NonVat;

    public static bool IsAllowed(bool isVatPayer, string? letter)
    {
        var l = Normalize(letter);
        // Null, empty or whitespace-only letters are rejected for payers and non-payers alike.
        if (l.Length == 0) return false;
        // A non-payer accepts only C; "c " passes because it normalizes to "C".
        if (!isVatPayer) return l == NonVat;
        return AllLetters.Contains(l, StringComparer.Ordinal);
    }

    public static string RejectMessage(string? letter) =>
        $"Shkronja TVSH '{Normalize(letter)}' nuk lejohet. " +
        "Ky biznes nuk është i regjistruar në TVSH — përdorni vetëm C (norma 0%).";

    public static string SwitchBlockedMessage() =>
        "Nuk mund ta çaktivizoni TVSH-në ndërsa artikujt përdorin A, D ose E. " +
        "Ndryshoni ato artikuj në C, pastaj ruani.";

    public static string VatNumberRequiredMessage() =>
        "Numri i TVSH-së është i detyrueshëm kur biznesi është i regjistruar në TVSH.";
}
