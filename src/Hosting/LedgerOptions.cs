namespace TelvoBex.Hosting;

/// <summary>
/// Outbound unit-ledger mirror settings.
/// <para>
/// <see cref="SecondaryDirectory"/> is typically a cloud-synced folder
/// (OneDrive / Dropbox / iCloud).
/// </para>
/// </summary>
public sealed class LedgerOptions
{
    public const string SectionName = "Ledger";

    public bool Enabled { get; set; } = true;

    public string? SecondaryDirectory { get; set; }

    /// <summary>
    /// Defaults to 4 hours; the unit is hours, fractional values allowed.
    /// </summary>
    public double OfflineGraceHours { get; set; } = 4;
}
