/*
 * Builds a fixed sales invoice with fictional buyer, lines, VAT breakdown and bank account, for
 * previewing templates. Only the seller and the dates come from the arguments, and every id is
 * Guid.Empty because nothing is saved.
 */
using TelvoBex.Domain.Entities;
using TelvoBex.Features.SalesInvoices;

namespace TelvoBex.Features.Documents;

/// <summary>
/// Faturë shembull me të dhëna fiktive, për parapamjen e shablloneve të dokumenteve.
/// </summary>
public static class SampleInvoice
{
    /// <summary>
    /// When business is null, the seller gets a placeholder name and empty address, city, phone and
    /// NUI. Otherwise the business's own values are shown.
    /// </summary>
    public static SalesInvoiceDto For(Business? business, DateTimeOffset now)
    {
        SalesInvoicePartyDto seller = new(Name: business?.Name ?? "Biznesi juaj", Kind: "Arbk", Nui: business?.Nui.ToString() ?? "",
            FiscalNumber: null, PersonalNumber: null, VatNumber: null, Country: null, ForeignTaxId: null,
            Address: business?.Address ?? "", City: business?.City ?? "", Phone: business?.Phone ?? "");
        SalesInvoicePartyDto buyer = new(Name: "Blerësi Shembull SH.P.K.", Kind: "Arbk", Nui: "811111111",
            FiscalNumber: null, PersonalNumber: null, VatNumber: "330111222", Country: null, ForeignTaxId: null,
            Address: "Rr. Shembull 1", City: "Prishtinë", Phone: "038 000 000");
        // The three lines are constants; their amounts and VAT rates do not depend on business or
        // now.
        List<SalesInvoiceLineDto> lines =
        [
            new(Guid.Empty, 1, null, "Artikull shembull 1", "XPP", 2m, 250_00, "E", 18m, 5_00, 0),
            new(Guid.Empty, 2, null, "Artikull shembull 2", "KGM", 1.5m, 120_00, "D", 8m, 1_80, 0),
            new(Guid.Empty, 3, null, "Shërbim shembull", "HUR", 1, 4000_00, "E", 18m, 36_00, 400),
        ];
        // The issue date is now formatted as yyyy-MM-dd, and the due date is now plus 15 days in
        // the same format.
        string iso = now.ToString("yyyy-MM-dd");
        return new SalesInvoiceDto(
            Guid.Empty, "FS-SHEMBULL", iso, now.AddDays(15).ToString("yyyy-MM-dd"),
            "Domestic", "Issued", Guid.Empty,
            buyer, seller, true, null, null,
            "Shënim shembull për blerësin.", 37_46, 5_34, 42_80,
            "Unpaid", null, null, false,
            now, null, null, null, null,
            lines,
            [new("E", 18m, 33_90, 6_10, 40_00), new("D", 8m, 1_67, 13, 1_80)],
            "sq",
            [new SalesInvoiceBankDto("Banka Shembull", "XK051212012345678906", null, null, "EUR")],
            null);
    }
}
