using System.Text.RegularExpressions;

namespace TelvoBex.Features.SalesBook;

/// <summary>
/// One column of a declaration: the template cell it is written in, its box and label,
/// plus the formula for a column the form calculates itself.
/// </summary>
public sealed record SalesBookColumn(string Key, string Cell, string Box, string Label, string? Formula = null)
{
    /// <summary>True if the form calculates this column itself.</summary>
    public bool Calculated => Formula is not null;
}

/// <summary>
/// Where a declaration's columns go, for each of the template's two kinds of form.
/// </summary>
public static partial class SalesBookLayout
{
    /// <summary>
    /// Rows before this one hold the template's headers; declarations are written from here down.
    /// </summary>
    public const int FirstDataRow = 4;
    public static readonly IReadOnlyList<SalesBookColumn> Vat =
    [
        new("9", "G", "[9]", "Shitjet e liruara pa të drejtë kreditimi"),
        new("10a", "H", "[10a]", "Shitjet e shërbimeve jashtë vendit"),
        new("10b", "I", "[10b]", "Shitjet brenda vendit me ngarkesë të kundërt"),
        new("10c", "J", "[10c]", "Shitjet tjera të liruara me të drejtë kreditimi"),
        new("10", "K", "[10]", "Totali i shitjeve të liruara me të drejtë kreditimi", "H+I+J"),
        new("11", "L", "[11]", "Eksportet"),
        new("12", "M", "[12]", "Shitjet e tatueshme 18%"),
        new("16", "N", "[16]", "Nota debitore e lëshuar, nota kreditore e pranuar 18%"),
        new("20", "O", "[20]", "Fatura e borxhit të keq e pranuar 18%"),
        new("24", "P", "[24]", "Rregullimet për të rritur TVSH-në 18%"),
        new("28", "Q", "[28]", "Blerjet që i nënshtrohen ngarkesës së kundërt"),
        new("K1", "R", "[K1]", "TVSH me normën 18%", "(M+N+O+P+Q)*0.18"),
        new("14", "S", "[14]", "Shitjet e tatueshme 8%"),
        new("18", "T", "[18]", "Nota debitore e lëshuar, nota kreditore e pranuar 8%"),
        new("22", "U", "[22]", "Fatura e borxhit të keq e pranuar 8%"),
        new("26", "V", "[26]", "Rregullimet për të rritur TVSH-në 8%"),
        new("K2", "W", "[K2]", "TVSH me normën 8%", "(S+T+U+V)*0.08"),
        new("30", "X", "[30]", "Totali i TVSH-së 18% dhe 8%", "R+W"),
    ];
    public static readonly IReadOnlyList<SalesBookColumn> Small =
    [
        new("a", "F", "a", "Shitje e mallrave / shërbimeve brenda vendit"),
        new("b", "G", "b", "Shitje e shërbimeve jashtë vendit"),
        new("c", "H", "c", "Eksporte"),
        new("d", "I", "d", "Shitjet totale", "F+G+H"),
    ];

    /// <summary>
    /// Only the exact string "vat" selects the VAT columns; any other value, including null, gets
    /// the small form.
    /// </summary>
    public static IReadOnlyList<SalesBookColumn> ColumnsOf(string kind) =>
        kind == "vat" ? Vat : Small;
    public const string DailyCode = "1";
    public const string AbroadCode = "2";
    public const string ExportCode = "3";
    public const string ZeroCode = "0";

    private static readonly string[] Registered =
        ["9", "10b", "10c", "12", "16", "20", "24", "28", "14", "18", "22", "26"];
    /// <summary>
    /// An empty list for "0" means the code is known but may fill no box, which differs from the
    /// null returned for an unlisted code.
    /// </summary>
    private static readonly Dictionary<string, string[]> VatAllowed = new()
    {
        ["nui"] = Registered,
        ["1"] = ["9", "10c", "12", "14"],
        ["2"] = ["10a"],
        ["3"] = ["11"],
        ["4"] = ["24"],
        ["5"] = ["26"],
        ["6"] = ["28"],
        ["7"] = ["9", "10c", "12", "16", "20", "24", "14", "18", "22", "26"],
        ["0"] = [],
    };
    private static readonly Dictionary<string, string[]> SmallAllowed = new()
    {
        ["nui"] = ["a"],
        ["1"] = ["a"],
        ["2"] = ["b"],
        ["3"] = ["c"],
        ["0"] = [],
    };

    /// <summary>The codes the form itself accepts for a row, other than a buyer's number.</summary>
    public static IReadOnlyList<string> CodesOf(string kind) =>
        (kind == "vat" ? VatAllowed : SmallAllowed).Keys.Where(k => k != "nui").ToList();

    public static bool IsBuyerNumber(string code) => BuyerNumber().IsMatch(code);

    public static bool IsVatNumber(string value) => VatNumber().IsMatch(value);

    /// <summary>The boxes the form accepts for this code, or null for a code it does not list at all.</summary>
    public static IReadOnlyList<string>? AllowedFor(string kind, string code)
    {
        var table = kind == "vat" ? VatAllowed : SmallAllowed;
        // A buyer number matching the pattern is looked up under "nui", so every such number
        // shares one entry; any other code must match a key exactly, and an unknown code yields
        // null rather than an empty list.
        return table.TryGetValue(IsBuyerNumber(code) ? "nui" : code, out var allowed) ? allowed : null;
    }

    /// <summary>Which return box a tax letter belongs in.</summary>
    public static string? VatBoxOfLetter(string letter) => letter switch
    {
        "E" => "12",
        "D" => "14",
        "C" => "10c",
        "A" => "9",
        _ => null,
    };

    /// <summary>
    /// The declaration's own implied values, computed from what was written into its
    /// columns: K1 and K2 are the per-rate rounded taxes; 10, 30 and d are sums of what
    /// was given. Only the keys whose cells are calculated are returned.
    /// </summary>
    public static Dictionary<string, long> Calculate(string kind, IReadOnlyDictionary<string, long> amounts)
    {
        // A missing key counts as zero, so a partial amount map still yields every calculated
        // value.
        long A(string k) => amounts.GetValueOrDefault(k);
        // Any kind other than "vat" is treated as the small form, matching ColumnsOf and
        // AllowedFor.
        if (kind != "vat")
            return new() { ["d"] = A("a") + A("b") + A("c") };

        // Each rate is rounded once on its summed base, not per row, half away from zero; a base
        // of 250 gives 45 at 18%, and a base of 1006 gives 80.48, stored as 80.
        long standard = (long)Math.Round((A("12") + A("16") + A("20") + A("24") + A("28")) * 0.18m, MidpointRounding.AwayFromZero);
        long reduced = (long)Math.Round((A("14") + A("18") + A("22") + A("26")) * 0.08m, MidpointRounding.AwayFromZero);
        return new()
        {
            ["10"] = A("10a") + A("10b") + A("10c"),
            ["K1"] = standard,
            ["K2"] = reduced,
            ["30"] = standard + reduced,
        };
    }

    /// <summary>
    /// A buyer number is nine digits starting 81 or 6; a VAT number is nine digits starting 3, so
    /// the two patterns never overlap.
    /// </summary>
    [GeneratedRegex(@"^(81\d{7}|6\d{8})$")]
    private static partial Regex BuyerNumber();
    [GeneratedRegex(@"^3\d{8}$")]
    private static partial Regex VatNumber();
}
