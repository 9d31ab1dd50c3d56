using TelvoBex.Application.Licensing;

namespace TelvoBex.Features.Accounting;

/// <summary>
/// ILicenseService for the Accounting profile: always answers "not enforced".
/// Lives here instead of in Hosting because it only makes sense in this build.
/// </summary>
public sealed class AccountingLicenseService : ILicenseService
{
    /// <summary>
    /// Always allowed and never enforced, so nothing that checks the licence is blocked in this
    /// build.
    /// </summary>
    public LicenseStatus Evaluate() => new(LicenseState.NotEnforced, true, null, null, null, null);
    /// <summary>
    /// Both arguments are ignored; a refresh returns the same fixed status without any network
    /// call.
    /// </summary>
    public Task<LicenseStatus> RefreshAsync(CancellationToken ct = default, bool now = false) => Task.FromResult(Evaluate());
    public void MarkActivated() { }
    /// <summary>
    /// Never throws, so every licensed action goes ahead.
    /// </summary>
    public void RequireAllowed() { }
}
