using System.Collections.Generic;

namespace TelvoBex.Application.Permissions;

/// <summary>
/// Effective-permission snapshot for one FMIS user. Drop after upsert so
/// the editor UI shows what the user will actually see (overrides flowing
/// through role_permissions, with hard-rule lockout applied).
/// </summary>
public sealed record EffectivePermissionsDto(IReadOnlyList<string> Denied);
