/*
 * Records for posting a batch of error reports and the accepted count returned.
 */
namespace TelvoBex.Cloud;

/// <summary>
/// Only Detail and OperatorCode are nullable; every other field is required.
/// </summary>
public sealed record CloudErrorReport(
    Guid Id,
    DateTimeOffset OccurredAt,
    DateTimeOffset LastOccurredAt,
    int Count,
    string Source,
    string Level,
    string Category,
    string Action,
    string Message,
    string? Detail,
    string? OperatorCode,
    string AppVersion);

public sealed record CloudErrorReportsRequest(
    IReadOnlyList<CloudErrorReport> Errors);

public sealed record CloudErrorReportsResponse(int Accepted);
