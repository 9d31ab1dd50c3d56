namespace TelvoBex.Domain.Entities;

/// <summary>
/// Till settings (a single row).
/// </summary>
public class TillSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Which payment methods are active in the cash register (CSV).</summary>
    public string EnabledPaymentMethods { get; set; } = "Cash,CreditCard";

    /// <summary>UI language. Default Albanian.</summary>
    public string UiLanguage { get; set; } = "sq";

    /// <summary>
    /// Serialized JSON; null means nothing has been stored.
    /// </summary>
    public string? RoleAccessJson { get; set; }

    public string? PermissionsJson { get; set; }

    /// <summary>Hash of the ATK audit password.</summary>
    public string? AtkAuditPasswordHash { get; set; }

    /// <summary>Printer queue.</summary>
    public string? PrinterQueue { get; set; }

    /// <summary>Paper width in mm.</summary>
    public int? PrinterPaperMm { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
