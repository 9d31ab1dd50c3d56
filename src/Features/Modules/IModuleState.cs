namespace TelvoBex.Features.Modules;

/// <summary>
/// Where the module switchboard reads its grants from. <see cref="IModuleGrantStore"/>
/// is the in-process copy any source can PUSH into, which is how a licence token or a
/// profile pack behind an auth gate reaches this layer without this layer knowing
/// either exists.
/// </summary>
public interface IModuleGrantSource
{
    /// <summary>The grant in force RIGHT NOW. Never null; never throws.</summary>
    Task<ModuleGrant> GetAsync(CancellationToken ct = default);
}

/// <summary>
/// Returns false when it rejects a grant, and the grant in force then stays unchanged.
/// </summary>
public interface IModuleGrantStore
{
    bool Accept(SignedModuleGrant grant);
}
