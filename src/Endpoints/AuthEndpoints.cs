/*
 * Request records carrying a single offline flag or product key.
 */
namespace TelvoBex.Endpoints;

internal sealed record ForceOfflineRequest(bool Enabled);

public sealed record ReactivateRequest(string ProductKey);
