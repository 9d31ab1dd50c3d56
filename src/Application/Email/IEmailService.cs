namespace TelvoBex.Application.Email;

/// <summary>
/// Production §2.15 — מדיניות מייל: המייל הוא ערוץ משנה, לא מנוע מכירה ולא ליבת שליחה Shopify.
/// PDF data is built DESIGN-FIRST (invoice designer): logo + business block + per-item ׳מק״ט׳ +
/// VAT summary + the true-copy/amount-due footer (p2 contract).
/// </summary>
public interface IEmailService
{
    /// <summary>
    /// Reads the stored e-mail transport settings.
    /// </summary>
    Task<EmailSettingsDto> GetSettingsAsync(CancellationToken ct = default);

    Task<EmailSettingsDto> UpsertSettingsAsync(UpsertEmailSettingsRequest request, CancellationToken ct = default);

    /// <summary>
    /// Sends a single coupon by e-mail and returns a result rather than throwing on delivery
    /// failure.
    /// </summary>
    Task<SendCouponEmailResult> SendCouponAsync(Guid couponId, SendCouponEmailRequest request, CancellationToken ct = default);

    /// <summary>Automatic delivery of coupons waiting in the outbox — transport down ⇒ stays pending, never blocks.</summary>
    Task FlushPendingAsync(CancellationToken ct = default);

    /// <summary>
    /// Sends a ready PDF to a list of recipients, with fileName as the attachment name.
    /// </summary>
    Task SendDocumentAsync(
        IReadOnlyList<string> to,
        string subject,
        string text,
        string fileName,
        byte[] pdf,
        CancellationToken ct = default);

    /// <summary>
    /// Sends a test message to check the settings; operatorId may be null.
    /// </summary>
    Task<SendCouponEmailResult> SendTestAsync(string to, Guid? operatorId, CancellationToken ct = default);
}
