/*
 * Holds the single uploaded file of a purchase invoice, keyed by the invoice id, with its name,
 * MIME type and bytes.
 */
namespace TelvoBex.Features.Purchases;

/// <summary>შესყიდვის დოკუმენტზე თანდართული ფაილი — ერთი ფაილი დოკუმენტზე.</summary>
public sealed class PurchaseAttachment
{
    public Guid InvoiceId { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public byte[] Content { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
}
