namespace TelvoBex.Application.Setup;

/// <summary>Blind setup of POST /setup/complete (ADR-014): POST the licence server's key-claim route, pre-flight only.</summary>
public interface IProductKeyClaimService
{
    /// <summary>
    /// Claims the key before setup completes and does not finish setup itself.
    /// </summary>
    Task<ProductKeyClaimResponse> ClaimAsync(ProductKeyClaimRequest request, CancellationToken ct = default);
}
