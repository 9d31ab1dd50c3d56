namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>The "Accounting" configuration section.</summary>
public sealed class AccountingOptions
{
    public const string SectionName = "Accounting";

    /// <summary>Seconds between background pulls.</summary>
    public int LinkPollSeconds { get; set; } = 60;
}
