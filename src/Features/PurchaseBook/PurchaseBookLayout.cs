using System.Text.RegularExpressions;
using TelvoBex.Features.Purchases;
using TelvoBex.Features.SalesBook;

namespace TelvoBex.Features.PurchaseBook;

/// <summary>
/// Libri i blerjeve: kolonat e formularit, kodet e bleresit qe lejojne
/// kolona te caktuara, rreshtimi i rreshtave te fatures ne kuti dhe
/// llogaritja e TVSH-se se zbritshme.
/// </summary>
public static partial class PurchaseBookLayout
{
    /// <summary>Rreshti i pare me te dhena ne tabele.</summary>
    public const int FirstDataRow = 4;

    /// <summary>
    /// The order follows the sheet columns G to AC; each 18% and 8% formula column lists exactly
    /// the boxes that Calculate sums.
    /// </summary>
    public static readonly IReadOnlyList<SalesBookColumn> Vat =
    [
        new("31", "G", "[31]", "Blerjet dhe importet pa TVSH"),
        new("32", "H", "[32]", "Blerjet dhe importet investive pa TVSH"),
        new("33", "I", "[33]", "Blerjet dhe importet me TVSH jo të zbritshme"),
        new("34", "J", "[34]", "Blerjet dhe importet investive me TVSH jo të zbritshme"),
        new("35", "K", "[35]", "Importet 18%"),
        new("39", "L", "[39]", "Importet investive 18%"),
        new("43", "M", "[43]", "Blerjet vendore 18%"),
        new("47", "N", "[47]", "Blerjet investive vendore 18%"),
        new("53", "O", "[53]", "Nota debitore e pranuar, nota kreditore e lëshuar 18%"),
        new("57", "P", "[57]", "Fatura e borxhit të keq e lëshuar 18%"),
        new("61", "Q", "[61]", "Rregullimet për të ulur TVSH-në për pagesë 18%"),
        new("65", "R", "[65]", "E drejta e kreditimit të TVSH-së për ngarkesën e kundërt"),
        new("K1", "S", "[K1]", "TVSH e zbritshme 18%", "(K+L+M+N+O+P+Q+R)*0.18"),
        new("37", "T", "[37]", "Importet 8%"),
        new("41", "U", "[41]", "Importet investive 8%"),
        new("45", "V", "[45]", "Blerjet vendore 8%"),
        new("49", "W", "[49]", "Blerjet investive vendore 8%"),
        new("51", "X", "[51]", "Blerjet nga fermerët (norma e sheshtë)"),
        new("55", "Y", "[55]", "Nota debitore e pranuar, nota kreditore e lëshuar 8%"),
        new("59", "Z", "[59]", "Fatura e borxhit të keq e lëshuar 8%"),
        new("63", "AA", "[63]", "Rregullimet për të ulur TVSH-në 8%"),
        new("K2", "AB", "[K2]", "TVSH e zbritshme 8%", "(T+U+V+W+X+Y+Z+AA)*0.08"),
        new("67", "AC", "[67]", "Totali i TVSH-së së zbritshme 18% dhe 8%", "S+AB"),
    ];

    /// <summary>Pa TVSH: F–L, me totalin ne L.</summary>
    public static readonly IReadOnlyList<SalesBookColumn> Small =
    [
        new("a", "F", "a", "Blerje e mallrave / shërbimeve"),
        new("b", "G", "b", "Blerje për shpenzime"),
        new("c", "H", "c", "Blerje investive"),
        new("d", "I", "d", "Importe të mallrave"),
        new("e", "J", "e", "Importe investive"),
        new("f", "K", "f", "Blerje të shërbimeve jashtë vendit"),
        new("g", "L", "g", "Blerjet totale", "F+G+H+I+J+K"),
    ];

    /// <summary>
    /// Used as a dictionary key in both allowed maps, so renaming it changes the lookup codes.
    /// </summary>
    public const string ImportCode = "8";
    public const string ZeroCode = "0";

    /// <summary>
    /// Any kind other than exactly "vat" is treated as the small-business book, here and in every
    /// method below.
    /// </summary>
    public static IReadOnlyList<SalesBookColumn> ColumnsOf(string kind) =>
        kind == "vat" ? Vat : Small;

    // Kolonat e lejuara sipas formes se numrit te shitesit (nui/nf/np)
    // ose sipas kodit te thjeshte.
    private static readonly Dictionary<string, string[]> VatAllowed = new()
    {
        ["nui"] =
            ["31", "32", "33", "34", "43", "47", "53", "57", "61", "65", "45", "49", "55", "59", "63"],
        ["nf"] =
            ["31", "32", "33", "34", "43", "47", "53", "57", "61", "65", "45", "49", "51", "55", "59", "63"],
        ["np"] = ["31", "32", "43", "47", "45", "49", "51"],
        [ImportCode] = ["31", "32", "33", "34", "35", "39", "65", "37", "41"],
        ["9"] = ["61"],
        ["10"] = ["63"],
        ["11"] = ["31", "32"],
        [ZeroCode] = [],
    };

    private static readonly Dictionary<string, string[]> SmallAllowed = new()
    {
        ["nui"] = ["a", "b", "c"],
        ["nf"] = ["a", "b", "c"],
        ["np"] = ["a", "b", "c"],
        [ImportCode] = ["d", "e", "f"],
        [ZeroCode] = [],
    };

    /// <summary>
    /// Kodet e thjeshta te lejuara per llojin e librit, pa format e
    /// numrit (nui/nf/np).
    /// </summary>
    public static IReadOnlyList<string> CodesOf(string kind)
    {
        var map = kind == "vat" ? VatAllowed : SmallAllowed;
        // Only the plain codes are returned, in the dictionary's insertion order; the nui/nf/np
        // number forms are excluded because they are matched by pattern, not typed.
        return [.. map.Keys.Where(k => k is not ("nui" or "nf" or "np"))];
    }

    /// <summary>Forma e numrit: "81" + 7 shifra → "nui", "6" + 8 shifra →
    /// "nf", "1"/"2" + 9 shifra → "np". Te tjeret → <c>null</c>.</summary>
    public static string? NumberKind(string code)
    {
        // The patterns are anchored and differ in first digit and length (9, 9, 10 characters), so
        // at most one can match; the order only fixes which one is checked first.
        if (Nui().IsMatch(code)) return "nui";
        if (FiscalNumber().IsMatch(code)) return "nf";   // 6XXXXXXXX
        if (PersonalNumber().IsMatch(code)) return "np"; // 1/2XXXXXXXXX
        return null;
    }

    /// <summary>A eshte kodi nje numer shitesi (NUI/NF/NP).</summary>
    public static bool IsSellerNumber(string code) => NumberKind(code) != null;

    /// <summary>Kolonat e lejuara per kodin e dhene: forma e numrit
    /// (NUI/NF/NP) para kodit te thjeshte. <c>null</c> kur nuk ka.</summary>
    public static IReadOnlyList<string>? AllowedFor(string kind, string code)
    {
        var map = kind == "vat" ? VatAllowed : SmallAllowed;
        // The number form is tried before the raw code, so a nine-digit NUI resolves to the "nui"
        // list and is never looked up as a literal key. An unknown code yields null, while
        // ZeroCode yields an empty list; callers see "not allowed anywhere" and "unknown" as
        // different results.
        return map.TryGetValue(NumberKind(code) ?? code, out var c) ? c : null;
    }

    /// <summary>
    /// Kutia dhe shuma per nje rresht te fatures se blerjes.
    /// </summary>
    public static (string Box, long Amount) BoxOf(
        string kind, string invoiceKind, PurchaseInvoiceLine line)
    {
        bool investment = line.Purpose == "Investment";

        if (kind != "vat")
        {
            // Import and ServiceAbroad decide the column before Purpose; Investment wins over
            // Expense for other invoice kinds.
            char col = invoiceKind switch
            {
                "Import" when investment => 'e',
                "Import" => 'd',
                "ServiceAbroad" => 'f',
                _ when investment => 'c',
                _ when line.Purpose == "Expense" => 'b',
                _ => 'a',
            };
            // The small-business book records gross amounts in every column, whereas the VAT book
            // uses net for deductible boxes.
            return ($"{col}", line.GrossMinor);
        }

        // Ngarkesa e kundert — shuma neto ne 65.
        if (invoiceKind == "ServiceAbroad")
            return ("65", line.NetMinor);

        // Only the percent matters from here on: 0 goes to the no-VAT boxes, 18 to the 18% boxes,
        // and any other value falls through to the 8% branch.
        int pct = PurchaseVatRates.PercentOf(line.VatRate);
        if (pct == 0)
        {
            // Pa TVSH → 31/32, gross.
            return (investment ? "32" : "31", line.GrossMinor);
        }

        // Me TVSH: te jo-zbritshmet → gross, te zbritshmet → net.
        if (!line.Deductible)
            return (investment ? "34" : "33", line.GrossMinor);

        // A Farmer invoice only reaches 51 at a non-18 rate; at 18% it lands in 43/47 like any
        // domestic purchase.
        bool imp = invoiceKind == "Import";
        return pct == 18
            ? ((imp ? (investment ? "39" : "35")
                    : (investment ? "47" : "43")), line.NetMinor)
            : invoiceKind == "Farmer"
                ? ("51", line.NetMinor)
                : ((imp ? (investment ? "41" : "37")
                       : (investment ? "49" : "45")), line.NetMinor);
    }

    /// <summary>
    /// Kolonat e llogaritura nga shumat e kutive: totali "g" per librin
    /// pa TVSH; K1, K2 dhe 67 per librin me TVSH.
    /// </summary>
    public static Dictionary<string, long> Calculate(
        string kind, IReadOnlyDictionary<string, long> amounts)
    {
        // Missing boxes count as zero, so an empty dictionary gives all totals zero.
        long A(string k) => amounts.TryGetValue(k, out var v) ? v : 0;

        if (kind != "vat")
            return new() { ["g"] = A("a") + A("b") + A("c")
                + A("d") + A("e") + A("f") };

        // K1 sums only the 18% boxes (35, 39, 43, 47, 53, 57, 61, 65) and rounds once on the
        // total, half away from zero, so it can differ by a unit from summing per-line VAT.
        // Example: 1005 × 0.18 = 180.9 → 181.
        long K1 = (long)Math.Round(
            (A("35") + A("39") + A("43") + A("47") + A("53") + A("57")
                + A("61") + A("65")) * 0.18m, MidpointRounding.AwayFromZero);
        // K2 sums the 8% boxes including farmer box 51 and rounds the same way. Example: 1006 ×
        // 0.08 = 80.48 → 80.
        long K2 = (long)Math.Round(
            (A("37") + A("41") + A("45") + A("49") + A("51") + A("55")
                + A("59") + A("63")) * 0.08m, MidpointRounding.AwayFromZero);

        // Box 67 is K1 + K2 after each is rounded, so it matches the two printed totals rather
        // than a separately rounded sum.
        return new()
        {
            ["K1"] = K1,
            ["K2"] = K2,
            ["67"] = K1 + K2,
        };
    }

    [GeneratedRegex(@"^81\d{7}$")]
    private static partial Regex Nui();

    [GeneratedRegex(@"^6\d{8}$")]
    private static partial Regex FiscalNumber();

    [GeneratedRegex(@"^[12]\d{9}$")]
    private static partial Regex PersonalNumber();
}
