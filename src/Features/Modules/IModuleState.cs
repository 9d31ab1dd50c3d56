namespace TelvoBex.Features.Modules;

/// <summary>
/// The in-process copy any source can PUSH grants into, which is how a licence token or a
/// profile pack behind an auth gate reaches the module switchboard.
/// Returns false when it rejects a grant, and the grant in force then stays unchanged.
/// </summary>
public interface IModuleGrantStore
{
    bool Accept(SignedModuleGrant grant);
}
