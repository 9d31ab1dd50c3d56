using System.Collections.Generic;

namespace TelvoBex.Application.Setup;

/// <summary>One business role row (id + label).</summary>
public sealed record PosRoleDto(string Id, string Label);

/// <summary>POS roles plus per-role tab access allowlists.</summary>
public sealed record RoleAccessDto(
    IReadOnlyList<PosRoleDto> Roles,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Access);

/// <summary>Replace the full POS role list and/or per-role tab allowlists.</summary>
public sealed record UpsertRoleAccessRequest(IReadOnlyList<PosRoleDto> Roles, IReadOnlyDictionary<string, IReadOnlyList<string>> Access);
