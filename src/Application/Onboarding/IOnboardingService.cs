/*
 * Onboarding has one synchronous status read and three async steps: verify, complete, and an
 * alternate start from a token. Each step takes its own request type and returns its own response
 * type.
 */
namespace TelvoBex.Application.Onboarding;

public interface IOnboardingService
{
    OnboardingStatusDto GetStatus();

    Task<OnboardingVerifyResponse> VerifyAsync(OnboardingVerifyRequest request, CancellationToken ct = default);

    Task<OnboardingCompleteResponse> CompleteAsync(OnboardingCompleteRequest request, CancellationToken ct = default);

    Task<OnboardingFromTokenResponse> FromTokenAsync(OnboardingFromTokenRequest request, CancellationToken ct = default);
}
