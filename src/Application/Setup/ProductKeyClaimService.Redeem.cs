using TelvoBex.Application.Onboarding;
using TelvoBex.Cloud;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Application.Setup;

public sealed partial class ProductKeyClaimService
{
    /// <summary>
    /// Redeems the key at the cloud, which stages the cloud link. When the cloud answers that the
    /// key is already used and an earlier attempt left its link staged (redeemed, but first-run
    /// did not finish), that staged identity is reused instead.
    /// </summary>
    private async Task<OnboardingFromTokenResponse> RedeemOrReuseAsync(ProductKeyClaimRequest request, CancellationToken ct)
    {
        try
        {
            return await _onboarding.FromTokenAsync(
                new OnboardingFromTokenRequest(request.ProductKey.Trim(), request.Label ?? Environment.MachineName), ct);
        }
        catch (CloudApiException ex) when (ex.Code == "key_used"
            && _keys.ReadPendingCloudLink() is { FiscalizationNo: { } fiscalizationNo } pending)
        {
            _logger.LogInformation(
                "Product key already redeemed; reusing the staged cloud link for NUI {Nui} POS {Pos}.",
                pending.Nui, pending.AtkPosId);
            return new OnboardingFromTokenResponse(
                pending.DeviceId, pending.Nui, fiscalizationNo, pending.AtkBranchId, pending.AtkPosId,
                pending.ApplicationId, pending.BusinessName ?? "", pending.IsVatPayer, pending.VatNumber,
                pending.SupportPin, pending.AtkPin);
        }
    }
}
