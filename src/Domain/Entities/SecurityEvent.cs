namespace TelvoBex.Domain.Entities;

/// <summary>
/// Security events from the login screen, kept in the database until sent (SentAt).
/// </summary>
public class SecurityEvent
{
    /// <summary>
    /// Kind values; stored as text, so renaming one leaves older rows with the old string.
    /// </summary>
    public const string SystemLoginFailed = "SystemLoginFailed";
    public const string SystemLoginSucceeded = "SystemLoginSucceeded";
    public const string LoginLocked = "LoginLocked";
    public const string AtkPasswordLocked = "AtkPasswordLocked";

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kind { get; set; } = string.Empty;
    public string OperatorCode { get; set; } = string.Empty;
    public string? MachineName { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
    /// <summary>
    /// Null until the event is delivered; unsent rows are kept in the database.
    /// </summary>
    public DateTimeOffset? SentAt { get; set; }
}
