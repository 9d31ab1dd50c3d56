namespace TelvoBex.Hosting;

/// <summary>The "Backup" configuration section.</summary>
public sealed class BackupOptions
{
    /// <summary>How many backup packages are kept; at least one always is.</summary>
    public int Keep { get; set; } = 10;
}
