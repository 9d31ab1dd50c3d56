using System.Collections.Generic;

namespace TelvoBex.Application.Permissions;

/// <summary>
/// Per-operator override payload. Values: "grant", "revoke", or "inherit".
/// Hard-rule roles (admin/supervisor) drop "revoke" values silently (the
/// lockout still wins), so the response is informative — denied keys come
/// back as inherit and the toast on the client can explain why.
/// </summary>
public sealed record UpsertOperatorPermissionsRequest(
    IReadOnlyDictionary<string, string> Overrides);
