using TelvoBex.Cloud;

namespace TelvoBex.Features.Support;

/// <summary>
/// A new support ticket from the agent UI. ClientId is the idempotency key; ProblemFrom/ProblemTo
/// bound the incident, and IncludeLogs attaches the agent's own log for that interval.
/// </summary>
public sealed record SendSupportTicketRequest(
    Guid? ClientId,
    string? Subject,
    string? Message,
    bool Urgent,
    string? Page,
    string? OperatorCode,
    string? Language,
    CloudSupportScreenshot? Screenshot,
    string? RecentErrors,
    bool IncludeLogs,
    DateTimeOffset? ProblemFrom,
    DateTimeOffset? ProblemTo);

/// <summary>A reply in an existing conversation; ClientId is generated when absent.</summary>
public sealed record SendSupportReplyRequest(string? Message, Guid? ClientId);

/// <summary>
/// Queued is true when the ticket waits in the local queue (ClientId set); otherwise Ticket is the
/// one the cloud created.
/// </summary>
public sealed record SupportCreateResult(bool Queued, CloudSupportTicket? Ticket, Guid? ClientId);

/// <summary>A ticket still waiting in the local queue.</summary>
public sealed record SupportPendingDto(Guid ClientId, string Subject, bool Urgent, DateTimeOffset CreatedAt);
