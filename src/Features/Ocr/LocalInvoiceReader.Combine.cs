namespace TelvoBex.Features.Ocr;

public sealed partial class LocalInvoiceReader
{
    /// <summary>Bashkon leximin e parë me atë të fotos së zmadhuar. Fushat e lexuara në të parin mbeten;
    /// të dytit i merren vetëm ato që mungojnë. Rreshtat merren nga leximi që duket i plotë, ose nga ai me
    /// më shumë rreshta të besueshëm.</summary>
    internal static CloudInvoiceReading Combine(CloudInvoiceReading first, CloudInvoiceReading second)
    {
        var lines = LooksComplete(first) ? first.Lines
            : LooksComplete(second) ? second.Lines
            : Sure(second) > Sure(first) ? second.Lines : first.Lines;

        return first with
        {
            IsInvoice = first.IsInvoice || second.IsInvoice,
            DocumentType = first.DocumentType == "unknown" ? second.DocumentType : first.DocumentType,
            Supplier = Party(first.Supplier, second.Supplier),
            Buyer = Party(first.Buyer, second.Buyer),
            InvoiceNumber = first.InvoiceNumber ?? second.InvoiceNumber,
            IssueDate = first.IssueDate ?? second.IssueDate,
            DueDate = first.DueDate ?? second.DueDate,
            Currency = first.Currency ?? second.Currency,
            PricesIncludeVat = ReferenceEquals(lines, second.Lines) ? second.PricesIncludeVat ?? first.PricesIncludeVat
                : first.PricesIncludeVat ?? second.PricesIncludeVat,
            Lines = lines,
            VatBreakdown = (first.VatBreakdown?.Count ?? 0) >= (second.VatBreakdown?.Count ?? 0) ? first.VatBreakdown : second.VatBreakdown,
            TotalExclVat = first.TotalExclVat ?? second.TotalExclVat,
            TotalVat = first.TotalVat ?? second.TotalVat,
            TotalInclVat = first.TotalInclVat ?? second.TotalInclVat,
            Warnings = ReferenceEquals(lines, second.Lines) ? second.Warnings : first.Warnings,
        };

        static int Sure(CloudInvoiceReading r) => r.Lines?.Count(l => l.Confidence != "low") ?? 0;

        static CloudInvoiceParty? Party(CloudInvoiceParty? a, CloudInvoiceParty? b) =>
            a is null ? b : b is null ? a : new CloudInvoiceParty(
                a.Name ?? b.Name, a.Nui ?? b.Nui, a.VatNumber ?? b.VatNumber,
                a.FiscalNumber ?? b.FiscalNumber, a.Address ?? b.Address, a.City ?? b.City);
    }
}
