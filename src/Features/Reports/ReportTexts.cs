namespace TelvoBex.Features.Reports;

/// <summary>
/// The labels a report is written with. Translations handed in take precedence;
/// whatever they lack is taken from the Albanian texts below, and a key without any
/// text is shown as the key itself.
///
/// What is translated is the word around the number, not the number: names of
/// articles, suppliers and customers come out the way they were entered.
/// </summary>
public sealed class ReportTexts
{
    /// <summary>
    /// This may be null, in which case every label comes from the Albanian texts or the key itself.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? given;

    /// <summary>
    /// The dictionary is held by reference, not copied. Changes made to it later by the caller show
    /// up in the labels.
    /// </summary>
    public ReportTexts(IReadOnlyDictionary<string, string>? given) => this.given = given;

    /// <summary>The label for a key, falling back to the Albanian text and finally
    /// to the key itself. A wrong label is visible and easily spotted; a missing one
    /// must never make a report fail.</summary>
    public string this[string key]
    {
        // Lookup never throws for an unknown key. A report with a key missing from both
        // dictionaries still renders, showing the raw key.
        get
        {
            // A translation that is empty or only whitespace counts as absent. Without this check
            // a blank entry would hide the Albanian text and leave an empty label. For example,
            // "measure.gross" translated as " " still shows "Xhiroja", while "dim.shop" shows
            // "dim.shop".
            return given is not null && given.TryGetValue(key, out var translated)
                   && !string.IsNullOrWhiteSpace(translated)
                ? translated
                : Albanian.GetValueOrDefault(key, key);
        }
    }

    /// <summary>
    /// Shared by every instance and only read here. The keys follow the prefix.name pattern the
    /// callers build, such as "dim." plus a dimension key or "payment." plus a payment name. The
    /// texts with braces, like "{amount}" and "{shown} nga {all}", come back with the braces still
    /// in them, and the caller fills them in.
    /// </summary>
    private static readonly Dictionary<string, string> Albanian = new()
    {
        // what a value is, and what a measure counts
        ["dim.article"]   = "Artikulli",
        ["dim.category"]  = "Kategoria",
        ["dim.supplier"]  = "Furnitori",
        ["dim.operator"]  = "Arkëtari",
        ["dim.customer"]  = "Blerësi",
        ["dim.date"]      = "Data",
        ["dim.week"]      = "Java",
        ["dim.month"]     = "Muaji",
        ["dim.weekday"]   = "Dita e javës",
        ["dim.hour"]      = "Ora",
        ["dim.payment"]   = "Pagesa",
        ["dim.vat"]       = "TVSH",
        ["dim.offer"]     = "Oferta",
        ["dim.kind"]      = "Lloji",
        ["dim.reason"]    = "Arsyeja",

        ["measure.quantity"]      = "Sasia",
        ["measure.gross"]         = "Xhiroja",
        ["measure.net"]           = "Pa TVSH",
        ["measure.vat"]           = "TVSH",
        ["measure.cost"]          = "Kostoja",
        ["measure.profit"]        = "Fitimi",
        ["measure.margin"]        = "Marzhi",
        ["measure.coupons"]       = "Nr. i shitjeve",
        ["measure.avgBasket"]     = "Shporta mesatare",
        ["measure.discount"]      = "Uljet",
        ["measure.offerDiscount"] = "Ulja nga oferta",
        ["measure.noCost"]        = "Shitje pa kosto",
        ["measure.invoices"]      = "Fatura",
        ["measure.avgPrice"]      = "Çmimi mesatar",
        ["measure.stockQty"]      = "Në stok",
        ["measure.stockValue"]    = "Vlera në stok",
        ["measure.soldQty"]       = "Shitur",
        ["measure.daysIdle"]      = "Ditë pa shitje",
        ["measure.entries"]       = "Regjistrime",
        ["measure.value"]         = "Vlera",

        // values that are structural rather than stored: a weekday is a number
        ["weekday.1"] = "E hënë", ["weekday.2"] = "E martë", ["weekday.3"] = "E mërkurë",
        ["weekday.4"] = "E enjte", ["weekday.5"] = "E premte", ["weekday.6"] = "E shtunë", ["weekday.7"] = "E diel",
        ["month.1"] = "Janar", ["month.2"] = "Shkurt", ["month.3"] = "Mars", ["month.4"] = "Prill",
        ["month.5"] = "Maj", ["month.6"] = "Qershor", ["month.7"] = "Korrik", ["month.8"] = "Gusht",
        ["month.9"] = "Shtator", ["month.10"] = "Tetor", ["month.11"] = "Nëntor", ["month.12"] = "Dhjetor",

        // the words inside TelvoBex, in Albanian exactly as the app uses them
        ["payment.Cash"] = "Para në dorë", ["payment.CreditCard"] = "Kartelë",
        ["payment.Voucher"] = "Kupon dhuratë", ["payment.Cheque"] = "Çek",
        ["payment.CryptoCurrency"] = "Kripto", ["payment.Other"] = "Tjetër",
        ["payment.Mixed"] = "Të përziera", ["payment.Bank"] = "Bankë", ["payment.Unpaid"] = "Pa paguar",

        ["kind.Sale"] = "Shitje", ["kind.Return"] = "Kthim", ["kind.Cancel"] = "Anulim",
        ["kind.Invoice"] = "Faturë", ["kind.Waste"] = "Hedhur", ["kind.Count"] = "Numërim", ["kind.Purchase"] = "Blerje",

        ["yesno.yes"] = "Në ofertë", ["yesno.no"] = "Pa ofertë",
        ["vatRate.exempt"] = "E përjashtuar",

        // placeholders for empty values — an empty cell in a table reads as a mistake
        ["empty.supplier"] = "Pa furnitor", ["empty.customer"] = "Klient pa emër",
        ["empty.operator"] = "Pa arkëtar", ["empty.reason"] = "Pa arsye",
        ["empty.category"] = "Pa kategori", ["empty.payment"] = "Pa pagesë",

        // text that is around the data rather than out of it
        ["total"]            = "Gjithsej",
        ["previous"]         = "para",
        ["change"]           = "ndryshimi",
        ["period"]           = "Periudha",
        ["comparedWith"]     = "krahasuar me",
        ["generated"]        = "Krijuar",
        ["noCost"]           = "{amount} shitje të artikujve pa kosto nuk hyjnë te fitimi dhe marzhi.",
        ["never"]            = "asnjëherë",
        ["days"]             = "ditë",
        ["page"]             = "Faqja",
        ["week"]             = "Java {w}, {y}",
        ["rowsOf"]           = "{shown} nga {all} rreshta"
    };
}
