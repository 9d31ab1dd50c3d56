namespace TelvoBex.Features.Market;

// One bulk price-change batch as the UI renders it: who/when the change ran, the
// rule expression, and how many prices it touched.
public sealed record PriceChangeBatchDto(Guid Id, DateTimeOffset At, string OperatorName,
                                   string Rule, int Count, DateTimeOffset? UndoneAt,
                                   string? PlannedFor = null, DateTimeOffset? AppliedAt = null,
                                   DateTimeOffset? CancelledAt = null);

// Outcome of an undo attempt: how many prices were restored and how many were skipped.
public sealed record PriceUndoResultDto(int Restored, int Skipped);
