using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>
/// The link settings, stored as a single row. It holds the address of the TELRADOR instance
/// that sales data is read from, the operator code and protected PIN used to sign in
/// there, and how the last pull went.
/// </summary>
public sealed class TelradorLinkSetting
{
    /// <summary>
    /// Defaults to 1 and is never generated, so every save targets the same single row.
    /// </summary>
    public int Id { get; set; } = 1;
    public string? TelradorUrl { get; set; }
    public string? OperatorCode { get; set; }

    /// <summary>The TELRADOR operator PIN in protected form.</summary>
    public string? PinProtected { get; set; }

    /// <summary>When a pull from <see cref="TelradorUrl"/> last succeeded.</summary>
    public DateTimeOffset? LastSyncAt { get; set; }

    /// <summary>
    /// Set on every pull, successful or not, unlike LastSyncAt.
    /// </summary>
    public DateTimeOffset? LastAttemptAt { get; set; }

    /// <summary>The last pull's failure in the operator's language.</summary>
    public string? LastError { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
}
