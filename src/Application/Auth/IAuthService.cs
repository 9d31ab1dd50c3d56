/*
 * Declares the operator session operations: login returns a LoginResponse, and the other four
 * calls name the session by its token string.
 */
namespace TelvoBex.Application.Auth;

public interface IAuthService
{
    Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken ct = default);

    Task LogoutAsync(string token, CancellationToken ct = default);

    Task<SessionInfoDto> GetSessionAsync(string token, CancellationToken ct = default);

    Task<SessionInfoDto> ChangeNameAsync(string token, ChangeNameRequest request, CancellationToken ct = default);

    Task<SessionInfoDto> ChangePinAsync(string token, ChangePinRequest request, CancellationToken ct = default);
}
