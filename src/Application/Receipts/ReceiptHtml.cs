using System.Net;

namespace TelvoBex.Application.Receipts;

/// <summary>
/// Shared building blocks for receipt rendering. Print markup is styled through CSS classes
/// (rows, item columns, separator paragraphs). Email markup uses nested tables with inline styles.
/// Both draw their heading marks, payment lines and footer message from the same helpers,
/// so the printed and the emailed receipt agree.
/// </summary>
public static class ReceiptHtml
{
    /// <summary>
    /// Every receipt heading mark in print order, one centered line per entry:
    /// <list type="bullet">
    /// <item><description>the business's configured receipt mark when set;</description></item>
    /// <item><description><c>OFFLINE</c> while the receipt is an offline one
    /// (<see cref="ReceiptDocument.Offline"/>);</description></item>
    /// <item><description>the localized copy mark for a reprint (<see cref="ReceiptDocument.IsCopy"/>).</description></item>
    /// </list>
    /// Print and email share this single source, so they agree.
    /// </summary>
    public static IReadOnlyList<string> HeadingMarks(ReceiptDocument doc)
    {
        // The capacity of three matches the most marks this method can add: the configured mark,
        // OFFLINE and the copy mark.
        var list = new List<string>(3);
        // A whitespace-only mark counts as unset, so it never produces an empty centered line.
        if (!string.IsNullOrWhiteSpace(doc.Mark))
        {
            list.Add(doc.Mark.Trim());
        }
        if (doc.Offline)
        {
            list.Add("OFFLINE");
        }
        if (doc.IsCopy)
        {
            list.Add(ReceiptStrings.For(doc.Language).Copy);
        }
        return list;
    }

    /// <summary>
    /// Multi-method payments are reported as one line per method ("Kesh 5.00€\nKartelë 10.00€").
    /// The first method shares the payment-method label row, and the following ones continue
    /// as value-only rows. Single-method payments have one line.
    /// </summary>
    public static IReadOnlyList<string> PaymentLines(string? paymentMethod)
    {
        if (string.IsNullOrWhiteSpace(paymentMethod))
        {
            return Array.Empty<string>();
        }
        // Blank lines are dropped and each entry is trimmed, so "Kesh 5.00€\r\n\nKartelë 10.00€ "
        // yields exactly two lines. A trailing carriage return never reaches the markup.
        return paymentMethod.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The receipt's closing message. The first match wins: the receipt's own
    /// <see cref="ReceiptDocument.FreeText"/>, then the configured footer message,
    /// then the localized thanks line.
    /// </summary>
    public static string? FooterMessage(ReceiptDocument doc, string? configured = null)
    {
        // The receipt's own text wins over the configured footer. Whitespace-only values at either
        // level fall through to the next source.
        if (!string.IsNullOrWhiteSpace(doc.FreeText))
        {
            return doc.FreeText.Trim();
        }
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }
        return ReceiptStrings.For(doc.Language).Thanks;
    }

    // ---- email (HTML): nested tables + inline styles ----

    /// <summary>Item row (name / qty×price / sum + VAT), plus its signed discount line.</summary>
    private static string EmailItemRow(ReceiptLineDto l)
    {
        // ToUpperInvariant keeps the uppercasing of item names the same on every server culture.
        var left = l.Name.ToUpperInvariant();
        var mid = G(Coupons.FiscalMoney.FormatQtyPrice(l.Quantity, l.UnitPrice, l.QuantityDisplay));
        // The VAT label is joined to the grouped sum with a space, so both sit in the right-hand
        // column.
        var row = Col3(left, mid, G(Coupons.FiscalMoney.FormatLineSum(l.LineTotal) + " " + l.Vat), false, false);
        // Italic, mirroring the discount line of ItemRows.
        return l.DiscountLabel is not null && l.DiscountAmount is not null
            ? row + Col3(" " + l.DiscountLabel, "", G(Coupons.FiscalMoney.FormatSignedUnit(l.DiscountAmount.Value)), false, true)
            : row;
    }

    /// <summary>
    /// The padding always comes first. The caller's extraStyle replaces only the alignment part,
    /// which is centered by default.
    /// </summary>
    private static string Td(string inner, string extraStyle = "text-align:center") =>
        $"<tr><td style=\"padding:2px 0;{extraStyle}\">{inner}</td></tr>";

    /// <summary>A full-width hash separator row.</summary>
    private static string EmailHashSep() =>
        "<tr><td style=\"padding:6px 0;font-size:11px;letter-spacing:0;text-align:center;color:#111\">################################</td></tr>";

    /// <summary>Thin rule, drawn as the top border of a zero-height div inside the row's cell.</summary>
    private static string EmailSolidSep() =>
        "<tr><td style=\"padding:5px 0\"><div style=\"border-top:1px solid #111;height:0;line-height:0\">&nbsp;</div></td></tr>";

    /// <summary>Thick rule (email twin of the print <c>sep solid bold</c>).</summary>
    private static string EmailBoldSep() =>
        "<tr><td style=\"padding:5px 0\"><div style=\"border-top:3px solid #111;height:0;line-height:0\">&nbsp;</div></td></tr>";

    /// <summary>
    /// The dashed rule is grey, while the solid and bold rules use the darker #111.
    /// </summary>
    private static string EmailDashedSep() =>
        "<tr><td style=\"padding:5px 0\"><div style=\"border-top:1px dashed #555;height:0;line-height:0\">&nbsp;</div></td></tr>";

    /// <summary>All heading marks, one centered row each. Mirrors <see cref="HeadingMarks"/>.</summary>
    private static string MarksBlock(ReceiptDocument doc) =>
        string.Concat(HeadingMarks(doc).Select(mark => "<p class=\"title center\" style=\"margin-top:2px\">" + H(mark) + "</p>"));

    /// <summary>
    /// Marks come from HeadingMarks, the same source as MarksBlock, so the emailed heading lists
    /// the same entries in the same order as the print one.
    /// </summary>
    private static string EmailMarks(ReceiptDocument doc) =>
        string.Concat(HeadingMarks(doc).Select(mark => Td("<b style=\"letter-spacing:1px;font-size:17px\">" + H(mark) + "</b>", "text-align:center")));

    /// <summary>
    /// The payment-method row, followed by value-only rows for any further payment lines.
    /// </summary>
    private static string PaymentRows(string? paymentMethod, ReceiptStrings tx)
    {
        var lines = PaymentLines(paymentMethod);
        // Zero or one line still emits the labelled row. With no payment text the label is printed
        // next to an empty value rather than being omitted.
        if (lines.Count <= 1)
        {
            return $"<div class=\"row\"><span>{tx.PaymentMethod}</span><span>{H(lines.Count == 0 ? "" : G(lines[0]))}</span></div>";
        }
        var sb = new System.Text.StringBuilder();
        sb.Append($"<div class=\"row\"><span>{tx.PaymentMethod}</span><span>{H(G(lines[0]))}</span></div>");
        // The loop starts at 1 because the first method already sits on the labelled row above.
        for (var i = 1; i < lines.Count; i++)
        {
            sb.Append($"<div class=\"row\"><span></span><span>{H(G(lines[i]))}</span></div>");
        }
        return sb.ToString();
    }

    private static string EmailPaymentRows(string? paymentMethod, ReceiptStrings tx)
    {
        var lines = PaymentLines(paymentMethod);
        if (lines.Count <= 1)
        {
            return Pair(tx.PaymentMethod, lines.Count == 0 ? "" : G(lines[0]));
        }
        var sb = new System.Text.StringBuilder();
        sb.Append(Pair(tx.PaymentMethod, G(lines[0])));
        for (var i = 1; i < lines.Count; i++)
        {
            // The empty label keeps each further method right-aligned under the first one,
            // matching the print rows.
            sb.Append(Pair("", G(lines[i])));
        }
        return sb.ToString();
    }

    /// <summary>Left/right table row (label / value), monospace.</summary>
    private static string Pair(string left, string right, bool bold = false, int sizePx = 12, bool italic = false)
    {
        var weight = bold ? "font-weight:800" : "font-weight:400";
        if (italic)
        {
            weight += ";font-style:italic";
        }
        // Each pair is its own full-width table. The left and right cells then align per row
        // without depending on any neighbouring row's column widths.
        return $$"""
        <tr>
          <td style="padding:2px 0">
            <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="width:100%;font-family:'Courier New',Courier,monospace;font-size:{{sizePx}}px;color:#111111">
              <tr>
                <td style="text-align:left;{{weight}}">{{H(left)}}</td>
                <td style="text-align:right;{{weight}};white-space:nowrap">{{H(right)}}</td>
              </tr>
            </table>
          </td>
        </tr>
        """;
    }

    /// <summary>Three-column receipt table row (name / qty / sum), monospace.</summary>
    private static string Col3(string left, string mid, string right, bool bold = false, bool italic = false)
    {
        // Bold here also shrinks the font to 10px, unlike Pair, where bold only changes the
        // weight.
        var weight = bold ? "font-weight:800;font-size:10px" : "font-weight:400";
        if (italic)
        {
            weight += ";font-style:italic";
        }
        return $$"""
        <tr>
          <td style="padding:2px 0">
            <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="width:100%;font-family:'Courier New',Courier,monospace;font-size:11px;color:#111111">
              <tr>
                <td width="34%" style="text-align:left;{{weight}}">{{H(left)}}</td>
                <td width="38%" style="text-align:left;{{weight}};white-space:pre">{{H(mid)}}</td>
                <td width="28%" style="text-align:right;{{weight}};white-space:nowrap">{{H(right)}}</td>
              </tr>
            </table>
          </td>
        </tr>
        """;
    }

    /// <summary>Item rows for print: name, qty×price, sum + VAT, plus any discount line.</summary>
    private static string ItemRows(IEnumerable<ReceiptLineDto> lines) =>
        string.Join("", lines.Select(l =>
        {
            var right = G(Coupons.FiscalMoney.FormatQtyPrice(l.Quantity, l.UnitPrice, l.QuantityDisplay));
            // A discount line appears only when both the label and the amount are present. If
            // either one is missing, the item row stands alone.
            var discountRow = l.DiscountLabel is not null && l.DiscountAmount is not null
                // Same 3-column layout: the signed amount goes under the sum column.
                ? $"<div class=\"disc\"><span>{H(l.DiscountLabel)}</span><span></span><span class=\"sum\">{H(G(Coupons.FiscalMoney.FormatSignedUnit(l.DiscountAmount.Value)))}</span></div>"
                : "";
            // When there is no discount, discountRow is an empty string, so the item block holds
            // only its column row.
            return $"""
        <div class="item">
          <div class="cols">
            <span class="name">{H(l.Name.ToUpperInvariant())}</span>
            <span class="qty">{H(right)}</span>
            <span class="sum">{H(G(Coupons.FiscalMoney.FormatLineSum(l.LineTotal)))} {H(l.Vat)}</span>
          </div>
          {discountRow}
        </div>
        """;
        }));

    /// <summary>Hash separator line.</summary>
    private static string HashSep() =>
        "<p class=\"sep hash\">################################</p>";

    /// <summary>Thin solid rule.</summary>
    private static string SolidSep() => "<p class=\"sep solid\"></p>";

    /// <summary>Thick solid rule.</summary>
    private static string BoldSep() => "<p class=\"sep solid bold\"></p>";

    private static string DashedSep() => "<p class=\"sep dashed\"></p>";

    /// <summary>
    /// Applies the shared digit grouping (<see cref="NumberGrouping"/>).
    /// </summary>
    private static string G(string value) =>
        NumberGrouping.Group(value);

    /// <summary>
    /// Invariant culture fixes the decimal point to "." whatever the server culture is. For
    /// example, 1234.5 becomes "1234.50" before grouping, and then the € sign is appended.
    /// </summary>
    private static string Money(decimal value) =>
        H(G(value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))) + "€";

    /// <summary>Plain amount without the € sign.</summary>
    private static string SubtotalPlain(decimal value) =>
        H(G(value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>Header line as its own paragraph; empty when the value is blank.</summary>
    private static string HeaderP(string label, string value) =>
        string.IsNullOrWhiteSpace(value) ? "" : $"<p>{label}: {H(value)}</p>";

    /// <summary>Header line ending in a line break; empty when the value is blank.</summary>
    private static string HeaderBr(string label, string value) =>
        string.IsNullOrWhiteSpace(value) ? "" : $"{label}: {H(value)}<br/>";

    // ---- logos: the logo image when there is one, else the optional placeholder ----

    private static string BusinessLogoHtml(ReceiptDocument doc, string? businessLogoBase64, string mime)
    {
        // The base64 text and the mime type are inserted into the data URI as given. Only a null
        // or empty string falls back to the placeholder.
        if (!string.IsNullOrEmpty(businessLogoBase64))
        {
            return $"<img class=\"biz-logo\" alt=\"Logo e biznesit\" src=\"data:{mime};base64,{businessLogoBase64}\" />";
        }
        return doc.ShowBusinessLogoPlaceholder ? $"<div class=\"logo-ph\">{ReceiptStrings.For(doc.Language).BusinessLogo}</div>" : "";
    }

    private static string EmailBusinessLogo(ReceiptDocument doc, string? businessLogoCid)
    {
        // The cid is used directly as the image source. The width attribute repeats the CSS limit
        // for email clients that ignore inline max-width.
        if (!string.IsNullOrEmpty(businessLogoCid))
        {
            return Td($"""<img src="{businessLogoCid}" alt="Logo e biznesit" width="160" style="display:block;margin:0 auto 8px;max-width:160px;max-height:56px;height:auto;border:0" />""");
        }
        // Without a logo and without the placeholder flag, nothing is emitted, so no empty row is
        // left in the table.
        return doc.ShowBusinessLogoPlaceholder
            ? Td($"""<span style="font-size:10px;color:#666">{ReceiptStrings.For(doc.Language).BusinessLogo}</span>""")
            : "";
    }

    /// <summary>
    /// Null becomes an empty string, so callers can pass optional fields without checks. Every
    /// value interpolated into markup should pass through here.
    /// </summary>
    private static string H(string? value) => WebUtility.HtmlEncode(value ?? "");
}
