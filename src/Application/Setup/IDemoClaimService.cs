namespace TelvoBex.Application.Setup;

/// <summary>
/// Onboarding from the public demo's claim code: POST the promised endpoint route
/// (DEMO_ACCESS.md — demo-api/v1/access/claim), swap in the sandbox profile,
/// seed the starter catalog, atomically write the FRESH sandbox GUID + signing key
/// to setup.json, then invalidate the license cache so next request stamps the
/// sandbox guid on fiscal docs (same Principle #2 as first-run).
/// </summary>
public interface IDemoClaimService
{
    /// <summary>
    /// Takes the demo claim code and onboards this device as a sandbox.
    /// </summary>
    Task<DemoClaimResponse> ClaimAsync(DemoClaimRequest request, CancellationToken ct = default);
}
