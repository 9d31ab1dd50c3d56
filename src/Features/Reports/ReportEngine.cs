using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Features.Purchases;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Features.Stock;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Reports;

/// <summary>The report engine: open dimensions, measure vocabulary, preset filters, and
/// measure predicates over aggregates. The report is data, not code — the engine knows
/// four fact streams and how to count them, group them and compare them with the period
/// before.</summary>
public sealed partial class ReportEngine
{
    private readonly TelradorDbContext db;
    private readonly ITelradorClock clock;
    private readonly AgentProfile? profile;

    public ReportEngine(TelradorDbContext db, ITelradorClock clock, AgentProfile? profile = null)
        => (this.db, this.clock, this.profile) = (db, clock, profile);

    private static readonly HashSet<string> TimeDimensions = ["date", "week", "month", "weekday", "hour"];

    /// <summary>Runs one definition.</summary>
    /// <param name="maxRows">The default cut — the agent report's 5 000 row guarantee.
    /// It applies after an explicit <paramref name="d"/>.Top.</param>
    public async Task<ReportResult> RunAsync(
        ReportDefinition d, bool seesCosts, int? maxRows = 5_000, CancellationToken ct = default)
    {
        var source = ReportCatalog.Validate(d, seesCosts);
        // "Today" is the local date of the clock. It bounds the period resolution and the stock
        // snapshot.
        var today = DateOnly.FromDateTime(clock.LocalNow.DateTime);
        var (from, to) = ReportPeriods.Resolve(d.Filters, today);

        // When the profile is a Telvobex, Names loads no partners, items, stock links or
        // suppliers, so those dimensions resolve to empty names.
        var names = await Names.LoadAsync(db, ct, accounting: profile is null || !profile.IsTelrador);
        var groups = d.GroupBy ?? [];
        var filters = d.Filters
                      ?? new ReportFilters(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null);

        var current = InStockUnits(Filter(await FactsAsync(source.Key, from, to, today, names, ct), filters, source), groups);
        var having = Group(current, groups, names).Where(g => Passes(g.Acc, filters.Having, source.Key, today)).ToList();

        // ADR-049: comparing with the previous period. A stock snapshot has no period to compare.
        var previous = d.Compare && source.Key != "stock" ? ReportPeriods.Previous(from, to) : ((DateOnly, DateOnly)?)null;
        Dictionary<string, Acc>? before = null;
        Acc? beforeTotal = null;
        if (previous is { } p)
        {
            // The previous period goes through the same filters and unit conversion, so its rows
            // can be matched to current rows by group key; its total, like the current one, folds
            // the groups that pass Having.
            var pf = InStockUnits(Filter(await FactsAsync(source.Key, p.Item1, p.Item2, today, names, ct), filters, source), groups);
            var beforeGroups = Group(pf, groups, names);
            before = beforeGroups.ToDictionary(g => g.Key, g => g.Acc);
            beforeTotal = Acc.Merge(beforeGroups.Where(g => Passes(g.Acc, filters.Having, source.Key, today)).Select(g => g.Acc));
        }

        var sorted = Sort(having, d, groups, source.Key, today);
        var ranked = sorted;
        // Top cuts first and maxRows after it, so the smaller of the two wins.
        if (d.Top is { } n) ranked = ranked.Take(n).ToList();
        var shown = ranked;
        if (maxRows is { } cap) shown = shown.Take(cap).ToList();

        var rows = shown.Select(g => new ReportRow(
            g.Cells,
            [.. d.Measures.Select(m => Value(g.Acc, m, source.Key, today))],
            before is null ? null : [.. d.Measures.Select(m => before.TryGetValue(g.Key, out var b) ? Value(b, m, source.Key, today) : null)])).ToList();

        // The total folds every bucket that passed the predicate, not just the rows shown, so it
        // doesn't change with Top or the cap.
        var total = Acc.Merge(having.Select(g => g.Acc));
        var columns = groups.Select(g => new ReportColumn(g, "dim", source.Dimensions.First(x => x.Key == g).Type))
            .Concat(d.Measures.Select(m => new ReportColumn(m, "measure", source.Measures.First(x => x.Key == m).Type)))
            .ToList();

        var fromValue = Day(from);
        var toValue = Day(to);
        var previousFromValue = previous is { } prev ? Day(prev.Item1) : null;
        var previousToValue = previous is { } prev2 ? Day(prev2.Item2) : null;
        var totalValue = d.Measures.Select(m => Value(total, m, source.Key, today)).ToList();
        var totalBeforeValue = beforeTotal is null ? null : d.Measures.Select(m => Value(beforeTotal, m, source.Key, today)).ToList();

        // The matched count is taken before Top and the row cap, so it reports every bucket that
        // passed the predicate.
        var matchedValue = sorted.Count;
        // Truncation means only the maxRows cap cut rows. Rows removed by an explicit Top don't
        // count as truncated.
        var truncatedValue = ranked.Count > rows.Count;

        // ADR-038: net revenue that carries no cost — only for sales, and only if this
        // user sees costs.
        decimal? noCostValue = source.Key == "sales" && seesCosts ? Round(total.NoCost / 100m, 2) : null;

        return new ReportResult(
            source.Key, fromValue, toValue, previousFromValue, previousToValue,
            columns, rows, totalValue, totalBeforeValue, matchedValue, truncatedValue, noCostValue, clock.UtcNow);
    }

    /// <summary>One fact stream, for one period.</summary>
    private Task<List<Fact>> FactsAsync(string source, DateOnly from, DateOnly to, DateOnly today, Names names, CancellationToken ct)
        => source switch
        {
            "sales" => SalesAsync(from, to, names, ct),
            "purchases" => PurchasesAsync(from, to, names, ct),
            "stock" => StockAsync(from, to, today, names, ct),
            _ => LossesAsync(from, to, names, ct),
        };

    /// <summary>Unix seconds of the first instant of a local day — filters on the
    /// instants the system stores, by the time they represent ("filters use the actual gap").</summary>
    private long StartUnix(DateOnly day)
    {
        var local = day.ToDateTime(TimeOnly.MinValue);
        // The offset in force on that day, whatever the clock now says.
        var offset = clock.ToLocal(new DateTimeOffset(local, TimeSpan.Zero)).Offset;
        return new DateTimeOffset(local, offset).ToUnixTimeSeconds();
    }

    private DateTime Local(DateTimeOffset instant) => clock.ToLocal(instant).DateTime;

    /// <summary>STOCK: one row per item that keeps stock — what was on the shelf as of the
    /// end of the range, what sold in it, and when it last sold.</summary>
    private async Task<List<Fact>> StockAsync(DateOnly from, DateOnly to, DateOnly today, Names names, CancellationToken ct)
    {
        var a = StartUnix(from);
        // The upper bound is the start of the day after "to", used exclusively, so the whole last
        // day is included whatever its offset.
        var b = StartUnix(to.AddDays(1));

        var items = await db.StockItems.AsNoTracking().Where(i => i.TracksStock).ToListAsync(ct);
        var balances = await db.StockBalances.AsNoTracking().ToDictionaryAsync(x => x.StockItemId, ct);

        // What left over the till in the range, by the coupons issued in it.
        var tillMoves = await db.StockMovements.AsNoTracking()
            .Join(db.Coupons.AsNoTracking(), m => m.CouponId, c => c.Id, (m, c) => new { m, c })
            .Where(x => x.c.IssuedAtUnix >= a && x.c.IssuedAtUnix < b)
            .Select(x => new { x.m.StockItemId, x.m.QuantityMilli }).ToListAsync(ct);
        // Movements are summed over coupons issued in [a, b) and then negated, so outgoing
        // (negative) till movements come out as a positive sold quantity.
        var sold = tillMoves.GroupBy(x => x.StockItemId).ToDictionary(
            g => g.Key, g => -g.Sum(x => x.QuantityMilli));

        var lastSaleRows = await db.StockMovements.AsNoTracking()
            .Join(db.Coupons.AsNoTracking(), m => m.CouponId, c => c.Id, (m, c) => new { m, c })
            .Where(x => x.m.Type == "Sale" && x.c.IssuedAtUnix < b)
            .GroupBy(x => x.m.StockItemId, x => x.c.IssuedAtUnix)
            .Select(g => new { Item = g.Key, Last = g.Max() })
            .ToListAsync(ct);
        var lastSale = lastSaleRows.ToDictionary(x => x.Item, x => DateOnly.FromDateTime(Local(DateTimeOffset.FromUnixTimeSeconds(x.Last))));

        var invoiceMoves = await db.StockMovements.AsNoTracking()
            .Where(m => m.Type == "Invoice" || m.Type == "InvoiceCancel")
            .Select(m => new { m.StockItemId, m.Type, m.QuantityMilli, m.OccurredAt }).ToListAsync(ct);
        foreach (var m in invoiceMoves)
        {
            var occ = DateOnly.FromDateTime(Local(m.OccurredAt));
            // Invoice and cancel movements are subtracted the same way, so a cancel's opposite
            // sign gives back what its invoice took. Only movements whose local day falls inside
            // the range count.
            if (occ >= from && occ <= to) sold[m.StockItemId] = sold.GetValueOrDefault(m.StockItemId) - m.QuantityMilli;
            // Only an "Invoice" can move the last sale forward, never a cancel, and only if it is
            // later than the coupon date already known.
            if (m.Type == "Invoice" && occ <= to && (!lastSale.TryGetValue(m.StockItemId, out var prev) || prev < occ)) lastSale[m.StockItemId] = occ;
        }

        // What was on the shelf when it ended — stock as of this day, like every stock
        // report (ADR-042).
        var asOf = to < today ? to : today;

        return items.Select(i =>
        {
            var balance = balances.GetValueOrDefault(i.Id);
            var qty = balance?.QuantityMilli ?? 0;
            var f = new Fact
            {
                Kind = "Stock",
                StockQty = qty / 1000m,
                StockValue = qty > 0 ? Cents(qty, balance!.AvgCostMinor) : 0,
                SoldQty = sold.GetValueOrDefault(i.Id) / 1000m,
                LastSale = lastSale.TryGetValue(i.Id, out var s) ? s : null,
                Day = asOf,
                Entries = 1,
            };
            SetItem(f, i.Id, names);
            return f;
        }).ToList();
    }

    /// <summary>PURCHASES: one row per line of a posted invoice — the receipt number,
    /// what it cost, and the supplier, which is already on the invoice.</summary>
    private async Task<List<Fact>> PurchasesAsync(DateOnly from, DateOnly to, Names names, CancellationToken ct)
    {
        var fromDay = Day(from);
        var toDay = Day(to);

        var rows = await db.Set<PurchaseInvoiceLine>().AsNoTracking()
            .Join(db.Set<PurchaseInvoice>().AsNoTracking(), l => l.InvoiceId, i => i.Id, (l, i) => new { l, i })
            .Where(x => x.i.Status == "Posted"
                && string.Compare(x.i.Date, fromDay) >= 0 && string.Compare(x.i.Date, toDay) <= 0)
            .Select(x => new
            {
                x.l.StockItemId, x.l.Description, x.l.QuantityMilli, x.l.NetMinor, x.l.VatMinor, x.l.GrossMinor,
                x.l.VatRate, x.i.Id, x.i.PartnerId, x.i.Date,
            })
            .ToListAsync(ct);

        return rows.Select(l =>
        {
            // Invoice dates are yyyy-MM-dd text. The range test above compares them as strings,
            // which orders correctly for that format.
            var day = DateOnly.ParseExact(l.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

            var f = new Fact
            {
                SupplierId = l.PartnerId, Day = day, Vat = l.VatRate,
                Kind = "Purchase", Qty = l.QuantityMilli / 1000m,
                Net = l.NetMinor, Vat_ = l.VatMinor, Gross = l.GrossMinor, Invoice = l.Id,
            };
            var article = l.StockItemId is { } itemId ? names.ArticleOfItem(itemId) : null;
            if (article is { } id) SetArticle(f, id, l.Description, names);
            else
            {
                // Lines without a linked article are keyed "i:" + item id, or "n:" + trimmed
                // description, so they group apart from article ids and from each other.
                f.ArticleKey = l.StockItemId is { } itemKey ? "i:" + itemKey : "n:" + l.Description.Trim();
                f.ArticleName = l.StockItemId is { } itemName ? names.ItemName(itemName) ?? l.Description : l.Description;
            }
            return f;
        }).ToList();
    }

    /// <summary>LOSSES: what left the stock without being sold — waste and counted
    /// shortfalls. A shortfall count (a negative adjustment) is what a shelf lost.</summary>
    private async Task<List<Fact>> LossesAsync(DateOnly from, DateOnly to, Names names, CancellationToken ct)
    {
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.Type == "Waste" || m.Type == "Adjustment")
            .Select(m => new
            {
                m.StockItemId, m.Type, m.QuantityMilli, m.UnitCostMinor,
                m.OccurredAt, m.OperatorId, m.Reason,
            })
            .ToListAsync(ct);

        var result = new List<Fact>();
        foreach (var m in movements)
        {
            var t = Local(m.OccurredAt);
            var day = DateOnly.FromDateTime(t);
            // All loss movements are loaded and cut to the range by local day here, so the day
            // boundary follows the stored instant's local offset.
            if (day < from || day > to) continue;

            var f = new Fact
            {
                OperatorId = m.OperatorId, Day = day, Hour = t.Hour,
                Kind = m.Type == "Waste" ? "Waste" : "Count",
                Reason = string.IsNullOrWhiteSpace(m.Reason) ? null : m.Reason.Trim(),
                Qty = -m.QuantityMilli / 1000m, Cost = -Cents(m.QuantityMilli, m.UnitCostMinor),
                Entries = 1,
            };
            SetItem(f, m.StockItemId, names);
            result.Add(f);
        }

        return result;
    }

    /// <summary>Instead of the detail row we keep exactly one row's matter: the article
    /// or item name and the stock-article key for linking. The fact no longer carries
    /// the payload.</summary>
    private static void SetArticle(Fact f, Guid? articleId, string fallbackName, Names names)
    {
        f.ArticleId = articleId;
        // Without an article id the fallback name keys the row, so unlinked lines with the same
        // text group together.
        f.ArticleKey = articleId?.ToString() ?? "n:" + fallbackName.Trim();
        f.ArticleName = (articleId is { } id ? names.ArticleName(id) : null) ?? fallbackName;
        // A category already set on the fact is kept. Only an empty one is filled from the
        // article.
        if (f.Category.Length == 0) f.Category = names.ArticleCategory(articleId);

        // The departure line as booked on an item names its article; so does the cost.
        f.SupplierId ??= articleId is { } a ? names.SupplierOfArticle(a) : null;
        if (articleId is { } id2 && names.StockLink(id2) is { } link)
        {
            f.StockKey = link.StockArticleId.ToString();
            f.StockName = names.ArticleName(link.StockArticleId) ?? f.ArticleName;
            // A "pack" link multiplies (2 packs of 6 = 12 stock units). Any other link divides and
            // rounds to 4 places (3 pieces at 6 per stock unit = 0.5).
            f.QtyInStockUnits = link.Kind == "pack"
                ? f.Qty * link.Units
                : decimal.Round(f.Qty / link.Units, 4);
        }
    }

    private static void SetItem(Fact f, Guid itemId, Names names)
    {
        if (names.ArticleOfItem(itemId) is { } article)
            SetArticle(f, article, names.ItemName(itemId) ?? "", names);
        else
        {
            f.ArticleKey = "i:" + itemId;
            f.ArticleName = names.ItemName(itemId);
            f.SupplierId = names.SupplierOfItem(itemId);
        }
    }

    /// <summary>
    /// Cents scales milli-quantities by the unit cost and divides by 100 000, rounding half away
    /// from zero. For example, 1 500 milli at 250 000 gives 1 500 × 250 000 / 100 000 = 3 750.
    /// </summary>
    private static long Cents(long milli, long unitCostMinor)
        => (long)decimal.Round((decimal)milli * unitCostMinor / 100_000m, MidpointRounding.AwayFromZero);

    /// <summary>The filter bar. Schema ∩ exposed is only a UI concern; the server
    /// applies exactly what the definition carries, and only to the dimensions it exposes.</summary>
    private static List<Fact> Filter(List<Fact> facts, ReportFilters f, ReportSourceInfo source)
    {
        var dims = source.Filters;
        IEnumerable<Fact> result = facts;
        if (dims.Contains("categories") && f.Categories is { Count: > 0 } cats)
        {
            // Categories are stored trimmed and upper-cased by Names, so the filter values are
            // normalised the same way before matching.
            var set = cats.Select(c => c.Trim().ToUpperInvariant()).ToHashSet();
            result = result.Where(x => set.Contains(x.Category));
        }
        if (dims.Contains("articles") && f.Articles is { Count: > 0 } arts)
            result = result.Where(x => x.ArticleId is { } a && arts.Contains(a));
        if (dims.Contains("suppliers") && f.Suppliers is { Count: > 0 } sups)
            result = result.Where(x => x.SupplierId is { } s && sups.Contains(s));
        if (dims.Contains("operators") && f.Operators is { Count: > 0 } ops)
            result = result.Where(x => x.OperatorId is { } o && ops.Contains(o));
        if (dims.Contains("weekdays") && f.Weekdays is { Count: > 0 } days)
            result = result.Where(x => days.Contains(IsoDay(x.Day)));
        if (dims.Contains("hours") && (f.HourFrom is not null || f.HourTo is not null))
        {
            var lo = f.HourFrom ?? 0;
            var hi = f.HourTo ?? 23;
            // A wrapping range (e.g. 22‥04) reads across midnight.
            result = lo <= hi ? result.Where(x => x.Hour >= lo && x.Hour <= hi) : result.Where(x => x.Hour >= lo || x.Hour <= hi);
        }
        if (dims.Contains("offer") && f.Offer is "yes" or "no")
            result = result.Where(x => x.Offer == (f.Offer == "yes"));
        if (dims.Contains("payments") && f.Payments is { Count: > 0 } pays)
            result = result.Where(x => x.Payment is { } p && pays.Contains(p));
        if (dims.Contains("kinds") && f.Kinds is { Count: > 0 } kinds)
            result = result.Where(x => kinds.Contains(x.Kind));
        if (dims.Contains("inStock") && f.InStock == true) result = result.Where(x => x.StockQty > 0);
        if (dims.Contains("idleDays") && f.IdleDays is { } idle)
            result = result.Where(x => x.LastSale is not { } last || x.Day.DayNumber - last.DayNumber >= idle);
        return result.ToList();
    }

    /// <summary>ADR-051: a row count in stock articles. Runs after the filter bar and before
    /// the grouping — so a pack-bought and a single-bought sausage stack on one shelf.</summary>
    private static List<Fact> InStockUnits(List<Fact> facts, IReadOnlyList<string> groups)
    {
        if (!groups.Contains("stockArticle")) return facts;
        // This overwrites Qty on the facts themselves. It must run after Filter and before Group,
        // and only when grouping by stock article, so that other groupings keep the booked
        // quantity.
        foreach (var f in facts) f.Qty = f.QtyInStockUnits ?? f.Qty;
        return facts;
    }

    /// <summary>The open dimensions: one grouping key, the measures folded per key.</summary>
    private static List<Grouped> Group(List<Fact> facts, IReadOnlyList<string> groups, Names names)
    {
        // With no grouping the whole stream is one bucket with an empty key. That key also matches
        // the same bucket of the previous period.
        if (groups.Count == 0) return [new Grouped("", [], Acc.Of(facts))];

        return facts.Select(f =>
            {
                var cells = groups.Select(g => Cell(f, g, names)).ToList();
                return (Cells: cells, Fact: f);
            })
            .GroupBy(x => string.Join('\u001f', x.Cells.Select(c => c.Key)))
            .Select(g => new Grouped(g.Key, g.First().Cells, Acc.Of(g.Select(x => x.Fact))))
            .ToList();
    }

    /// <summary>One dimension of one fact. The vocabulary is closed: every dimension of
    /// the catalogue is here, nothing else.</summary>
    private static ReportCell Cell(Fact f, string dim, Names names)
        => dim switch
        {
            "article" => new ReportCell(f.ArticleKey, f.ArticleName),
            "stockArticle" => new ReportCell(f.StockKey ?? f.ArticleKey, f.StockName ?? f.ArticleName),
            "category" => new ReportCell(f.Category, names.CategoryName(f.Category)),
            "supplier" => f.SupplierId is { } s ? new ReportCell(s.ToString(), names.PartnerName(s)) : new ReportCell("", null),
            "operator" => f.OperatorId is { } o ? new ReportCell(o.ToString(), names.OperatorName(o)) : new ReportCell("", null),
            "customer" => f.CustomerId is { } c ? new ReportCell(c.ToString(), names.PartnerName(c) ?? f.CustomerName) : new ReportCell("", null),
            "date" => new ReportCell(Day(f.Day), null),
            "week" => new ReportCell(
                $"{ISOWeek.GetYear(f.Day.ToDateTime(TimeOnly.MinValue))}-W{ISOWeek.GetWeekOfYear(f.Day.ToDateTime(TimeOnly.MinValue)):00}", null),
            "month" => new ReportCell(f.Day.ToString("yyyy-MM", CultureInfo.InvariantCulture), null),
            "weekday" => new ReportCell(IsoDay(f.Day).ToString(CultureInfo.InvariantCulture), null),
            "hour" => new ReportCell(f.Hour.ToString("00", CultureInfo.InvariantCulture), null),
            "payment" => new ReportCell(f.Payment ?? "", null),
            "vat" => new ReportCell(f.Vat ?? "", null),
            "kind" => new ReportCell(f.Kind, null),
            "offer" => new ReportCell(f.Offer ? "yes" : "no", null),
            "reason" => new ReportCell(f.Reason ?? "", null),
            _ => throw new ArgumentException("Fusha '" + dim + "' nuk njihet."),
        };

    /// <summary>One fact of a stream: a line, a movement or a shelf, with the dimensions
    /// it can be grouped by and the sums it adds.</summary>
    private sealed class Fact
    {
        /// <summary>Set by SetArticle on sold/purchased lines; for stock the article is
        /// known without the item record.</summary>
        public Guid? ArticleId;
        public string ArticleKey = "";
        public string? ArticleName;
        public string? StockKey;
        public string? StockName;
        public decimal? QtyInStockUnits;
        public string Category = "";
        public Guid? SupplierId;
        public Guid? OperatorId;
        public Guid? CustomerId;
        public string? CustomerName;
        public DateOnly Day;
        public int Hour;
        public string? Payment;
        public string? Vat;
        public string Kind = "";
        public bool Offer;
        public string? Reason;
        public decimal Qty;
        public long Gross;
        public long Net;
        public long Vat_;
        public long Cost;

        /// <summary>The value of the goods sold — what profit is measured against (ADR-038).</summary>
        public long CostedRevenue;

        /// <summary>Net revenue that carries no cost, kept out of the margin (ADR-038).</summary>
        public long NoCost;

        /// <summary>What this receipt's coupon adds: its stornoed sales, valued as its lines
        /// (ADR-043) — the one measure that sees the whole receipt.</summary>
        public long SaleGross;
        public Guid? Coupon;
        public Guid? Invoice;
        public long Discount;
        public long OfferDiscount;
        public decimal StockQty;
        public long StockValue;
        public decimal SoldQty;
        public DateOnly? LastSale;
        public int Entries;
    }

    private sealed record Grouped(string Key, IReadOnlyList<ReportCell> Cells, Acc Acc);

    /// <summary>The sums the measures are computed from. Additive already; the linking
    /// measures are folded by UNION over these very sums, so they are additive too.</summary>
    private sealed class Acc
    {
        public decimal Qty, StockQty, SoldQty;
        public long Gross, Net, Vat, Cost, CostedRevenue, NoCost, SaleGross, Discount, OfferDiscount, StockValue;
        public int Entries, Items;
        public DateOnly? LastSale;

        /// <summary>Where the shelf was as of — the end of the range, never later than
        /// today (ADR-042).</summary>
        public DateOnly AsOf;
        public bool NeverSold;
        public readonly HashSet<Guid> Coupons = [];
        public readonly HashSet<Guid> Invoices = [];

        public static Acc Of(IEnumerable<Fact> facts)
        {
            var a = new Acc();
            foreach (var f in facts)
            {
                a.Qty += f.Qty;
                a.StockQty += f.StockQty;
                a.SoldQty += f.SoldQty;
                a.Gross += f.Gross;
                a.Net += f.Net;
                a.Vat += f.Vat_;
                a.Cost += f.Cost;
                a.CostedRevenue += f.CostedRevenue;
                a.NoCost += f.NoCost;
                a.SaleGross += f.SaleGross;
                a.Discount += f.Discount;
                a.OfferDiscount += f.OfferDiscount;
                a.StockValue += f.StockValue;
                a.Entries += f.Entries;
                if (f.Coupon is { } c) a.Coupons.Add(c);
                if (f.Invoice is { } i) a.Invoices.Add(i);
                if (f.Kind == "Stock")
                {
                    a.Items++;
                    a.AsOf = f.Day;
                    // The latest last sale across the bucket's shelves is kept. One shelf with no
                    // sale at all marks the whole bucket NeverSold.
                    if (f.LastSale is { } last) a.LastSale = a.LastSale is { } old && old > last ? old : last;
                    else a.NeverSold = true;
                }
            }
            return a;
        }

        /// <summary>Folding already-folded buckets — the total of a report. Everything
        /// is a sum.</summary>
        public static Acc Merge(IEnumerable<Acc> parts)
        {
            var a = new Acc();
            foreach (var p in parts)
            {
                a.Qty += p.Qty;
                a.StockQty += p.StockQty;
                a.SoldQty += p.SoldQty;
                a.Gross += p.Gross;
                a.Net += p.Net;
                a.Vat += p.Vat;
                a.Cost += p.Cost;
                a.CostedRevenue += p.CostedRevenue;
                a.NoCost += p.NoCost;
                a.SaleGross += p.SaleGross;
                a.Discount += p.Discount;
                a.OfferDiscount += p.OfferDiscount;
                a.StockValue += p.StockValue;
                a.Entries += p.Entries;
                a.Items += p.Items;
                // Coupons and invoices are merged as sets, so a receipt split across several rows
                // is counted once in the total.
                a.Coupons.UnionWith(p.Coupons);
                a.Invoices.UnionWith(p.Invoices);
                // The shelf is a snapshot: the merged buckets have one, the last as of.
                if (p.Items > 0) a.AsOf = p.AsOf;
                if (p.LastSale is { } last) a.LastSale = a.LastSale is { } old && old > last ? old : last;
                a.NeverSold |= p.NeverSold;
            }
            return a;
        }
    }

    /// <summary>ids → names. The linked measures and the dimensions the detail row used
    /// to carry are these tables, read once per run.</summary>
    private sealed class Names
    {
        private Dictionary<Guid, (string Name, string Category)> _articles = [];
        private Dictionary<string, string> _categories = [];
        private Dictionary<Guid, string> _partners = [];
        private Dictionary<Guid, string> _operators = [];
        private Dictionary<Guid, (string Name, Guid? ArticleId)> _items = [];
        private Dictionary<Guid, Guid> _itemOfArticle = [];
        private Dictionary<Guid, Guid> _supplierOfItem = [];
        private Dictionary<Guid, ArticleStockLink> _links = [];
        public bool Accounting { get; private set; } = true;

        public string? ArticleName(Guid id) => _articles.TryGetValue(id, out var a) ? a.Name : null;

        /// <summary>The article's own department label; the system keeps the code with
        /// each fact so the filter still works.</summary>
        public string ArticleCategory(Guid? id)
            => id is { } aid && _articles.TryGetValue(aid, out var a) ? a.Category : "";

        public string? CategoryName(string code) => _categories.GetValueOrDefault(code);
        public string? PartnerName(Guid id) => _partners.GetValueOrDefault(id);
        public string? OperatorName(Guid id) => _operators.GetValueOrDefault(id);

        /// <summary>An item of an article that has none stands in its own name.</summary>
        public string? ItemName(Guid id) => _items.TryGetValue(id, out var i) ? i.Name : null;

        public Guid? ArticleOfItem(Guid id) => _items.TryGetValue(id, out var i) ? i.ArticleId : null;

        public Guid? SupplierOfItem(Guid id) => _supplierOfItem.TryGetValue(id, out var p) ? p : null;

        /// <summary>The latest supplier of an article — what a departure line as booked on
        /// an item will not say itself (ADR-038).</summary>
        public Guid? SupplierOfArticle(Guid articleId)
            => _itemOfArticle.TryGetValue(articleId, out var itemId) ? SupplierOfItem(itemId) : null;
        public ArticleStockLink? StockLink(Guid articleId) => _links.GetValueOrDefault(articleId);

        public static async Task<Names> LoadAsync(TelradorDbContext db, CancellationToken ct, bool accounting = true)
        {
            var names = new Names { Accounting = accounting };
            names._articles = await db.Articles.AsNoTracking()
                .ToDictionaryAsync(a => a.Id, a => (a.Name, (a.CategoryCode ?? "").Trim().ToUpperInvariant()), ct);
            // Category codes are normalised before grouping; when codes collide, the first row's
            // name is used.
            names._categories = (await db.Categories.AsNoTracking().ToListAsync(ct)).GroupBy(c => c.Code.Trim().ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First().Name);
            names._partners = accounting
                ? await db.Partners.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ct) : [];
            names._operators = await db.Operators.AsNoTracking().ToDictionaryAsync(o => o.Id, o => o.Name, ct);
            names._items = accounting
                ? await db.StockItems.AsNoTracking().ToDictionaryAsync(i => i.Id, i => (i.Name, i.ArticleId), ct) : [];
            names._links = accounting
                ? await StockLinkService.MapAsync(db, ct) : [];
            foreach (var (itemId, link) in names._items)
                if (link.ArticleId is { } articleId) names._itemOfArticle.TryAdd(articleId, itemId);

            if (accounting)
            {
                // And who last supplied each item, so a sale can name its supplier.
                var received = await db.Set<PurchaseInvoiceLine>().AsNoTracking()
                    .Join(db.Set<PurchaseInvoice>().AsNoTracking(), l => l.InvoiceId, i => i.Id, (l, i) => new { l, i })
                    .Where(x => x.i.Status == "Posted" && x.l.StockItemId != null)
                    .Select(x => new { Item = x.l.StockItemId!.Value, x.i.PartnerId, x.i.Date, x.i.CreatedAt })
                    .ToListAsync(ct);
                foreach (var group in received.GroupBy(r => r.Item))
                    names._supplierOfItem[group.Key] = group
                        .OrderBy(b => b.Date, StringComparer.Ordinal).ThenBy(b => b.CreatedAt.UtcTicks).Last().PartnerId;
            }

            return names;
        }
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so shifting by 6 mod 7 and adding 1 gives Monday = 1 … Sunday
    /// = 7. For example, Sunday: (0 + 6) % 7 + 1 = 7.
    /// </summary>
    private static int IsoDay(DateOnly d) => ((int)d.DayOfWeek + 6) % 7 + 1; // Mon = 1

    /// <summary>One named measure over one bucket.</summary>
    private static decimal? Value(Acc a, string measure, string source, DateOnly today)
        => measure switch
        {
            "quantity" => Round(a.Qty, 3),
            "gross" => Eur(a.Gross),
            "net" => Eur(a.Net),
            "vat" => Eur(a.Vat),
            "cost" => Eur(a.Cost),
            "value" => Eur(a.Cost), // the value of what was bought = its cost (ADR-038)
            "profit" => Eur(a.CostedRevenue - a.Cost),
            "margin" => a.CostedRevenue == 0 ? null : Round((decimal)(a.CostedRevenue - a.Cost) * 100 / a.CostedRevenue, 1),
            "coupons" => a.Coupons.Count,
            "avgBasket" => a.Coupons.Count == 0 ? null : Round((decimal)a.SaleGross / 100 / a.Coupons.Count, 2),
            "discount" => Eur(a.Discount),
            "offerDiscount" => Eur(a.OfferDiscount),
            "noCost" => Eur(a.NoCost),
            "invoices" => a.Invoices.Count,
            "avgPrice" => a.Qty == 0 ? null : Round((decimal)a.Net / 100 / a.Qty, 4),
            "stockQty" => Round(a.StockQty, 3),
            "stockValue" => Eur(a.StockValue),
            "soldQty" => Round(a.SoldQty, 3),
            "daysIdle" => a.LastSale is { } last ? a.AsOf.DayNumber - last.DayNumber : null,
            "entries" => a.Entries,
            _ => throw new ArgumentException($"Shifra '{measure}' nuk njihet te '{source}'."),
        };

    private static decimal Eur(long cents) => Round(cents / 100m, 2);

    /// <summary>One predicate, applied to the sum — after grouping, never before (ADR-049).</summary>
    private static bool Passes(Acc a, ReportCondition? having, string source, DateOnly today)
    {
        if (having is null) return true;
        var v = Value(a, having.Measure, source, today);

        // A bucket that never sold counts as idle beyond any number of days (ADR-042).
        if (v is null) return having.Measure is "daysIdle" && having.Op is "gt" or "ge";
        return having.Op switch
        {
            "lt" => v < having.Value,
            "le" => v <= having.Value,
            "gt" => v > having.Value,
            _ => v >= having.Value,
        };
    }

    /// <summary>The ranking: the chosen measure, descending by default — ties in label
    /// order. Rows with no value of the measure go last: a report does not throw a line away.</summary>
    private static List<Grouped> Sort(
        List<Grouped> rows, ReportDefinition d, IReadOnlyList<string> groups, string source, DateOnly today)
    {
        var sortBy = d.SortBy;
        var desc = d.SortDesc;
        if (sortBy is null)
        {
            // Aggregate reports without an explicit order start where a person looks
            // first: a time axis reads top to bottom, oldest first; anything else, the
            // heaviest of its first measure (ADR-049).
            if (groups.Count > 0 && TimeDimensions.Contains(groups[0])) { sortBy = groups[0]; desc = false; }
            else { sortBy = d.Measures[0]; desc = true; }
        }
        var dimIndex = groups.ToList().IndexOf(sortBy);
        // In ranking by "daysIdle", a bucket with no last sale sorts as the most idle rather than
        // being dropped to the end.
        decimal? Value(Grouped g) => ReportEngine.Value(g.Acc, sortBy, source, today)
                                     ?? (sortBy == "daysIdle" ? decimal.MaxValue : null);

        if (dimIndex >= 0)
        {
            var timeLike = TimeDimensions.Contains(sortBy);
            string Key(Grouped g) => timeLike ? g.Cells[dimIndex].Key : g.Cells[dimIndex].Label ?? g.Cells[dimIndex].Key;
            // Time dimensions sort by key: yyyy-MM-dd, yyyy-MM, yyyy-Www and zero-padded hours
            // order correctly as text. Other dimensions sort by label, falling back to the key.
            return (desc ? rows.OrderByDescending(Key, StringComparer.CurrentCultureIgnoreCase)
                    : rows.OrderBy(Key, StringComparer.CurrentCultureIgnoreCase)).ToList();
        }

        var matched = rows.Where(r => Value(r) is not null);
        // Ties on the measure fall back to the first cell's label, case-insensitive in the current
        // culture.
        var result = (desc ? matched.OrderByDescending(r => Value(r)) : matched.OrderBy(r => Value(r)))
            .ThenBy(r => r.Cells.Count > 0 ? r.Cells[0].Label ?? r.Cells[0].Key : "", StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Rows without a value keep their grouping order and always come after the ranked ones,
        // whatever the direction.
        result.AddRange(rows.Where(r => Value(r) is null)); // no value, not thrown away
        return result;
    }

    private static decimal Round(decimal v, int places) => Math.Round(v, places, MidpointRounding.AwayFromZero);
    private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
