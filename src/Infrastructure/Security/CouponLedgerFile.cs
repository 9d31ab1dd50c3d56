using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// On-disk layout of <c>invoices.bin</c> once the apparatus is configured.
///
/// The coupon archive is the largest thing this service keeps, so, unlike
/// <see cref="DataAtRestProtector"/>'s other files, it cannot be re-written whole on every change.
/// Instead it is append-only: a fixed header (wrapped data-encryption key + recovery wrap + creation
/// time), then one length-prefixed sealed record per coupon.
///
/// A torn tail (power loss mid-append) is detected by the length prefix overrunning the file or the
/// last record failing its tag; everything before it is recovered and the read reports the tail as
/// truncated.
/// </summary>
public static class CouponLedgerFile
{
    /// <summary>
    /// LooksLikeLedger rejects any other version byte, so changing the layout needs a new version
    /// value.
    /// </summary>
    private const byte Version = 1;
    /// <summary>
    /// Any length prefix over 4 MiB is treated as a torn tail rather than a record to allocate.
    /// </summary>
    private const int MaxRecordBytes = 4 * 1024 * 1024;
    private static ReadOnlySpan<byte> Magic => "SEFL"u8;
    private static readonly byte[] HkdfInfo = Encoding.UTF8.GetBytes("telvobex/ledger/v1");

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static bool LooksLikeLedger(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= Magic.Length + 1 && bytes[..Magic.Length].SequenceEqual(Magic) && bytes[Magic.Length] == Version;

    /// <summary>
    /// Builds a ledger file containing only a header. Returns the file bytes and the data-encryption
    /// key, which the caller keeps in memory for appending without another unwrap per coupon.
    /// </summary>
    public static (byte[] File, byte[] Key) Create(IDataAtRestProtector protector, string? recoveryKey, DateTimeOffset now)
    {
        // One random 256-bit data key seals every record. It is wrapped twice so that either path
        // can recover it.
        var key = RandomNumberGenerator.GetBytes(32);
        var header = JsonSerializer.SerializeToUtf8Bytes(new Header
        {
            CreatedAt = now.ToString("O"),
            KekWrap = Convert.ToBase64String(protector.Protect(key)),
            RecoveryWrap = string.IsNullOrWhiteSpace(recoveryKey) ? null : Convert.ToBase64String(TelradorEnvelope.Seal(DeriveRecoveryKey(recoveryKey), key))
        }, Json);

        // Layout is "SEFL", one version byte, a u16 little-endian header length, then the JSON
        // header. An empty header is 7 bytes plus the JSON.
        var file = new byte[Magic.Length + 1 + 2 + header.Length];
        Magic.CopyTo(file);
        file[Magic.Length] = Version;
        // checked() throws instead of silently wrapping if the header JSON ever exceeds 65535
        // bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(Magic.Length + 1, 2), checked((ushort)header.Length));
        header.CopyTo(file, Magic.Length + 3);
        return (file, key);
    }

    /// <summary>Serialises one record as <c>[u32 length][sealed blob]</c>, ready to be appended verbatim.</summary>
    public static byte[] Frame(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext)
    {
        var sealed_ = TelradorEnvelope.Seal(key, plaintext);
        var record = new byte[4 + sealed_.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(record, (uint)sealed_.Length);
        sealed_.CopyTo(record.AsSpan(4));
        return record;
    }

    /// <summary>
    /// HeaderLength is the offset of the first record, so callers can rewrite the records without
    /// re-encoding the header.
    /// </summary>
    public sealed record ReadResult(Header Header, byte[]? Key, IReadOnlyList<byte[]> Records, bool Truncated, int HeaderLength)
    {
        /// <summary>
        /// Locked means neither wrap could be opened. Records are then skipped, not decrypted, and
        /// the list is empty.
        /// </summary>
        public bool Locked => Key is null;
    }

    public sealed class Header
    {
        public int V { get; set; } = Version;
        public string CreatedAt { get; set; } = "";
        public string? KekWrap { get; set; }
        public string? RecoveryWrap { get; set; }
    }

    public static ReadResult Read(ReadOnlySpan<byte> bytes, IDataAtRestProtector? protector, string? recoveryKey)
    {
        if (!LooksLikeLedger(bytes))
            throw new InvalidDataException("Not a coupon ledger.");

        // The u16 length is read before the bounds check, so a short file yields an
        // InvalidDataException, not an out-of-range error.
        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(Magic.Length + 1, 2));
        var offset = Magic.Length + 3;
        if (bytes.Length < offset + headerLength)
            throw new InvalidDataException("Coupon ledger header is cut short.");

        var header = JsonSerializer.Deserialize<Header>(bytes.Slice(offset, headerLength), Json)
            ?? throw new InvalidDataException("Coupon ledger header is empty.");

        var key = Unwrap(header, protector, recoveryKey);

        var records = new List<byte[]>();
        var truncated = false;
        var pos = offset + headerLength;
        while (pos < bytes.Length)
        {
            if (bytes.Length - pos < 4)
            {
                truncated = true;
                break;
            }

            // A prefix of 2^31 or more casts to a negative int and fails the length <= 0 check as
            // a torn tail.
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(pos, 4));
            if (length <= 0 || length > MaxRecordBytes || bytes.Length - pos - 4 < length)
            {
                truncated = true;
                break;
            }

            // Without a key the framing is still walked, so truncation is detected even while
            // locked.
            if (key is not null)
            {
                try
                {
                    records.Add(TelradorEnvelope.Open(key, bytes.Slice(pos + 4, length)));
                }
                catch (CryptographicException)
                {
                    // A bad tag can only be the torn tail of an append - everything before it is good.
                    truncated = true;
                    break;
                }
            }

            // Anything after the first bad record is never read, even if later records would open.
            pos += 4 + length;
        }

        return new ReadResult(header, key, records, truncated, offset + headerLength);
    }

    /// <summary>HKDF rather than a bare hash, with its own label.</summary>
    public static byte[] DeriveRecoveryKey(string recoveryKey) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(recoveryKey.Trim()), 32, null, HkdfInfo);

    private static byte[]? Unwrap(Header header, IDataAtRestProtector? protector, string? recoveryKey)
    {
        // The machine-bound wrap is tried first. If it fails, the recovery wrap is tried next,
        // when a recovery key was given.
        if (protector is not null && !string.IsNullOrEmpty(header.KekWrap))
        {
            try
            {
                return protector.Unprotect(Convert.FromBase64String(header.KekWrap));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or InvalidDataException)
            {
            }
        }

        if (!string.IsNullOrWhiteSpace(recoveryKey) && !string.IsNullOrEmpty(header.RecoveryWrap))
        {
            try
            {
                return TelradorEnvelope.Open(DeriveRecoveryKey(recoveryKey), Convert.FromBase64String(header.RecoveryWrap));
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                // A wrong recovery key returns null (locked) rather than throwing, the same result
                // as having no key.
                return null;
            }
        }

        return null;
    }
}
