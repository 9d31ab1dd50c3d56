/*
 * Record that groups a read-only list of permission keys into one rule.
 */
namespace TelvoBex.Endpoints.Security;

public sealed record PermissionRule(IReadOnlyList<string> Keys);
