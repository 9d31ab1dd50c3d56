using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelvoBex.Features.Documents;

/// <summary>
/// One board of a document's layout. Sections put together side by side or
/// one above the other — the shape is frozen, only the order and what's in it
/// can be free. "Lines" is the rows of the invoice, "Text" and "Signatures"
/// the document's own.
/// </summary>
public sealed record LayoutSection(string Key, bool Visible = true, bool Half = false);

/// <summary>One column of the line table — whether it is shown and how wide it is.</summary>
public sealed record LayoutColumn(string Key, bool Visible = true, int? Width = null);

/// <summary>
/// A document's shape: its sections, the columns of its line table, the theme
/// and the paper. One grid of sections opens always full width; an entry of it
/// holds a half-width pair, with whatever else is half width after it until the
/// next full one. The order and each size are free, but what is in each grid
/// line is not — two sections side by side always stand on the same line.
/// Stored as JSON in the DocumentTemplate. A null layout is the Standard one,
/// and an unknown key anywhere disappears rather than breaks a file.
/// </summary>
public sealed partial record DocumentLayout(
    IReadOnlyList<LayoutSection> Sections,
    IReadOnlyList<LayoutColumn> Columns,
    string LogoPosition = "left",
    string Accent = "#000000",
    int FontSize = 9,
    string Paper = "A4",
    string? Text = null)
{
    /// <summary>The language's own sections, in their standard order.</summary>
    public static readonly IReadOnlyList<string> SectionKeys =
        ["buyer", "lines", "totals", "payment", "bank", "notes", "text", "signatures"];

    /// <summary>The sections no template can do without — the buyer's office reads the invoice by them.</summary>
    public static readonly IReadOnlySet<string> LockedSections = new HashSet<string>(["buyer", "lines", "totals"]);

    /// <summary>The columns a line table can have at all.</summary>
    public static readonly IReadOnlyList<string> ColumnKeys =
        ["no", "description", "unit", "qty", "price", "vat", "discount", "amount", "code", "priceNet", "amountNet"];

    /// <summary>The columns without which a line is not a line.</summary>
    public static readonly IReadOnlySet<string> LockedColumns = new HashSet<string>(["description", "qty", "amount"]);

    /// <summary>
    /// Any other value is replaced by "left" when the layout is normalized.
    /// </summary>
    public static readonly IReadOnlyList<string> LogoPositions = ["left", "center", "right", "none"];

    /// <summary>
    /// Any other value is replaced by "A4" when the layout is normalized.
    /// </summary>
    public static readonly IReadOnlyList<string> Papers = ["A4", "A5"];

    /// <summary>
    /// Columns shown when no columns were given at all; code, priceNet and amountNet start hidden.
    /// </summary>
    private static readonly IReadOnlySet<string> DefaultColumns =
        new HashSet<string>(["no", "description", "unit", "qty", "price", "vat", "discount", "amount"]);

    public static DocumentLayout Standard { get; } = new(
        SectionKeys.Select(k => new LayoutSection(k, k != "text")).ToList(),
        ColumnKeys.Select(k => new LayoutColumn(k, DefaultColumns.Contains(k))).ToList());

    /// <summary>
    /// Whatever the client sent, brought into a shape the renderer can lay the
    /// page up from: known keys only, each only once, lines never half width,
    /// locked rows switched back on, and values clamped into what the
    /// designer allows. The unknown and the duplicated are dropped — a stale
    /// browser tab must not produce a file.
    /// </summary>
    public static DocumentLayout Normalize(DocumentLayout? input)
    {
        // A null input normalizes the Standard layout itself, so the result is Standard run
        // through the same rules.
        var given = input ?? Standard;

        // Halves are gathered once by key, so a duplicated section marked half anywhere keeps its
        // half on the first copy kept.
        var halves = (given.Sections ?? [])
            .Where(s => s.Half)
            .Select(s => s.Key)
            .ToHashSet();

        // For a column repeated with widths, the first width wins, matching the first occurrence
        // Order keeps.
        var widths = (given.Columns ?? [])
            .Where(c => c.Width.HasValue)
            .GroupBy(c => c.Key)
            .ToDictionary(g => g.Key, g => g.First().Width!.Value);

        var sections = Order(
            given.Sections?.Select(x => (x.Key, x.Visible)),
            SectionKeys,
            // A layout that names its sections keeps its shape by not growing
            // new ones: a section it has not named is off, where the full
            // set's own default leaves only the text off.
            (given.Sections?.Count > 0) ? (Func<string, bool>)(_ => false) : k => k != "text")
            .Select(x => new LayoutSection(
                x.Key,
                x.Visible || LockedSections.Contains(x.Key),
                halves.Contains(x.Key) && x.Key != "lines"))
            .ToList();

        // Widths are clamped to 10..90; a width of 5 becomes 10 and 120 becomes 90. A missing
        // width stays null.
        var columns = Order(
            given.Columns?.Select(c => (c.Key, c.Visible)),
            ColumnKeys,
            given.Columns?.Count > 0 ? (Func<string, bool>)(_ => false) : DefaultColumns.Contains)
            .Select(x => new LayoutColumn(
                x.Key,
                x.Visible || LockedColumns.Contains(x.Key),
                widths.TryGetValue(x.Key, out var w) ? Math.Clamp(w, 10, 90) : null))
            .ToList();

        // The accent is trimmed and uppercased, so " #a1b2c3" is stored as "#A1B2C3". Anything not
        // of the form #RRGGBB falls back to black.
        var accent = given.Accent is { } a && HexColour().IsMatch(a.Trim())
            ? a.Trim().ToUpperInvariant()
            : Standard.Accent;

        // Whitespace-only text becomes null, so a blank text box stores nothing; longer text is
        // cut to 600 characters below.
        var text = string.IsNullOrWhiteSpace(given.Text) ? null : given.Text.Trim();

        return new DocumentLayout(
            sections,
            columns,
            LogoPositions.Contains(given.LogoPosition) ? given.LogoPosition : "left",
            accent,
            Math.Clamp(given.FontSize, 7, 12),
            Papers.Contains(given.Paper) ? given.Paper : "A4",
            text is { Length: > 600 } ? text[..600] : text);
    }

    /// <summary>
    /// A saved ordering, then whatever else exists — each missing key right
    /// after the nearest earlier key that is there, else at the head. Only the
    /// first of a duplicated key is kept; unknown keys are left out.
    /// </summary>
    private static List<(string Key, bool Visible)> Order(
        IEnumerable<(string Key, bool Visible)>? given,
        IReadOnlyList<string> known,
        Func<string, bool> defaultVisible)
    {
        // Kept keys follow the given order; checking result per key makes this quadratic, which is
        // fine for lists of about ten.
        var result = new List<(string Key, bool Visible)>();
        foreach (var (key, visible) in given ?? [])
        {
            if (known.Contains(key) && result.All(r => r.Key != key))
                result.Add((key, visible));
        }

        // Walking known in order means an earlier missing key is already placed before a later one
        // looks for its neighbour.
        for (var i = 0; i < known.Count; i++)
        {
            if (result.Any(r => r.Key == known[i]))
                continue;

            // Finds the position of the nearest earlier known key already placed. With given
            // [totals, buyer], "lines" goes right after buyer, at index 2; with no earlier key
            // present, -1 puts it at the head.
            var after = known.Take(i)
                .Reverse()
                .Select(k => result.FindIndex(r => r.Key == k))
                .FirstOrDefault(x => x >= 0, -1);
            result.Insert(after + 1, (known[i], defaultVisible(known[i])));
        }

        return result;
    }

    /// <summary>Sections side by side, or columns resized — what a fixed template cannot say.</summary>
    public bool UsesDesigner =>
        Sections.Any(s => s.Half) || Columns.Any(c => c.Width.HasValue);

    /// <summary>
    /// This layout with the side-by-side sections and the column widths of the
    /// stored one; a section or column the stored layout does not mark loses
    /// its half or its width.
    /// </summary>
    public DocumentLayout DesignFrom(DocumentLayout? stored)
    {
        // Unlike Normalize, a duplicated column key here makes ToDictionary throw, so the stored
        // layout is expected to be normalized already.
        var halves = stored?.Sections.Where(s => s.Half).Select(s => s.Key).ToHashSet() ?? [];
        var widths = stored?.Columns
            .Where(c => c.Width.HasValue)
            .ToDictionary(c => c.Key, c => c.Width) ?? [];

        // Only Half and Width are taken from stored; visibility, order and theme stay as they are
        // in this layout.
        return this with
        {
            Sections = Sections.Select(s => s with { Half = halves.Contains(s.Key) }).ToList(),
            Columns = Columns.Select(c => c with { Width = widths.GetValueOrDefault(c.Key) }).ToList(),
        };
    }

    public bool Shows(string section) =>
        Sections.Any(s => s.Key == section && s.Visible);

    public IEnumerable<string> VisibleColumns => Columns.Where(c => c.Visible).Select(c => c.Key);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Blank JSON normalizes to Standard. Malformed JSON returns Standard without normalizing, and
    /// Standard is already in normalized shape.
    /// </summary>
    public static DocumentLayout FromJson(string? json)
    {
        try
        {
            return Normalize(string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<DocumentLayout>(json, Json));
        }
        catch (JsonException)
        {
            return Standard;
        }
    }

    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively, so the stored JSON uses keys
    /// like "logoPosition".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColour();
}
