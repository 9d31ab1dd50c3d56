/*
 * Builds a one-page-layout stock count sheet as PDF bytes: a page header with title, date and
 * business name, a table with one numbered row per item ending in an empty box for the written
 * count, and a page-number footer. QuestPDF flows the table across as many A4 pages as needed,
 * repeating the page header and the table header row on each page. With an empty item list, only
 * the header row is drawn.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TelvoBex.Features.Stock;

/// <summary>Renders the stock count sheet as PDF bytes, for printing.</summary>
public static class CountSheetPdf
{
    public static byte[] Render(string businessName, DateTimeOffset date, IReadOnlyList<StockItemDto> items)
    {
        // QuestPDF refuses to generate documents until a license type is set, and this assignment
        // is process-wide, not per document.
        QuestPDF.Settings.License = LicenseType.Professional;

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(28);
                page.DefaultTextStyle(t => t.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Text("Fleta e numërimit të stokut").Bold().FontSize(14);
                        // The date prints as day.month.four-digit year, using the clock time of
                        // the value's own offset.
                        row.ConstantItem(160).AlignRight().Text($"Data: {date:dd.MM.yyyy}");
                    });
                    col.Item().Text(businessName).FontColor(Colors.Grey.Darken1);
                    col.Item().PaddingTop(4).Text("Shkruani sasinë që gjeni në raft. Rreshtat bosh nuk ndryshojnë.")
                        .FontSize(9).FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    // On A4 (595.28 pt wide) minus two 28 pt margins, 539.28 pt remain; the fixed
                    // columns take 30+44+96 = 170, and the last 369.28 pt split 5:2.4, giving
                    // about 249.5 for the name and 119.8 for the barcode.
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(30);          // nr
                        c.RelativeColumn(5);           // artikulli
                        c.RelativeColumn(2.4f);        // barkodi
                        c.ConstantColumn(44);          // njesia
                        c.ConstantColumn(96);          // sasia
                    });

                    table.Header(h =>
                    {
                        // A shared local helper gives all five header cells the same bottom rule
                        // and padding.
                        static IContainer Head(IContainer c) => c.BorderBottom(1).PaddingVertical(4);
                        h.Cell().Element(Head).Text("Nr").Bold();
                        h.Cell().Element(Head).Text("Artikulli").Bold();
                        h.Cell().Element(Head).Text("Barkodi").Bold();
                        h.Cell().Element(Head).Text("Njësia").Bold();
                        h.Cell().Element(Head).AlignCenter().Text("Sasia e numëruar").Bold();
                    });

                    // The row number is a 1-based counter kept apart from item data, so the first
                    // item is numbered 1.
                    var n = 0;
                    foreach (var item in items)
                    {
                        n++;
                        // The blank "sasia e numëruar" cell is a boxed field the operator writes the count in.
                        static IContainer Cell(IContainer c) =>
                            c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).MinHeight(24).AlignMiddle();
                        // The table fills cells left to right, so each row must add exactly five
                        // cells in column order; one cell more or fewer would shift every
                        // following row.
                        table.Cell().Element(Cell).Text(n.ToString());
                        table.Cell().Element(Cell).Text(item.Name);
                        // Barcode falls back to SKU, then to an empty string; for example, a null
                        // barcode with SKU "A1" prints "A1". The cell is still added when both are
                        // null, which keeps the columns aligned.
                        table.Cell().Element(Cell).Text(item.Barcode ?? item.Sku ?? "").FontSize(9);
                        table.Cell().Element(Cell).Text(item.UnitCode);
                        // The empty text still draws the bordered inner box, whose minimum height
                        // of 20 fits inside the row's minimum of 24.
                        table.Cell().Element(Cell).Padding(2).Border(1).BorderColor(Colors.Grey.Darken1)
                            .MinHeight(20).Text("");
                    }
                });

                // The total page count is filled in after layout, so each footer can show "page n
                // / total".
                page.Footer().AlignRight().Text(t =>
                {
                    t.Span("Faqja ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        }).GeneratePdf();
    }
}
