namespace TelvoBex.Application.Email;

/// <summary>
/// Email configuration. The SMTP password is intentionally absent;
/// only <see cref="HasPassword"/> reveals whether one is stored.
/// </summary>
public sealed record EmailSettingsDto(
    bool Enabled,
    string SmtpHost,
    int SmtpPort,
    bool SmtpUseStartTls,
    string SmtpUsername,
    bool HasPassword,
    string SmtpFromAddress,
    string SmtpFromName,
    string? CouponFooterText = null);

/// <summary>
/// Input for saving email settings. Unlike the returned settings, it carries an optional password,
/// and the port is nullable, so a caller may leave it unset.
/// </summary>
public sealed record UpsertEmailSettingsRequest(
    bool Enabled,
    string SmtpHost,
    int? SmtpPort,
    bool SmtpUseStartTls,
    string SmtpUsername,
    string? SmtpPassword,
    string SmtpFromAddress,
    string SmtpFromName,
    string? CouponFooterText = null);

/// <summary>
/// Asks for a coupon email to be sent to the given address.
/// </summary>
public sealed record SendCouponEmailRequest(
    string To,
    bool Copy = false);

/// <summary>
/// Outcome of a coupon send; Queued defaults to false.
/// </summary>
public sealed record SendCouponEmailResult(
    bool Ok,
    string Message,
    bool Queued = false);

public sealed record SendTestEmailRequest(
    string To);
