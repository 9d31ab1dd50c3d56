using System.Linq;

namespace TelvoBex.Features.Market;

#region The known label formats

/// <summary>A label format the scale prints, as a pattern of thirteen symbols: the prefix digits, the item code as
/// I, the value as W (weight in kg with three decimals), M (money in euro with two) or Q (a count), X for digits
/// that are ignored, and a final C for the check digit.</summary>
public sealed record ScaleBarcodeFormat(string Pattern);

/// <summary>What a weighed label means: the item code, the kind of value, the value in its smallest unit (grams,
/// cents, or the count), and the pattern the label was read with.</summary>
public sealed record ScaleLabel(string ItemCode, ScaleValueKind Kind, long Value, string Pattern);

/// <summary>A weighing label that can't be reduced to an item sale — its check digit is off or its value is zero.
/// Message is worded to be shown to the cashier.</summary>
public sealed class ScaleLabelException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>Reads labels from weighing scales. Each format gives a prefix (one to three digits, the first a 2), the
/// letter I where the item-code digits run, and one letter where the value runs - W a weight in kilograms with
/// three decimals, M a price in euro with two, Q a count. A label is read with the format whose prefix it starts
/// with: its run of I is the item code, its letter the value, and its check digit must work (a wrongly printed
/// label is refused, not guessed at). A label's item code is its numeric value, without leading zeros.</summary>
public static class ScaleBarcodes
{
    public const int Length = 13;
    public const int MaxFormats = 10;

    /// <summary>The default formats - the EU convention - used until the shop names its own.</summary>
    public static readonly IReadOnlyList<ScaleBarcodeFormat> Defaults =
    [
        new("20IIIIIWWWWWC"), new("21IIIIIWWWWWC"), new("22IIIIIMMMMMC"),
    ];

    /// <summary>Why a pattern isn't a scale label format, or <c>null</c> when it is. A format is thirteen symbols:
    /// a prefix of 1–3 digits starting with 2, then only I, W, M, Q and X, ending in C. The item code (I) is one
    /// unbroken run of at most six digits, and there is exactly one value letter - W, M or Q - in one unbroken run
    /// of 3–6 digits.</summary>
    public static string? Problem(string pattern)
    {
        // Null is treated like an empty pattern and fails the length check instead of throwing.
        var p = (pattern ?? "").Trim().ToUpperInvariant();
        if (p.Length != Length)
            return $"Formati “{p}” duhet të ketë {Length} shenja.";
        var prefix = Prefix(p);
        if (prefix.Length is < 1 or > 3 || prefix[0] != '2')
            return $"Formati “{p}” duhet të fillojë me prefiksin e peshores: 1–3 shifra, e para 2 (p.sh. 21).";
        if (p[^1] != 'C')
            return $"Formati “{p}” duhet të mbarojë me C (shifra e kontrollit).";
        var body = p[prefix.Length..^1];
        if (body.Any(c => c is not ('I' or 'M' or 'Q' or 'W' or 'X')))
            return $"Formati “{p}”: pas prefiksit lejohen vetëm I, W, M, Q, X dhe C në fund.";
        // A split run such as "IIWII" would scatter the item code, so exactly one unbroken run is
        // required.
        if (Runs(body, 'I') != 1)
            return $"Formati “{p}” duhet të ketë kodin e artikullit (I) një herë, njëra pas tjetrës.";
        if (body.Count(c => c == 'I') is > 6)
            return $"Formati “{p}”: kodi i artikullit (I) ka deri në 6 shifra.";
        // A body such as "IIIIIWWMMM" names two value letters and is refused here, along with one
        // that names none.
        var values = new[] { 'W', 'M', 'Q' }.Where(body.Contains).ToList();
        if (values.Count != 1 || Runs(body, values[0]) != 1)
            return $"Formati “{p}” duhet të ketë një vlerë: peshën (W), çmimin (M) ose sasinë (Q), njëra pas tjetrës.";
        var digits = body.Count(c => c == values[0]);
        return digits is < 3 or > 6 ? $"Formati “{p}”: vlera ka 3–6 shifra." : null;
    }

    /// <summary>A saved set of formats as the pattern list: blanks skipped, each one refused the way Problem refuses
    /// it, at most one to a prefix - two with the same one would claim the same labels - and at most ten. Settings
    /// normalises what it takes through this, so a format nothing could read is never stored.</summary>
    public static IReadOnlyList<ScaleBarcodeFormat> Normalize(IEnumerable<ScaleBarcodeFormat?>? formats)
    {
        var kept = new List<ScaleBarcodeFormat>();
        foreach (var format in formats ?? [])
        {
            var pattern = (format?.Pattern ?? "").Trim().ToUpperInvariant();
            if (pattern.Length == 0)
                continue;
            if (Problem(pattern) is { } refusal)
                throw new ArgumentException(refusal);
            var prefix = Prefix(pattern);
            // This compares exact prefixes. "2" and "21" can both be kept, and Read then prefers
            // the longer prefix.
            if (kept.Any(o => Prefix(o.Pattern) == prefix))
                throw new ArgumentException($"Dy formate me të njëjtin prefiks {prefix}: lini vetëm njërin.");
            kept.Add(new ScaleBarcodeFormat(pattern));
        }
        // The count is checked only after every pattern passes, so a bad pattern is reported
        // before an over-long list.
        if (kept.Count > MaxFormats)
            throw new ArgumentException($"Deri në {MaxFormats} formate.");
        return kept;
    }

    /// <summary>Thirteen digits whose last one closes the rest - the check all of these formats share.</summary>
    public static bool IsEan13(string code) =>
        code.Length == Length && code.All(char.IsAsciiDigit) && CheckDigit(code[..12]) == code[12] - '0';

    public static int CheckDigit(string twelve)
    {
        var sum = 0;
        for (var i = 0; i < 12; i++)
            sum += (twelve[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // EAN-13 check digit: (10 - sum mod 10) mod 10. Example: a weighted sum of 57 gives
        // (10 - 7) % 10 = 3; a sum of 60 gives (10 - 0) % 10 = 0, never 10.
        return (10 - sum % 10) % 10;
    }

    /// <summary>The shop's weighing label in <paramref name="code"/>, or <c>null</c> when it isn't one - the wrong
    /// length, not all digits, or a prefix none of the shop's formats names. A label that matches a format but has
    /// a wrong check digit or a zero value is refused with a <see cref="ScaleLabelException"/>.</summary>
    public static ScaleLabel? Read(string code, IEnumerable<ScaleBarcodeFormat> formats)
    {
        code = (code ?? "").Trim();
        if (code.Length != Length || !code.All(char.IsAsciiDigit))
            return null;
        // The prefix a label starts with is the format it's read with — the longest one that fits, so "221..."
        // is never read with the one-digit "2" one.
        var format = formats.Where(f => code.StartsWith(Prefix(f.Pattern), StringComparison.Ordinal))
            .OrderByDescending(f => Prefix(f.Pattern).Length)
            .FirstOrDefault();
        if (format is null)
            return null;
        // The check digit is tested only after a format claims the prefix, so codes from other
        // shops' labels or ordinary goods return null rather than throwing.
        if (!IsEan13(code))
            throw new ScaleLabelException("scale_check_digit",
                "Barkodi i peshores nuk u lexua mirë (shifra e kontrollit). Skanojeni përsëri.");
        var pattern = format.Pattern;
        // Problem allows only one value letter in a format, so the first letter found decides the
        // kind.
        var kind = pattern.Contains('W') ? ScaleValueKind.Weight
            : pattern.Contains('M') ? ScaleValueKind.Price
            : ScaleValueKind.Count;
        // The value has at most six digits, so it always fits a long; for a "20IIIIIWWWWWC" label
        // it is grams, for example 01250 becomes 1250.
        var value = long.Parse(Digits(code, kind switch
        {
            ScaleValueKind.Weight => 'W',
            ScaleValueKind.Price => 'M',
            _ => 'Q',
        }));
        // A zero value is refused instead of passed on as a sale of nothing. A negative value
        // can't come from digits, so the <= test only ever catches zero.
        if (value <= 0)
            throw new ScaleLabelException("scale_zero", kind switch
            {
                ScaleValueKind.Weight => "Etiketa e peshores ka peshë zero.",
                ScaleValueKind.Price => "Etiketa e peshores ka çmim zero.",
                _ => "Etiketa e peshores ka sasi zero.",
            });
        // Leading zeros are dropped so that 00042 and 042 name the same item, and an all-zero code
        // still keeps "0" rather than an empty string.
        var item = Digits(code, 'I').TrimStart('0');
        return new ScaleLabel(item.Length == 0 ? "0" : item, kind, value, pattern);

        // Picks the label digits whose position in the pattern holds the given letter; this relies
        // on Problem having made the pattern exactly as long as the code, thirteen symbols.
        string Digits(string label, char letter) => new(label.Where((_, i) => pattern[i] == letter).ToArray());
    }

    /// <summary>
    /// The prefix is the leading digits before the first letter, so "22IIIIIMMMMMC" has the prefix
    /// "22".
    /// </summary>
    private static string Prefix(string pattern) => new(pattern.TakeWhile(char.IsAsciiDigit).ToArray());

    private static int Runs(string s, char c)
    {
        var runs = 0;
        for (var i = 0; i < s.Length; i++)
            if (s[i] == c && (i == 0 || s[i - 1] != c))
                runs++;
        return runs;
    }
}

#endregion

#region Shelf labels and the sticker sheets they print on

/// <summary>Everything one price tag prints — what the shelf sees. A null <c>WasPrice</c> is a price that isn't
/// cut.</summary>
public sealed record ShelfLabel(string Name, decimal Price, decimal? WasPrice, string PerUnit,
    string Code, PrintableBarcode Barcode, string? Date, string? UnitPrice = null);

#endregion

#region The label sheets labels can be printed on

/// <summary>Label sheets — grids of stickers on an A4 page, given by their columns and rows. Sizes are in
/// millimetres.</summary>
public sealed record LabelSheet(string Key, int Columns, int Rows)
{
    /// <summary>One cell's width and height in millimetres — an A4 sheet is 210 × 297, so a cell is that divided by
    /// the grid.</summary>
    public double CellWidthMm => 210.0 / Columns;
    /// <summary>
    /// Three rows give 99 mm per cell. With zero columns or rows these values come out infinite
    /// rather than failing.
    /// </summary>
    public double CellHeightMm => 297.0 / Rows;

    /// <summary>A full sheet's label count.</summary>
    public int PerPage => Columns * Rows;
}

#endregion
