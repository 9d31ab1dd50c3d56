/*
 * Holds every label printed on a receipt PDF, plus the payment-method names and e-mail wording
 * that go with it, as one immutable record per language. Three static instances carry the
 * Albanian, Serbian (Latin script) and English texts, and For picks one from a language preference
 * by normalising it through TillSettingsService and matching the result. Default and All only hand
 * out those same three instances, so callers share them rather than building new ones. Code on
 * each instance repeats the short tag that For matches, so a caller holding an instance can tell
 * which language it is.
 */
namespace TelvoBex.Application.Receipts;

using TelvoBex.Application.Setup;

/// <summary>
/// Localized strings for receipt PDF rendering. Three languages ship by default
/// (sq, sr, en).
/// </summary>
public sealed record ReceiptStrings(
    string Code,
    string Taxpayer,
    string UnitName,
    string UnitNumber,
    string UnitAddress,
    string City,
    string Phone,
    string Nui,
    string VatNumber,
    string Worker,
    string TitleSale,
    string TitleReturn,
    string TitleCancel,
    string Copy,
    string Exchange,
    string BlockCode,
    string BlockNo,
    string ReferenceCoupon,
    string ReferenceDate,
    string CancelReason,
    string ColItem,
    string ColQtyPrice,
    string ColSum,
    string Subtotal,
    string Discount,
    string TotalToPay,
    string PaymentMethod,
    string Vat,
    string TotalWithoutVat,
    string ReturnTitle,
    string ReturnTotal,
    string RemainingTotal,
    string Items,
    string ReturnedItems,
    string DateTime,
    string TelradorId,
    string DailyCoupon,
    string Ekuponi,
    string Thanks,
    string BusinessLogo,
    // Payment-method and e-mail labels.
    string PayCash,
    string PayCard,
    string PayVoucher,
    string PayCheque,
    string PayCrypto,
    string PayOther,
    string EmailTotal,
    string EmailAttached,
    string EmailSubject)
{
    /// <summary>
    /// Because this is an expression-bodied property, Sq is read each time it is called rather than
    /// copied once at type initialisation. A static field written here as "= Sq" would run before
    /// Sq's own initialiser further down and hold null; the property avoids depending on that
    /// textual order.
    /// </summary>
    public static ReceiptStrings Default => Sq;

    /// <summary>
    /// The collection expression is evaluated on every access, so each call builds a new list
    /// holding the three shared instances in the order Sq, Sr, En. Default is always the first
    /// element. A language added as a new static instance has to be added here as well as to the
    /// switch in For, or it will be missing from one of them.
    /// </summary>
    public static IReadOnlyList<ReceiptStrings> All => [Sq, Sr, En];

    /// <summary>
    /// Resolve the UI language preference to a ReceiptStrings. Unknown values
    /// fall back to the (Albanian) default — we never throw, because a wrong
    /// receipt language is a far smaller failure than a missing one.
    /// </summary>
    public static ReceiptStrings For(string? language)
    {
        // The language is normalised through TillSettingsService first, so this lookup and the
        // till settings agree on what counts as the same language. What the normaliser returns for
        // null or unrecognised input is decided there; whatever it returns, the switch below still
        // yields one of the three sets.
        var normalised = TillSettingsService.NormalizeLanguage(language);
        // The match is exact, so only a normalised result of exactly "sr" or "en" selects a
        // non-default set. Any other value falls through the discard arm to Sq and never throws.
        // For example, a result of "en" returns En, while an empty result, or one that differs
        // only in case or spacing, returns Sq.
        return normalised switch
        {
            "sr" => Sr,
            "en" => En,
            _ => Sq,
        };
    }

    // Albanian — primary. Default and fallback.
    public static readonly ReceiptStrings Sq = new(
        Code: "sq",
        Taxpayer: "TATIMPAGUESI",
        UnitName: "EMRI I NJËSISË",
        UnitNumber: "NUMRI I NJËSISË",
        UnitAddress: "ADRESA E NJËSISË",
        City: "VENDI",
        Phone: "TELEFONI",
        Nui: "NF-NUI",
        VatNumber: "NUMRI I TVSH-SË",
        Worker: "EMRI I PUNËTORIT",
        TitleSale: "KUPON FISKAL",
        TitleReturn: "KUPON FISKAL KTHIMI",
        TitleCancel: "KUPON FISKAL I ANULUAR",
        Copy: "KOPJE",
        Exchange: "NDËRRIM",
        BlockCode: "KODI UNIK",
        BlockNo: "NUMRI SERIK",
        ReferenceCoupon: "KUPON FISKAL NR.",
        ReferenceDate: "DATË:",
        CancelReason: "ARSYEJA E ANULIMIT",
        ColItem: "ARTIKULLI",
        ColQtyPrice: "SASIA X ÇMIMI",
        ColSum: "SHUMA",
        Subtotal: "NËNTOTALI",
        Discount: "ULJE",
        TotalToPay: "TOTALI PËR PAGESË",
        PaymentMethod: "MËNYRA E PAGESËS",
        Vat: "TVSH",
        TotalWithoutVat: "TOTALI PA TVSH",
        ReturnTitle: "KTHIMI I ARTIKUJVE",
        ReturnTotal: "TOTALI I KTHIMIT",
        RemainingTotal: "TOTALI I MBETUR",
        Items: "ARTIKUJ",
        ReturnedItems: "ARTIKUJ TË KTHYER",
        DateTime: "DATA DHE ORA",
        TelradorId: "NR. IDENTIFIKUES I TELRADOR",
        DailyCoupon: "KUPON FISKAL DITOR NR.",
        Ekuponi: "e-kuponi",
        Thanks: "JU FALEMINDERIT!",
        BusinessLogo: "LOGO E BIZNESIT",
        PayCash: "KESH",
        PayCard: "POS",
        PayVoucher: "VOUCHER",
        PayCheque: "ÇEK",
        PayCrypto: "KRIPTO",
        PayOther: "TJETËR",
        EmailTotal: "Totali",
        EmailAttached: "Kuponin fiskal e gjeni bashkangjitur si PDF.",
        EmailSubject: "e-kupon");

    // Serbian, in Latin script.
    public static readonly ReceiptStrings Sr = new(
        Code: "sr",
        Taxpayer: "PORESKI OBVEZNIK",
        UnitName: "NAZIV JEDINICE",
        UnitNumber: "BROJ JEDINICE",
        UnitAddress: "ADRESA JEDINICE",
        City: "MESTO",
        Phone: "TELEFON",
        Nui: "NF-NUI",
        VatNumber: "PDV BROJ",
        Worker: "IME RADNIKA",
        TitleSale: "FISKALNI KUPON",
        TitleReturn: "FISKALNI KUPON POVRAĆAJA",
        TitleCancel: "PONIŠTENI FISKALNI KUPON",
        Copy: "KOPIJA",
        Exchange: "ZAMENA",
        BlockCode: "JEDINSTVENI KOD",
        BlockNo: "SERIJSKI BROJ",
        ReferenceCoupon: "FISKALNI KUPON BR.",
        ReferenceDate: "DATUM:",
        CancelReason: "RAZLOG PONIŠTENJA",
        ColItem: "ARTIKAL",
        ColQtyPrice: "KOLIČINA X CENA",
        ColSum: "IZNOS",
        Subtotal: "MEĐUZBIR",
        Discount: "POPUST",
        TotalToPay: "UKUPNO ZA PLAĆANJE",
        PaymentMethod: "NAČIN PLAĆANJA",
        Vat: "PDV",
        TotalWithoutVat: "UKUPNO BEZ PDV",
        ReturnTitle: "POVRAĆAJ ARTIKALA",
        ReturnTotal: "UKUPNO POVRAĆAJ",
        RemainingTotal: "PREOSTALI IZNOS",
        Items: "ARTIKLI",
        ReturnedItems: "VRAĆENI ARTIKLI",
        DateTime: "DATUM I VREME",
        TelradorId: "IDENTIFIKACIONI BR. TELRADOR",
        DailyCoupon: "DNEVNI FISKALNI KUPON BR.",
        Ekuponi: "e-kupon",
        Thanks: "HVALA!",
        BusinessLogo: "LOGO PREDUZEĆA",
        PayCash: "KEŠ",
        PayCard: "POS",
        PayVoucher: "VAUČER",
        PayCheque: "ČEK",
        PayCrypto: "KRIPTO",
        PayOther: "OSTALO",
        EmailTotal: "Ukupno",
        EmailAttached: "Fiskalni kupon je u prilogu kao PDF.",
        EmailSubject: "e-kupon");

    // English.
    public static readonly ReceiptStrings En = new(
        Code: "en",
        Taxpayer: "TAXPAYER",
        UnitName: "UNIT NAME",
        UnitNumber: "UNIT NUMBER",
        UnitAddress: "UNIT ADDRESS",
        City: "CITY",
        Phone: "PHONE",
        Nui: "NF-NUI",
        VatNumber: "VAT NUMBER",
        Worker: "EMPLOYEE NAME",
        TitleSale: "FISCAL COUPON",
        TitleReturn: "FISCAL RETURN COUPON",
        TitleCancel: "CANCELLED FISCAL COUPON",
        Copy: "COPY",
        Exchange: "EXCHANGE",
        BlockCode: "UNIQUE CODE",
        BlockNo: "SERIAL NUMBER",
        ReferenceCoupon: "FISCAL COUPON NO.",
        ReferenceDate: "DATE:",
        CancelReason: "CANCELLATION REASON",
        ColItem: "ITEM",
        ColQtyPrice: "QTY X PRICE",
        ColSum: "AMOUNT",
        Subtotal: "SUBTOTAL",
        Discount: "DISCOUNT",
        TotalToPay: "TOTAL TO PAY",
        PaymentMethod: "PAYMENT METHOD",
        Vat: "VAT",
        TotalWithoutVat: "TOTAL EXCL. VAT",
        ReturnTitle: "RETURNED ITEMS",
        ReturnTotal: "RETURN TOTAL",
        RemainingTotal: "REMAINING TOTAL",
        Items: "ITEMS",
        ReturnedItems: "RETURNED ITEMS",
        DateTime: "DATE AND TIME",
        TelradorId: "TELRADOR IDENTIFICATION NO.",
        DailyCoupon: "DAILY FISCAL COUPON NO.",
        Ekuponi: "e-coupon",
        Thanks: "THANK YOU!",
        BusinessLogo: "BUSINESS LOGO",
        PayCash: "CASH",
        PayCard: "CARD",
        PayVoucher: "VOUCHER",
        PayCheque: "CHEQUE",
        PayCrypto: "CRYPTO",
        PayOther: "OTHER",
        EmailTotal: "Total",
        EmailAttached: "The fiscal coupon is attached as a PDF.",
        EmailSubject: "e-coupon");
}
