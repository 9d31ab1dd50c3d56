namespace TelvoBex.Hosting;

public sealed class TelvoBexOptions
{
    public const string SectionName = "TelvoBex";

    /// <summary>
    /// Null lets the consumer choose its own default; service mode fills it under ProgramData.
    /// </summary>
    public string? ProfilesRoot { get; set; }

    /// <summary>Relative paths below are resolved against the content root (repo root in dev).</summary>
    public string DataDirectory { get; set; } = "data";

    /// <summary>
    /// Directory holding the per-database wrapping keys (<c>database-encryption</c>).
    /// </summary>
    public string? MachineKeyDirectory { get; set; }

    /// <summary>
    /// On by default; a null MachineKeyDirectory is left for the consumer to resolve.
    /// </summary>
    public bool EncryptDatabase { get; set; } = true;

    /// <summary>
    /// Lets Arka bind a non-loopback interface for LAN / remote-admin use.
    /// Leave false on a local-only install. Evaluated only when the app starts,
    /// so changing it needs a restart.
    /// </summary>
    public bool AllowNonLoopback { get; set; }
}
