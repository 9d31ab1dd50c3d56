namespace TelvoBex.Features.Modules;

/// <summary>The modules the fiscal cloud has granted, and when it issued the grant; read from the cloud's signed grant.</summary>
public sealed record ModuleGrant(string Plan, IReadOnlyList<string> Modules, DateTimeOffset IssuedAt);

/// <summary>Where the modules come from. Replaceable for tests and deployments without a cloud.</summary>
public interface IModuleGrantSource
{
	/// <summary>The cached, signed module list; null when this POS has never received one from the cloud.</summary>
	Task<ModuleGrant?> GetAsync(CancellationToken ct = default);
}

/// <summary>A source that never has a grant, so the till runs with its default modules.</summary>
public sealed class NoModuleGrant : IModuleGrantSource
{
	/// <inheritdoc />
	public Task<ModuleGrant?> GetAsync(CancellationToken ct = default) => Task.FromResult<ModuleGrant?>(null);
}
