using TelvoBex.Hosting;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// A data set is one program's: its own database, its own signing key, its own certificate. Two set on one folder
/// write each other's, so Accounting refuses the TelvoBex's folders and a TELRADOR program refuses a folder that carries
/// the Accounting marker.
/// </summary>
public static class ProfileDataGuard
{
    /// <summary>Marks a folder as Accounting's own.</summary>
    public const string MarkerFile = "dalronix-accounting.profile";

    /// <summary>Accounting's ledger database file name.</summary>
    public const string AccountingDatabaseFile = "dalronix-accounting.db";

    /// <summary>
    /// Where the TelvoBex keeps its data: its folder under LocalApplicationData, the shared folder under
    /// CommonApplicationData, and a development run's <c>data</c> beside the content root.
    /// </summary>
    public static IReadOnlyList<string> TelradorPlaces(string contentRoot) => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "telvobex"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalroNix"),
        Path.Combine(contentRoot, "data")
    };

    /// <summary>
    /// Only the Accounting profile is checked; a TELRADOR profile returns at once.
    /// </summary>
    public static void Check(AgentProfile profile, string contentRoot, params string[] folders)
    {
        if (!profile.IsAccounting)
            return;

        foreach (var folder in folders)
        {
            var full = Path.GetFullPath(folder);
            foreach (var place in TelradorPlaces(contentRoot))
            {
                // Match on the place itself or anything under it; a sibling whose name only starts
                // with the place does not match.
                if (Same(full, place) || Inside(full, place))
                    throw new InvalidOperationException(
                        $"DalroNix Accounting cannot use '{full}': it is a place of the TelvoBex ('{place}'). " +
                        "Give it its own folder (dalronix-accounting).");
            }
        }
    }

    private static readonly string[] TelradorFiles =
    [
        "telrador.db",
        "pki-metadata.json",
        "ecdsa-private.pem.enc",
        "ecdsa-private.pem",
        "atk-certificate.pem",
        "fiscal-journal.bin",
        "coupon-ledger.sefledger",
        "license.state.enc",
        "recovery.key.enc"
    ];

    /// <summary>
    /// The marker is how a folder says whose it is, so the marker is looked for before
    /// the contents are judged.
    /// </summary>
    public static void Claim(AgentProfile profile, params string[] folders)
    {
        // Paths are made full and de-duplicated, so the same folder given twice is handled once.
        foreach (var folder in folders.Select(Path.GetFullPath).Distinct(StringComparer.Ordinal))
        {
            var ours = File.Exists(Path.Combine(folder, MarkerFile));

            if (!profile.IsAccounting)
            {
                if (ours)
                    throw new InvalidOperationException(
                        $"'{folder}' belongs to DalroNix Accounting; the TelvoBex does not open it.");
                continue;
            }

            // A folder without the marker but holding any TELRADOR file is refused before any marker is
            // written.
            if (!ours && Directory.Exists(folder))
            {
                var telrador = TelradorFiles.FirstOrDefault(f => File.Exists(Path.Combine(folder, f)));
                if (telrador is not null)
                    throw new InvalidOperationException(
                        $"DalroNix Accounting refuses '{folder}': it holds the TELRADOR's '{telrador}' and is not Accounting's own folder.");
            }

            if (!ours)
            {
                Directory.CreateDirectory(folder);
                // Writing the marker claims the folder, so later TELRADOR runs refuse it.
                File.WriteAllText(Path.Combine(folder, MarkerFile), $"DalroNix Accounting{Environment.NewLine}");
            }
        }
    }


    /// <summary>
    /// Windows paths compare case-insensitively; other systems compare case-sensitively.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static bool Inside(string path, string parent)
    {
        var p = Normalize(path);
        var q = Normalize(parent);
        // The separator is added so that "C:\data2" does not count as inside "C:\data".
        return p.StartsWith(q + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private static string Normalize(string p) =>
        Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
