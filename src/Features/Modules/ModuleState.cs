using TelvoBex.Hosting;

namespace TelvoBex.Features.Modules;

/// <summary>What the screens may show, built from <see cref="ModuleCatalog"/> combined with an <see cref="IModuleGrantSource"/>.</summary>
public sealed class ModuleState(IModuleGrantSource source, AgentProfile? profile = null)
{
	/// <summary>The current module list; without a grant from the cloud, every module is off.</summary>
	public async Task<ModuleStatusDto> GetAsync(CancellationToken ct = default)
	{
		// The accounting check comes before the grant source, so a stored licence never alters the
		// accounting edition.
		if (profile?.IsAccounting == true)
		{
			// The accounting edition's modules come from its profile, not from a grant.
			IReadOnlySet<string> always = ModuleCatalog.Resolve(AgentProfile.AccountingModules, null);
			return new ModuleStatusDto("DalroNix Accounting", "profile", null,
				ModuleCatalog.All.Select(m => new ModuleDto(m.Key, m.Name, m.Description, always.Contains(m.Key), m.Requires)).ToList());
		}
		ModuleGrant? grant = await source.GetAsync(ct);
		// Resolve receives the profile, so the edition can narrow or add modules beyond the raw
		// grant list.
		IReadOnlySet<string> on = grant is null ? new HashSet<string>() : ModuleCatalog.Resolve(grant.Modules, profile);
		// Source reads "default" without a grant and "licence" with one; IssuedAt stays null in
		// the default case.
		return new ModuleStatusDto(grant?.Plan ?? "DalroNix TELRADOR", grant is null ? "default" : "licence", grant?.IssuedAt,
			ModuleCatalog.All.Select(m => new ModuleDto(m.Key, m.Name, m.Description, on.Contains(m.Key), m.Requires)).ToList());
	}

	/// <summary>Whether the module is currently on; missing modules count as off, so UI never exposes unlicensed features.</summary>
	public async Task<bool> IsOnAsync(string key, CancellationToken ct = default) =>
		(await GetAsync(ct)).Modules.Any(m => m.Key == key && m.Enabled);
}

/// <summary>One module as it appears on the 🧩 tab: <paramref name="Enabled"/> is already resolved by the catalogue.</summary>
public sealed record ModuleDto(string Key, string Name, string Description, bool Enabled, IReadOnlyList<string> Requires);

/// <summary>The whole module list: which plan the till runs on and where that comes from.</summary>
public sealed record ModuleStatusDto(string Plan, string Source, DateTimeOffset? IssuedAt, IReadOnlyList<ModuleDto> Modules);
