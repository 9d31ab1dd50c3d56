/*
 * Holds every fixed label that the invoice templates print, as one immutable record per document
 * language: Albanian, Serbian and English. For passes the requested language through
 * TillSettingsService.NormalizeLanguage and picks a matching instance, and any result other than
 * "sr" or "en", including null input, yields the Albanian set. Kind turns a sale-kind string into
 * the matching header word. Only the exact strings "ServiceAbroad" and "Export" get their own
 * words; any other value, including unknown ones, prints the domestic-sale label. Each instance
 * also carries a CultureInfo next to its labels, so a template has the language's culture at hand
 * with the text. The last three column labels have Albanian defaults, so a new instance that
 * leaves them out shows Albanian column headers whatever its language. All three instances shown
 * pass those labels explicitly.
 */
using System.Globalization;
using TelvoBex.Application.Setup;

namespace TelvoBex.Features.SalesInvoices;

/// <summary>
/// Fixed document text for the invoice templates, in Albanian, Serbian and English.
/// Any other language falls back to Albanian.
/// </summary>
public sealed record SalesInvoiceStrings(
    string Code, CultureInfo Culture,
    string Title, string Domestic, string Abroad, string Export,
    string No, string Date, string Due, string Buyer, string Nui, string FiscalNo,
    string PersonalNo, string VatNo, string TaxNo, string Address, string Phone,
    string ColNo, string ColDescription, string ColUnit, string ColQty, string ColPrice,
    string ColVat, string ColDiscount, string ColAmount,
    string Rate, string Base, string Total, string WithoutVat, string ToPay,
    string Payment, string Unpaid, string UnpaidDue, string Paid, string PaidOn,
    string ByCoupon, string ByCash, string ByCard, string ByBank,
    string PayTo, string Holder, string AccountNo, string Reference, string CouponCopy,
    string SellerNotVat, string ExportNote, string AbroadNote, string Note,
    string IssuedBy, string ReceivedBy, string Cancelled, string Page, string Of,
    string ColCode = "Kodi", string ColPriceNet = "Çmimi pa TVSH", string ColAmountNet = "Vlera pa TVSH")
{
    /// <summary>
    /// This is the Albanian set, which For returns for every language it does not map to "sr" or
    /// "en". CultureInfo.GetCultureInfo returns a cached, read-only culture and throws
    /// CultureNotFoundException if the name is unknown. Because this happens in a static
    /// initializer, a missing culture fails the first use of the type. UnpaidDue and Paid use one
    /// composite-format placeholder, {0}. PaidOn uses two, {0} and {1}, and CouponCopy uses {0}.
    /// Whatever formats these strings supplies the values by position, so a translation may move a
    /// placeholder within the sentence but must keep its number.
    /// </summary>
    public static readonly SalesInvoiceStrings Sq = new(
        Code: "sq", Culture: CultureInfo.GetCultureInfo("sq-AL"),
        Title: "FATURË", Domestic: "Shitje vendore", Abroad: "Shërbim jashtë vendit", Export: "Eksport",
        No: "Nr.", Date: "Data", Due: "Afati i pagesës", Buyer: "BLERËSI",
        Nui: "NUI", FiscalNo: "Nr. fiskal", PersonalNo: "Nr. personal", VatNo: "Nr. TVSH",
        TaxNo: "Nr. tatimor", Address: "Adresa", Phone: "Tel.",
        ColNo: "Nr.", ColDescription: "Përshkrimi", ColUnit: "Njësia", ColQty: "Sasia",
        ColPrice: "Çmimi me TVSH", ColVat: "TVSH", ColDiscount: "Zbritja", ColAmount: "Vlera",
        Rate: "Norma", Base: "Baza", Total: "Gjithsej", WithoutVat: "Pa TVSH", ToPay: "Për pagesë",
        Payment: "Pagesa", Unpaid: "e papaguar", UnpaidDue: "e papaguar, afati {0}",
        Paid: "e paguar {0}", PaidOn: "e paguar {0} më {1}",
        ByCoupon: "me kupon fiskal", ByCash: "me para në dorë", ByCard: "me kartelë", ByBank: "me bankë",
        PayTo: "Pagesa në llogarinë:", Holder: "Mbajtësi", AccountNo: "Nr. llogarisë",
        Reference: "Në përshkrimin e pagesës shkruani",
        CouponCopy: "Kjo faturë është kopje për blerësin e shitjes së paguar me kuponin fiskal nr. {0}; nuk është shitje e dytë.",
        SellerNotVat: "Shitësi nuk është i regjistruar në TVSH.", ExportNote: "Eksport: pa TVSH.",
        AbroadNote: "Shërbim jashtë vendit: pa TVSH në Kosovë.",
        Note: "Shënim", IssuedBy: "Lëshoi", ReceivedBy: "Pranoi",
        Cancelled: "E ANULUAR", Page: "faqja", Of: "nga",
        ColCode: "Kodi", ColPriceNet: "Çmimi pa TVSH", ColAmountNet: "Vlera pa TVSH");

    /// <summary>
    /// This is the Serbian set. The labels are written in Latin script, so the culture is the
    /// Latin-script Serbian one, sr-Latn-RS, rather than plain "sr". PaidOn keeps {0} before {1}
    /// here, as in the other two sets. Its ColCode, ColPriceNet and ColAmountNet are given
    /// explicitly; leaving them out would fall back to the Albanian defaults in the record's
    /// parameter list.
    /// </summary>
    public static readonly SalesInvoiceStrings Sr = new(
        Code: "sr", Culture: CultureInfo.GetCultureInfo("sr-Latn-RS"),
        Title: "FAKTURA", Domestic: "Domaća prodaja", Abroad: "Usluga u inostranstvu", Export: "Izvoz",
        No: "Br.", Date: "Datum", Due: "Rok plaćanja", Buyer: "KUPAC",
        Nui: "NUI", FiscalNo: "Fiskalni br.", PersonalNo: "Lični br.", VatNo: "PDV br.",
        TaxNo: "Poreski br.", Address: "Adresa", Phone: "Tel.",
        ColNo: "Br.", ColDescription: "Opis", ColUnit: "JM", ColQty: "Količina",
        ColPrice: "Cena sa PDV-om", ColVat: "PDV", ColDiscount: "Popust", ColAmount: "Iznos",
        Rate: "Stopa", Base: "Osnovica", Total: "Ukupno", WithoutVat: "Bez PDV-a", ToPay: "Za plaćanje",
        Payment: "Plaćanje", Unpaid: "neplaćena", UnpaidDue: "neplaćena, rok {0}",
        Paid: "plaćena {0}", PaidOn: "plaćena {0} dana {1}",
        ByCoupon: "fiskalnim kuponom", ByCash: "gotovinom", ByCard: "karticom", ByBank: "preko banke",
        PayTo: "Uplata na račun:", Holder: "Vlasnik", AccountNo: "Br. računa",
        Reference: "U opisu uplate navedite",
        CouponCopy: "Ova faktura je primerak za kupca prodaje plaćene fiskalnim kuponom br. {0}; nije druga prodaja.",
        SellerNotVat: "Prodavac nije registrovan za PDV.", ExportNote: "Izvoz: bez PDV-a.",
        AbroadNote: "Usluga u inostranstvu: bez PDV-a na Kosovu.",
        Note: "Napomena", IssuedBy: "Izdao", ReceivedBy: "Primio",
        Cancelled: "PONIŠTENA", Page: "strana", Of: "od",
        ColCode: "Šifra", ColPriceNet: "Cena bez PDV-a", ColAmountNet: "Iznos bez PDV-a");

    /// <summary>
    /// This is the English set, paired with the en-GB culture. Its Nui label adds an English gloss
    /// to the NUI abbreviation that the Albanian and Serbian sets print bare. Its placeholders
    /// match the other two sets: {0} in UnpaidDue, Paid and CouponCopy, and {0} then {1} in PaidOn.
    /// That lets the same formatting call serve every language.
    /// </summary>
    public static readonly SalesInvoiceStrings En = new(
        Code: "en", Culture: CultureInfo.GetCultureInfo("en-GB"),
        Title: "INVOICE", Domestic: "Domestic sale", Abroad: "Service abroad", Export: "Export",
        No: "No.", Date: "Date", Due: "Due date", Buyer: "BUYER",
        Nui: "Business no. (NUI)", FiscalNo: "Fiscal no.", PersonalNo: "Personal no.", VatNo: "VAT no.",
        TaxNo: "Tax no.", Address: "Address", Phone: "Tel.",
        ColNo: "No.", ColDescription: "Description", ColUnit: "Unit", ColQty: "Quantity",
        ColPrice: "Price incl. VAT", ColVat: "VAT", ColDiscount: "Discount", ColAmount: "Amount",
        Rate: "Rate", Base: "Base", Total: "Total", WithoutVat: "Without VAT", ToPay: "To pay",
        Payment: "Payment", Unpaid: "unpaid", UnpaidDue: "unpaid, due {0}",
        Paid: "paid {0}", PaidOn: "paid {0} on {1}",
        ByCoupon: "with a fiscal coupon", ByCash: "in cash", ByCard: "by card", ByBank: "by bank transfer",
        PayTo: "Pay to:", Holder: "Holder", AccountNo: "Account no.",
        Reference: "Payment reference",
        CouponCopy: "This invoice is the buyer's copy of a sale paid with fiscal coupon no. {0}; it is not a second sale.",
        SellerNotVat: "The seller is not registered for VAT.", ExportNote: "Export: no VAT.",
        AbroadNote: "Service abroad: no Kosovo VAT.",
        Note: "Note", IssuedBy: "Issued by", ReceivedBy: "Received by",
        Cancelled: "CANCELLED", Page: "page", Of: "of",
        ColCode: "Code", ColPriceNet: "Price excl. VAT", ColAmountNet: "Amount excl. VAT");

    /// <summary>Document strings for the user's language; documents only exist in Sq, Sr and En.</summary>
    public static SalesInvoiceStrings For(string? language) => TillSettingsService.NormalizeLanguage(language) switch
    {
        "sr" => Sr,
        "en" => En,
        _ => Sq,
    };

    /// <summary>The sale-kind word the header template prints.</summary>
    public string Kind(string kind) => kind switch
    {
        "ServiceAbroad" => Abroad,
        "Export" => Export,
        _ => Domestic,
    };
}
