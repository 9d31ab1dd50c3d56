/*
 * Turns an already-aggregated ReportDocument into three export forms: semicolon-separated CSV text
 * of the coupon rows, a fixed-width plain-text report, and indented UTF-8 JSON bytes. Amounts
 * arrive as long minor units. They are rendered through Plain (no separators) for CSV, through
 * Grouped (thousands separators) for TXT, and as decimal euro values through Money for JSON. Dates
 * and counts use the invariant culture, so output does not depend on the machine locale. The three
 * export methods are independent: each reads the same document sections (totals, VAT, payments,
 * operators, groups, rows), and none keeps state between calls.
 */
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace TelvoBex.Application.Reports;

/// <summary>Eksportet: TXT, CSV dhe JSON. Vlerat vijnë të parllavarizuara; formatimi është këtu.</summary>
internal static class ReportFormats
{
    /// <summary>
    /// Column order must match the fourteen fields ToCsv builds for each row. Adding or moving a
    /// header without changing the row array shifts every column after it.
    /// </summary>
    internal static readonly string[] CouponHeaders =
    {
        "Nr. kuponit","Nr. ditor","Lloji","Data","Ora","NUIKF","Totali (€)","TVSH (€)",
        "Pa TVSH (€)","Operatori","Pagesa","Statusi te ATK","Kuponi referencë","Arsyeja e anulimit",
    };
    /// <summary>
    /// Both patterns are applied with the invariant culture, so the separators stay '.' and ':'
    /// whatever the locale.
    /// </summary>
    internal const string DateFormat = "dd.MM.yyyy", TimeFormat = "HH:mm:ss";

    /// <summary>Shumë në euro <b>pa</b> ndarës - për PDF dhe CSV.</summary>
    internal static string Plain(long minor) =>
        TelvoBex.Application.Coupons.FiscalMoney.FormatTotal(minor);

    /// <summary>Shumë në euro <b>me</b> ndarës mijëshash - për TXT përmbledhje, ku leximi është më i qartë.</summary>
    internal static string Grouped(long minor) => NumberGrouping.Group(Plain(minor));

    internal static string ToCsv(ReportDocument doc)
    {
        var sb = new StringBuilder();
        // The header row also goes through Csv, though none of the current headers contains a
        // character that forces quoting.
        sb.Append(string.Join(';', CouponHeaders.Select(h => Csv(h)))).Append("\r\n");
        foreach (var c in doc.Rows)
        {
            // Numeric fields and formatted amounts are joined unescaped, and only text fields pass
            // through Csv. NUIKF is always quoted. A missing reference coupon or cancel reason
            // becomes an empty field rather than a literal null.
            string[] f = { c.CouponNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                c.DailyNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), Csv(c.Type),
                c.LocalAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture),
                c.LocalAt.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture),
                Csv(c.Nuikf, always: true), Plain(c.TotalMinor), Plain(c.TaxMinor), Plain(c.NetMinor),
                Csv(c.Operator), Csv(c.Payments), Csv(c.Transmit),
                c.ReferenceCouponNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Csv(c.CancelReason ?? "") };
            // Lines end in CRLF explicitly, independent of Environment.NewLine.
            sb.Append(string.Join(';', f)).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Quotes the value and doubles any inner quotes when it contains the separator, a quote or a
    /// line break, or when always is set. For example a"b becomes "a""b", while plain text is
    /// returned unchanged.
    /// </summary>
    private static string Csv(string value, bool always = false)
    {
        if (!always && value.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    internal static string ToTxt(ReportDocument doc)
    {
        // A 100-dash rule frames the report header and the coupon table.
        string hr = new('-', 100);
        var sb = new StringBuilder();
        sb.AppendLine(doc.Title);
        // The business line is skipped when empty, so the period line follows the title directly.
        if (doc.Business.Length > 0) sb.AppendLine(doc.Business);
        sb.AppendLine($"Periudha:  {doc.PeriodLabel}");
        sb.AppendLine($"Gjeneruar: {doc.GeneratedAt}");
        sb.AppendLine(hr);

        sb.AppendLine();
        sb.AppendLine("PËRMBLEDHJE");
        sb.AppendLine($"  {"Kuponë",-12}{doc.Totals.Coupons,8}");
        // Neto and TVSH pass a null count, which TotalLine renders as eight blank columns so their
        // amounts line up with the counted rows.
        TotalLine(sb, "Shitje", doc.Totals.Sales, doc.Totals.SalesMinor);
        TotalLine(sb, "Kthime", doc.Totals.Returns, doc.Totals.ReturnsMinor);
        TotalLine(sb, "Anulime", doc.Totals.Cancels, doc.Totals.CancelsMinor);
        TotalLine(sb, "Neto", null, doc.Totals.NetMinor);
        TotalLine(sb, "TVSH", null, doc.Totals.TaxMinor);

        // The VAT, payment, operator and group sections appear only when they have entries. The
        // coupon table below is always written, header included, even with no rows.
        if (doc.Vat.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("TVSH SIPAS SHKRONJËS");
            sb.AppendLine($"  {"Shkronja",-10}{"Baza",14}{"TVSH",14}{"Bruto",14}");
            foreach (var v in doc.Vat)
                sb.AppendLine($"  {v.Letter,-10}{Grouped(v.BaseMinor),14}{Grouped(v.TaxMinor),14}{Grouped(v.GrossMinor),14}");
        }
        if (doc.Payments.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("PAGESA");
            foreach (var p in doc.Payments) sb.AppendLine($"  {p.Method,-12}{Grouped(p.AmountMinor),14} €");
        }
        if (doc.Operators.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("SIPAS OPERATORIT");
            // Header widths mirror the row format below, so changing one alignment without the
            // other misaligns the columns. Only the operator name is truncated; a number wider
            // than its column pushes the rest of the line right.
            sb.AppendLine($"  {"Operatori",-22}{"Kuponë",7}{"Shitje",7}{"Shitje €",12}{"Kthime",7}{"Kthime €",12}{"Anulime",8}{"Anulime €",12}{"Neto €",13}");
            foreach (var o in doc.Operators)
                sb.AppendLine($"  {Fit(o.Operator, 22),-22}{o.Coupons,7}{o.Sales,7}{Grouped(o.SalesMinor),12}{o.Returns,7}{Grouped(o.ReturnsMinor),12}{o.Cancels,8}{Grouped(o.CancelsMinor),12}{Grouped(o.NetMinor),13}");
        }
        if (doc.Groups.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("GRUPIMI");
            sb.AppendLine($"  {"Grupi",-12}{"Kuponë",8}{"Totali €",14}{"TVSH €",14}{"Neto €",14}");
            foreach (var g in doc.Groups)
                sb.AppendLine($"  {g.Key,-12}{g.Coupons,8}{Grouped(g.TotalMinor),14}{Grouped(g.TaxMinor),14}{Grouped(g.NetMinor),14}");
        }

        sb.AppendLine();
        sb.AppendLine("KUPONËT");
        sb.AppendLine(hr);
        // The coupon number is right-aligned in 12 characters. NUIKF comes last without a width,
        // so a long value does not shift the other columns.
        sb.AppendLine($"{"Nr.",12} {"Lloji",-7} {"Data",-10} {"Ora",-8} {"Totali €",11} {"TVSH €",10}  {"Operatori",-16} NUIKF");
        foreach (var c in doc.Rows)
            sb.AppendLine($"{c.CouponNumber,12} {c.Type,-7} {c.LocalAt.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture),-10} {c.LocalAt.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture),-8} {Grouped(c.TotalMinor),11} {Grouped(c.TaxMinor),10}  {Fit(c.Operator, 16),-16} {c.Nuikf}");
        return sb.ToString();
    }

    /// <summary>
    /// The label takes 12 columns, the count 8 right-aligned, and the grouped amount 16
    /// right-aligned, followed by the euro sign.
    /// </summary>
    private static void TotalLine(StringBuilder sb, string label, int? count, long minor)
        => sb.AppendLine($"  {label,-12}{count?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",8}{Grouped(minor),16} €");

    /// <summary>
    /// Cuts text longer than max down to max-1 characters plus an ellipsis, so the result is
    /// exactly max long. For example, a 20-character name with max 16 becomes its first 15
    /// characters and '…'.
    /// </summary>
    private static string Fit(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";

    internal static byte[] ToJson(ReportDocument doc)
    {
        using var ms = new MemoryStream();
        // The relaxed encoder leaves non-ASCII characters such as ë and € unescaped. The writer
        // has its own using block so it is disposed, flushing its buffered output to the stream,
        // before ms.ToArray reads the bytes.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            // Report metadata sits under raporti, with the period as a nested object holding the
            // from, to and label strings.
            w.WriteStartObject("raporti");
            w.WriteString("titulli", doc.Title);
            w.WriteStartObject("periudha");
            w.WriteString("nga", doc.From); w.WriteString("deri", doc.To); w.WriteString("etiketa", doc.PeriodLabel);
            w.WriteEndObject();
            w.WriteString("gjeneruar", doc.GeneratedAt);
            w.WriteEndObject();

            var t = doc.Totals;
            w.WriteStartObject("permbledhje");
            w.WriteNumber("kuponet", t.Coupons);
            Count(w, "shitje", t.Sales, t.SalesMinor);
            Count(w, "kthime", t.Returns, t.ReturnsMinor);
            Count(w, "anulime", t.Cancels, t.CancelsMinor);
            Money(w, "neto", t.NetMinor); Money(w, "tvsh", t.TaxMinor);
            w.WriteEndObject();

            // Unlike TXT, every array is written even when empty, so a consumer always finds each
            // key.
            w.WriteStartArray("tvsh");
            foreach (var v in doc.Vat)
            { w.WriteStartObject(); w.WriteString("shkronja", v.Letter); Money(w, "baza", v.BaseMinor); Money(w, "tvsh", v.TaxMinor); Money(w, "bruto", v.GrossMinor); w.WriteEndObject(); }
            w.WriteEndArray();

            w.WriteStartArray("pagesat");
            foreach (var p in doc.Payments)
            { w.WriteStartObject(); w.WriteString("metoda", p.Method); Money(w, "shuma", p.AmountMinor); w.WriteEndObject(); }
            w.WriteEndArray();

            w.WriteStartArray("operatoret");
            foreach (var o in doc.Operators)
            {
                w.WriteStartObject(); w.WriteString("operatori", o.Operator); w.WriteNumber("kuponet", o.Coupons);
                Count(w, "shitje", o.Sales, o.SalesMinor); Count(w, "kthime", o.Returns, o.ReturnsMinor); Count(w, "anulime", o.Cancels, o.CancelsMinor);
                Money(w, "neto", o.NetMinor); w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("grupimi");
            foreach (var g in doc.Groups)
            {
                w.WriteStartObject(); w.WriteString("grupi", g.Key); w.WriteNumber("kuponet", g.Coupons);
                Money(w, "totali", g.TotalMinor); Money(w, "tvsh", g.TaxMinor); Money(w, "neto", g.NetMinor); w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("kuponet");
            foreach (var c in doc.Rows)
            {
                w.WriteStartObject();
                // The coupon number is written as a string, while the daily number is a JSON
                // number.
                w.WriteString("numri", c.CouponNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
                w.WriteNumber("numriDitor", c.DailyNumber);
                w.WriteString("lloji", c.Type);
                // Local date and time in ISO form without an offset.
                w.WriteString("dataOra", c.LocalAt.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                w.WriteString("nuikf", c.Nuikf);
                Money(w, "totali", c.TotalMinor); Money(w, "tvsh", c.TaxMinor); Money(w, "paTvsh", c.NetMinor);
                w.WriteString("operatori", c.Operator);
                w.WriteString("pagesat", c.Payments); w.WriteString("statusiAtk", c.Transmit);
                // The reference and the cancel reason are written as explicit JSON null when
                // absent, rather than being omitted.
                if (c.ReferenceCouponNumber is { } r) w.WriteString("referenca", r.ToString(System.Globalization.CultureInfo.InvariantCulture));
                else w.WriteNull("referenca");
                if (c.CancelReason is { } a) w.WriteString("arsyeAnulimi", a); else w.WriteNull("arsyeAnulimi");
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        // ToArray copies the whole stream content, so the returned array stays valid after the
        // MemoryStream is disposed.
        return ms.ToArray();
    }

    /// <summary>Vlera në euro në dy decimale.</summary>
    private static void Money(Utf8JsonWriter w, string name, long minor) => w.WriteNumber(name, minor * 0.01m);

    /// <summary>
    /// Writes a nested object holding the count as numri and the amount as shuma. The amount is
    /// converted by Money from minor units, so 1250 becomes a value of 12.50 euro.
    /// </summary>
    private static void Count(Utf8JsonWriter w, string name, int count, long minor)
    { w.WriteStartObject(name); w.WriteNumber("numri", count); Money(w, "shuma", minor); w.WriteEndObject(); }

}
