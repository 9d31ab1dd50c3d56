namespace TelvoBex.Features.Purchases;

/// <summary>
/// Lines holds only the line count, keeping list rows light.
/// </summary>
public sealed record PurchaseSummaryDto(
    Guid Id, Guid PartnerId, string PartnerName, string Number, string Date, string Kind, string Status,
    long NetMinor, long VatMinor, long GrossMinor, int Lines,
    bool HasAttachment, DateTimeOffset CreatedAt);

/// <summary>
/// Amounts are whole minor units: Net, VAT and Gross as long integers, avoiding fractional
/// rounding.
/// </summary>
public sealed record PurchaseDto(
    Guid Id, Guid PartnerId, string PartnerName, string Number, string Date, string Kind, string Status,
    string? Notes, long NetMinor, long VatMinor, long GrossMinor,
    bool BusinessWasVatPayer, DateTimeOffset CreatedAt,
    Guid? OperatorId, string? OperatorName,
    DateTimeOffset? CancelledAt, string? CancelReason,
    string? AttachmentName, string? AttachmentType,
    IReadOnlyList<PurchaseLineDto> Lines);

/// <summary>
/// Thrown when the same supplier invoice is recorded a second time; ExistingId carries the entry
/// already stored so callers can point to it instead of creating another.
/// </summary>
public sealed class DuplicatePurchaseException(Guid existingId)
    : InvalidOperationException("Kjo faturë e furnitorit është regjistruar tashmë.")
{
    public Guid ExistingId { get; } = existingId;
}
