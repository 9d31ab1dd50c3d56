/*
 * Records returned to callers after login or session lookup: the operator's identity, role and
 * PIN-change flag, plus the session token, its expiry and an optional list of denied permission
 * names.
 */
using System;
using System.Collections.Generic;

namespace TelvoBex.Application.Auth;

public sealed record AuthOperatorDto(
    Guid Id,
    Guid BusinessId,
    string Code,
    string Name,
    string Role,
    bool MustChangePin,
    string? DisplayName = null);

public sealed record LoginResponse(
    string Token,
    DateTimeOffset ExpiresAt,
    AuthOperatorDto Operator,
    IReadOnlyList<string>? DeniedPermissions = null);

public sealed record SessionInfoDto(
    string Token,
    DateTimeOffset ExpiresAt,
    AuthOperatorDto Operator,
    IReadOnlyList<string>? DeniedPermissions = null);
