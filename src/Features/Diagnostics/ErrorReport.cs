namespace TelvoBex.Features.Diagnostics;

/// <summary>
/// A single captured error in its fixed wire shape — the agent↔sub↔cloud contract. Must serialise
/// identically from the Operator endpoint (handled exceptions) and the middleware (unobserved ones).
/// `source` says whose log stream it's from (the agent's own, or a staff member's browser); it's carried
/// end-to-end so the cloud can file and label agent and browser errors separately.
/// </summary>
public sealed record ErrorReport(
    Guid Id,
    DateTimeOffset OccurredAt,
    string Source,          // "agent" | "browser"
    string Level,
    string Category,
    string? Action,
    string Message,
    string? Detail,         // the stack trace — the fix, not just the headline (§14)
    string? OperatorCode,
    string AppVersion,
    int Count = 1,                       // how many occurrences this one stands for (collapsed duplicates)
    DateTimeOffset? LastOccurredAt = null);
