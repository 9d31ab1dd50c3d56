using TelvoBex.Features.Modules;

namespace TelvoBex.Features.Reports;

/// <summary>
/// The report catalogue as this till's modules allow it: purchases need the purchases module,
/// stock and losses the stock module; within a source, the supplier needs purchases, the stock
/// article needs stock and the customer needs sales invoices.
/// </summary>
public sealed class ReportModules
{
    private static readonly Dictionary<string, string> SourceModule = new()
    {
        [ReportCatalog.Purchases] = ModuleKeys.Purchases,
        [ReportCatalog.Stock] = ModuleKeys.Stock,
        [ReportCatalog.Losses] = ModuleKeys.Stock,
    };

    private static readonly Dictionary<string, string> DimensionModule = new()
    {
        ["supplier"] = ModuleKeys.Purchases,
        ["stockArticle"] = ModuleKeys.Stock,
        ["customer"] = ModuleKeys.SalesInvoices,
    };

    private static readonly Dictionary<string, string> FilterModule = new()
    {
        ["suppliers"] = ModuleKeys.Purchases,
    };

    private readonly IReadOnlySet<string> on;

    private ReportModules(IReadOnlySet<string> on) => this.on = on;

    /// <summary>The modules that are on for this request's till.</summary>
    public static async Task<ReportModules> ForAsync(HttpContext http)
    {
        var state = await http.RequestServices.GetRequiredService<ModuleState>().GetAsync(http.RequestAborted);
        return new ReportModules(state.Modules.Where(m => m.Enabled).Select(m => m.Key).ToHashSet());
    }

    /// <summary>The source with only what the modules allow; null when its module is off.</summary>
    public ReportSourceInfo? Shape(ReportSourceInfo source) =>
        !Has(SourceModule, source.Key)
            ? null
            : source with
            {
                Dimensions = source.Dimensions.Where(d => Has(DimensionModule, d.Key)).ToList(),
                Filters = source.Filters.Where(f => Has(FilterModule, f)).ToList(),
            };

    /// <summary>Whether the definition reads only what the modules allow.</summary>
    public bool Allows(ReportDefinition d) => Missing(d) is null;

    /// <summary>Throws <see cref="ReportForbiddenException"/> when a module the definition needs is off.</summary>
    public void Check(ReportDefinition d)
    {
        if (Missing(d) is { } module)
            throw new ReportForbiddenException(
                $"Ky raport kërkon modulin '{ModuleCatalog.Find(module)?.Name ?? module}', që nuk është në licencën e kësaj arke.");
    }

    private string? Missing(ReportDefinition d)
    {
        if (SourceModule.TryGetValue(d.Source ?? "", out var sm) && !on.Contains(sm)) return sm;
        foreach (var g in d.GroupBy ?? [])
            if (DimensionModule.TryGetValue(g, out var dm) && !on.Contains(dm)) return dm;
        if (d.Filters?.Suppliers is { Count: > 0 } && !on.Contains(ModuleKeys.Purchases)) return ModuleKeys.Purchases;
        return null;
    }

    private bool Has(Dictionary<string, string> needs, string key) =>
        !needs.TryGetValue(key, out var module) || on.Contains(module);
}
