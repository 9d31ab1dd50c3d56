using System.Reflection;

namespace TelvoBex.Hosting;

/// <summary>The agent's own version, as stamped into the assembly at build time.</summary>
public static class AppInfo
{
    /// <summary>The informational version without the source-revision suffix ("+commit").</summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            return plus > 0 ? informational[..plus] : informational;
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
