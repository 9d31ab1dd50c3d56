/*
 * Immutable records for cloud notifications, support tickets with optional screenshots, and
 * replies to tickets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelvoBex.Cloud;

/// <summary>
/// TicketId is optional, so callers may omit it when constructing positionally.
/// </summary>
public sealed record CloudNotification(
    Guid Id,
    string Kind,
    string Severity,
    string Title,
    string Body,
    string? Version,
    bool Mandatory,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? ReadAt,
    string? TicketId = null);

/// <summary>
/// Carries the image bytes as Base64 text alongside their content type.
/// </summary>
public sealed record CloudSupportScreenshot(string ContentType, string DataBase64);

/// <summary>
/// The problem time window and Logs default to null, so callers may leave them out.
/// </summary>
public sealed record CloudCreateSupportTicket(
    Guid ClientId,
    string Subject,
    string Message,
    bool Urgent,
    string Page,
    string? OperatorCode,
    string? Language,
    string AppVersion,
    string Plan,
    CloudSupportScreenshot? Screenshot,
    string? RecentErrors,
    DateTimeOffset? ProblemFrom = null,
    DateTimeOffset? ProblemTo = null,
    string? Logs = null);

public sealed record CloudSupportReply(
    Guid ClientId,
    string Message);
