/*
 * Maps the local activation routes under /api/onboarding: a status read and four POST steps. Each
 * step forwards its body to one IOnboardingService method and returns that result as 200. Failures
 * become error JSON through a shared mapping: ArgumentException gives 400,
 * ProductKeyRequiredException gives 403 with code product_key_required, and a CloudApiException
 * marked as a rejection gives 400. Any other InvalidOperationException gives 502. The four POST
 * steps carry RequireAdminUnlessNotOnboarded, while the status route has no authorization filter
 * attached here.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using TelvoBex.Application.Onboarding;
using TelvoBex.Cloud;
using TelvoBex.Endpoints.Security;

namespace TelvoBex.Endpoints.Onboarding;

/// <summary>
/// Pikat lokale të aktivizimit: statusi, verifikimi, çelësi i produktit, token-i dhe përfundimi.
/// Hapat që ndryshojnë gjendjen kërkojnë admin pasi instalimi është aktivizuar.
/// </summary>
public static class OnboardingEndpoints
{
    public static RouteGroupBuilder MapOnboardingEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/onboarding").WithTags("Onboarding");

        // No authorization filter is added to this route, unlike the state-changing steps.
        group.MapGet("/status", (IOnboardingService onboarding) => Results.Ok(onboarding.GetStatus()))
             .WithName("OnboardingStatus");

        group.MapPost("/verify", async (OnboardingVerifyRequest body, IOnboardingService onboarding, CancellationToken ct) =>
        {
            try
            {
                var result = await onboarding.VerifyAsync(body, ct);
                return Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Application.Licensing.ProductKeyRequiredException ex)
            {
                return Results.Json(new { error = ex.Message, code = "product_key_required" }, statusCode: 403);
            }
            catch (CloudApiException ex) when (ex.IsRejection)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 502);
            }
        })
        .WithName("OnboardingVerify").RequireAdminUnlessNotOnboarded();

        group.MapPost("/product-key", async (OnboardingProductKeyRequest body, IOnboardingService onboarding, CancellationToken ct) =>
        {
            try
            {
                // The product key and label are rewrapped as an OnboardingFromTokenRequest, so
                // this step runs the same FromTokenAsync path as /from-token.
                var result = await onboarding.FromTokenAsync(new OnboardingFromTokenRequest(body.ProductKey, body.Label), ct);
                return Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (CloudApiException ex) when (ex.IsRejection)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 502);
            }
        })
        .WithName("OnboardingProductKey").RequireAdminUnlessNotOnboarded();

        group.MapPost("/from-token", async (OnboardingFromTokenRequest body, IOnboardingService onboarding, CancellationToken ct) =>
        {
            try
            {
                // The body is passed through unchanged, and errors are mapped exactly as in
                // /verify.
                var result = await onboarding.FromTokenAsync(body, ct);
                return Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Application.Licensing.ProductKeyRequiredException ex)
            {
                return Results.Json(new { error = ex.Message, code = "product_key_required" }, statusCode: 403);
            }
            catch (CloudApiException ex) when (ex.IsRejection)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 502);
            }
        })
        .WithName("OnboardingFromToken").RequireAdminUnlessNotOnboarded();

        group.MapPost("/complete", async (OnboardingCompleteRequest body, IOnboardingService onboarding, CancellationToken ct) =>
        {
            try
            {
                // The final step uses the same error mapping as /verify, so clients can handle
                // every POST response the same way.
                var result = await onboarding.CompleteAsync(body, ct);
                return Results.Ok(result);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Application.Licensing.ProductKeyRequiredException ex)
            {
                return Results.Json(new { error = ex.Message, code = "product_key_required" }, statusCode: 403);
            }
            catch (CloudApiException ex) when (ex.IsRejection)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 502);
            }
        })
        .WithName("OnboardingComplete").RequireAdminUnlessNotOnboarded();

        // The group is returned so the caller can add further conventions to all onboarding
        // routes.
        return group;
    }
}
