namespace TelvoBex.Atk;

/// <summary>
/// ATK (SIATK) client settings, section "Atk". BaseUrl must be HTTPS unless it is loopback.
/// </summary>
public sealed class AtkOptions
{
    public const string SectionName = "Atk";

    public AtkEnvironment Environment { get; set; } = AtkEnvironment.Test;

    public string BaseUrl { get; set; } = string.Empty;

    public int TimeoutSeconds { get; set; } = 30;
}
