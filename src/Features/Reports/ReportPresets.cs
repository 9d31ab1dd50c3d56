namespace TelvoBex.Features.Reports;

/// <summary>
/// The ready views an operator reaches for without having to think about what they
/// want to build.
///
/// Only two presets are built on money that comes from costs. An operator who may not
/// see costs gets the other presets, with their cost figures taken out.
///
/// A preset is an ordinary <see cref="ReportDefinition"/>, so opening one puts it in
/// the builder where it can be changed and saved. A preset is a definition that
/// arrived already written out.
///
/// What this decides here is everything a definition can carry: the dimensions and
/// measures, the period, the sorting, and the chart.
/// </summary>
public static class ReportPresets
{
    /// <summary>
    /// Every preset, in the order an operator meets them. "What sold" is in front
    /// because it is the first question anyone asks of a till, and the cost-based
    /// ones come after it.
    /// </summary>
    public static readonly IReadOnlyList<ReportPreset> All =
    [
        new("bestSellers", NeedsCosts: false,
            new ReportDefinition(
                "sales",
                ["article"],
                ["quantity", "gross", "profit", "margin"],
                new ReportFilters(PeriodKey: "month"),
                SortBy: "gross",
                SortDesc: true,
                Top: 20,
                Chart: "bar")),

        new("marginByCategory", NeedsCosts: true,
            new ReportDefinition(
                "sales",
                ["category"],
                ["gross", "net", "cost", "profit", "margin"],
                new ReportFilters(PeriodKey: "month"),
                SortBy: "profit",
                SortDesc: true,
                Chart: "bar")),

        new("marginBySupplier", NeedsCosts: true,
            new ReportDefinition(
                "sales",
                ["supplier"],
                ["gross", "net", "cost", "profit", "margin"],
                new ReportFilters(PeriodKey: "month"),
                SortBy: "profit",
                SortDesc: true,
                Chart: "bar")),

        new("slowMovers", NeedsCosts: false,
            new ReportDefinition(
                "stock",
                ["article"],
                ["stockQty", "stockValue", "soldQty", "daysIdle"],
                // "Not sold for N days" is not a measure, it is a filter computed from today.
                new ReportFilters("last30", null, null, null, null, null, null, null, null, null, null, null, null, null, 30, true),
                SortBy: "daysIdle",
                SortDesc: true)),

        new("byHour", NeedsCosts: false,
            new ReportDefinition(
                "sales",
                ["hour"],
                ["gross", "coupons", "avgBasket"],
                new ReportFilters(PeriodKey: "last30"),
                SortDesc: true,
                Chart: "bar")), // a round 24-row answer reads well as bars

        new("losses", NeedsCosts: false,
            new ReportDefinition(
                "losses",
                ["article"],
                ["quantity", "value", "entries"],
                new ReportFilters(PeriodKey: "month"),
                SortBy: "value",
                SortDesc: true,
                Chart: "bar")),

        new("offers", NeedsCosts: false,
            new ReportDefinition(
                "sales",
                ["article"],
                ["quantity", "gross", "offerDiscount", "profit", "margin"],
                new ReportFilters(PeriodKey: "month", Offer: "yes"),
                SortBy: "gross",
                SortDesc: true,
                Chart: "bar")),

        new("byCashier", NeedsCosts: false,
            new ReportDefinition(
                "sales",
                ["operator"],
                ["gross", "coupons", "avgBasket", "discount"],
                new ReportFilters(PeriodKey: "month"),
                SortBy: "gross",
                SortDesc: true,
                Chart: "bar")),
    ];

    /// <summary>What an operator without costs may see. Presets built on costs are left
    /// out; the others keep their shape and lose the cost figures they put together,
    /// and where a sort or a having relies on one of those figures it points somewhere else.</summary>
    public static IReadOnlyList<ReportPreset> For(bool seesCosts)
    {
        // A user who may see costs gets the shared list itself, not a copy. Callers must not rely
        // on it being a new list.
        if (seesCosts) return All;

        // The order of All is kept. Cost-based presets are dropped whole rather than stripped,
        // since without their cost figures they would have nothing left to show.
        return All.Where(p => !p.NeedsCosts)
                  .Select(p => p with { Definition = WithoutCosts(p.Definition) })
                  .ToList();
    }

    /// <summary>
    /// The same preset with its cost measures taken out.
    ///
    /// The two arguments must agree for the definition to work: "marginByCategory"
    /// must not be handed to someone who cannot see costs, and the definition handed
    /// over must not ask the engine for a cost anyway. Stripping the measure list
    /// alone would also leave a sort or a having pointing at a measure that is no
    /// longer there, and the engine would answer with an error rather than a report.
    /// </summary>
    public static ReportDefinition WithoutCosts(ReportDefinition definition)
    {
        // The catalog of the definition's own source decides what counts as a cost. The same
        // measure key could be costly in one source and not in another.
        var source = ReportCatalog.Source(definition.Source);
        // A measure key the source does not list counts as not costly, so it passes through
        // untouched. Only a listed measure flagged with Costs is removed.
        bool Costly(string measure) => source.Measures.FirstOrDefault(x => x.Key == measure)?.Costs == true;

        // The order of the remaining measures is kept. If profit and margin were the costly ones,
        // ["quantity", "gross", "profit", "margin"] would become ["quantity", "gross"], and a
        // cost-based sort would then fall on "quantity".
        var measures = definition.Measures.Where(m => !Costly(m)).ToList();
        // A definition without filters has no having to check. Having stays null, and the null
        // filters are carried over as they are.
        var having = definition.Filters?.Having;
        // The having is dropped rather than rewritten. A threshold set for a cost figure means
        // nothing when applied to another measure.
        if (having != null && Costly(having.Measure)) having = null;

        // The sort falls back to the first measure left, or to null when every measure was costly.
        // A sort on a measure that is not costly is kept as it was.
        return definition with
        {
            Measures = measures,
            SortBy = definition.SortBy != null && Costly(definition.SortBy) ? measures.FirstOrDefault() : definition.SortBy,
            Filters = definition.Filters is { } filters ? filters with { Having = having } : null
        };
    }
}
