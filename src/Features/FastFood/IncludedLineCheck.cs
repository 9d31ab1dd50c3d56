using TelvoBex.Application.Coupons;
using TelvoBex.Features.Modules;

namespace TelvoBex.Features.FastFood;

/// <summary>
/// Rreshtat 0 € të menysë lejohen në shitje vetëm kur moduli FastFood është i ndezur.
/// </summary>
public sealed class IncludedLineCheck : ISaleCheck
{
    private readonly ModuleState _modules;

    public IncludedLineCheck(ModuleState modules) => _modules = modules;

    public async Task CheckSaleAsync(IReadOnlyList<SaleCheckLine> lines, SaleCheckOptions options, CancellationToken ct = default)
    {
        // The module is only looked up when at least one line is included. A sale with no included
        // lines always passes this check.
        if (lines.Any(l => l.Included) && !await _modules.IsOnAsync("fastfood", ct))
            throw new ArgumentException("Rreshtat 0 € në meny janë vetëm me modulin FastFood.");
    }
}
