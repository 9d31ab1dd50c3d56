namespace TelvoBex.Features.Tables;

/// <summary>Single line of a table order (or tab) as the UI sees it.</summary>
public sealed record TableOrderLineDto(
    Guid Id, int LineNo, Guid ArticleId, string Name, string UnitCode, string CategoryCode,
    decimal Quantity, long UnitPriceMinor, long TotalMinor, string? Note,
    DateTimeOffset AddedAt, string? AddedByName, DateTimeOffset? SentAt,
    DateTimeOffset? VoidedAt, string? VoidReason, decimal PaidQuantity);

/// <summary>Single table order (or tab) as the UI sees it + its lines.</summary>
public sealed record TableOrderDto(
    Guid Id, long Number, Guid TableId, string TableName, string Status, int Guests,
    Guid? WaiterId, string? WaiterName, DateTimeOffset OpenedAt, DateTimeOffset? ClosedAt,
    string? CancelReason, long TotalMinor, int UnsentLines,
    IReadOnlyList<TableOrderLineDto> Lines);

/// <summary>Create / update request for a dining area (hall).</summary>
public sealed record UpsertAreaRequest(string Name, int? SortOrder, bool IsActive = true);
