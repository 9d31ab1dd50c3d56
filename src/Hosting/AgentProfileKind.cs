namespace TelvoBex.Hosting;

/// <summary>The agent profile — selects the feature set.</summary>
public enum AgentProfileKind
{
    /// <summary>The full agent.</summary>
    Full,
    /// <summary>TELRADOR only.</summary>
    Telrador,
    /// <summary>Accounting only.</summary>
    Accounting
}
