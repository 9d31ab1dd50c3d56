using System.Text.RegularExpressions;

namespace TelvoBex.Infrastructure.Logging;

/// <summary>
/// Masks credentials before a line is written to disk or returned in a support bundle. A log line
/// must never retain an API key, a bearer token, a password, a database connection string, or an
/// upstream response that contained one.
/// </summary>
/// <remarks>
/// Best-effort against patterns, by design: the rules below catch what the agent actually logged
/// (headers, named bearer tokens, obvious "password=" pairs, and opaque blobs that are neither a
/// GUID nor ordinary prose). New, unknown secret shapes are a known limitation and belong in the
/// kind of key list above, not in a heuristic. A message that does log as a bare secret is the bug.
/// </remarks>
public static partial class LogRedactor
{
    public const string Mask = "***";

    [GeneratedRegex(@"\b(X-Api-Key|X-Telrador-Device-Key|Authorization)([""']?\s*[:=]\s*[""']?)((?:Bearer|Basic)\s+)?[^\s""',;}]+", RegexOptions.IgnoreCase, 200)]
    private static partial Regex Headers();

    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase, 200)]
    private static partial Regex BearerToken();

    // password=..., pwd=..., Token=..., csrfToken=..., X-Csrf-Token=...: any key that
    // *names* a secret, because upstream tokens travel in JSON and form bodies as well as headers.
    // The separator is captured on its own so it stays outside the masked value.
    [GeneratedRegex(@"\b((?:[A-Za-z_]*(?:password|passwd|pwd|token|secret|key)|pin))([""']?\s*[:=]\s*[""']?)[^\s""',;&}]+", RegexOptions.IgnoreCase, 200)]
    private static partial Regex NamedSecret();

    // A long, space-free blob that is not an obviously non-secret English word. Digit-requiring:
    // lowercase prose, percent-encoding runs (%253B$120%3B...), URL slugs and database names are
    // 40+ chars of one class too, and masking them destroyed exactly the upstream diagnostics the
    // operator asked for. Secrets are random, so every real one carries digits.
    [GeneratedRegex(@"[A-Za-z0-9+/_-]{40,}={0,2}", RegexOptions.None, 200)]
    private static partial Regex LongBlob();

    public static string? Redact(string? text)
    {
        // Null and empty come back unchanged; nothing is left to mask.
        if (string.IsNullOrEmpty(text)) return text;
        try
        {
            // Header name and separator are kept and only the value becomes the mask, so
            // "X-Api-Key: abc" logs as "X-Api-Key: ***" and the header stays visible.
            text = Headers().Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + Mask);
            // Catches bearer tokens outside a named header, e.g. inside a response body.
            text = BearerToken().Replace(text, "Bearer " + Mask);
            // Runs after the header rule, so a match already ending in the mask is left as is and
            // not masked twice.
            text = NamedSecret().Replace(text, m => m.Groups[0].Value.EndsWith(Mask, StringComparison.Ordinal)
                ? m.Value                      // already masked by the header rule above
                : m.Groups[1].Value + m.Groups[2].Value + Mask);

            // The blob rule runs last, so values the named rules already masked are too short to
            // match again.
            return LongBlob().Replace(text, m => IsBlob(m.Value) ? Mask : m.Value);
        }
        catch (RegexMatchTimeoutException)
        {
            // A redactor that can hang a log call is worse than one that occasionally passes a
            // value through - and this text is attacker-influenced (upstream response bodies).
            return "(rresht i fshehur)";
        }
    }

    /// <summary>
    /// Applied to 40+ character runs. Pure hex counts as a secret; otherwise the run needs a digit
    /// plus both letter cases, so "abc123..." in one case passes through while "aB3..." is masked.
    /// </summary>
    private static bool IsBlob(string s)
    {
        // Base64 padding is dropped before the checks so trailing '=' does not count as a
        // character class.
        var trimmed = s.TrimEnd('=');
        if (trimmed.All(Uri.IsHexDigit)) return true;                         // hashes, GUID halves
        if (!trimmed.Any(char.IsDigit)) return false;                         // prose, slugs: leave alone
        return trimmed.Any(char.IsUpper) && trimmed.Any(char.IsLower);        // keys, base64 tokens
    }
}
