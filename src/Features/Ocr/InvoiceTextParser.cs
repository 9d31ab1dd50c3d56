/*
 * Extracts invoice fields from plain text by rules alone. Lines are whitespace-normalised, then
 * regexes and Number find the parties, the invoice number, the dates, the totals with the VAT
 * rows, and finally the item rows. The totals pass must run before the items pass, because the
 * first labelled total line that has amounts ends the item table. The sum of the item totals is
 * then compared with the totals to decide whether the line values include VAT. A field that is not
 * found stays null, and some missing fields also add a warning.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using static System.Text.RegularExpressions.RegexOptions;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// Nxjerr fushat e një fature nga teksti i OCR-it ose i PDF-së me rregulla, <b>pa AI</b>:
/// furnitorin (emri, NUI, nr. i TVSH-së, nr. fiskal, adresa), numrin dhe datën, rreshtat e
/// artikujve, tabelën e TVSH-së dhe totalet. Fusha që nuk gjendet sigurt mbetet bosh; besueshmëria
/// e rreshtit është "high" kur sasia × çmimi jep vlerën e rreshtit, përndryshe "low".
/// </summary>
public static partial class InvoiceTextParser
{
    /// <summary>
    /// A number as printed on an invoice: "1.234,56", "1,234.56", "12,5", "12.50", "3" or "-4,20".
    /// <c>Float</c> is true when the separator's role cannot be decided (one separator followed by
    /// exactly three digits, e.g. "1.250"): the value is then read as a decimal but is not safe as
    /// a price or a count. Null when the word is not a number.
    /// </summary>
    public static (decimal Value, bool Float)? Number(string word)
    {
        // Currency and percent signs are stripped first, so "12,50 €" and "18%" are read as 12.50
        // and 18.
        var w = word.Trim().TrimEnd('€', '%').Trim();
        // The regex admits only an optional minus, digits, an optional run of three-digit groups
        // and one optional fraction. Words such as "1.23.4" or "12a" return null before any
        // parsing.
        if (w.Length == 0 || !NumberWord().IsMatch(w)) return null;
        var negative = w.StartsWith('-');
        // The sign is removed here because the parse below allows a decimal point but no sign. It
        // is applied again on return.
        if (negative) w = w[1..];

        var lastDot = w.LastIndexOf('.');
        var lastComma = w.LastIndexOf(',');
        // The later of the two separators is the candidate decimal separator. When sepAt is -1,
        // there is no separator at all.
        var sepAt = Math.Max(lastDot, lastComma);
        string integer, fraction;
        var isFloat = false;
        if (sepAt < 0)
        {
            (integer, fraction) = (w, "");
        }
        else if (lastDot >= 0 && lastComma >= 0)
        {
            // Both separators: the last one is the decimal separator, the other groups thousands.
            integer = w[..sepAt].Replace(".", "").Replace(",", "");
            // Example: for "1.234,56", lastDot is 1 and lastComma is 5. The integer part becomes
            // "1234" and the fraction "56", giving 1234.56.
            fraction = w[(sepAt + 1)..];
        }
        else
        {
            var sep = w[sepAt];
            // With only one kind of separator, more than two groups means thousand groups. Exactly
            // two groups are an integer and a fraction.
            var groups = w.Split(sep);
            if (groups.Length > 2)
            {
                // "1.234.567": thousands only.
                if (groups.Skip(1).Any(g => g.Length != 3)) return null;
                (integer, fraction) = (string.Concat(groups), "");
            }
            else
            {
                integer = groups[0];
                // Example: "12,5" gives 12.5 and is not flagged. "1.250" gives 1.25 with Float
                // true, because exactly three fraction digits are ambiguous.
                fraction = groups[1];
                // "1.250" may be 1250 or 1,25: read as decimal, flagged.
                isFloat = fraction.Length == 3;
            }
        }
        // This guards against an empty integer part, which would otherwise leave a bare fraction
        // for the parse.
        if (integer.Length == 0) integer = "0";
        // The parts are rejoined with '.' and parsed with the invariant culture, so the result
        // does not depend on the machine's culture.
        if (!decimal.TryParse(integer + (fraction.Length > 0 ? "." + fraction : ""), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
            return null;
        return (negative ? -value : value, isFloat);
    }

    /// <summary>Reads an invoice from its text. <paramref name="own"/> is the buyer (this business), never taken as the supplier.</summary>
    public static CloudInvoiceReading Parse(string text, DateOnly today, OwnIdentity? own)
    {
        // Carriage returns are dropped and runs of whitespace are collapsed to one space. Blank
        // lines are removed, so every later line test works on trimmed, single-spaced text.
        var lines = text.Replace("\r", "").Split('\n')
            .Select(l => Spaces().Replace(l, " ").Trim()).Where(l => l.Length > 0).ToList();
        // The list always starts with the shared parser warning, and specific warnings are
        // appended after it.
        var warnings = new List<string> { DocumentTextParsers.Warning };

        // ---- parties ----
        var nuis = lines.SelectMany(l => NineDigits().Matches(l).Select(m => m.Value))
            .Where(n => n[0] is '8' or '7').Distinct().ToList();
        // The buyer's own NUI is skipped, so the first other candidate becomes the supplier. When
        // only the own NUI appears, the supplier NUI is null.
        var supplierNui = nuis.FirstOrDefault(n => n != own?.Nui);
        // The preferred name is a line among the first 15 that carries a company-form suffix, has
        // at least four letters, does not contain the own business name and is not a total line.
        var supplierName = lines.Take(15).FirstOrDefault(l => CompanyForm().IsMatch(l) && l.Count(char.IsLetter) >= 4
            && (own is null || !l.Contains(own.Name, StringComparison.OrdinalIgnoreCase))
            && !TotalLabel().IsMatch(l));
        // As a fallback, the first line in the whole text with four or more letters that is
        // neither a table header nor the own name is taken.
        supplierName ??= lines.FirstOrDefault(l => l.Count(char.IsLetter) >= 4 && !HeaderWord().IsMatch(l)
            && (own is null || !l.Contains(own.Name, StringComparison.OrdinalIgnoreCase)));
        var supplierAddress = lines.Take(20).FirstOrDefault(l => Street().IsMatch(l));
        // A supplier is reported when either a NUI or a name was found. The VAT number must be
        // exactly 9 digits after its label, and the fiscal number 6 to 12 digits.
        CloudInvoiceParty? supplier = supplierNui is null && supplierName is null ? null
            : new CloudInvoiceParty(Clip(supplierName, 200), supplierNui, DigitsAfter(lines, VatLabel(), 9, 9),
                DigitsAfter(lines, FiscalLabel(), 6, 12), Clip(supplierAddress, 200), Clip(CityOf(supplierAddress), 100));
        // The buyer is set only when the own NUI actually appears in the text. It then carries
        // only the own name and NUI.
        CloudInvoiceParty? buyer = own is not null && nuis.Contains(own.Nui)
            ? new CloudInvoiceParty(own.Name, own.Nui, null, null, null, null) : null;

        // ---- number, dates, currency ----
        var number = lines.Select(l => InvoiceNumber().Match(l)).FirstOrDefault(m => m.Success)?.Groups["v"].Value.Trim('.', ':', ',');
        // Each date is labelled by the text between it and the previous date on its line, so
        // "Data: 12.03.2025 Afati: 26.03.2025" gives the issue date and the due date apart.
        var dates = new List<(string Label, DateOnly Date)>();
        foreach (var l in lines)
        {
            var from = 0;
            foreach (Match m in DateWord().Matches(l))
            {
                if (ToDate(m.Value) is { } d)
                    dates.Add((l[from..m.Index], d));
                // The label window for the next date starts right after this match, whether or not
                // this match parsed as a real date.
                from = m.Index + m.Length;
            }
        }
        var due = dates.Where(d => DueLabel().IsMatch(d.Label)).Select(d => (DateOnly?)d.Date).FirstOrDefault();
        // A date more than one day after today is never taken as the issue date. For example, with
        // today 2025-03-10, a printed 2025-03-12 is skipped.
        var issued = dates.Where(d => !DueLabel().IsMatch(d.Label) && d.Date <= today.AddDays(1)).ToList();
        // An issue date with a date label wins. Otherwise the first remaining plausible date is
        // used.
        var issue = issued.Where(d => DateLabel().IsMatch(d.Label)).Select(d => (DateOnly?)d.Date).FirstOrDefault()
            ?? issued.Select(d => (DateOnly?)d.Date).FirstOrDefault();
        // The currency is set only when a euro sign or "EUR" appears. Any other currency leaves it
        // null, not guessed.
        var currency = Euro().IsMatch(text) ? "EUR" : null;

        // ---- totals and VAT rows ----
        decimal? totalIncl = null, totalExcl = null, totalVat = null;
        var vatRows = new List<CloudVatRow>();
        var tableEnd = lines.Count;
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // Only lines that start with a total or VAT-row label and contain at least one amount
            // are considered.
            if (!TotalLabel().IsMatch(l) && !VatRowLabel().IsMatch(l)) continue;
            var amounts = Amounts(l);
            if (amounts.Count == 0) continue;
            // The first such total line ends the item table: item rows are read only above it.
            if (TotalLabel().IsMatch(l) && i < tableEnd) tableEnd = i;
            // Each total keeps the first value found (??=), and that value is the last amount on
            // the line.
            if (ExclLabel().IsMatch(l)) totalExcl ??= amounts[^1];
            else if (VatRowLabel().Match(l) is { Success: true } vr && Percent().Match(l) is { Success: true } pct
                && decimal.TryParse(pct.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate))
            {
                // The rate itself may appear as a bare number, so it is removed. Example: "TVSH 18
                // % 200,00 36,00" gives amounts 18, 200 and 36; without 18, the base is 200 and
                // the VAT is 36.
                var values = amounts.Where(a => a != rate).ToList();
                vatRows.Add(new CloudVatRow(rate, values.Count >= 2 ? values[^2] : null, values.Count >= 1 ? values[^1] : null));
            }
            else if (VatOnlyLabel().IsMatch(l) && !InclLabel().IsMatch(l)) totalVat ??= amounts[^1];
            else totalIncl ??= amounts[^1];
        }
        // A missing VAT total is derived as the sum of the VAT rows, but only when every row has a
        // VAT amount.
        totalVat ??= vatRows.Count > 0 && vatRows.All(r => r.Vat is not null) ? vatRows.Sum(r => r.Vat!.Value) : null;
        // Example: an inclusive total of 118 with VAT of 18 gives an exclusive total of 100.
        if (totalExcl is null && totalIncl is not null && totalVat is not null) totalExcl = totalIncl - totalVat;

        // ---- item lines ----
        var raw = new List<RawLine>();
        for (var i = 0; i < tableEnd; i++)
            if (ItemLine(lines[i]) is { } item) raw.Add(item);

        var sum = raw.Sum(r => r.Total);
        // Close must match the inclusive total for true and the exclusive total for false.
        // Otherwise the VAT basis is left unknown.
        bool? inclVat = totalIncl is { } ti && Close(sum, ti) ? true
            : totalExcl is { } te && Close(sum, te) ? false : null;
        // With inclusive prices, the exclusive value is total / (1 + rate), for example 118 at 18%
        // gives 100.00. With exclusive prices, the inclusive value is total × (1 + rate). With an
        // unknown basis, the raw total is reported as the inclusive value and the exclusive value
        // stays null.
        var items = raw.Select(r => new CloudInvoiceLine(
            r.Description, r.Code, r.Barcode, r.Quantity, r.Unit, r.UnitPrice, inclVat, null, r.VatPercent,
            inclVat == false ? r.Total : r.VatPercent is { } v && inclVat == true ? Math.Round(r.Total / (1 + v / 100m), 2) : null,
            inclVat == false ? (r.VatPercent is { } v2 ? Math.Round(r.Total * (1 + v2 / 100m), 2) : null) : r.Total,
            r.Confidence)).ToList();

        // A missing item table and a mismatch between the line sum and a total are reported
        // separately. A mismatch is reported only when items and at least one total exist.
        if (raw.Count == 0) warnings.Add("Rreshtat e artikujve nuk u gjetën.");
        else if (inclVat is null && (totalIncl is not null || totalExcl is not null))
            warnings.Add("Shuma e rreshtave nuk përputhet me totalin e faturës.");
        if (supplierNui is null) warnings.Add("NUI i furnitorit nuk u gjet.");

        // A fiscal-receipt phrase anywhere in the text wins over "invoice" as the document type.
        var isReceipt = FiscalReceipt().IsMatch(text);
        // The text counts as an invoice if it has item rows, an inclusive total or an invoice word
        // in any of the listed languages.
        var isInvoice = raw.Count > 0 || totalIncl is not null || InvoiceWord().IsMatch(text);
        return new CloudInvoiceReading(
            isInvoice, isReceipt ? "receipt" : isInvoice ? "invoice" : "unknown",
            supplier, buyer, Clip(number, 50), issue?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            due?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), currency, inclVat,
            items, vatRows, totalExcl, totalVat, totalIncl, warnings);
    }

    private sealed record RawLine(string Description, string? Code, string? Barcode, decimal? Quantity, string? Unit,
        decimal? UnitPrice, decimal? VatPercent, decimal Total, string Confidence);

    /// <summary>
    /// One table row: words, then trailing numbers. The last number is the line's value; with three
    /// or more, the first two trailing ones are the quantity and the unit price.
    /// </summary>
    private static RawLine? ItemLine(string line)
    {
        if (HeaderWord().IsMatch(line) || TotalLabel().IsMatch(line)) return null;
        // Pipe characters from table borders are trimmed from each word, and words left empty are
        // dropped.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('|')).Where(w => w.Length > 0).ToList();
        var numbers = new List<decimal>();
        decimal? vat = null;
        string? unit = null;
        var end = words.Count;
        // Words are consumed from the right: a whole-word percent sets the VAT rate, a unit word
        // sets the unit, and a number that is not a barcode is prepended. Scanning stops at the
        // first other word.
        while (end > 0)
        {
            var w = words[end - 1];
            if (Percent().Match(w) is { Success: true } p && p.Length == w.Length
                && decimal.TryParse(p.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var pv))
                vat ??= pv;
            else if (Unit().IsMatch(w)) unit ??= w.ToLowerInvariant();
            else if (!Barcode().IsMatch(w) && Number(w) is { } n) numbers.Insert(0, n.Value);
            else break;
            end--;
        }
        // A row needs at least two trailing numbers, a price and a value. Anything shorter is not
        // treated as an item.
        if (numbers.Count < 2) return null;
        var head = words.Take(end).ToList();
        var barcode = head.FirstOrDefault(w => Barcode().IsMatch(w));
        if (barcode is not null) head.Remove(barcode);
        // A leading row number such as "3." or "12)" is dropped before the description is built.
        if (head.Count > 0 && RowNumber().IsMatch(head[0])) head.RemoveAt(0);
        // A leading product code is taken only when more words follow, so a description never ends
        // up empty because of it.
        string? code = head.Count > 1 && CodeWord().IsMatch(head[0]) ? head[0] : null;
        if (code is not null) head.RemoveAt(0);
        var description = string.Join(' ', head).Trim(' ', '.', '-', ':');
        // Example: "1 Milk 1L 12 cope 0,80 9,60" stops at "1L", giving numbers 12, 0.80 and 9.60
        // and the unit "cope". After the row number is dropped, the description is "Milk 1L".
        if (description.Count(char.IsLetter) < 3) return null;

        // A standalone VAT rate (18, 8, 0) among the numbers before the value.
        if (vat is null && numbers.Count >= 4 && numbers[^2] is 18m or 8m or 0m)
        {
            vat = numbers[^2];
            numbers.RemoveAt(numbers.Count - 2);
        }
        var total = numbers[^1];
        // With three or more numbers, the first two are the quantity and the unit price. With
        // exactly two, the quantity is 1 and the first number is the price.
        decimal? qty = numbers.Count >= 3 ? numbers[0] : null;
        decimal? price = numbers.Count >= 3 ? numbers[1] : numbers[0];
        if (numbers.Count == 2) qty = 1;
        // Quantity × price matching the value gives "high". Matching only after adding VAT gives
        // "medium". For example, 2 × 5 with 18% gives 11.80, which is "medium". Anything else is
        // "low".
        var confidence = qty is { } q && price is { } pr && Close(q * pr, total) ? "high"
            : qty is { } q2 && price is { } pr2 && vat is { } vr && Close(q2 * pr2 * (1 + vr / 100m), total) ? "medium"
            : "low";
        return new RawLine(Clip(description, 200)!, code, barcode, qty, unit, price, vat, total, confidence);
    }

    /// <summary>The city closing an address line ("Rr. X nr. 5, Prishtinë 10000" → "Prishtinë").</summary>
    private static string? CityOf(string? address)
    {
        var last = address?.Split(',').LastOrDefault(p => p.Trim().Length > 0)?.Trim();
        // A city is read only from an address that contains a comma, taken from its last non-empty
        // comma part.
        if (last is null || address!.IndexOf(',') < 0) return null;
        // Words containing any digit, such as a postal code, are removed. What remains must be
        // letters and spaces of length 3 or more.
        var city = string.Join(' ', last.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !w.Any(char.IsAsciiDigit)));
        return city.Length >= 3 && city.All(c => char.IsLetter(c) || c == ' ') ? city : null;
    }

    /// <summary>
    /// Words ending in '%' are skipped, so rates do not count as amounts. Pipes and colons are
    /// trimmed, so "Total: 12,50|" still yields 12.50.
    /// </summary>
    private static List<decimal> Amounts(string line) =>
        line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.EndsWith('%'))
            .Select(w => Number(w.Trim('|', ':')))
            .Where(n => n is not null).Select(n => n!.Value.Value).ToList();

    /// <summary>
    /// The tolerance is 0.02 or 1.5% of b, whichever is larger. For example, against a total of
    /// 100, values from 98.50 to 101.50 count as close.
    /// </summary>
    private static bool Close(decimal a, decimal b) => Math.Abs(a - b) <= Math.Max(0.02m, Math.Abs(b) * 0.015m);

    private static DateOnly? ToDate(string s)
    {
        // Day and month come first in the dotted, slashed and dashed forms. The ISO form is year
        // first.
        string[] formats = ["d.M.yyyy", "d/M/yyyy", "d-M-yyyy", "yyyy-MM-dd", "d.M.yy", "d/M/yy"];
        return DateOnly.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    private static string? DigitsAfter(List<string> lines, Regex label, int min, int max)
    {
        foreach (var line in lines)
        {
            var m = label.Match(line);
            if (!m.Success) continue;
            // After the label, only digits, spaces, dashes, dots and colons are read, and only the
            // digits are kept.
            var digits = new string(line[(m.Index + m.Length)..]
                .TakeWhile(c => char.IsAsciiDigit(c) || c is ' ' or '-' or '.' or ':')
                .Where(char.IsAsciiDigit).ToArray());
            // A line whose digit count falls outside the range is skipped, and the search
            // continues on later lines with the same label.
            if (digits.Length >= min && digits.Length <= max) return digits;
        }
        return null;
    }

    /// <summary>
    /// Trimmed text is clipped to max characters. Blank or null input gives null, so empty fields
    /// never show up as empty strings.
    /// </summary>
    private static string? Clip(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];

    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
    [GeneratedRegex(@"^-?(\d{1,3}([.,]\d{3})+|\d+)([.,]\d+)?$")] private static partial Regex NumberWord();
    [GeneratedRegex(@"(?<!\d)\d{9}(?!\d)")] private static partial Regex NineDigits();
    [GeneratedRegex(@"\b(SH\.?\s?P\.?\s?K\.?|L\.?L\.?C\.?|D\.?O\.?O\.?|SH\.?A\.?|N\.?T\.?P\.?)(?=\W|$)", IgnoreCase)]
    private static partial Regex CompanyForm();
    [GeneratedRegex(@"^(rr\.|rruga|bulevardi|blv\.|sheshi)", IgnoreCase)] private static partial Regex Street();
    [GeneratedRegex(@"(nr\.?\s*(i\s*)?(tvsh|pdv|vat)(-s[eë])?|(tvsh|pdv|vat)\s*(nr|no|br|numri|id)\b|numri\s+i\s+tvsh)", IgnoreCase)]
    private static partial Regex VatLabel();
    [GeneratedRegex(@"nr\.?\s*(i\s*)?fiskal|numri\s+fiskal|fiscal\s*(no|nr)", IgnoreCase)] private static partial Regex FiscalLabel();
    [GeneratedRegex(@"(fatur[aëe]?\s*(nr|no|numri|#)\.?|nr\.?\s*(i\s*)?fatur[ëe]s|invoice\s*(no|nr|number|#)\.?)\s*[:#]?\s*(?<v>[A-Z0-9][A-Z0-9/\-.]*)", IgnoreCase)]
    private static partial Regex InvoiceNumber();
    [GeneratedRegex(@"\b\d{1,2}[./-]\d{1,2}[./-](\d{4}|\d{2})\b|\b\d{4}-\d{2}-\d{2}\b")] private static partial Regex DateWord();
    [GeneratedRegex(@"\bdat[aëe]|\bdate\b|\bdatum", IgnoreCase)] private static partial Regex DateLabel();
    [GeneratedRegex(@"afat|due|valut|rok\b|skaden", IgnoreCase)] private static partial Regex DueLabel();
    [GeneratedRegex(@"€|\bEUR\b", IgnoreCase)] private static partial Regex Euro();
    [GeneratedRegex(@"^\s*(total|gjithsej|shuma|vlera|p[eë]r\s+pages[eë]|për\s+t[eë]\s+paguar|neto|bruto|tvsh|vat|pdv|ukupno|iznos|amount)", IgnoreCase)]
    private static partial Regex TotalLabel();
    [GeneratedRegex(@"pa\s+tvsh|pa\s+pdv|neto|excl|without\s+vat|bez\s+pdv|baza", IgnoreCase)] private static partial Regex ExclLabel();
    [GeneratedRegex(@"me\s+tvsh|incl|with\s+vat|sa\s+pdv|p[eë]r\s+pages|gjithsej|bruto", IgnoreCase)] private static partial Regex InclLabel();
    [GeneratedRegex(@"^\s*(tvsh|vat|pdv)\b", IgnoreCase)] private static partial Regex VatOnlyLabel();
    [GeneratedRegex(@"^\s*(tvsh|vat|pdv)\s*\d{1,2}([.,]\d+)?\s*%", IgnoreCase)] private static partial Regex VatRowLabel();
    [GeneratedRegex(@"(\d{1,2}(?:\.\d+)?)\s*%")] private static partial Regex Percent();
    [GeneratedRegex(@"^(cop[eë]?|copa|pcs|pc|kg|g|gr|l|lit[eë]r|ml|m|m2|m3|pako|pak|kut|kuti|set|ea|h|or[eë])\.?$", IgnoreCase)]
    private static partial Regex Unit();
    /// <summary>
    /// Runs of 8 to 14 digits are treated as barcodes and are never read as quantities or prices.
    /// </summary>
    [GeneratedRegex(@"^\d{8,14}$")] private static partial Regex Barcode();
    [GeneratedRegex(@"^\d{1,3}[.)]?$")] private static partial Regex RowNumber();
    /// <summary>
    /// The case-sensitive match requires at least one digit and 3 to 20 upper-case letters, digits,
    /// '-', '/' or '.'. A plain word is therefore not taken as a code.
    /// </summary>
    [GeneratedRegex(@"^(?=.*\d)[A-Z0-9][A-Z0-9\-/.]{2,19}$")] private static partial Regex CodeWord();
    [GeneratedRegex(@"^(nr\.?|emri|p[eë]rshkrimi|artikulli|sasia|[cç]mimi|njësia|description|qty|price|barkodi|kodi)\b", IgnoreCase)]
    private static partial Regex HeaderWord();
    [GeneratedRegex(@"kupon\s+fiskal|fiscal\s+receipt", IgnoreCase)] private static partial Regex FiscalReceipt();
    [GeneratedRegex(@"fatur|invoice|faktur|račun", IgnoreCase)] private static partial Regex InvoiceWord();
}
