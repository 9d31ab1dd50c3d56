using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace TelvoBex.Endpoints.Security;

/// <summary>
/// Declarative endpoint access: a rule is stored as endpoint metadata, so it
/// is visible to any introspection layer without running the filter. The
/// filter that enforces it lives in <see cref="EndpointAccess"/>; this type
/// only carries the declaration.
/// </summary>
public sealed record AccessRule(string Name, string? Screen = null);
