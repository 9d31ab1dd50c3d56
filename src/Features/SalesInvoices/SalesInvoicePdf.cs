/*
 * Turns a SalesInvoiceDto into a one-page-template document and renders it either as PDF bytes or
 * as a PNG of its first page. Both public entry points go through Build, so they draw the same
 * content. Build resolves the language strings and the normalized layout once, then hands them
 * with the invoice to the header, body and footer builders. The body walks the layout's sections
 * in order, and the lines table is assembled from the layout's column list through Column, which
 * maps a key to a header, width and value reader. Small helpers at the end format dates,
 * minor-unit money, quantities and percentages in the strings' culture.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TelvoBex.Application.Receipts;
using TelvoBex.Features.BankAccounts;
using TelvoBex.Features.Documents;

namespace TelvoBex.Features.SalesInvoices;

// Renders the shared `SalesInvoice` read model as an invoice PDF.
//
// This is a plain document for handing to the client: heading, two party
// blocks, the lines, the VAT recap grouped by rate (with the letter already
// placed into `VatGroup.VatLetter`), a totals block, and a payment section
// with the bank accounts.
//
// The layout (`DocumentLayout`): A4 or A5, logo center/left/right/none,
// heading accent, columns in order with per-column labels and widths, the
// per-invoice text stored in `DocumentLayout.Text`, and signature lines.
public static class SalesInvoicePdf
{
    /// <summary>
    /// Returns the whole document as PDF bytes. A language argument overrides the invoice's own
    /// language, and a null layout is handed to DocumentLayout.Normalize.
    /// </summary>
    public static byte[] Render(
        SalesInvoiceDto x, byte[]? logo, string? language = null, DocumentLayout? layout = null,
        IReadOnlyDictionary<Guid, string>? codes = null)
        => Build(x, logo, language, layout, codes).GeneratePdf();

    /// <summary>
    /// Takes only the first image GenerateImages yields at 110 dpi, so the result is the first page
    /// as a PNG. It uses the same inputs and drawing as Render.
    /// </summary>
    public static byte[] RenderFirstPagePng(
        SalesInvoiceDto x, byte[]? logo, string? language = null, DocumentLayout? layout = null,
        IReadOnlyDictionary<Guid, string>? codes = null)
        => Build(x, logo, language, layout, codes).GenerateImages(new ImageGenerationSettings { RasterDpi = 110, ImageFormat = ImageFormat.Png })
            .First();

    private static Document Build(
        SalesInvoiceDto x, byte[]? logo, string? language, DocumentLayout? layout,
        IReadOnlyDictionary<Guid, string>? codes)
    {
        CouponPdf.EnsureReady();
        // An explicit language wins; otherwise the invoice's stored language picks the strings.
        // Those strings also carry the culture used by Money, Unit4, Qty and Pct.
        var s = SalesInvoiceStrings.For(language ?? x.Language);
        // Every later layout read uses this normalized copy l, never the raw argument.
        var l = DocumentLayout.Normalize(layout);
        // Any paper value other than "A5" is drawn as A4. This flag also selects the narrower 10
        // mm margin.
        var a5 = l.Paper == "A5";

        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(a5 ? PageSizes.A5 : PageSizes.A4);
            // A5 gets narrower margins than A4.
            page.Margin(a5 ? 10 : 16, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontFamily("DejaVu Sans", "Arial")
                .FontSize(l.FontSize).FontColor(Colors.Black));

            // With position "none" the logo is passed as null, so Header draws it in no slot even
            // when bytes were supplied.
            page.Header().Element(h => Header(h, x, l.LogoPosition == "none" ? null : logo, s, l));
            page.Content().PaddingTop(6, Unit.Millimetre).Element(c => Body(c, x, s, l, codes));
            // The footer reads as the invoice number, a middle dot, the page word, the current
            // page, the "of" word and the page count. QuestPDF fills in the numbers per page.
            page.Footer().AlignCenter().Text(t =>
            {
                t.DefaultTextStyle(st => st.FontSize(7).FontColor(Colors.Grey.Darken1));
                t.Span($"{x.Number} · {s.Page} ");
                t.CurrentPageNumber();
                t.Span(" " + s.Of + " ");
                t.TotalPages();
            });
        }));
    }

    private static void Header(IContainer c, SalesInvoiceDto x, byte[]? logo, SalesInvoiceStrings s, DocumentLayout l)
    {
        // A null or zero-length array counts as no logo, so no empty image box is reserved.
        var hasLogo = logo is { Length: > 0 };
        c.Column(col =>
        {
            // At most one of the three logo slots fires: centre above everything, left over the
            // seller name, or right over the title. Each slot tests a different LogoPosition
            // value.
            if (hasLogo && l.LogoPosition == "center")
                col.Item().PaddingBottom(2, Unit.Millimetre).Height(18, Unit.Millimetre).AlignCenter().Image(logo!).FitHeight();

            // A cancelled invoice gets a red banner above the parties, with the cancel reason
            // after the cancelled label.
            if (x.Status == "Cancelled")
                col.Item().PaddingBottom(3, Unit.Millimetre).Background(Colors.Red.Lighten4)
                    .Padding(2, Unit.Millimetre).AlignCenter().Text($"{s.Cancelled} · {x.CancelReason}").Bold()
                    .FontColor(Colors.Red.Darken3);

            col.Item().Row(row =>
            {
                row.RelativeItem().Column(seller =>
                {
                    if (hasLogo && l.LogoPosition == "left")
                        seller.Item().Height(18, Unit.Millimetre).AlignLeft().Image(logo!).FitHeight();
                    seller.Item().Text(x.Seller.Name).FontSize(11).Bold();
                    Party(seller, x.Seller, s);
                });
                // The meta column has a fixed width, 56 mm on A5 and 70 mm on A4, and the seller
                // column takes the remaining width.
                row.ConstantItem(l.Paper == "A5" ? 56 : 70, Unit.Millimetre).AlignRight().Column(meta =>
                {
                    if (hasLogo && l.LogoPosition == "right")
                        meta.Item().Height(18, Unit.Millimetre).AlignRight().Image(logo!).FitHeight();
                    meta.Item().AlignRight().Text(s.Title).FontSize(18).Bold()
                        .FontColor(l.Accent);
                    meta.Item().AlignRight().Text(s.Kind(x.Kind)).FontSize(8)
                        .FontColor(Colors.Grey.Darken2);
                    meta.Item().PaddingTop(2, Unit.Millimetre).AlignRight().Text(t =>
                    {
                        t.Span(s.No + " "); t.Span(x.Number).Bold();
                    });
                    meta.Item().AlignRight().Text(s.Date + ": " + Day(x.Date));
                    // The due line appears only when DueDate is set, and Day requires it in
                    // yyyy-MM-dd form.
                    if (x.DueDate is { } due) meta.Item().AlignRight().Text(s.Due + ": " + Day(due));
                });
            });
        });
    }

    // Body blocks in the seller-chosen arrangement: each visible section
    // renders in layout order, with `Half` sections in adjacent pairs on one
    // row side by side.
    private static void Body(
        IContainer c, SalesInvoiceDto x, SalesInvoiceStrings s, DocumentLayout l,
        IReadOnlyDictionary<Guid, string>? codes)
    {
        c.Column(col =>
        {
            col.Spacing(4, Unit.Millimetre);
            // Hidden sections and those HasContent rejects are removed before pairing. Two Half
            // sections separated only by a removed one therefore still share a row.
            var parts = l.Sections.Where(v => v.Visible && HasContent(v.Key, x, l)).ToList();
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                if (!part.Half)
                {
                    col.Item().Element(e => Section(e, part.Key, false, x, s, l, codes));
                    continue;
                }
                // A Half section pairs with the next remaining section only if that one is also
                // Half, and ++i consumes it so the loop doesn't draw it twice. For example, [buyer
                // Half, payment Half, notes Half, lines] gives the rows buyer|payment,
                // notes|empty, then lines.
                var next = i + 1 < parts.Count && parts[i + 1].Half ? parts[++i] : null;
                col.Item().Row(row =>
                {
                    row.Spacing(6, Unit.Millimetre);
                    row.RelativeItem().Element(e => Section(e, part.Key, true, x, s, l, codes));
                    // A lone Half section still gets an empty right cell, so it keeps half the
                    // width instead of stretching across the row.
                    if (next != null)
                        row.RelativeItem().Element(e => Section(e, next.Key, true, x, s, l, codes));
                    else
                        row.RelativeItem();
                });
            }
        });
    }

    // A section with no data is skipped, leaving no empty box.
    private static bool HasContent(string key, SalesInvoiceDto x, DocumentLayout l) => key switch
    {
        "bank" => x.BankAccounts is { Count: > 0 },
        "notes" => !string.IsNullOrWhiteSpace(x.Notes),
        "text" => l.Text != null,
        _ => true,
    };

    // One body block. A half-width totals block stacks the VAT table over
    // the totals; a full-width one sets them side by side.
    private static void Section(
        IContainer c, string key, bool half, SalesInvoiceDto x, SalesInvoiceStrings s,
        DocumentLayout l, IReadOnlyDictionary<Guid, string>? codes) => c.Column(col => { col.Spacing(4, Unit.Millimetre); switch (key)
    {
        // Each case draws into a column with 4 mm spacing. Unmatched keys, including "bank" with
        // null accounts or "text" with null text, leave the column empty.
        case "buyer":
            col.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(3, Unit.Millimetre).Column(buyer =>
            {
                buyer.Item().Text(s.Buyer).FontSize(7).FontColor(Colors.Grey.Darken1);
                buyer.Item().Text(x.Buyer.Name).FontSize(10).Bold();
                Party(buyer, x.Buyer, s);
            });
            break;
        case "lines":
            col.Item().Element(t => Lines(t, x, s, l, codes));
            break;
        case "totals":
            // half is true when Body placed this section in a side-by-side row.
            if (half)
            {
                col.Item().Element(v => VatTable(v, x, s));
                col.Item().Element(t => Totals(t, x, s));
            }
            else
                col.Item().Row(row =>
                {
                    row.RelativeItem().Element(v => VatTable(v, x, s));
                    // The gap and totals width are fixed, 4 and 48 mm on A5 against 8 and 62 mm on
                    // A4; the VAT table takes the rest.
                    row.ConstantItem(l.Paper == "A5" ? 4 : 8, Unit.Millimetre);
                    row.ConstantItem(l.Paper == "A5" ? 48 : 62, Unit.Millimetre).Element(t => Totals(t, x, s));
                });
            // The coupon number is placed into the CouponCopy format string using invariant
            // culture.
            if (x.CoveredByCouponNumber is { } couponNo)
                col.Item().Text(string.Format(CultureInfo.InvariantCulture, s.CouponCopy, couponNo)).FontSize(8);
            // The non-VAT-payer note and the Export or ServiceAbroad note are independent, so both
            // can print under the totals.
            if (!x.SellerWasVatPayer)
                col.Item().Text(s.SellerNotVat).FontSize(8);
            if (x.Kind == "Export")
                col.Item().Text(s.ExportNote).FontSize(8);
            else if (x.Kind == "ServiceAbroad")
                col.Item().Text(s.AbroadNote).FontSize(8);
            break;
        case "payment":
            col.Item().Text(t => { t.Span(s.Payment + ": ").Bold(); t.Span(PaymentLabel(x, s)); });
            break;
        case "bank" when x.BankAccounts is not null:
            col.Item().Column(b =>
            {
                b.Item().Text(s.PayTo).Bold();
                foreach (var acc in x.BankAccounts!)
                {
                    // Local accounts print as an account number, left ungrouped. Any other account
                    // prints as an IBAN in 4-character groups via Grouped.
                    var account = BankAccountService.IsLocalAccount(acc.Iban)
                        ? $"{s.AccountNo} {acc.Iban}"
                        : $"IBAN {Grouped(acc.Iban)}";
                    // Bank name and account always print. SWIFT, a non-EUR currency and the holder
                    // are appended only when present, and all parts are joined with " · ".
                    var parts = new List<string> { acc.BankName, account };
                    if (acc.Swift is { } swift) parts.Add($"SWIFT {swift}");
                    if (acc.Currency != "EUR") parts.Add(acc.Currency);
                    if (acc.AccountHolder is { } holder) parts.Add($"{s.Holder}: {holder}");
                    b.Item().Text(string.Join(" · ", parts)).FontSize(8);
                }
                // After the account list, the invoice number is printed as the payment reference.
                b.Item().Text(s.Reference + ": " + x.Number).FontSize(8)
                    .FontColor(Colors.Grey.Darken1);
            });
            break;
        case "notes":
            // Only reached when Notes isn't blank, because Body drops the notes section through
            // HasContent.
            col.Item().Text(t => { t.Span(s.Note + ": ").Bold(); t.Span(x.Notes); });
            break;
        case "text" when l.Text is { } text:
            col.Item().Text(text);
            break;
        case "signatures":
            // The 14 mm top padding leaves room to sign above the rules. The 30 mm constant item
            // keeps the two signature slots apart.
            col.Item().PaddingTop(14, Unit.Millimetre).Row(row =>
            {
                row.RelativeItem().Element(e => Signature(e, s.IssuedBy));
                row.ConstantItem(30, Unit.Millimetre);
                row.RelativeItem().Element(e => Signature(e, s.ReceivedBy));
            });
            break;
    } });

    // The one list of lines a layout can offer: declaring a column is how a
    // layout says what it carries. `code` comes from the caller's code
    // lookup; without one it stays empty. Width 0 marks the flexible
    // description column.
    private static Col? Column(
        string key, SalesInvoiceStrings s, IReadOnlyDictionary<Guid, string>? codes) => key switch
    {
        "no" => new Col(s.ColNo, 10, false, l => l.LineNo.ToString(CultureInfo.InvariantCulture)),
        "code" => new Col(s.ColCode, 16, false, l =>
            l.ArticleId is { } id && codes?.GetValueOrDefault(id) is { } code ? code : ""),
        "description" => new Col(s.ColDescription, 0, false, l => l.Description),
        "unit" => new Col(s.ColUnit, 14, false, l => l.UnitCode),
        "qty" => new Col(s.ColQty, 18, true, l => Qty(l.Quantity, s)),
        // The net unit price divides the gross unit price by (1 + rate).
        "priceNet" => new Col(s.ColPriceNet, 22, true, l =>
            Unit4(
                (long)Math.Round((decimal)l.UnitPriceMinor / (1 + l.VatPercent / 100), MidpointRounding.AwayFromZero), s)),
        "price" => new Col(s.ColPrice, 22, true, l => Unit4(l.UnitPriceMinor, s)),
        "vat" => new Col(s.ColVat, 16, true, l => $"{Pct(l.VatPercent, s)} {l.VatLetter}"),
        // Empty when nothing was taken off.
        "discount" => new Col(s.ColDiscount, 18, true, l =>
            l.DiscountMinor == 0 ? "" : Money(l.DiscountMinor, s)),
        "amountNet" => new Col(s.ColAmountNet, 22, true, l =>
            Money((long)Math.Round((decimal)l.GrossMinor / (1 + l.VatPercent / 100), MidpointRounding.AwayFromZero), s)),
        "amount" => new Col(s.ColAmount, 22, true, l => Money(l.GrossMinor, s)),
        _ => null,
    };

    // Qty carries up to 3 decimals and unit price up to 4, so a quantity
    // like 2.375 m at a price per meter still multiplies out to Amount.
    private static void Lines(IContainer c, SalesInvoiceDto x, SalesInvoiceStrings s, DocumentLayout layout,
        IReadOnlyDictionary<Guid, string>? codes) => c.Table(table =>
    {
        // Each visible layout column is looked up by key, and a layout width replaces the default
        // through with. Keys Column doesn't know return null and are dropped by OfType. Column
        // order follows the layout.
        var cols = layout.Columns.Where(j => j.Visible).Select(k => Column(k.Key, s, codes) is { } j
            ? k.Width is { } width ? j with { Width = width } : j
            : null)
            .OfType<Col>().ToList();
        // When the column widths overflow the printable width, the type
        // shrinks proportionally; the layout's chosen size stands when they fit.
        var needed = cols.Sum(col => col.Width == 0 ? 50f : col.Width) * layout.FontSize / 9f;
        // The estimate counts the flexible description column as 50 and scales by FontSize/9,
        // which treats widths as millimetres at 9 pt. Example: widths 10+50+18+22+16+22 = 138 at 9
        // pt fit A4's 178 and keep 9 pt. On A5 the size becomes 9 × 128 / 138 ≈ 8.35 pt.
        var maxWidth = layout.Paper == "A5" ? 128f : 178f; // sheet minus both margins
        // The shrink stops at a 6 pt floor.
        var size = needed <= maxWidth ? layout.FontSize :
            Math.Max(6f, layout.FontSize * maxWidth / needed);

        // Widths are relative weights, so the table fills the available width. Here the
        // description column weighs 56, not the 50 used in the estimate above.
        table.ColumnsDefinition(def =>
        {
            foreach (var col in cols)
                def.RelativeColumn(col.Width == 0 ? 56 : col.Width);
        });
        table.Header(h =>
        {
            foreach (var col in cols)
            {
                // Header labels never go above 8 pt, but they follow the shrunken size once it
                // drops below that.
                var cell = h.Cell().Background(Colors.Grey.Lighten3).Padding(1.5f, Unit.Millimetre);
                (col.Right ? cell.AlignRight() : cell).Text(col.Header).Bold()
                    .FontSize(Math.Min(8, size));
            }
        });
        // Cells are emitted line by line and wrap into rows by column count. Each line must
        // therefore yield exactly one cell per column.
        foreach (var line in x.Lines)
            foreach (var col in cols)
            {
                // Padding drops to 1 mm once the shrink goes under 8 pt, to win back width.
                var cell = table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                    .Padding(size < 8 ? 1 : 1.5f, Unit.Millimetre);
                (col.Right ? cell.AlignRight() : cell).Text(col.Value(line)).FontSize(size);
            }
    });

    // The VAT recap per rate: the rate with its letter, base, VAT and total.
    private static void VatTable(IContainer c, SalesInvoiceDto x, SalesInvoiceStrings s) => c.Table(table =>
    {
        // Four equal columns hold rate with letter, base, VAT and total, and every cell is
        // right-aligned.
        table.ColumnsDefinition(cols =>
        {
            cols.RelativeColumn(); cols.RelativeColumn(); cols.RelativeColumn(); cols.RelativeColumn();
        });
        table.Header(h =>
        {
            foreach (var label in new[] { s.Rate, s.Base, s.ColVat, s.Total })
                h.Cell().Background(Colors.Grey.Lighten3).Padding(1.5f, Unit.Millimetre).AlignRight()
                    .Text(label).Bold().FontSize(8);
        });
        // Rows follow the order of x.VatGroups, one per group. The letter is printed before the
        // percentage, separated by a space.
        foreach (var vat in x.VatGroups)
        {
            Cell(vat.VatLetter + " " + Pct(vat.VatPercent, s));
            Cell(Money(vat.NetMinor, s));
            Cell(Money(vat.VatMinor, s));
            Cell(Money(vat.GrossMinor, s));
        }
        void Cell(string v) => table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
            .Padding(1.5f, Unit.Millimetre).AlignRight().Text(v);
    });

    // Net / VAT / payable, payable amount last.
    private static void Totals(IContainer c, SalesInvoiceDto x, SalesInvoiceStrings s) => c.Column(col =>
    {
        // These amounts come straight from the invoice totals, not summed from the VAT groups.
        // Each one is suffixed with " €".
        TotalLine(s.WithoutVat, x.NetMinor);
        TotalLine(s.ColVat, x.VatMinor);
        col.Item().PaddingVertical(1, Unit.Millimetre).LineHorizontal(0.75f);
        // Only the payable line is set at 11 pt bold, and it sits below a 0.75 pt rule.
        TotalLine(s.ToPay, x.GrossMinor, strong: true);

        void TotalLine(string label, long amount, bool strong = false)
            => col.Item().Row(r =>
            {
                var l = r.RelativeItem().Text(label);
                var v = r.RelativeItem().AlignRight().Text(Money(amount, s) + " €");
                if (strong) { l.FontSize(11).Bold(); v.FontSize(11).Bold(); }
            });
    });

    /// <summary>
    /// Draws a 0.5 pt rule with the label centred under it; Section places two of these side by
    /// side.
    /// </summary>
    private static void Signature(IContainer c, string label) => c.Column(col =>
    {
        col.Item().LineHorizontal(0.5f);
        col.Item().AlignCenter().Text(label).FontSize(8).FontColor(Colors.Grey.Darken1);
    });

    /// <summary>
    /// Shared by the seller and buyer blocks. It prints only non-blank identifiers in a fixed
    /// order, then the address, then the phone.
    /// </summary>
    private static void Party(ColumnDescriptor col, SalesInvoicePartyDto p, SalesInvoiceStrings s)
    {
        void Small(string label, string? value)
        { if (!string.IsNullOrWhiteSpace(value)) col.Item().Text(label + ": " + value).FontSize(8); }
        Small(s.Nui, p.Nui);
        Small(s.FiscalNo, p.FiscalNumber);
        Small(s.PersonalNo, p.PersonalNumber);
        Small(s.VatNo, p.VatNumber);
        Small(s.TaxNo, p.ForeignTaxId);
        // Address, city and country are joined with commas after blank parts are dropped, so a
        // missing city gives "street, country". If all three are blank, Small skips the line.
        var address = string.Join(", ", new[] { p.Address, p.City, p.Country }
            .Where(v => !string.IsNullOrWhiteSpace(v)));
        Small(s.Address, address);
        Small(s.Phone, p.Phone);
    }

    private static string PaymentLabel(SalesInvoiceDto x, SalesInvoiceStrings s)
    {
        // Any status other than "Paid" counts as unpaid. The due date is added through the
        // UnpaidDue format when it is set.
        if (x.PaymentStatus != "Paid")
            return x.DueDate is { } due ? string.Format(CultureInfo.InvariantCulture, s.UnpaidDue, Day(due)) : s.Unpaid;
        // An unknown or missing payment method falls back to the bank-transfer label.
        var method = x.PaymentMethod switch { "Coupon" => s.ByCoupon, "Cash" => s.ByCash, "Card" => s.ByCard, _ => s.ByBank };
        // With a paid date, the method and date are passed to the PaidOn format in that order.
        // Without one, only the method fills the Paid format.
        return x.PaidOn is { } paid ? string.Format(CultureInfo.InvariantCulture, s.PaidOn, method, Day(paid))
            : string.Format(CultureInfo.InvariantCulture, s.Paid, method);
    }

    // IBANs and SWIFT codes go on paper in 4-character groups.
    public static string Grouped(string iban)
        => string.Join(' ', Enumerable.Range(0, (iban.Length + 3) / 4)
            .Select(i => iban.Substring(i * 4, Math.Min(4, iban.Length - i * 4))));

    /// <summary>
    /// ParseExact accepts only yyyy-MM-dd and throws FormatException on anything else. The parts
    /// come back reordered as day.month.year.
    /// </summary>
    private static string Day(string iso)
        => DateTime.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Line and total amounts are in hundredths, so 123456 prints as 1,234.56 in invariant style,
    /// with separators taken from the strings' culture. Unit prices go through Unit4 in
    /// ten-thousandths instead. A gross unit price of 1180000 at 18% prints 118.00, and its net
    /// price 1180000 / 1.18 = 1000000 prints 100.00.
    /// </summary>
    private static string Money(long minor, SalesInvoiceStrings s)
        => (minor / 100m).ToString("#,##0.00", s.Culture);

    // Unit prices carry up to 4 decimals.
    private static string Unit4(long minor, SalesInvoiceStrings s)
        => (minor / 10000m).ToString("#,##0.00##", s.Culture);

    /// <summary>
    /// Shows up to three decimals with trailing zeros dropped: 2.375 stays 2.375, 2.50 prints 2.5,
    /// and 3 prints 3.
    /// </summary>
    private static string Qty(decimal q, SalesInvoiceStrings s)
        => q.ToString("#,##0.###", s.Culture);

    /// <summary>
    /// Whole rates lose their decimals, so 18 prints 18% and 8.5 prints 8.5%.
    /// </summary>
    private static string Pct(decimal p, SalesInvoiceStrings s)
        => p.ToString("0.##", s.Culture) + "%";

    // One slottable column of the printed lines: its head label, its width
    // weight, its alignment and how it reads a line.
    private sealed record Col(
        string Header, float Width, bool Right, Func<SalesInvoiceLineDto, string> Value);
}
