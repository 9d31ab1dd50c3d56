/*
 * Packs named files plus a manifest into one encrypted byte package and reads it back. Pack writes
 * manifest.json and the files into an in-memory zip, seals it with TelradorEnvelope under a key
 * derived from the recovery key, and prefixes a magic tag and a version byte; Unpack checks that
 * header, opens the envelope with the same derivation and rebuilds the file map. The two share the
 * header constants, HKDF info and derivation, so changing any of them makes earlier packages
 * unreadable.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelvoBex.Infrastructure.Security;

public sealed class TelradorBackupManifest
{
    public int V { get; set; } = 1;
    public string CreatedAt { get; set; } = "";
    public ulong CouponNumber { get; set; }
    public int CouponCount { get; set; }
    /// <summary>The NUI the backup was taken for.</summary>
    public string? Nuikf { get; set; }
    /// <summary>The build the backup was taken with.</summary>
    public string? AppVersion { get; set; }
}

/// <summary>
/// Portable .sefbackup package: local POS state, encrypted with a recovery key.
/// </summary>
public static class TelradorBackupCodec
{
    public const string FileExtension = ".sefbackup";
    /// <summary>
    /// Written as the fifth byte of the package; Unpack rejects any other value.
    /// </summary>
    private const byte Version = 1;
    /// <summary>
    /// The package is laid out as "SEFB", then a version byte, then the TelradorEnvelope sealed zip.
    /// </summary>
    private static readonly byte[] HkdfInfo = "telvobex/backup/v1"u8.ToArray();
    private static ReadOnlySpan<byte> Magic => "SEFB"u8;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static byte[] Pack(
        IReadOnlyDictionary<string, byte[]> files,
        TelradorBackupManifest manifest,
        string recoveryKey)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(manifest);
        if (string.IsNullOrWhiteSpace(recoveryKey))
            throw new ArgumentException("Recovery key is required to encrypt a backup.", nameof(recoveryKey));

        using var zipStream = new MemoryStream();
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The manifest goes in first, and any caller file named manifest.json in any letter
            // case is skipped below, so the package holds exactly one manifest.
            WriteEntry(zip, "manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, Json));

            // Ordinal ordering makes the entry order independent of how the dictionary enumerates.
            foreach (var kvp in files.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                if (string.Equals(kvp.Key, "manifest.json", StringComparison.OrdinalIgnoreCase))
                    continue;

                WriteEntry(zip, kvp.Key, kvp.Value);
            }
        }

        var plaintext = zipStream.ToArray();
        var kek = DeriveKey(recoveryKey);
        var sealed_ = TelradorEnvelope.Seal(kek, plaintext);

        // For a 1,000-byte envelope the output is 4 + 1 + 1,000 = 1,005 bytes: magic at 0–3,
        // version at 4, envelope from 5.
        var output = new byte[Magic.Length + 1 + sealed_.Length];
        Magic.CopyTo(output);
        output[Magic.Length] = Version;
        sealed_.CopyTo(output.AsSpan(Magic.Length + 1));
        return output;
    }

    public static (TelradorBackupManifest Manifest, Dictionary<string, byte[]> Files) Unpack(
        ReadOnlySpan<byte> package,
        string recoveryKey)
    {
        if (string.IsNullOrWhiteSpace(recoveryKey))
            throw new ArgumentException("Recovery key is required to open a backup.", nameof(recoveryKey));

        // Anything under 4 + 1 + 32 = 37 bytes is rejected before any key is derived.
        if (package.Length < Magic.Length + 1 + 32)
            throw new CryptographicException("Backup file is truncated.");

        var magic = package[..Magic.Length];
        if (!magic.SequenceEqual(Magic))
            throw new CryptographicException("Not an DalroNix backup.");

        var version = package[Magic.Length];
        if (version != Version)
            throw new CryptographicException($"Unsupported backup version {version}.");

        var kek = DeriveKey(recoveryKey);
        byte[] plaintext;
        // Every CryptographicException from opening is replaced by one message, so callers cannot
        // tell the causes apart.
        try
        {
            plaintext = TelradorEnvelope.Open(kek, package[(Magic.Length + 1)..]);
        }
        catch (CryptographicException)
        {
            throw new CryptographicException("Recovery key e pasaktë ose skedari nuk është kopje rezervë e vlefshme.");
        }
        using var zipStream = new MemoryStream(plaintext, writable: false);
        using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);

        // Names match case-insensitively, so "Manifest.JSON" satisfies the lookup below, and two
        // entries differing only in case or slash direction leave only the later one.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            // Entries whose name and full name are both blank are skipped.
            if (string.IsNullOrWhiteSpace(entry.Name) && string.IsNullOrWhiteSpace(entry.FullName))
                continue;

            using var es = entry.Open();
            using var ms = new MemoryStream();
            es.CopyTo(ms);
            files[entry.FullName.Replace('\\', '/')] = ms.ToArray();
        }

        if (!files.TryGetValue("manifest.json", out var manifestBytes))
            throw new InvalidDataException("Backup is missing manifest.json.");

        var manifest = JsonSerializer.Deserialize<TelradorBackupManifest>(manifestBytes, Json)
            ?? throw new InvalidDataException("Backup manifest is invalid.");

        // The manifest is returned on its own, so the map holds only the packed files.
        files.Remove("manifest.json");
        return (manifest, files);
    }

    /// <summary>
    /// Checks only the four magic bytes, not the version or envelope, so true means Unpack is worth
    /// trying, not that it will succeed.
    /// </summary>
    public static bool LooksLikeBackup(ReadOnlySpan<byte> package)
        => package.Length >= Magic.Length && package[..Magic.Length].SequenceEqual(Magic);

    /// <summary>
    /// Trim makes " key " and "key" derive the same 32 bytes; with no salt given, a recovery key
    /// yields the same key on every call.
    /// </summary>
    private static byte[] DeriveKey(string recoveryKey)
        => HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(recoveryKey.Trim()),
            outputLength: 32,
            info: HkdfInfo);

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        // Backslashes become forward slashes, matching what Unpack does to names.
        var entry = zip.CreateEntry(name.Replace('\\', '/'), CompressionLevel.SmallestSize);
        using var es = entry.Open();
        es.Write(bytes);
    }
}
