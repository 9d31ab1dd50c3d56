namespace TelvoBex.Cloud;

using System;

/// <summary>Item de CloudSecurityEventsRequest.Events.</summary>
public sealed record CloudSecurityEvent(
    Guid Id,
    string Kind,
    string OperatorCode,
    string MachineName,
    System.DateTimeOffset OccurredAt);
