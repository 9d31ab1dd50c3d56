namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Vendos ku ruhet gjendja e agjentit — e ndarë prej kodit të aplikacionit.
/// </summary>
public sealed class LocalDataDirectory
{
    /// <param name="dataDirectory">Rrënja e të dhënave dhe eksporteve.</param>
    /// <param name="machineKeyDirectory">Direktoria e çelësave të pajisjes.</param>
    /// <param name="databasePath">
    /// Skedari i bazës. <c>null</c> = <c>telrador.db</c> brenda direktorisë së të dhënave.
    /// </param>
    public LocalDataDirectory(string dataDirectory, string machineKeyDirectory,
                              string? databasePath = null)
    {
        // Keeps the caller's string unnormalised, so a relative root stays relative here while
        // every other path below is absolute.
        ConfiguredDataDirectory = dataDirectory;

        DataDirectory       = Path.GetFullPath(dataDirectory);
        MachineKeyDirectory = Path.GetFullPath(machineKeyDirectory);
        // A relative databasePath is resolved against the process working directory, not against
        // DataDirectory.
        DatabasePath        = Path.GetFullPath(databasePath
                                                ?? Path.Combine(DataDirectory, "telrador.db"));

        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(MachineKeyDirectory);
        // The database may sit outside DataDirectory, so its own parent folder is created too.
        // GetFullPath always yields a path with a parent, so the null-forgiving operator holds.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
    }

    /// <summary>Rrënja e të dhënave siç u dha (para normalizimit).</summary>
    public string ConfiguredDataDirectory { get; }

    public string DataDirectory { get; }
    public string MachineKeyDirectory { get; }
    public string DatabasePath { get; }

    /// <summary>
    /// These paths are recomputed on each read and nothing is created on disk; callers must check
    /// the file exists.
    /// </summary>
    public string PrivateKeyEncPath => Path.Combine(DataDirectory, "ecdsa-private.pem.enc");
    public string PrivateKeyLegacyPath => Path.Combine(DataDirectory, "ecdsa-private.pem");
    public string CertificatePath => Path.Combine(DataDirectory, "atk-certificate.pem");
    public string MetadataPath => Path.Combine(DataDirectory, "pki-metadata.json");

    /// <summary>Gjendja e licencës.</summary>
    public string LicenseStatePath => Path.Combine(DataDirectory, "license.state.enc");

    /// <summary>Modulet e lejuara për këtë instalim.</summary>
    public string ModuleGrantPath => Path.Combine(DataDirectory, "modules.grant.enc");

    /// <summary>Lidhja me cloud-in që ende nuk është dërguar.</summary>
    public string PendingCloudLinkPath => Path.Combine(DataDirectory, "cloud-link.pending.enc");

    /// <summary>Çelësi i rikuperimit (i enkriptuar).</summary>
    public string RecoveryKeyEncPath => Path.Combine(DataDirectory, "recovery.key.enc");

    /// <summary>Çelësi i rikuperimit në formatin e vjetër.</summary>
    public string RecoveryKeyLegacyPath => Path.Combine(DataDirectory, "recovery.key");

    /// <summary>Logo e biznesit.</summary>
    public string BusinessLogoPath => Path.Combine(DataDirectory, "business-logo.png");

    /// <summary>Fotot e artikujve.</summary>
    public string ArticleImagesDirectory => Path.Combine(DataDirectory, "images", "articles");

    /// <summary>Modelet AI.</summary>
    public string ModelsDirectory => Path.Combine(DataDirectory, "models");

    /// <summary>Kopja e udhëzimit të rikuperimit, nën direktorinë e çelësave.</summary>
    public string RecoveryInstallBackupPath =>
        Path.Combine(MachineKeyDirectory, "RECOVERY-KEY-SAVE-THIS.txt");

    /// <summary>
    /// The machine key file sits under MachineKeyDirectory, apart from the data root, so copying
    /// DataDirectory alone does not carry it along.
    /// </summary>
    public string MachineKekPath => Path.Combine(MachineKeyDirectory, "machine-kek.bin");

    /// <summary>Ditari fiskal, nën direktorinë e çelësave.</summary>
    public string FiscalJournalPath => Path.Combine(MachineKeyDirectory, "fiscal-journal.bin");

    /// <summary>
    /// Same file name as FiscalJournalPath but under DataDirectory; the two differ only when the
    /// two roots differ.
    /// </summary>
    public string FiscalJournalMirrorPath => Path.Combine(DataDirectory, "fiscal-journal.bin");

    /// <summary>Kopjet rezervë, nën <see cref="MachineKeyDirectory"/>.</summary>
    public string BackupsDirectory => Path.Combine(MachineKeyDirectory, "backups");

    /// <summary>
    /// Regjistri i kuponëve — nën <see cref="MachineKeyDirectory"/>, jashtë
    /// <see cref="DataDirectory"/>.
    /// </summary>
    public string CouponLedgerPath => Path.Combine(
        MachineKeyDirectory, "coupon-ledger" + CouponLedgerExtension);

    /// <summary>Prapashtesa e skedarit të regjistrit të kuponëve.</summary>
    public const string CouponLedgerExtension = ".sefledger";

    /// <summary>
    /// Kthen shtegun absolut; shtegun relativ e lidh me rrënjën e aplikacionit,
    /// vlera bosh merr <paramref name="fallbackRelative"/>.
    /// </summary>
    public static string Resolve(string? relativeOrAbsolute, string contentRoot, string fallbackRelative)
    {
        // Null, empty or whitespace input falls back; anything else is trimmed before the rooted
        // check, so " C:\x " counts as absolute.
        var raw = string.IsNullOrWhiteSpace(relativeOrAbsolute)
            ? fallbackRelative
            : relativeOrAbsolute.Trim();

        // A rooted fallbackRelative is also taken as absolute, and ".." segments are collapsed by
        // GetFullPath, so the result can land outside contentRoot.
        return Path.IsPathRooted(raw)
            ? Path.GetFullPath(raw)
            : Path.GetFullPath(Path.Combine(contentRoot, raw));
    }

    /// <summary>
    /// Kthen shtegun absolut të bazës; pranon edhe formën <c>Data Source=...</c>.
    /// </summary>
    public static string ResolveDatabasePath(string configured, string contentRoot)
    {
        // Throws on a null configured value; unlike Resolve there is no fallback, and an empty
        // string resolves to contentRoot itself.
        var trimmed = configured.Trim();
        // Only a leading "Data Source=" is stripped, ignoring case; other connection-string keys
        // are left in the path text.
        if (trimmed.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed["Data Source=".Length..].Trim();

        return Path.IsPathRooted(trimmed)
            ? Path.GetFullPath(trimmed)
            : Path.GetFullPath(Path.Combine(contentRoot, trimmed));
    }
}
