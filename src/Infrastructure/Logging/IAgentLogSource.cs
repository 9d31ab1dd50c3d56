namespace TelvoBex.Infrastructure.Logging;

/// <summary>Reads a bounded slice of the agent's own log.</summary>
public interface IAgentLogSource
{
    /// <summary>Reads lines whose timestamp falls within [from, to], returning at most <paramref name="maxChars"/> characters.</summary>
    Task<string> ReadWindowAsync(DateTimeOffset from, DateTimeOffset to, int maxChars, CancellationToken ct = default);
}
