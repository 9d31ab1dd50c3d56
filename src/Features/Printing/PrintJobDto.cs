#nullable enable
using TelvoBex.Features.Printing;

namespace TelvoBex.Features.Printing;

// ---- DTOs ------------------------------------------------------------------------------------

/// <summary>A print job as the UI lists it, with the name of its destination.</summary>
public sealed record PrintJobDto(
    Guid Id, Guid DestinationId, string DestinationName, string Purpose, string Title,
    string Status, int Attempts, string? LastError, DateTimeOffset CreatedAt, DateTimeOffset? PrintedAt);
