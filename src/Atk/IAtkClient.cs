/*
 * Client contract for the ATK API. It exposes its target environment and base URL, and wraps every
 * call's payload in AtkApiResult.
 */
using TelvoBex.Atk.Models;

namespace TelvoBex.Atk;

/// <summary>
/// Test is declared first, so it is the default (zero) environment.
/// </summary>
public enum AtkEnvironment
{
    Test,
    Production
}

public interface IAtkClient
{
    AtkEnvironment Environment { get; }

    string BaseUrl { get; }

    /// <summary>
    /// Ping has no typed payload, so its result is AtkApiResult of object.
    /// </summary>
    Task<AtkApiResult<object>> PingAsync(
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Verify takes nui as a long, alongside the request body.
    /// </summary>
    Task<AtkApiResult<AtkVerifyResponse>> VerifyAsync(
        long nui,
        AtkVerifyRequest request,
        CancellationToken cancellationToken = default
    );

    Task<AtkApiResult<AtkSignCsrResponse>> SignCsrAsync(
        AtkSignCsrRequest request,
        CancellationToken cancellationToken = default
    );

    Task<AtkApiResult<AtkPosCouponResponse>> SubmitPosCouponAsync(
        AtkPosCouponRequest request,
        CancellationToken cancellationToken = default
    );
}
