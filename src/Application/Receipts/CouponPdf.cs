using System.Globalization;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TelvoBex.Application.Coupons;
using LicenseType = QuestPDF.Infrastructure.LicenseType;

namespace TelvoBex.Application.Receipts;

/// <summary>
/// PDF просто-бележка В РАЗМЕРА НА ХАРТИЯТА: 80мм непрекъсната хартия
/// (само ширина — бележката е толкова дълга, колкото е съдържанието ѝ), margin
/// 3.5мм → карето 73мм.
///
/// Шрифтовете (DejaVu Sans Mono, моношир) се регистрират на ръка от системните пътища.
/// </summary>
public static class CouponPdf
{
    static CouponPdf()
    {
        // The license must be set before any document is generated, so it runs in the static
        // constructor ahead of every Render call.
        QuestPDF.Settings.License = LicenseType.Community;
        // Fonts are registered once per process; a missing file is skipped, so rendering falls
        // back to whatever fonts QuestPDF can resolve (the first registered family of a list).
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        RegisterFonts();
    }

    /// <summary>
    /// Лицензът и шрифтовете се задават от статичния конструктор. Извикай това на
    /// старта — неуспехът свършва тук, вместо да падне при първата бележка.
    /// </summary>
    public static void EnsureReady()
    {
    }

    /// <summary>logoBytes = фискалното лого; businessLogoBytes = логото на обекта
    /// (ако е посочено).</summary>
    public static byte[] Render(ReceiptDocument doc, byte[]? qrPng, byte[]? logoBytes,
        byte[]? businessLogoBytes = null, string? footerOverride = null)
        => Document.Create(document => document.Page(page =>
        {
            // Непрекъсната хартия: фиксирана ширина, дължината следва съдържанието.
            page.ContinuousSize(80, Unit.Millimetre);
            // With 80 mm paper and 3.5 mm on each side, the printable width is 80 − 2 × 3.5 = 73
            // mm.
            page.Margin(3.5f, Unit.Millimetre);
            // The base style is monospaced at 8 pt, so per-item FontSize calls only override the
            // size and keep the family.
            page.DefaultTextStyle(x => x.FontFamily(Mono).FontSize(8).FontColor(Colors.Black).LineHeight(1.15f));

            page.Content().Column(col =>
            {
                col.Item().Text(t =>
                {
                    t.Span("NUIKF: ").FontSize(8).Bold();
                    t.Span(doc.Nuikf ?? "").FontSize(8);
                });
                Pair(col, "ОПЕРАТИВЕН ИД. №: ", doc.TelradorId ?? "", size: 7f);
                // When there is no sequential number, the daily coupon number is printed in its place.
                Pair(col, "ФИСКАЛЕН СИМВОЛ: ", doc.SequentialNo ?? doc.DailyCouponNo ?? "", size: 7f);

                // The city and NUI parts are printed even when they are null, because only
                // TaxpayerName is checked.
                if (doc.TaxpayerName is not null)
                    Pair(col, $"{doc.TaxpayerName}, с. {doc.City}", $"EIK: {doc.Nui}");
                if (doc.UnitAddress is not null)
                    Pair(col, doc.UnitAddress, "");

                // Both null and empty strings skip the title line.
                if (!string.IsNullOrEmpty(doc.Title))
                    Center(col, doc.Title!);
                DashedSep(col);

                WriteLines(col, doc.Lines); SolidSep(col);
                Pair(col, "СУМА EUR:", Money(doc.TotalToPay), bold: true, size: 9f);
                if (doc.ConversionRate is not null) Pair(col, "CONVERSION RATE:", doc.ConversionRate);
                SolidSep(col);

                col.Item().AlignCenter().Text(VatText(doc)).FontSize(6);
                BoldSep(col);

                col.Item().AlignCenter().Text(doc.UnitNumber + " " + doc.IssuedAt).FontSize(6);
                SolidSep(col);

                // If IssuedAt does not parse, it is printed as given; if it is null, the date and
                // time become empty strings and the label still prints.
                Pair(col, $"КАСОВА БЕЛЕЖКА №: {doc.DailyCouponNo} {Issued(doc.IssuedAt)?.ToString("dd.MM.yyyy") ?? doc.IssuedAt ?? ""} {Issued(doc.IssuedAt)?.ToString("HH:mm") ?? ""}", "");
                Pair(col, "КОРИГИРАЩА БЕЛЕЖКА №: ", doc.ReferenceLabel ?? "");

                // An empty logo array is treated the same as a missing one, so no blank image box
                // is drawn.
                if (businessLogoBytes is not null && businessLogoBytes.Length > 0)
                {
                    col.Item().PaddingTop(1.4f, Unit.Millimetre)
                              .MaxWidth(34, Unit.Millimetre).MaxHeight(15, Unit.Millimetre)
                              .Image(businessLogoBytes).FitArea();
                }

                // A null or empty array simply leaves out the QR code.
                if (qrPng is { Length: > 0 })
                {
                    col.Item().AlignCenter().MaxWidth(34, Unit.Millimetre)
                       .Image(qrPng).FitArea();
                }

                FiscalMark(col, logoBytes);

                col.Item().AlignCenter().Text(footerOverride ?? "БЛАГОДАРИМ ЗА ПОКУПКАТА И ПОСЕЩЕНИЕТО !")
                   .FontSize(6.5f).Bold();
                col.Item().AlignCenter().Text(doc.FreeText ?? "").FontSize(6);
            });
        })).GeneratePdf();

    /// <summary>Ако логото липсва, маркировката се изписва без него —
    /// бележката трябва да се издаде, не да фейлне.</summary>
    private static void FiscalMark(ColumnDescriptor col, byte[]? logoBytes) => col.Item().AlignCenter().Row(r =>
    {
        // Without a logo, both the image and its 1.4 mm spacer are left out, so the text stays
        // centered on its own.
        if (logoBytes is { Length: > 0 })
        {
            r.AutoItem().Height(10, Unit.Millimetre).MaxWidth(12, Unit.Millimetre)
             .Image(logoBytes).FitHeight();
            r.ConstantItem(1.4f, Unit.Millimetre);
        }
        r.AutoItem().AlignMiddle().Column(c =>
        {
            c.Spacing(0);
            c.Item().Text("RKS").FontFamily("DejaVu Sans").FontSize(8).Bold();
            c.Item().Text("MF").FontFamily("DejaVu Sans").FontSize(8).Bold();
        });
    });

    private const string Mono = "DejaVu Sans Mono";
    private static void RegisterFonts()
    {
        string[] regular =
        {
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf",
            // Без DejaVu — Liberation Mono е метрично съвместим с Courier New.
            "/usr/share/fonts/truetype/liberation/LiberationMono-Regular.ttf",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "cour.ttf"),
        };
        string[] bold =
        {
            "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSansMono-Bold.ttf",
            "/usr/share/fonts/truetype/liberation/LiberationMono-Bold.ttf",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "courbd.ttf"),
        };
        // A path can be registered twice, because DejaVuSans-Bold.ttf appears in both arrays.
        foreach (var path in regular.Concat(bold))
        {
            // On each platform only the files that exist are loaded, so Linux paths and the
            // Windows Fonts folder can share one list.
            if (!File.Exists(path)) continue;
            // The stream is disposed after each font is registered, so no file handle stays open.
            using var stream = File.OpenRead(path);
            FontManager.RegisterFont(stream);
        }
    }

    private static void WriteLines(ColumnDescriptor col, IEnumerable<ReceiptLineDto> lines)
    {
        foreach (var line in lines)
        {
            WriteLine(col, line);
        }
    }

    private static void WriteLine(ColumnDescriptor col, ReceiptLineDto line)
    {
        var qtyPrice = NumberGrouping.Group(FiscalMoney.FormatQtyPrice(line.Quantity, line.UnitPrice, line.QuantityDisplay));
        col.Item().Row(r =>
        {
            // The three columns share 1.2 : 1.15 : 0.85 of the 73 mm width, about 27.4, 26.3 and
            // 19.4 mm.
            r.RelativeItem(1.2f).Text(Up(line.Name)).FontSize(8);
            r.RelativeItem(1.15f).AlignLeft().Text(qtyPrice);
            r.RelativeItem(0.85f).AlignRight().Text(NumberGrouping.Group(FiscalMoney.FormatLineSum(line.LineTotal) + " " + line.Vat));
        });
        // A discount row needs both a label and an amount; if either is null, it is omitted.
        if (line.DiscountLabel is not null && line.DiscountAmount is { } disc)
            col.Item().Row(r =>
            {
                r.RelativeItem(1.2f).Text(" " + line.DiscountLabel).FontSize(8).Italic();
                // An empty quantity/price cell keeps the discount amount aligned under the line
                // total.
                r.RelativeItem(1.15f);
                r.RelativeItem(0.85f).AlignRight().Text(NumberGrouping.Group(FiscalMoney.FormatSignedUnit(disc))).Italic();
            });
    }

    private static void WritePayments(ColumnDescriptor col, string? paymentMethod, ReceiptStrings tx)
    {
        var methods = ReceiptHtml.PaymentLines(paymentMethod);
        // Zero methods print an empty value, and one method prints on a single row.
        if (methods.Count <= 1) { Pair(col, tx.PaymentMethod, methods.Count == 0 ? "" : NumberGrouping.Group(methods[0])); return; }
        Pair(col, tx.PaymentMethod, NumberGrouping.Group(methods[0]));
        // Every method after the first goes on its own row with an empty label, below the first.
        for (var i = 1; i < methods.Count; i++) Pair(col, "", NumberGrouping.Group(methods[i]));
    }

    private static void Center(ColumnDescriptor col, string text) =>
        col.Item().AlignCenter().Text(text);

    private static void HashSep(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1.2f, Unit.Point).AlignCenter().Text("########################################").FontSize(7);
    private static void SolidSep(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1.2f, Unit.Point).LineHorizontal(0.7f, Unit.Point).LineColor(Colors.Black);
    private static void BoldSep(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1.2f, Unit.Point).LineHorizontal(1.8f, Unit.Point).LineColor(Colors.Black);
    private static void DashedSep(ColumnDescriptor col) =>
        col.Item().PaddingVertical(1.2f, Unit.Point).AlignCenter().Text("----------------------------------------").FontSize(7);

    private static void Pair(ColumnDescriptor col, string left, string right, bool bold = false,
        float size = 8, bool italic = false)
    {
        col.Item().Row(r =>
        {
            var l = r.RelativeItem(1).Text(left).FontSize(size);
            // The value column fits its content up to 46 mm, leaving at least 27 mm of the 73 mm
            // width for the label.
            var rr = r.AutoItem().MaxWidth(46, Unit.Millimetre).AlignRight().Text(right).FontSize(size);
            if (bold) { l.Bold(); rr.Bold(); }
            if (italic) { l.Italic(); rr.Italic(); }
        });
    }

    /// <summary>
    /// The VAT block as one line: each rate with its amount, then the total without VAT
    /// (e.g. "TVSH E 18% 1.80€ · TOTALI PA TVSH 10.00€"). Empty rates are left out when VAT is hidden.
    /// </summary>
    private static string VatText(ReceiptDocument doc)
    {
        var tx = ReceiptStrings.For(doc.Language);
        var parts = doc.ShowVat
            ? doc.VatBreakdown.Select(v => $"{tx.Vat} {v.Letter} {v.RatePercent.ToString("0.##", CultureInfo.InvariantCulture)}% {Money(v.Amount)}").ToList()
            : [];
        parts.Add($"{tx.TotalWithoutVat} {Money(doc.TotalWithoutVat)}");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// IssuedAt arrives as the clock's display text; it is read back with the display formats in
    /// use, and null when it matches none.
    /// </summary>
    private static DateTime? Issued(string? issuedAt) =>
        DateTime.TryParseExact(issuedAt?.Trim(),
            ["dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at
            : null;

    private static string Money(decimal value) =>
        NumberGrouping.Group(value.ToString("0.00", CultureInfo.InvariantCulture)) + "€";

    /// <summary>
    /// A null name becomes an empty string, and invariant culture keeps the upper-casing the same
    /// on every system locale.
    /// </summary>
    private static string Up(string value) =>
        (value ?? "").ToUpper(CultureInfo.InvariantCulture);
}
