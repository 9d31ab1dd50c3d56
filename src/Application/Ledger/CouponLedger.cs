using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Domain.Entities;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Application.Ledger;

/// <summary>
/// The coupon ledger: an append-only, protected table of every coupon that left the
/// agent, optionally mirrored to a second location.
///
/// Locking model: one <see cref="_gate"/> serialises appends; the file is opened with a
/// non-exclusive share mode so it can be read while the agent writes (the operator export).
///
/// The append methods report ledger failures in the result instead of throwing, because
/// a coupon is already in the external system when the ledger is written and the caller
/// must keep going.
/// </summary>
public sealed class CouponLedger : ICouponLedger
{
    private readonly LocalDataDirectory _paths;
    private readonly IDataAtRestProtector _protector;
    private readonly IRecoveryKeyStore _recovery;
    private readonly IOptions<LedgerOptions> _options;
    private readonly ITelradorClock _clock;
    private readonly ILogger<CouponLedger> _logger;

    private readonly object _gate = new();
    private byte[]? _key;
    private string? _lastContextHash;

    // Degraded state of the second copy.
    private DateTimeOffset? _secondaryFailedSince;
    private string? _lastError;
    private bool _secondaryOk = true;

    public CouponLedger(
        LocalDataDirectory paths,
        IDataAtRestProtector protector,
        IRecoveryKeyStore recovery,
        IOptions<LedgerOptions> options,
        ITelradorClock clock,
        ILogger<CouponLedger> logger)
    {
        _paths = paths;
        _protector = protector;
        _recovery = recovery;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    public bool Enabled => _options.Value.Enabled;

    /// <summary>The hash of the context alone (not its record's At), for the unchanged-context check.</summary>
    private static string ContextHash(LedgerContext context) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(context, LedgerRecord.Json)));

    private string? SecondaryPath
    {
        get
        {
            var dir = _options.Value.SecondaryDirectory?.Trim();
            if (string.IsNullOrEmpty(dir))
                return null;
            // The secondary keeps the primary's file name, under a "dalronix" subfolder of the
            // configured directory.
            return Path.Combine(Path.GetFullPath(dir), "dalronix", Path.GetFileName(_paths.CouponLedgerPath));
        }
    }

    /// <summary>
    /// The record of a coupon. Writes a context record first whenever the business,
    /// shop, POS device and cashier on this receipt differ from the last written context.
    /// </summary>
    public LedgerWriteResult AppendCoupon(Coupon coupon, string? auditPayload)
    {
        ArgumentNullException.ThrowIfNull(coupon);

        // When disabled, the result reports success with no secondary, so callers need no special
        // case.
        if (!Enabled)
            return new LedgerWriteResult(true, false, true, null);

        var at = _clock.UtcNow.ToUnixTimeSeconds();
        // Context and coupon frames are collected and written in one append, so the pair reaches
        // both files together.
        var frames = new List<byte[]>();

        lock (_gate)
        {
            try
            {
                var key = EnsurePrimary();

                var business = coupon.Branch?.Business;
                var pos = coupon.PosDevice;
                var op = coupon.Operator;
                if (business is not null && pos is not null && op is not null)
                {
                    var context = LedgerContext.From(business, coupon.Branch!, pos, op);
                    var contextBytes = new LedgerRecord
                    {
                        Kind = LedgerRecord.KindContext, At = at, Context = context,
                    }.ToBytes();
                    var hash = ContextHash(context);
                    // Compared against the last written context's hash, so an unchanged business,
                    // shop, device and cashier adds no record.
                    if (hash != _lastContextHash)
                    {
                        frames.Add(CouponLedgerFile.Frame(key, contextBytes));
                        _lastContextHash = hash;
                    }
                }

                var couponBytes = new LedgerRecord
                {
                    Kind = LedgerRecord.KindCoupon,
                    At = at,
                    Coupon = LedgerCoupon.From(coupon, auditPayload),
                }.ToBytes();
                frames.Add(CouponLedgerFile.Frame(key, couponBytes));

                return Write(frames);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Coupon ledger: coupon {CouponNumber} could not be appended.",
                    coupon.CouponNumber);
                _lastError = ex.Message;
                // The primary failure is reported in the result; the sale continues and the
                // secondary is not attempted.
                return new LedgerWriteResult(false, SecondaryPath is not null, false, ex.Message);
            }
        }
    }

    public LedgerWriteResult AppendTransmit(Coupon coupon)
    {
        ArgumentNullException.ThrowIfNull(coupon);

        if (!Enabled)
            return new LedgerWriteResult(true, false, true, null);

        lock (_gate)
        {
            try
            {
                var key = EnsurePrimary();
                var recordBytes = new LedgerRecord
                {
                    Kind = LedgerRecord.KindTransmit,
                    At = _clock.UtcNow.ToUnixTimeSeconds(),
                    Transmit = LedgerTransmit.From(coupon),
                }.ToBytes();
                return Write(new List<byte[]> { CouponLedgerFile.Frame(key, recordBytes) });
            }
            catch (Exception ex)
            {
                // A ledger problem must never hide a successful transmit: the failure is
                // logged and reported in the result.
                _logger.LogWarning(ex,
                    "Coupon ledger: transmit record for {CouponNumber} not appended.",
                    coupon.CouponNumber);
                return new LedgerWriteResult(false, SecondaryPath is not null, false, ex.Message);
            }
        }
    }

    public LedgerContents ReadAll()
    {
        if (!Enabled)
            return LedgerContents.Empty;

        lock (_gate)
        {
            var primary = ReadFile(_paths.CouponLedgerPath);
            var secondary = SecondaryPath is { } second ? ReadFile(second) : null;

            if (primary is null && secondary is null)
                return LedgerContents.Empty;

            // The primary is missing but the second copy is not — restore it.
            if (primary is null && secondary is not null && SecondaryPath is { } secPath)
            {
                try
                {
                    File.Copy(secPath, _paths.CouponLedgerPath, overwrite: false);
                    DataDirectoryPermissions.TryLockFile(_paths.CouponLedgerPath, _logger);
                    _logger.LogError(
                        "Coupon ledger {Path} was missing; restored from the second copy {From}.",
                        _paths.CouponLedgerPath, secPath);
                    // Re-read after the copy, so the merge loop below sees the restored file as
                    // the primary.
                    primary = ReadFile(_paths.CouponLedgerPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Coupon ledger could not be restored from {From}.", secPath);
                }
            }

            var contexts = new List<LedgerContext>();
            var coupons = new Dictionary<ulong, LedgerCoupon>();
            var transmits = new Dictionary<ulong, LedgerTransmit>();
            var locked = false;
            var truncated = false;
            string? lastContextHash = null;

            // Primary first, then secondary: TryAdd keeps the first coupon seen, so the primary's
            // copy wins, while transmits[...] = lets the later file overwrite, so a transmit
            // present only in the secondary is still reported.
            foreach (var file in new[] { primary, secondary })
            {
                if (file is null)
                    continue;
                locked |= file.Locked;
                truncated |= file.Truncated;

                foreach (var recordBytes in file.Records)
                {
                    var record = LedgerRecord.Parse(recordBytes);
                    if (record is null)
                        continue;

                    switch (record.Kind)
                    {
                        case LedgerRecord.KindContext:
                            if (record.Context is { } ctx)
                            {
                                contexts.Add(ctx);
                                // Only the primary's contexts feed the hash, because appends go to
                                // the primary and the next context comparison must match what that
                                // file last holds.
                                if (ReferenceEquals(file, primary))
                                    lastContextHash = ContextHash(ctx);
                            }
                            break;
                        case LedgerRecord.KindCoupon:
                            if (record.Coupon is { } lc)
                                coupons.TryAdd(lc.CouponNumber, lc);
                            break;
                        case LedgerRecord.KindTransmit:
                            if (record.Transmit is { } lt)
                                transmits[lt.CouponNumber] = lt;
                            break;
                    }
                }
            }

            // Adopts the key and context hash only when the primary opened; ??= leaves values
            // already set by an earlier append unchanged.
            if (primary?.Key is not null)
            {
                _key ??= primary.Key;
                _lastContextHash ??= lastContextHash;
            }

            return new LedgerContents(
                contexts,
                coupons.Values.OrderBy(c => c.CouponNumber).ToList(),
                transmits,
                locked && coupons.Count == 0,
                truncated);
        }
    }

    public LedgerStatusDto Status()
    {
        var contents = ReadAll();
        var secondary = SecondaryPath;

        return new LedgerStatusDto(
            Enabled,
            _paths.CouponLedgerPath,
            File.Exists(_paths.CouponLedgerPath),
            contents.Coupons.Count,
            contents.LastCouponNumber,
            contents.Locked,
            secondary is not null,
            secondary,
            secondary is null || (_secondaryOk && File.Exists(secondary)),
            _secondaryFailedSince,
            _lastError);
    }

    /// <summary>
    /// The primary file as stored, for the operator's export.
    /// </summary>
    public byte[] ReadPrimaryBytes()
    {
        lock (_gate)
        {
            if (!File.Exists(_paths.CouponLedgerPath))
                throw new FileNotFoundException("Nuk ka ende regjistër kuponësh.", _paths.CouponLedgerPath);
            return File.ReadAllBytes(_paths.CouponLedgerPath);
        }
    }

    /// <summary>
    /// Adopts an exported ledger file as this device's ledger. The upload is opened with
    /// this device's key or the recovery key; records of the previous file whose coupon
    /// numbers the upload lacks are carried over. The previous file is copied aside first.
    /// </summary>
    public int ImportPrimary(byte[] uploaded, string? recoveryKey)
    {
        ArgumentNullException.ThrowIfNull(uploaded);
        if (!CouponLedgerFile.LooksLikeLedger(uploaded))
            throw new InvalidDataException("Skedari nuk është regjistër kuponësh (.sefledger).");

        // First read without this device's protector: a recovery key that opens the upload is
        // accepted as it is; one that does not must be this device's own recovery key.
        if (CouponLedgerFile.Read(uploaded, null, recoveryKey).Locked && !SafeVerify(recoveryKey))
            throw new UnauthorizedAccessException("Çelësi i rikuperimit nuk e hap këtë regjistër.");

        var uploadedAll = CouponLedgerFile.Read(uploaded, _protector, recoveryKey);
        // Locked after trying both keys means neither this device's key nor the recovery key opens
        // the upload.
        if (uploadedAll.Locked)
            throw new UnauthorizedAccessException("Çelësi i rikuperimit nuk e hap këtë regjistër.");

        lock (_gate)
        {
            // The uploaded bytes without a truncated tail.
            var uploadedBytes = uploaded.AsSpan(0, uploaded.Length - (uploadedAll.Truncated ? TailLength(uploaded, uploadedAll) : 0)).ToArray();
            var importKey = uploadedAll.Key!;
            // An upload this device's protector cannot open is re-created under this device's
            // protector, so the ledger still opens after a restart.
            if (CouponLedgerFile.Read(uploaded, _protector, null).Locked)
            {
                string? recovery = null;
                try { recovery = _recovery.ReadPlaintext(); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Coupon ledger imported without a recovery-key wrap (recovery key unavailable).");
                }
                var (header, newKey) = CouponLedgerFile.Create(_protector, recovery, _clock.UtcNow);
                using var rekeyed = new MemoryStream();
                rekeyed.Write(header);
                foreach (var recordBytes in uploadedAll.Records)
                    rekeyed.Write(CouponLedgerFile.Frame(newKey, recordBytes));
                uploadedBytes = rekeyed.ToArray();
                importKey = newKey;
            }

            var importedCoupons = new HashSet<ulong>();
            foreach (var recordBytes in uploadedAll.Records)
            {
                var record = LedgerRecord.Parse(recordBytes);
                if (record?.Kind == LedgerRecord.KindCoupon && record.Coupon is { } c)
                    importedCoupons.Add(c.CouponNumber);
            }

            var importedCount = importedCoupons.Count;
            var otherKept = 0;

            // Carry over what this device recorded but the upload lacks. A still-locked
            // existing file keeps nothing: its records cannot be carried over without its key.
            var existing = ReadFile(_paths.CouponLedgerPath);
            if (existing is not null && existing.Key is not null)
            {
                using var merged = new MemoryStream();
                merged.Write(uploadedBytes);
                foreach (var recordBytes in existing.Records)
                {
                    var record = LedgerRecord.Parse(recordBytes);
                    if (record is null)
                        continue;
                    if (record.Kind == LedgerRecord.KindCoupon
                        && (record.Coupon is null || !importedCoupons.Add(record.Coupon.CouponNumber)))
                        continue;

                    // Re-framed with the imported file's key because the merged file is read with a
                    // single key, the imported file's.
                    merged.Write(CouponLedgerFile.Frame(importKey, recordBytes));
                    otherKept++;
                }
                uploadedBytes = merged.ToArray();
            }

            // Keep the file this device was using until this moment — an
            // administrator can take it back if the import was the wrong file.
            if (File.Exists(_paths.CouponLedgerPath))
                File.Copy(_paths.CouponLedgerPath, _paths.CouponLedgerPath + ".before-import", overwrite: true);

            // Atomic swap: a failed copy must not leave a truncated ledger in place of a
            // readable one.
            WriteAtomic(_paths.CouponLedgerPath, uploadedBytes);
            _key = importKey;
            // Cleared so the next coupon writes a fresh context record; the merged file may not
            // end with the context the in-memory hash described.
            _lastContextHash = null;

            // Rewritten whole rather than appended, because the imported file shares no prefix
            // with the old secondary.
            TrySyncSecondary(uploadedBytes);

            _logger.LogWarning(
                "Coupon ledger imported ({Coupons} coupons in the upload, {Carried} records kept from the previous file).",
                importedCount, otherKept);
            return importedCount;
        }
    }

    private bool SafeVerify(string? recoveryKey)
    {
        try { return _recovery.Verify(recoveryKey); }
        catch { return false; }
    }

    /// <summary>
    /// Refuses a sale when <see cref="LedgerRules"/> judges that the second copy has been
    /// failing too long while coupons still wait for ATK.
    /// </summary>
    public void EnsureCanIssue(bool couponsWaitingForAtk)
    {
        if (!Enabled)
            return;

        if (LedgerRules.ShouldRefuse(SecondaryPath is not null, _secondaryFailedSince,
                couponsWaitingForAtk, _clock.UtcNow, _options.Value.OfflineGraceHours))
            throw new InvalidOperationException(
                "Kopja e dytë e kuponëve (vendndodhja rezervë) nuk mund të shkruhet dhe ka kuponë të pa-dërguar te ATK. Lidhni diskun/dosjen rezervë ose rikthejeni internetin para se të vazhdoni shitjen.");
    }

    // ------------------------------------------------------------------
    // Private implementation
    // ------------------------------------------------------------------

    /// <summary>
    /// The primary ledger's key. An existing primary file pins it; otherwise the file is
    /// (re)created under the data folder — inheriting the secondary location's key when a
    /// valid secondary file is there, so a deleted primary comes back readable.
    /// </summary>
    private byte[] EnsurePrimary()
    {
        // The File.Exists check makes a primary deleted while running go through the rebuild path
        // instead of appending to a new headerless file.
        if (_key is not null && File.Exists(_paths.CouponLedgerPath))
            return _key;

        var existing = ReadFile(_paths.CouponLedgerPath);
        if (existing?.Key is { } foundKey)
        {
            _key = foundKey;
            return _key;
        }
        // A file that exists but yields no key is neither replaced nor rebuilt from the secondary,
        // so its records are never overwritten.
        if (existing is not null || File.Exists(_paths.CouponLedgerPath))
        {
            // Present but unreadable with this machine's key. Hand the clear error up
            // rather than silently overwriting it.
            throw new CryptographicException(
                "Regjistri i kuponëve ekziston por nuk hapet me çelësin e kësaj makine.");
        }

        // Primary gone — rebuild it from the secondary copy if that one exists.
        var secondaryPath = SecondaryPath;
        if (secondaryPath is not null && File.Exists(secondaryPath))
        {
            var sec = ReadFile(secondaryPath);
            if (sec?.Key is not null)
            {
                // The secondary's raw bytes are copied, not re-encrypted, so the primary keeps the
                // secondary's header and key.
                WriteAtomic(_paths.CouponLedgerPath, File.ReadAllBytes(secondaryPath));
                _key = sec.Key;
                return _key;
            }
        }

        // A missing recovery key does not stop creation; the new file just cannot be opened with a
        // recovery key later.
        string? recovery = null;
        try { recovery = _recovery.ReadPlaintext(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Coupon ledger created without a recovery-key wrap (recovery key unavailable).");
        }
        var (file, key) = CouponLedgerFile.Create(_protector, recovery, _clock.UtcNow);

        Directory.CreateDirectory(Path.GetDirectoryName(_paths.CouponLedgerPath)!);
        WriteAtomic(_paths.CouponLedgerPath, file);
        _key = key;
        _lastContextHash = null;
        _logger.LogInformation("Coupon ledger created at {Path}.", _paths.CouponLedgerPath);
        return key;
    }

    /// <summary>Appends frames to the primary and, if configured, the secondary file.</summary>
    /// <remarks>
    /// A primary failure throws (<see cref="AppendCoupon"/> and <see cref="AppendTransmit"/>
    /// log it and keep the sale going); a secondary failure does not — the degraded state
    /// carries that.
    /// </remarks>
    private LedgerWriteResult Write(List<byte[]> frames)
    {
        // All frames are concatenated into one buffer, so each file gets a single write.
        var bytes = frames.SelectMany(static f => f).ToArray();
        // Measured before the append: the secondary is only in step if its length equals the
        // primary's length before these frames, so a plain append keeps the two files
        // byte-identical.
        var sizeBefore = new FileInfo(_paths.CouponLedgerPath).Length;
        AppendBytes(_paths.CouponLedgerPath, bytes);
        DataDirectoryPermissions.TryLockFile(_paths.CouponLedgerPath, _logger);

        var secondary = SecondaryPath;
        if (secondary is null)
            return new LedgerWriteResult(true, false, true, null);

        try
        {
            // Exceptions from this point on only mark the secondary degraded; a primary failure
            // above is thrown to the caller.
            var previous = File.Exists(secondary) ? new FileInfo(secondary).Length : -1;
            // A missing secondary gives -1 and never matches, so a first write always takes the
            // full-copy branch.
            if (previous == sizeBefore)
            {
                AppendBytes(secondary, bytes);
            }
            else
            {
                // The secondary file is missing, shorter or longer than the primary was
                // before this record — it went stale (offline, dir temporarily unavailable,
                // partial earlier copy). Re-seed it whole.
                Directory.CreateDirectory(Path.GetDirectoryName(secondary)!);
                File.Copy(_paths.CouponLedgerPath, secondary, overwrite: true);
            }
            if (!_secondaryOk)
                _logger.LogInformation("Coupon ledger: second copy {Path} is being written again.", secondary);
            // Any successful secondary write, append or re-seed, clears the degraded state, so the
            // refusal stops as soon as the backup folder is reachable again.
            _secondaryOk = true;
            _secondaryFailedSince = null;
            _lastError = null;
            return new LedgerWriteResult(true, true, true, null);
        }
        catch (Exception ex)
        {
            _secondaryOk = false;
            // ??= keeps the first failure time across repeated failures; EnsureCanIssue measures
            // the grace period from it, so overwriting it would restart the clock on each failed
            // write.
            _secondaryFailedSince ??= _clock.UtcNow;
            _lastError = ex.Message;
            _logger.LogWarning(ex, "Coupon ledger: second copy {Path} could not be written.", secondary);
            return new LedgerWriteResult(true, true, false, ex.Message);
        }
    }

    private void TrySyncSecondary(byte[] bytes)
    {
        var secondary = SecondaryPath;
        if (secondary is null)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(secondary)!);
            WriteAtomic(secondary, bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Coupon ledger: second copy {Path} could not be rewritten.", secondary);
        }
    }

    private CouponLedgerFile.ReadResult? ReadFile(string path)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            // A null recovery key means only this machine's protector can open the file; a file it
            // cannot open comes back with a null Key, not as an exception.
            return CouponLedgerFile.Read(File.ReadAllBytes(path), _protector, null);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException)
        {
            _logger.LogError(ex, "Coupon ledger {Path} is unreadable.", path);
            _lastError = ex.Message;
            return null;
        }
    }

    /// <summary>Length of the truncated tail, i.e. bytes after the last full record.</summary>
    private static int TailLength(byte[] bytes, CouponLedgerFile.ReadResult read)
    {
        var position = read.HeaderLength;
        var end = read.HeaderLength;
        for (var i = 0; i < read.Records.Count; i++)
        {
            // Each frame is a 4-byte little-endian length followed by that many bytes, starting
            // after the header. For example, header 32 and records of 100 and 50 bytes end at
            // 32+104+54 = 190, and a 200-byte file has a 10-byte tail.
            var len = (int)System.Buffers.Binary.BinaryPrimitives
                .ReadUInt32LittleEndian(bytes.AsSpan(position, 4));
            position += 4 + len;
            end = position;
        }
        return bytes.Length - end;
    }

    private static void AppendBytes(string path, byte[] payload)
    {
        // FileShare.Read: the ledger can still be read while the agent appends.
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(payload);
        // flushToDisk pushes the write to storage before returning, so a completed append survives
        // a power loss.
        stream.Flush(flushToDisk: true);
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        // Write to a side file, then replace the target with a move, so a failed write leaves the
        // old file unchanged.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>
/// One line of the ledger once decrypted, serialised with System.Text.Json (camelCase).
/// </summary>
public sealed class LedgerRecord
{
    public const string KindContext = "context";
    public const string KindCoupon = "coupon";
    public const string KindTransmit = "transmit";

    /// <summary>
    /// Written into every record, so a reader can tell which record layout it holds.
    /// </summary>
    public int V { get; set; } = 1;
    public string Kind { get; set; } = "";
    public long At { get; set; }

    public LedgerContext? Context { get; set; }
    public LedgerCoupon? Coupon { get; set; }
    public LedgerTransmit? Transmit { get; set; }

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    public static LedgerRecord? Parse(byte[] bytes)
    {
        try
        {
            // Names are camelCase and nulls are omitted, so each record carries only the payload
            // that matches its Kind.
            return JsonSerializer.Deserialize<LedgerRecord>(bytes, Json);
        }
        catch (JsonException)
        {
            // A record that decrypts but will not parse is foreign or damaged — skipped,
            // not fatal.
            return null;
        }
    }
}

/// <summary>
/// Everything on a receipt that does not change between coupons: the business, its
/// shop, the POS device and the cashier.
/// </summary>
public sealed class LedgerContext
{
    public LedgerBusiness Business { get; set; } = new();
    public LedgerBranch Branch { get; set; } = new();
    public LedgerPos Pos { get; set; } = new();
    /// <summary>
    /// A list, although From always fills it with the single cashier on the receipt.
    /// </summary>
    public List<LedgerOperator> Operators { get; set; } = new();

    public static LedgerContext From(Business business, Branch branch, PosDevice pos, Operator op)
    {
        return new LedgerContext
        {
            Business = new LedgerBusiness
            {
                Id = business.Id,
                Nui = business.Nui,
                Name = business.Name,
                VatNumber = business.VatNumber,
                IsVatPayer = business.IsVatPayer,
                Address = business.Address,
                City = business.City,
                Phone = business.Phone,
            },
            Branch = new LedgerBranch
            {
                Id = branch.Id,
                BusinessId = branch.BusinessId,
                AtkBranchId = branch.AtkBranchId,
                Name = branch.Name,
                Address = branch.Address,
                City = branch.City,
                Phone = branch.Phone,
            },
            Pos = new LedgerPos
            {
                Id = pos.Id,
                BranchId = pos.BranchId,
                AtkPosId = pos.AtkPosId,
                ApplicationId = pos.ApplicationId,
                Label = pos.Label,
                TelradorIdentifier = pos.TelradorIdentifier,
                PrivateKeyPath = pos.PrivateKeyPath,
                CertificatePath = pos.CertificatePath,
            },
            Operators = new List<LedgerOperator>
            {
                new()
                {
                    Id = op.Id,
                    BusinessId = op.BusinessId,
                    Code = op.Code,
                    Name = op.Name,
                    Role = op.Role,
                    PinHash = op.PinHash,
                    IsActive = op.IsActive,
                },
            },
        };
    }
}

public sealed class LedgerBusiness
{
    public Guid Id { get; set; }
    public ulong Nui { get; set; }
    public string Name { get; set; } = "";
    public string? VatNumber { get; set; }
    public bool IsVatPayer { get; set; }
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string? Phone { get; set; }
}

public sealed class LedgerBranch
{
    public Guid Id { get; set; }
    public Guid BusinessId { get; set; }
    public ulong AtkBranchId { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string? Phone { get; set; }
}

public sealed class LedgerPos
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public ulong AtkPosId { get; set; }
    public ulong? ApplicationId { get; set; }
    public string Label { get; set; } = "POS-1";
    public string? TelradorIdentifier { get; set; }
    public string? PrivateKeyPath { get; set; }
    public string? CertificatePath { get; set; }
}

public sealed class LedgerOperator
{
    public Guid Id { get; set; }
    public Guid BusinessId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "Cashier";
    public string PinHash { get; set; } = "";
    public bool IsActive { get; set; } = true;
}
