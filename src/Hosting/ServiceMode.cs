/*
 * Prepares the agent to run as a Windows service. Service mode is on when the --service switch is
 * passed or when the process is hosted as a Windows service. In that mode, Options strips the
 * switch and sets the content root to the executable's directory. Configure then sets defaults for
 * the data, key and profile directories under the machine-wide application-data folder, layers
 * service.env over them, drops any key the real environment already sets, and registers the
 * Windows service lifetime.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace TelvoBex.Hosting;

/// <summary>
/// Detects the installed Windows service host and applies its configuration defaults.
/// </summary>
public static class ServiceMode
{
    public const string ServiceName = "DalroNixAgent";
    public const string Switch = "--service";
    public const string EnvFileName = "service.env";

    public static bool IsActive(string[] args) =>
        args.Contains(Switch, StringComparer.OrdinalIgnoreCase)
        || WindowsServiceHelpers.IsWindowsService();

    /// <summary>
    /// Outside service mode the arguments pass through unchanged and the default content root and
    /// environment apply; in service mode the environment is "Packaged" unless
    /// ASPNETCORE_ENVIRONMENT is set.
    /// </summary>
    public static WebApplicationOptions Options(string[] args) => IsActive(args)
        ? new WebApplicationOptions
        {
            Args = [.. args.Where(a => !string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase))],
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Packaged"
        }
        : new WebApplicationOptions { Args = args };

    public static void Configure(WebApplicationBuilder builder)
    {
        // Checks the process's own command line, because the builder's arguments have had the
        // switch removed by Options.
        if (!IsActive(Environment.GetCommandLineArgs()))
            return;

        // The folder name depends on whether the configured profile is the accounting one.
        var machineData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AgentProfile.FromConfiguration(builder.Configuration).IsAccounting ? "DalroNix Accounting" : "DalroNix");

        var defaults = new Dictionary<string, string>
        {
            ["TelvoBex:DataDirectory"] = Path.Combine(machineData, "agent-data"),
            ["TelvoBex:MachineKeyDirectory"] = Path.Combine(machineData, "machine-keys"),
            ["TelvoBex:ProfilesRoot"] = Path.Combine(machineData, "profiles")
        };
        foreach (var (key, value) in ReadEnvFile(Path.Combine(AppContext.BaseDirectory, EnvFileName)))
            defaults[key] = value;

        // The in-memory source is added after the existing ones and so takes precedence over them,
        // environment variables included. Filtering first means a value set in the environment,
        // for example TelvoBex__DataDirectory, stays in force over the default or env-file value.
        var overrides = ServiceDefaults(defaults, key => Environment.GetEnvironmentVariable(key));
        if (overrides.Count > 0)
            builder.Configuration.AddInMemoryCollection(overrides);

        builder.Host.UseWindowsService(options => options.ServiceName = ServiceName);
    }

    /// <summary>
    /// Values from service.env, minus anything already set in the real
    /// environment (looked up with "__" in place of ":"), so the environment
    /// takes precedence over the env file.
    /// </summary>
    public static Dictionary<string, string> ServiceDefaults(
        IReadOnlyDictionary<string, string> defaults,
        Func<string, string?> environment) =>
        defaults.Where(kv => string.IsNullOrWhiteSpace(environment(kv.Key.Replace(":", "__"))))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    public static IEnumerable<(string, string)> ReadEnvFile(string path)
    {
        if (!File.Exists(path))
            yield break;

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            var eq = line.IndexOf('=');
            if (eq <= 0)
                continue;

            // Example: the line TelvoBex__DataDirectory = "agent-data" gives the key
            // TelvoBex:DataDirectory and the value agent-data; blank lines, # comments and lines
            // with no key before "=" are skipped.
            var key = line[..eq].Trim().Replace("__", ":");
            var value = line[(eq + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = value[1..^1];
            yield return (key, value);
        }
    }
}
