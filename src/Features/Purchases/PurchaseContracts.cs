/*
 * Immutable records carry purchase data to and from callers: a cancellation request holding only a
 * reason, a compact summary, and a full record with its lines.
 */
namespace TelvoBex.Features.Purchases;

public sealed record CancelPurchaseRequest(string Reason);

/// <summary>
/// Replaces the full record's lines and file details with a line count and an attachment flag.
/// </summary>
public sealed record PurchaseSummaryDto(
    Guid Id, Guid PartnerId, string PartnerName, string Number, string Date, string Kind, string Status,
    long NetMinor, long VatMinor, long GrossMinor, int LineCount,
    bool HasAttachment, DateTimeOffset CreatedAt);

public sealed record PurchaseDto(
    Guid Id, Guid PartnerId, string PartnerName, string Number, string Date, string Kind, string Status,
    string? Notes, long NetMinor, long VatMinor, long GrossMinor, bool BusinessWasVatPayer,
    DateTimeOffset CreatedAt, Guid? OperatorId, string? ByName, DateTimeOffset? CancelledAt, string? CancelReason,
    string? FileName, string? ContentType,
    IReadOnlyList<PurchaseLineDto> Lines);
