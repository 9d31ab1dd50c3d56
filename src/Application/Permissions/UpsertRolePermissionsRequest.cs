using System.Collections.Generic;

namespace TelvoBex.Application.Permissions;

/// <summary>
/// Per-role replacement payload. The dict key is the role name
/// (operator/dispatcher/fiscal/accountant/supervisor/admin); the value is
/// the role's new full permission set. Hard-rule roles (admin/supervisor)
/// are filtered against <see cref="RolePermissions.NonOverridable"/> on
/// the server, so sending them in the payload doesn't accidentally let
/// the caller relax the lockout.
/// </summary>
public sealed record UpsertRolePermissionsRequest(
    IReadOnlyDictionary<string, RolePermissionsDto> Roles);
