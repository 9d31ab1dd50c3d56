/*
 * Keeps the fiscal signing key, its certificate, device metadata and a pending cloud link as files
 * in the data directory, with the private key, the device API key and the pending link sealed
 * through the at-rest protector. Every public member that touches these files runs under one lock,
 * and each helper ending in "Unlocked" relies on its caller already holding it. Key and metadata
 * reads first run an upgrade pass that turns plaintext files from older installs into sealed form.
 * PEM text goes through NormalizePem on both write and read, so what is stored and what is
 * returned carry no surrounding whitespace.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Infrastructure.Signing;

/// <summary>
/// File-backed PKI store (<c>data/fiscal-key.pem</c>, <c>fiscal-cert.pem</c>, <c>pki-metadata.json</c>).
/// Uses PEM file delivery without external HSM dependencies.
/// </summary>
public sealed class FileFiscalKeyStore(
    LocalDataDirectory paths,
    IDataAtRestProtector protector,
    ILogger<FileFiscalKeyStore>? logger = null) : IFiscalKeyStore
{
    /// <summary>
    /// Files are written without a byte order mark so they begin with the PEM or JSON text itself;
    /// NormalizePem still strips a leading mark from files written by other tools.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// A single gate serialises the file work of this instance, which is what lets the Unlocked
    /// helpers call each other without taking it again.
    /// </summary>
    private readonly object _gate = new();
    private readonly LocalDataDirectory _paths = paths;
    private readonly IDataAtRestProtector _protector = protector;
    private readonly ILogger<FileFiscalKeyStore>? _logger = logger;

    /// <summary>
    /// Prefers the sealed file and falls back to the legacy plaintext path, so it still returns the
    /// legacy path when neither file exists.
    /// </summary>
    public string PrivateKeyPath =>
        File.Exists(_paths.PrivateKeyEncPath) ? _paths.PrivateKeyEncPath : _paths.PrivateKeyLegacyPath;
    public string CertificatePath => _paths.CertificatePath;
    public string MetadataPath => _paths.MetadataPath;
    /// <summary>
    /// A plaintext key that has not been migrated yet still counts as present.
    /// </summary>
    public bool HasPrivateKey => File.Exists(_paths.PrivateKeyEncPath) || File.Exists(_paths.PrivateKeyLegacyPath);
    public bool HasCertificate => File.Exists(_paths.CertificatePath);

    /// <summary>
    /// Returns true only when a new key was generated; an existing key in either form yields false
    /// once migration and the metadata upgrade have run.
    /// </summary>
    public bool EnsureCreated()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            // Migration runs before the existence check, so a legacy key gets sealed here rather
            // than replaced by a freshly generated one.
            MigrateLegacyPrivateKeyUnlocked();
            ProtectMetadataApiKeyUnlocked();
            if (File.Exists(_paths.PrivateKeyEncPath) || File.Exists(_paths.PrivateKeyLegacyPath))
                return false;

            GenerateAndSavePrivateKeyUnlocked();
            return true;
        }
    }

    /// <summary>
    /// Generates unconditionally, so any key already enrolled is overwritten in the sealed file and
    /// the new PEM is returned.
    /// </summary>
    public string GenerateAndSavePrivateKey()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            return GenerateAndSavePrivateKeyUnlocked();
        }
    }

    public string ReadPrivateKeyPem()
    {
        lock (_gate)
        {
            // After migration only the sealed path is read, so a legacy-only install is served
            // from its newly sealed copy; anything Unprotect throws reaches the caller.
            MigrateLegacyPrivateKeyUnlocked();
            if (!File.Exists(_paths.PrivateKeyEncPath))
                throw new InvalidOperationException($"Fiscal private key not found at '{_paths.PrivateKeyEncPath}'. Complete PKI onboarding first.");

            var sealedBytes = File.ReadAllBytes(_paths.PrivateKeyEncPath);
            return NormalizePem(Encoding.UTF8.GetString(_protector.Unprotect(sealedBytes)));
        }
    }

    public void SavePrivateKeyPem(string pem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pem);
        lock (_gate)
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            WriteEncryptedPrivateKeyUnlocked(NormalizePem(pem));
        }
    }

    public string? ReadCertificatePem()
    {
        lock (_gate)
        {
            // A missing certificate yields null instead of the exception a missing private key
            // raises.
            if (!File.Exists(_paths.CertificatePath))
                return null;

            return NormalizePem(File.ReadAllText(_paths.CertificatePath, Utf8NoBom));
        }
    }

    public void SaveCertificatePem(string pem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pem);
        lock (_gate)
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            // The certificate is kept as plaintext PEM with a trailing newline, which NormalizePem
            // trims off again on read.
            File.WriteAllText(_paths.CertificatePath, NormalizePem(pem) + Environment.NewLine, Utf8NoBom);
            DataDirectoryPermissions.TryLockFile(_paths.CertificatePath, _logger);
        }
    }

    public PkiMetadata? ReadMetadata()
    {
        lock (_gate)
        {
            // The upgrade pass may rewrite the file before it is read again here; the returned
            // copy carries the unsealed API key while the file keeps the sealed value.
            ProtectMetadataApiKeyUnlocked();
            if (!File.Exists(_paths.MetadataPath))
                return null;

            var stored = JsonSerializer.Deserialize<PkiMetadata>(File.ReadAllText(_paths.MetadataPath, Utf8NoBom), JsonOptions);
            return RevealApiKey(stored);
        }
    }

    public void SaveMetadata(PkiMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        lock (_gate)
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            // HideApiKey skips values that are already sealed, so metadata from ReadMetadata
            // (unsealed) is sealed again and sealed input is not sealed twice.
            var toWrite = HideApiKey(metadata);
            var json = JsonSerializer.Serialize(toWrite, JsonOptions);
            File.WriteAllText(_paths.MetadataPath, json + Environment.NewLine, Utf8NoBom);
            DataDirectoryPermissions.TryLockFile(_paths.MetadataPath, _logger);
        }
    }

    public void SavePendingCloudLink(PendingCloudLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentException.ThrowIfNullOrWhiteSpace(link.DeviceApiKey);
        lock (_gate)
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            var json = JsonSerializer.Serialize(link, JsonOptions);
            // The whole link, not just its API key, is serialised and sealed as one string.
            File.WriteAllText(_paths.PendingCloudLinkPath, _protector.ProtectString(json), Utf8NoBom);
            DataDirectoryPermissions.TryLockFile(_paths.PendingCloudLinkPath, _logger);
        }
    }

    public PendingCloudLink? ReadPendingCloudLink()
    {
        lock (_gate)
        {
            if (!File.Exists(_paths.PendingCloudLinkPath))
                return null;

            try
            {
                // Trimming drops newlines an editor may have added before the text is unsealed.
                var sealed_ = File.ReadAllText(_paths.PendingCloudLinkPath, Utf8NoBom).Trim();
                var json = _protector.UnprotectString(sealed_);
                return JsonSerializer.Deserialize<PendingCloudLink>(json, JsonOptions);
            }
            catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException)
            {
                // An unreadable file is treated as absent but left on disk until it is overwritten
                // or ClearPendingCloudLink removes it.
                _logger?.LogWarning(ex, "Ignoring unreadable {Path}", _paths.PendingCloudLinkPath);
                return null;
            }
        }
    }

    public void ClearPendingCloudLink()
    {
        lock (_gate)
        {
            if (File.Exists(_paths.PendingCloudLinkPath))
                File.Delete(_paths.PendingCloudLinkPath);
        }
    }

    private string GenerateAndSavePrivateKeyUnlocked()
    {
        // Same P-256 curve as FiscalPki.CreatePrivateKey, so keys made here and there can sign the
        // same CSRs.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = NormalizePem(ecdsa.ExportPkcs8PrivateKeyPem());
        WriteEncryptedPrivateKeyUnlocked(pem);
        return pem;
    }

    /// <summary>
    /// Writes the private key sealed under <see cref="IDataAtRestProtector"/>, and removes any
    /// plaintext predecessor so a stolen USB of <c>data/</c> never holds a usable TELRADOR signing key.
    /// </summary>
    private void WriteEncryptedPrivateKeyUnlocked(string pem)
    {
        // The sealed file is written before the plaintext one is removed, so a failure while
        // sealing or writing leaves the legacy copy in place instead of losing the key.
        var sealed_ = _protector.Protect(Encoding.UTF8.GetBytes(pem));
        File.WriteAllBytes(_paths.PrivateKeyEncPath, sealed_);
        DataDirectoryPermissions.TryLockFile(_paths.PrivateKeyEncPath, _logger);

        if (File.Exists(_paths.PrivateKeyLegacyPath))
        {
            SecureFile.OverwriteAndDelete(_paths.PrivateKeyLegacyPath);
            _logger?.LogWarning("Removed plaintext fiscal private key at {Path}", _paths.PrivateKeyLegacyPath);
        }
    }

    /// <summary>
    /// One-time upgrade for installs that predate at-rest encryption, otherwise re-signing after an
    /// upgrade would wipe out an enrolled key and silently break fiscalization.
    /// </summary>
    private void MigrateLegacyPrivateKeyUnlocked()
    {
        // Runs only when the sealed file is missing and the legacy one exists; when both exist the
        // legacy file stays until the next key write removes it.
        if (File.Exists(_paths.PrivateKeyEncPath) || !File.Exists(_paths.PrivateKeyLegacyPath))
            return;

        var pem = NormalizePem(File.ReadAllText(_paths.PrivateKeyLegacyPath, Utf8NoBom));
        WriteEncryptedPrivateKeyUnlocked(pem);
        _logger?.LogWarning("Migrated plaintext fiscal private key to {Enc}. A USB copy of data/ is no longer enough to steal the key.", _paths.PrivateKeyEncPath);
    }

    /// <summary>
    /// Rewrites an older plaintext <c>pki-metadata.json</c> with its device API key sealed. The
    /// metadata file is only ever read here, so this pass covers every install without caring whether
    /// the metadata or the private key was written first.
    /// </summary>
    private void ProtectMetadataApiKeyUnlocked()
    {
        if (!File.Exists(_paths.MetadataPath))
            return;

        var stored = JsonSerializer.Deserialize<PkiMetadata>(File.ReadAllText(_paths.MetadataPath, Utf8NoBom), JsonOptions);

        if (stored is null)
            return;

        // Empty or already sealed keys leave the file untouched, so each plaintext value is
        // rewritten once.
        if (string.IsNullOrEmpty(stored.CloudDeviceApiKey) || _protector.IsProtectedString(stored.CloudDeviceApiKey))
            return;

        var sealed_ = HideApiKey(stored);
        File.WriteAllText(_paths.MetadataPath, JsonSerializer.Serialize(sealed_, JsonOptions) + Environment.NewLine, Utf8NoBom);
        DataDirectoryPermissions.TryLockFile(_paths.MetadataPath, _logger);
        _logger?.LogWarning("Encrypted CloudDeviceApiKey in {Path}", _paths.MetadataPath);
    }

    /// <summary>
    /// Seals only the device API key. Every other metadata field is a device ID, serial number or URL,
    /// none of which are secret enough to justify an encrypted document that would stop an on-site
    /// technician reading them off the USB.
    /// </summary>
    private PkiMetadata HideApiKey(PkiMetadata metadata)
    {
        if (string.IsNullOrEmpty(metadata.CloudDeviceApiKey) || _protector.IsProtectedString(metadata.CloudDeviceApiKey))
            return metadata;

        // The with-expression builds a copy, so the caller's metadata object keeps its plaintext
        // key.
        return metadata with { CloudDeviceApiKey = _protector.ProtectString(metadata.CloudDeviceApiKey) };
    }

    /// <summary>
    /// Returns a copy whose API key is usable by callers, without rewriting the file.
    /// </summary>
    private PkiMetadata? RevealApiKey(PkiMetadata? metadata)
    {
        if (metadata is null || string.IsNullOrEmpty(metadata.CloudDeviceApiKey))
            return metadata;

        // A plaintext key is returned unchanged, which covers a value that is not sealed when this
        // runs.
        if (!_protector.IsProtectedString(metadata.CloudDeviceApiKey))
            return metadata;

        return metadata with { CloudDeviceApiKey = _protector.UnprotectString(metadata.CloudDeviceApiKey) };
    }

    private static string NormalizePem(string pem) => pem.Trim().TrimStart('\uFEFF');
}
