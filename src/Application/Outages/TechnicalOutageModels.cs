namespace TelvoBex.Application.Outages;

/// <summary>One technical outage; StartedAt and EndedAt are local, formatted by the clock.</summary>
public sealed record TechnicalOutageDto(
    Guid Id,
    string Kind,
    string Reason,
    string StartedAt,
    string? EndedAt,
    bool Open,
    long CouponNumberAtStart,
    long? CouponNumberAtEnd,
    int CouponsIssued,
    int DurationSeconds);

/// <summary>The open outage, if any, and every outage newest first.</summary>
public sealed record TechnicalOutageListDto(TechnicalOutageDto? Current, IReadOnlyList<TechnicalOutageDto> Items);
