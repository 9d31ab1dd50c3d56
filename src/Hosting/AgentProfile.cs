namespace TelvoBex.Hosting;

/// <summary>
/// The agent profile chosen by configuration (<c>TelvoBex:Profile</c>: Full, Telrador or Accounting).
/// It decides which feature sets are registered and mapped, where the data lives and which modules exist.
/// </summary>
public sealed class AgentProfile
{
    /// <summary>The configuration key holding the profile name; absent or blank means Full.</summary>
    public const string ConfigurationKey = TelvoBexOptions.SectionName + ":Profile";

    public static AgentProfile Full { get; } = new(AgentProfileKind.Full);

    /// <summary>The modules the accounting edition always has: they come from its profile, not from a grant.</summary>
    public static IEnumerable<string> AccountingModules { get; } =
        ["partners", "purchases", "stock", "sales-invoices", "books", "ocr"];

    /// <summary>
    /// The TELRADOR build keeps no stock (no stock-from-coupons loop, no stock links) and no local OCR,
    /// so those modules stay off there even when a grant lists them.
    /// </summary>
    private static readonly HashSet<string> TelradorForcedOff = new(StringComparer.Ordinal) { "stock", "ocr" };

    private AgentProfile(AgentProfileKind kind) => Kind = kind;

    public AgentProfileKind Kind { get; }

    public bool IsFull => Kind == AgentProfileKind.Full;
    public bool IsTelrador => Kind == AgentProfileKind.Telrador;
    public bool IsAccounting => Kind == AgentProfileKind.Accounting;

    /// <summary>The program name shown in the status payloads.</summary>
    public string Name => Kind switch
    {
        AgentProfileKind.Telrador => "DalroNix TELRADOR",
        AgentProfileKind.Accounting => "DalroNix Accounting",
        _ => "TelvoBex"
    };

    /// <summary>The service name of the program.</summary>
    public string ServiceName => IsAccounting ? "DalroNixAccounting" : ServiceMode.ServiceName;

    /// <summary>The per-profile folder under LocalApplicationData.</summary>
    public string FolderName => IsAccounting ? "dalronix-accounting" : "telvobex";

    public bool IsModuleForcedOff(string moduleKey) => IsTelrador && TelradorForcedOff.Contains(moduleKey);

    public static AgentProfile FromConfiguration(IConfiguration configuration)
    {
        var value = configuration[ConfigurationKey];
        if (string.IsNullOrWhiteSpace(value))
            return Full;
        if (!Enum.TryParse<AgentProfileKind>(value.Trim(), ignoreCase: true, out var kind) || !Enum.IsDefined(kind))
            throw new InvalidOperationException(
                $"Profili '{value}' në {ConfigurationKey} nuk njihet. Vlerat e lejuara: Full, Telrador, Accounting.");
        return kind == AgentProfileKind.Full ? Full : new AgentProfile(kind);
    }
}
