namespace TelvoBex.Application.Licensing;

/// <summary>
/// A LICENSE_KEY handed to the agent directly by an installer — no setup screen. Writes
/// the same `Agent:LicenseKey` the claim path persists, drops any cached heartbeat, then
/// reaches the license server on the heartbeat's own vocabulary.
/// </summary>
public interface ILicenseReactivationService
{
    /// <summary>
    /// Stores the given product key and checks it at once with the licence server.
    /// </summary>
    Task<ReactivationResult> ReactivateAsync(string productKey, CancellationToken ct = default);
}
