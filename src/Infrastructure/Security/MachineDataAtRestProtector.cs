using System.Security.Cryptography;
using System.Text;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Protects POS data at rest (SQLite, PKI metadata, coupon ledger) with AES-GCM using
/// a machine-local key-encryption key. On Windows the KEK is DPAPI-wrapped (bound to
/// this Windows account/machine); elsewhere a permission-locked random KEK file is used.
/// </summary>
public sealed class MachineDataAtRestProtector : IDataAtRestProtector
{
    // One key domain per program: each names its own DPAPI entropy and HKDF info, so a TELRADOR and an
    // Accounting database do not share keys even when they sit on the same machine.
    private static readonly byte[] TelradorDpapiEntropy = Encoding.UTF8.GetBytes("e-fiskalizimi/telvobex/v1");
    /// <summary>
    /// The HKDF info differs per profile, so the same KEK yields different SQLCipher keys for TELRADOR
    /// and Accounting.
    /// </summary>
    private static readonly byte[] TelradorSqlCipherInfo = "telvobex/sqlcipher/v1"u8.ToArray();
    private static readonly byte[] AccountingDpapiEntropy = Encoding.UTF8.GetBytes("e-fiskalizimi/dalronix-accounting/v1");
    private static readonly byte[] AccountingSqlCipherInfo = "dalronix-accounting/sqlcipher/v1"u8.ToArray();
    private static ReadOnlySpan<byte> DpapiMagic => "DPAPI1"u8;
    private static ReadOnlySpan<byte> RawMagic => "RAWK01"u8;

    // Chosen from the profile.
    private readonly byte[] DpapiEntropy;
    /// <summary>
    /// Both fields are set once in the constructor, before LoadOrCreateKek, which reads
    /// DpapiEntropy.
    /// </summary>
    private readonly byte[] SqlCipherInfo;

    private readonly byte[] _kek;
    private readonly ILogger<MachineDataAtRestProtector>? _logger;

    public MachineDataAtRestProtector(LocalDataDirectory paths, ILogger<MachineDataAtRestProtector>? logger = null, AgentProfile? profile = null)
    {
        _logger = logger;
        var accounting = profile is { IsAccounting: true };
        DpapiEntropy = accounting ? AccountingDpapiEntropy : TelradorDpapiEntropy;
        SqlCipherInfo = accounting ? AccountingSqlCipherInfo : TelradorSqlCipherInfo;
        // The key directory must exist before the KEK file can be written to it.
        Directory.CreateDirectory(paths.MachineKeyDirectory);
        DataDirectoryPermissions.TryLockDirectory(paths.MachineKeyDirectory, logger);
        _kek = LoadOrCreateKek(paths.MachineKekPath);
        // The file is locked again on every start, not only when it is first created.
        DataDirectoryPermissions.TryLockFile(paths.MachineKekPath, logger);
    }

    public string ProtectString(string plaintext)
        => TelradorEnvelope.SealToString(_kek, plaintext);

    public string UnprotectString(string protectedPayload)
        => TelradorEnvelope.OpenFromString(_kek, protectedPayload);

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
        => TelradorEnvelope.Seal(_kek, plaintext);

    public byte[] Unprotect(ReadOnlySpan<byte> protectedPayload)
        => TelradorEnvelope.Open(_kek, protectedPayload);

    public bool IsProtectedString(string value) =>
        TelradorEnvelope.IsProtectedString(value);

    /// <summary>
    /// Each call re-derives the same 32-byte key from the KEK; nothing is cached.
    /// </summary>
    public byte[] GetSqlCipherKey()
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, _kek, 32, info: SqlCipherInfo);

    private byte[] LoadOrCreateKek(string path)
    {
        // A denied file throws rather than being overwritten, because a new KEK would leave
        // existing encrypted files unreadable.
        var probe = DataFileAccess.Probe(path, write: false);
        if (probe == DataFileState.Usable)
            return UnwrapKek(File.ReadAllBytes(path));

        if (probe == DataFileState.Denied)
            throw new DataAccessDeniedException(path);

        // Every state other than Usable and Denied leads here and writes a fresh random key over
        // the path.
        var kek = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, WrapKek(kek));
        DataDirectoryPermissions.TryLockFile(path, _logger);
        _logger?.LogWarning(
            "Created machine KEK at {Path}. Back this file up offline (separate from data/). Losing it makes encrypted POS files unreadable and requires ATK re-onboarding.",
            path);
        return kek;
    }

    /// <summary>
    /// On Windows the stored form is "DPAPI1" followed by the DPAPI blob. Elsewhere it is "RAWK01"
    /// followed by the 32 key bytes in plain form, 38 bytes in all, and it relies on file
    /// permissions alone.
    /// </summary>
    private byte[] WrapKek(byte[] kek)
    {
        if (OperatingSystem.IsWindows())
        {
            // LocalMachine scope lets any account on this machine unwrap the key if it can read
            // the file and knows the entropy.
            var wrapped = System.Security.Cryptography.ProtectedData.Protect(kek, DpapiEntropy, DataProtectionScope.LocalMachine);
            var output = new byte[DpapiMagic.Length + wrapped.Length];
            DpapiMagic.CopyTo(output);
            wrapped.CopyTo(output.AsSpan(DpapiMagic.Length));
            return output;
        }

        var raw = new byte[RawMagic.Length + kek.Length];
        RawMagic.CopyTo(raw);
        kek.CopyTo(raw.AsSpan(RawMagic.Length));
        return raw;
    }

    private byte[] UnwrapKek(byte[] stored)
    {
        // The length must exceed the magic, so a file holding "DPAPI1" alone is treated as
        // corrupt.
        if (stored.Length > DpapiMagic.Length && stored.AsSpan(0, DpapiMagic.Length).SequenceEqual(DpapiMagic))
        {
            if (!OperatingSystem.IsWindows())
                throw new CryptographicException("DPAPI-wrapped machine KEK cannot be opened on this OS.");
            return System.Security.Cryptography.ProtectedData.Unprotect(
                stored.AsSpan(DpapiMagic.Length).ToArray(),
                DpapiEntropy,
                DataProtectionScope.LocalMachine);
        }

        // A raw file must be exactly 6 + 32 = 38 bytes long.
        if (stored.Length == RawMagic.Length + 32 && stored.AsSpan(0, RawMagic.Length).SequenceEqual(RawMagic))
            return stored.AsSpan(RawMagic.Length).ToArray();

        throw new CryptographicException("Machine KEK file is corrupt or from an unknown version.");
    }
}
