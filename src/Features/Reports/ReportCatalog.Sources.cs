/*
 * Describes the four report sources, with the grouping dimensions, measures and filter names each
 * allows, and checks a ReportDefinition against them. Validate looks up the source through Source,
 * then checks in turn the cost permission, grouping, measures, sort field, Top, the having
 * condition and the filter ranges. Malformed input throws ArgumentException, and asking for cost
 * data without permission throws ReportForbiddenException. It returns the resolved source so
 * callers can use its lists.
 */
namespace TelvoBex.Features.Reports;

// Katalogu i shifrave: cilat burime, fusha dhe shifra lejohen në raporte.
// Kostot (blerja/profiti) shihen vetëm nga Menaxher/Admin — kufizimi vlen
// edhe për burimet që tregojnë kosto.
public static partial class ReportCatalog
{
    /// <summary>
    /// Source keys; Source matches a definition's key against these with exact, case-sensitive
    /// string equality.
    /// </summary>
    public const string Sales = "sales";
    public const string Purchases = "purchases";
    public const string Stock = "stock";
    public const string Losses = "losses";

    /// <summary>
    /// Limits enforced by Validate: at most two group-by fields, at most eight measures, and Top
    /// from 1 to MaxRows.
    /// </summary>
    public const int MaxGroupBy = 2;
    public const int MaxMeasures = 8;
    public const int MaxRows = 5000;

    // Dimensionet që burimet i ndajnë: artikull/artikull i stokut,
    // kategoria, furnitori, operatori, klienti, dita/java/muaji, ora/dita e
    // javës, pagesa, TVSH, ofertë, lloji i hyrjes.
    private static readonly ReportDimension Article = new("article", "text");
    private static readonly ReportDimension Category = new("category", "text");
    private static readonly ReportDimension Supplier = new("supplier", "text");
    private static readonly ReportDimension Operator = new("operator", "text");
    private static readonly ReportDimension Date = new("date", "date");
    private static readonly ReportDimension Week = new("week", "week");
    private static readonly ReportDimension Month = new("month", "month");

    /// <summary>
    /// Each entry holds a key, a flag that restricts the whole source to cost viewers, HasPeriod,
    /// dimensions, measures and filter names. Purchases is the only source restricted as a whole.
    /// In the other sources only the measures whose third argument is true are restricted, for
    /// example Sales cost, profit, margin and noCost.
    /// </summary>
    public static readonly IReadOnlyList<ReportSourceInfo> Sources = new[]
    {
        new ReportSourceInfo(Sales, Costs: false, HasPeriod: true,
            new ReportDimension[]
            {
                Article, new("stockArticle", "text"), Category, Supplier, Operator,
                new("customer", "text"), Date, Week, Month,
                new("weekday", "weekday"), new("hour", "hour"), new("payment", "payment"),
                new("vat", "vat"), new("offer", "yesno"), new("kind", "kind"),
            },
            new ReportMeasure[]
            {
                new("quantity", "qty", false),
                new("gross", "money", false),
                new("net", "money", false),
                new("vat", "money", false),
                new("cost", "money", true),
                new("profit", "money", true),
                new("margin", "percent", true),
                new("coupons", "count", false),
                new("avgBasket", "money", false),
                new("discount", "money", false),
                new("offerDiscount", "money", false),
                new("noCost", "money", true),
            },
            new[] { "categories", "articles", "suppliers", "operators", "weekdays",
                    "hours", "offer", "payments", "kinds" }),
        new ReportSourceInfo(Purchases, Costs: true, HasPeriod: true,
            new ReportDimension[] { Supplier, Article, Category, Date, Week, Month, new ReportDimension("vat", "vatRate") },
            new ReportMeasure[]
            {
                new("quantity", "qty", false),
                new("net", "money", true),
                new("vat", "money", true),
                new("gross", "money", true),
                new("invoices", "count", false),
                new("avgPrice", "money", true),
            },
            new[] { "categories", "articles", "suppliers" }),
        new ReportSourceInfo(Stock, Costs: false, HasPeriod: true,
            new ReportDimension[] { Article, Category, Supplier },
            new ReportMeasure[]
            {
                new("stockQty", "qty", false),
                new("stockValue", "money", true),
                new("soldQty", "qty", false),
                new("daysIdle", "days", false),
            },
            new[] { "categories", "articles", "suppliers", "idleDays", "inStock" }),
        new ReportSourceInfo(Losses, Costs: false, HasPeriod: true,
            new ReportDimension[]
            {
                Article, Category, Supplier, Operator,
                new("reason", "text"), new("kind", "kind"), Date, Week, Month,
            },
            new ReportMeasure[]
            {
                new("quantity", "qty", false),
                new("value", "money", true),
                new("entries", "count", false),
            },
            new[] { "categories", "articles", "suppliers", "operators", "kinds" }),
    };

    /// <summary>
    /// Linear search by key; an unknown or null key finds nothing and throws ArgumentException.
    /// </summary>
    public static ReportSourceInfo Source(string key) =>
        Sources.FirstOrDefault(s => s.Key == key)
        ?? throw new ArgumentException($"Burimi '{key}' nuk njihet.");

    // Validon emërtimin e raportit pa marrë asgjë nga të dhënat.
    public static ReportSourceInfo Validate(ReportDefinition d, bool seesCosts)
    {
        var source = Source(d.Source);
        // The source-level cost check runs first, so a caller without cost rights is refused
        // before any shape errors are reported.
        if (source.Costs && !seesCosts)
            throw new ReportForbiddenException(
                "Ky raport tregon kosto; e shohin vetëm Menaxheri dhe Admini.");
        // A null GroupBy is treated as empty, so a definition with no grouping passes these
        // checks.
        var groupBy = d.GroupBy ?? Array.Empty<string>();
        if (groupBy.Count > MaxGroupBy)
            throw new ArgumentException("Gruponi sipas deri në dy fushave.");
        // ["date","date"] has Count 2 but one distinct value, so it is rejected.
        if (groupBy.Distinct().Count() != groupBy.Count)
            throw new ArgumentException("E njëjta fushë është zgjedhur dy herë.");
        // A field is accepted only if it is one of this source's dimensions, so "customer" passes
        // for Sales but fails for Stock.
        foreach (var g in groupBy)
            if (source.Dimensions.All(x => x.Key != g))
                throw new ArgumentException($"Fusha '{g}' nuk është te ky burim.");
        // The pattern rejects both a null list and an empty one.
        if (d.Measures is not { Count: > 0 })
            throw new ArgumentException("Zgjidhni të paktën një shifër.");
        if (d.Measures.Count > MaxMeasures)
            throw new ArgumentException($"Deri në {MaxMeasures} shifra në një raport.");
        if (d.Measures.Distinct().Count() != d.Measures.Count)
            throw new ArgumentException("E njëjta shifër është zgjedhur dy herë.");
        // Each measure must exist in this source, and cost-flagged measures also require
        // seesCosts.
        foreach (var key in d.Measures)
            CheckMeasure(source, key, seesCosts);
        // SortBy must be one of the chosen measures or group fields, so sorting Sales by "profit"
        // fails unless profit is also selected.
        if (d.SortBy is { } sb && !d.Measures.Contains(sb) && !groupBy.Contains(sb))
            throw new ArgumentException("Renditni sipas një fushe ose shifre të raportit.");
        // A null Top sets no limit here, while 0 or 5001 is rejected.
        if (d.Top is { } top && (top < 1 || top > MaxRows))
            throw new ArgumentException($"Top duhet të jetë nga 1 deri në {MaxRows}.");
        if (d.Filters?.Having is { } having)
        {
            // The having measure gets the same existence and cost checks, but it need not be among
            // the selected measures.
            CheckMeasure(source, having.Measure, seesCosts);
            // Only the four ordering comparisons are allowed, so any other operator string is
            // rejected.
            if (having.Op is not ("lt" or "le" or "gt" or "ge"))
                throw new ArgumentException("Kushti duhet të jetë <, ≤, > ose ≥.");
        }
        if (d.Filters is { } f)
        {
            // Hours must fall between 0 and 23 inclusive, and a null hour passes because these
            // patterns do not match null.
            if (f.HourFrom is < 0 or > 23 || f.HourTo is < 0 or > 23)
                throw new ArgumentException("Ora duhet të jetë nga 0 deri në 23.");
            if (f.Weekdays is { } ws && ws.Any(w => w is < 1 or > 7))
                throw new ArgumentException("Dita e javës duhet të jetë nga 1 (e hënë) deri në 7 (e diel).");
            // A null or empty Offer means no offer filter.
            if (f.Offer is not (null or "" or "yes" or "no"))
                throw new ArgumentException("Oferta: 'yes' ose 'no'.");
            // Zero idle days is allowed; only negative values are rejected.
            if (f.IdleDays is { } idle && idle < 0)
                throw new ArgumentException("Ditët pa shitje nuk mund të jenë negative.");
        }
        return source;
    }

    private static void CheckMeasure(ReportSourceInfo source, string key, bool seesCosts)
    {
        // Shared by measure and having checks: an unknown key throws ArgumentException, and a cost
        // measure without permission throws ReportForbiddenException.
        var m = source.Measures.FirstOrDefault(x => x.Key == key)
            ?? throw new ArgumentException($"Shifra '{key}' nuk është te ky burim.");
        if (m.Costs && !seesCosts)
            throw new ReportForbiddenException(
                "Kostoja, fitimi dhe marzhi shihen vetëm nga Menaxheri dhe Admini.");
    }
}
