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

    /// <summary>
    /// The HTML receipt, in the same section order as the printed one: business logo and heading
    /// marks, the unit header, the fiscal banner and references, the items, totals and payments,
    /// the VAT block, then the fiscal numbers with the fiscal logo and QR, and the footer message.
    /// Logos and the QR arrive as base64 and are inlined as data URIs. By default the page is the
    /// print markup (CSS classes, 80 mm wide); <paramref name="embedLogos"/> asks for the
    /// self-contained variant (nested tables, inline styles, images inline) that can be embedded
    /// where no style sheet applies. <paramref name="autoPrint"/> opens the print dialog on load;
    /// <paramref name="pdfPath"/> adds a link to the PDF copy.
    /// </summary>
    public static string Render(ReceiptDocument doc, string? qrBase64, string? fiscalLogoBase64 = null,
        bool autoPrint = false, string? fiscalLogoMime = null, string? businessLogoBase64 = null,
        string? businessLogoMime = null, bool embedLogos = false, string? pdfPath = null)
    {
        var tx = ReceiptStrings.For(doc.Language);
        var fiscalMime = string.IsNullOrWhiteSpace(fiscalLogoMime) ? "image/png" : fiscalLogoMime;
        var businessMime = string.IsNullOrWhiteSpace(businessLogoMime) ? "image/png" : businessLogoMime;
        var body = embedLogos
            ? RenderEmbedded(doc, tx, qrBase64, fiscalLogoBase64, fiscalMime, businessLogoBase64, businessMime, pdfPath)
            : RenderPrint(doc, tx, qrBase64, fiscalLogoBase64, fiscalMime, businessLogoBase64, businessMime, pdfPath);
        var title = string.IsNullOrWhiteSpace(doc.Nuikf) ? TitleOf(doc, tx) : $"{TitleOf(doc, tx)} {doc.Nuikf}";
        var script = autoPrint
            ? "<script>window.addEventListener('load',function(){setTimeout(function(){window.print();},150);});</script>"
            : "";
        return $$"""
        <!DOCTYPE html>
        <html lang="{{H(tx.Code)}}">
        <head>
        <meta charset="utf-8" />
        <meta name="viewport" content="width=device-width, initial-scale=1" />
        <title>{{H(title)}}</title>
        <style>
          @page { size: 80mm auto; margin: 0; }
          body { margin: 0; padding: 8px 0; background: #f2f2f2; color: #111; }
          .receipt { width: 72mm; margin: 0 auto; padding: 4mm; background: #fff; font-family: 'Courier New', Courier, monospace; font-size: 12px; line-height: 1.3; }
          .receipt p { margin: 0; }
          .center { text-align: center; }
          .title { font-weight: 800; letter-spacing: 1px; font-size: 15px; }
          .big { font-size: 17px; font-weight: 800; }
          .row { display: flex; justify-content: space-between; gap: 6px; }
          .row span:last-child { text-align: right; white-space: nowrap; }
          .row.bold { font-weight: 800; }
          .row.italic { font-style: italic; }
          .row.total { font-size: 16px; font-weight: 800; }
          .cols, .disc { display: grid; grid-template-columns: 34% 38% 28%; font-size: 11px; }
          .cols.head { font-weight: 800; font-size: 10px; }
          .qty { white-space: pre; }
          .sum { text-align: right; white-space: nowrap; }
          .disc { font-style: italic; }
          .sep { margin: 5px 0; }
          .sep.hash { text-align: center; font-size: 11px; overflow: hidden; white-space: nowrap; }
          .sep.solid { border-top: 1px solid #111; }
          .sep.solid.bold { border-top: 3px solid #111; }
          .sep.dashed { border-top: 1px dashed #555; }
          .biz-logo { display: block; margin: 0 auto 6px; max-width: 160px; max-height: 56px; }
          .logo-ph { text-align: center; font-size: 10px; color: #666; }
          .fiscal-logo { display: block; margin: 4px auto; max-height: 40px; }
          .qr { display: block; margin: 6px auto; width: 40mm; height: 40mm; image-rendering: pixelated; }
          .links { text-align: center; margin-top: 6px; font-family: Arial, Helvetica, sans-serif; }
          @media print { body { background: #fff; padding: 0; } .receipt { margin: 0; } .links { display: none; } }
        </style>
        </head>
        <body>
        {{body}}
        {{script}}
        </body>
        </html>
        """;
    }

    /// <summary>The banner title: the document's own title, else the localized sale title.</summary>
    private static string TitleOf(ReceiptDocument doc, ReceiptStrings tx) =>
        string.IsNullOrWhiteSpace(doc.Title) ? tx.TitleSale : doc.Title.Trim();

    /// <summary>Print markup: CSS classes, one paragraph or flex row per receipt line.</summary>
    private static string RenderPrint(ReceiptDocument doc, ReceiptStrings tx, string? qrBase64,
        string? fiscalLogoBase64, string fiscalMime, string? businessLogoBase64, string businessMime, string? pdfPath)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<div class=\"receipt\">");

        // Business logo and heading marks.
        sb.Append(BusinessLogoHtml(doc, businessLogoBase64, businessMime));
        sb.Append(MarksBlock(doc));
        if (doc.Test)
        {
            sb.Append("<p class=\"title center\">TEST</p>");
        }

        // Unit header.
        sb.Append(HeaderP(tx.Taxpayer, doc.TaxpayerName ?? ""));
        sb.Append(HeaderP(tx.UnitName, doc.UnitName ?? ""));
        sb.Append(HeaderP(tx.UnitNumber, doc.UnitNumber ?? ""));
        sb.Append(HeaderP(tx.UnitAddress, doc.UnitAddress ?? ""));
        sb.Append(HeaderP(tx.City, doc.City ?? ""));
        sb.Append(HeaderP(tx.Phone, doc.Phone ?? ""));
        sb.Append(HeaderP(tx.Nui, doc.Nui ?? ""));
        sb.Append(HeaderP(tx.VatNumber, doc.VatNumber ?? ""));
        if (doc.ShowOperatorLine)
        {
            sb.Append(HeaderP(tx.Worker, doc.OperatorName ?? ""));
        }

        // Fiscal banner and references.
        sb.Append(HashSep());
        sb.Append($"<p class=\"title center big\">{H(TitleOf(doc, tx).ToUpperInvariant())}</p>");
        if (!string.IsNullOrWhiteSpace(doc.SequentialNo))
        {
            sb.Append(Row(tx.ReferenceCoupon, doc.SequentialNo.Trim()));
        }
        AppendParagraph(sb, doc.ReferenceLabel);
        if (!string.IsNullOrWhiteSpace(doc.CancelReason))
        {
            sb.Append($"<p>{H(tx.CancelReason)}: {H(doc.CancelReason.Trim())}</p>");
        }
        AppendParagraph(sb, doc.LineNote);

        // Items.
        if (doc.ShowItemTable)
        {
            sb.Append(SolidSep());
            sb.Append($"<div class=\"cols head\"><span>{H(tx.ColItem)}</span><span>{H(tx.ColQtyPrice)}</span><span class=\"sum\">{H(tx.ColSum)}</span></div>");
            sb.Append(SolidSep());
            sb.Append(ItemRows(doc.Lines));
        }
        if (doc.ReturnedLines is { Count: > 0 } returned)
        {
            sb.Append(DashedSep());
            sb.Append($"<p class=\"center\"><b>{H(tx.ReturnTitle)}</b></p>");
            sb.Append(ItemRows(returned));
        }
        sb.Append(SolidSep());

        // Totals and payments.
        if (doc.Subtotal is { } subtotal)
        {
            sb.Append($"<div class=\"row\"><span>{H(tx.Subtotal)}</span><span>{SubtotalPlain(subtotal)}</span></div>");
        }
        if (doc.TotalDiscountAmount is { } discount)
        {
            var label = string.IsNullOrWhiteSpace(doc.TotalDiscountLabel) ? tx.Discount : doc.TotalDiscountLabel;
            sb.Append($"<div class=\"row\"><span>{H(label)}</span><span>{Money(discount)}</span></div>");
        }
        if (doc.ReturnTotal is { } returnTotal)
        {
            sb.Append($"<div class=\"row\"><span>{H(tx.ReturnTotal)}</span><span>{Money(returnTotal)}</span></div>");
        }
        if (doc.RemainingTotal is { } remaining)
        {
            sb.Append($"<div class=\"row\"><span>{H(tx.RemainingTotal)}</span><span>{Money(remaining)}</span></div>");
        }
        AppendParagraph(sb, doc.ItemCountLabel);

        sb.Append(BoldSep());
        sb.Append($"<div class=\"row total\"><span>{H(tx.TotalToPay)}</span><span>{Money(doc.TotalToPay)}</span></div>");
        sb.Append(BoldSep());
        sb.Append(PaymentRows(doc.PaymentMethod, tx));
        foreach (var row in doc.ExtraRows ?? [])
        {
            sb.Append($"<div class=\"row italic\"><span>{H(row.Label)}</span><span>{H(row.Value)}</span></div>");
        }

        // VAT block.
        sb.Append(SolidSep());
        if (doc.ShowVat)
        {
            foreach (var vat in doc.VatBreakdown)
            {
                sb.Append(Row($"{tx.Vat} {vat.Letter} {Rate(vat.RatePercent)}%", null, Money(vat.Amount)));
            }
        }
        sb.Append(Row(tx.TotalWithoutVat, null, Money(doc.TotalWithoutVat)));
        foreach (var row in doc.TaxBlockRows ?? [])
        {
            sb.Append(Row(row.Label, row.Value));
        }

        // Fiscal block.
        if (!string.IsNullOrWhiteSpace(doc.ExtraCenteredLine))
        {
            sb.Append(SolidSep());
            sb.Append($"<p class=\"center\">{H(doc.ExtraCenteredLine.Trim())}</p>");
        }
        sb.Append(HashSep());
        if (!string.IsNullOrEmpty(fiscalLogoBase64))
        {
            sb.Append($"<img class=\"fiscal-logo\" alt=\"Logo fiskale\" src=\"data:{fiscalMime};base64,{fiscalLogoBase64}\" />");
        }
        if (!string.IsNullOrWhiteSpace(doc.IssuedAt))
        {
            sb.Append(Row(tx.DateTime, doc.IssuedAt));
        }
        if (!string.IsNullOrWhiteSpace(doc.DailyCouponNo))
        {
            sb.Append(Row(tx.DailyCoupon, doc.DailyCouponNo));
        }
        if (!string.IsNullOrWhiteSpace(doc.TelradorId))
        {
            sb.Append($"<p>{H(tx.TelradorId)}: {H(doc.TelradorId)}</p>");
        }
        if (!string.IsNullOrWhiteSpace(doc.Nuikf))
        {
            sb.Append($"<p>NUIKF: {H(doc.Nuikf)}</p>");
        }
        if (!string.IsNullOrEmpty(qrBase64))
        {
            sb.Append($"<img class=\"qr\" alt=\"QR\" src=\"data:image/png;base64,{qrBase64}\" />");
        }
        if (doc.ShowEkuponi)
        {
            sb.Append($"<p class=\"center\"><b>{H(tx.Ekuponi)}</b></p>");
        }
        sb.Append(HashSep());
        if (FooterMessage(doc) is { } footer)
        {
            sb.Append($"<p class=\"center\"><b>{H(footer)}</b></p>");
        }
        sb.Append("</div>");
        sb.Append(Links(doc, pdfPath));
        return sb.ToString();
    }

    /// <summary>
    /// Self-contained markup: nested tables with inline styles, so it renders the same inside an
    /// e-mail client or a host page without the print style sheet.
    /// </summary>
    private static string RenderEmbedded(ReceiptDocument doc, ReceiptStrings tx, string? qrBase64,
        string? fiscalLogoBase64, string fiscalMime, string? businessLogoBase64, string businessMime, string? pdfPath)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<table role=\"presentation\" width=\"320\" cellpadding=\"0\" cellspacing=\"0\" align=\"center\" style=\"width:320px;margin:0 auto;background:#ffffff;padding:10px;font-family:'Courier New',Courier,monospace;font-size:12px;color:#111111\">");

        sb.Append(EmailBusinessLogo(doc, string.IsNullOrEmpty(businessLogoBase64) ? null : $"data:{businessMime};base64,{businessLogoBase64}"));
        sb.Append(EmailMarks(doc));
        if (doc.Test)
        {
            sb.Append(Td("<b style=\"letter-spacing:1px;font-size:17px\">TEST</b>"));
        }

        var header = string.Concat(
            HeaderBr(tx.Taxpayer, doc.TaxpayerName ?? ""),
            HeaderBr(tx.UnitName, doc.UnitName ?? ""),
            HeaderBr(tx.UnitNumber, doc.UnitNumber ?? ""),
            HeaderBr(tx.UnitAddress, doc.UnitAddress ?? ""),
            HeaderBr(tx.City, doc.City ?? ""),
            HeaderBr(tx.Phone, doc.Phone ?? ""),
            HeaderBr(tx.Nui, doc.Nui ?? ""),
            HeaderBr(tx.VatNumber, doc.VatNumber ?? ""),
            doc.ShowOperatorLine ? HeaderBr(tx.Worker, doc.OperatorName ?? "") : "");
        if (header.Length > 0)
        {
            sb.Append(Td(header, "text-align:left"));
        }

        sb.Append(EmailHashSep());
        sb.Append(Td($"<b style=\"letter-spacing:1px;font-size:16px\">{H(TitleOf(doc, tx).ToUpperInvariant())}</b>"));
        if (!string.IsNullOrWhiteSpace(doc.SequentialNo))
        {
            sb.Append(Pair(tx.ReferenceCoupon, doc.SequentialNo.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(doc.ReferenceLabel))
        {
            sb.Append(Td(H(doc.ReferenceLabel.Trim()), "text-align:left"));
        }
        if (!string.IsNullOrWhiteSpace(doc.CancelReason))
        {
            sb.Append(Td($"{H(tx.CancelReason)}: {H(doc.CancelReason.Trim())}", "text-align:left"));
        }
        if (!string.IsNullOrWhiteSpace(doc.LineNote))
        {
            sb.Append(Td(H(doc.LineNote.Trim()), "text-align:left"));
        }

        if (doc.ShowItemTable)
        {
            sb.Append(EmailSolidSep());
            sb.Append(Col3(tx.ColItem, tx.ColQtyPrice, tx.ColSum, bold: true));
            sb.Append(EmailSolidSep());
            foreach (var line in doc.Lines)
            {
                sb.Append(EmailItemRow(line));
            }
        }
        if (doc.ReturnedLines is { Count: > 0 } returned)
        {
            sb.Append(EmailDashedSep());
            sb.Append(Td($"<b>{H(tx.ReturnTitle)}</b>"));
            foreach (var line in returned)
            {
                sb.Append(EmailItemRow(line));
            }
        }
        sb.Append(EmailSolidSep());

        if (doc.Subtotal is { } subtotal)
        {
            sb.Append(Pair(tx.Subtotal, G(Plain(subtotal))));
        }
        if (doc.TotalDiscountAmount is { } discount)
        {
            sb.Append(Pair(string.IsNullOrWhiteSpace(doc.TotalDiscountLabel) ? tx.Discount : doc.TotalDiscountLabel, G(Plain(discount)) + "€"));
        }
        if (doc.ReturnTotal is { } returnTotal)
        {
            sb.Append(Pair(tx.ReturnTotal, G(Plain(returnTotal)) + "€"));
        }
        if (doc.RemainingTotal is { } remaining)
        {
            sb.Append(Pair(tx.RemainingTotal, G(Plain(remaining)) + "€"));
        }
        if (!string.IsNullOrWhiteSpace(doc.ItemCountLabel))
        {
            sb.Append(Td(H(doc.ItemCountLabel.Trim()), "text-align:left"));
        }

        sb.Append(EmailBoldSep());
        sb.Append(Pair(tx.TotalToPay, G(Plain(doc.TotalToPay)) + "€", bold: true, sizePx: 16));
        sb.Append(EmailBoldSep());
        sb.Append(EmailPaymentRows(doc.PaymentMethod, tx));
        foreach (var row in doc.ExtraRows ?? [])
        {
            sb.Append(Pair(row.Label, row.Value, italic: true));
        }

        sb.Append(EmailSolidSep());
        if (doc.ShowVat)
        {
            foreach (var vat in doc.VatBreakdown)
            {
                sb.Append(Pair($"{tx.Vat} {vat.Letter} {Rate(vat.RatePercent)}%", G(Plain(vat.Amount)) + "€"));
            }
        }
        sb.Append(Pair(tx.TotalWithoutVat, G(Plain(doc.TotalWithoutVat)) + "€"));
        foreach (var row in doc.TaxBlockRows ?? [])
        {
            sb.Append(Pair(row.Label, row.Value));
        }

        if (!string.IsNullOrWhiteSpace(doc.ExtraCenteredLine))
        {
            sb.Append(EmailSolidSep());
            sb.Append(Td(H(doc.ExtraCenteredLine.Trim())));
        }
        sb.Append(EmailHashSep());
        if (!string.IsNullOrEmpty(fiscalLogoBase64))
        {
            sb.Append(Td($"<img src=\"data:{fiscalMime};base64,{fiscalLogoBase64}\" alt=\"Logo fiskale\" height=\"40\" style=\"display:block;margin:0 auto;max-height:40px;border:0\" />"));
        }
        if (!string.IsNullOrWhiteSpace(doc.IssuedAt))
        {
            sb.Append(Pair(tx.DateTime, doc.IssuedAt));
        }
        if (!string.IsNullOrWhiteSpace(doc.DailyCouponNo))
        {
            sb.Append(Pair(tx.DailyCoupon, doc.DailyCouponNo));
        }
        if (!string.IsNullOrWhiteSpace(doc.TelradorId))
        {
            sb.Append(Td($"{H(tx.TelradorId)}: {H(doc.TelradorId)}", "text-align:left"));
        }
        if (!string.IsNullOrWhiteSpace(doc.Nuikf))
        {
            sb.Append(Td($"NUIKF: {H(doc.Nuikf)}", "text-align:left"));
        }
        if (!string.IsNullOrEmpty(qrBase64))
        {
            sb.Append(Td($"<img src=\"data:image/png;base64,{qrBase64}\" alt=\"QR\" width=\"150\" height=\"150\" style=\"display:block;margin:0 auto;border:0\" />"));
        }
        if (doc.ShowEkuponi)
        {
            sb.Append(Td($"<b>{H(tx.Ekuponi)}</b>"));
        }
        sb.Append(EmailHashSep());
        if (FooterMessage(doc) is { } footer)
        {
            sb.Append(Td($"<b>{H(footer)}</b>"));
        }
        sb.Append("</table>");
        sb.Append(Links(doc, pdfPath));
        return sb.ToString();
    }

    /// <summary>Links under the receipt: the coupon preview page and the PDF copy, when given.</summary>
    private static string Links(ReceiptDocument doc, string? pdfPath)
    {
        var links = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(doc.PreviewUrl))
        {
            links.Add($"<a href=\"{H(doc.PreviewUrl)}\">Previzualizo kuponin</a>");
        }
        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            links.Add($"<a href=\"{H(pdfPath)}\">Shkarko PDF</a>");
        }
        return links.Count == 0 ? "" : "<p class=\"links\" style=\"text-align:center;margin-top:6px\">" + string.Join(" · ", links) + "</p>";
    }

    /// <summary>
    /// A label/value row for print. The value is printed as given (numbers such as the coupon
    /// number keep their leading zeros), or taken as ready markup.
    /// </summary>
    private static string Row(string label, string? value, string? valueHtml = null) =>
        $"<div class=\"row\"><span>{H(label)}</span><span>{valueHtml ?? H(value)}</span></div>";

    /// <summary>A free-text paragraph; nothing for a blank value.</summary>
    private static void AppendParagraph(System.Text.StringBuilder sb, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            sb.Append($"<p>{H(text.Trim())}</p>");
        }
    }

    /// <summary>VAT rate without trailing zeros, e.g. 18 or 8.5.</summary>
    private static string Rate(decimal ratePercent) =>
        ratePercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Amount with two decimals and a point, before grouping.</summary>
    private static string Plain(decimal value) =>
        value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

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
            var qtyPrice = G(Coupons.FiscalMoney.FormatQtyPrice(l.Quantity, l.UnitPrice, l.QuantityDisplay));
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
            <span class="qty">{H(qtyPrice)}</span>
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
