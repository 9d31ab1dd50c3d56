namespace TelvoBex.Hosting;

/// <summary>
/// The "Demo" configuration section: the ATK test taxpayer a demo till is provisioned for.
/// A zero NUI, branch or application id (or a blank fiscalization number) means no demo is configured.
/// </summary>
public sealed class DemoOptions
{
    public ulong Nui { get; set; }

    public string FiscalizationNo { get; set; } = "";

    public ulong BranchId { get; set; }

    public ulong PosId { get; set; }

    public ulong ApplicationId { get; set; }
}
