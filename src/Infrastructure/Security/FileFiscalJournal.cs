using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// The fiscal cursor, kept as encrypted JSON rather than in the same database that issues coupons.
///
/// Why a file: a tool that wipes the database's tables probably does not know this path. That is the
/// only thing the file buys — against an attacker who can overwrite the data directory, the key and
/// the journal live (or die) together.
/// </summary>
public sealed class FileFiscalJournal : IFiscalJournal
{
  private static readonly JsonSerializerOptions Json = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
  };

  private readonly IDataAtRestProtector _protector;
  private readonly ILogger<FileFiscalJournal>? _logger;
  private readonly object _gate = new();

  public FileFiscalJournal(LocalDataDirectory paths, IDataAtRestProtector protector,
    ILogger<FileFiscalJournal>? logger = null)
  {
    _protector = protector;
    _logger = logger;
    FilePath = paths.FiscalJournalPath;
    MirrorPath = paths.FiscalJournalMirrorPath;
    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    Directory.CreateDirectory(Path.GetDirectoryName(MirrorPath)!);
  }

  public string FilePath { get; }
  public string MirrorPath { get; }

  public FiscalJournalRead Read()
  {
    lock (_gate)
    {
      // The main file wins whenever it decrypts; the mirror is consulted only when it is missing
      // or unreadable.
      var (fromFile, fileCorrupt) = ReadFile(FilePath);
      if (fromFile is not null)
        return new FiscalJournalRead(fromFile, false);

      var (fromMirror, mirrorCorrupt) = ReadFile(MirrorPath);
      if (fromMirror is not null)
      {
        // Don't silently "self-heal"; log that we used the mirror so the operator has evidence.
        _logger?.LogError("Fiscal journal {Path} is {State}; restored from the mirror {Mirror} (coupon {CouponNumber}).",
          FilePath, fileCorrupt ? "unreadable" : "missing", MirrorPath, fromMirror.CouponNumber);
        // The main file is rebuilt from the mirror; if that fails, the mirror copy is still
        // returned.
        TryCopy(MirrorPath, FilePath);
        return new FiscalJournalRead(fromMirror, false, true);
      }

      // A null snapshot with Corrupt false means a genuine first run; Corrupt true means data
      // existed but could not be opened.
      return new FiscalJournalRead(null, fileCorrupt || mirrorCorrupt);
    }
  }

  public void Write(FiscalJournalSnapshot snapshot)
  {
    ArgumentNullException.ThrowIfNull(snapshot);

    // A fresh snapshot is built so the stored version is always 1 and Nuikf is never null.
    var plain = JsonSerializer.SerializeToUtf8Bytes(new FiscalJournalSnapshot
    {
      V = 1,
      CouponNumber = snapshot.CouponNumber,
      DailyNumber = snapshot.DailyNumber,
      Nuikf = snapshot.Nuikf ?? "",
      IssuedAtUnix = snapshot.IssuedAtUnix,
      CouponCount = snapshot.CouponCount,
      AuditSeq = snapshot.AuditSeq,
      AuditHash = snapshot.AuditHash,
    }, Json);
    // Encryption happens outside the lock, so the lock only covers the two disk writes.
    var sealedBytes = _protector.Protect(plain);

    lock (_gate)
    {
      // The main file is written first and its failure throws; a mirror failure only logs, leaving
      // the main file as the source of truth.
      WriteAtomic(FilePath, sealedBytes);
      try
      {
        WriteAtomic(MirrorPath, sealedBytes);
      }
      catch (Exception ex)
      {
        _logger?.LogWarning(ex, "Fiscal journal mirror {Mirror} could not be written.", MirrorPath);
      }
    }
  }

  /// <summary>(snapshot, fileExistedButCouldNotBeRead)</summary>
  private (FiscalJournalSnapshot? Snapshot, bool Corrupt) ReadFile(string path)
  {
    if (!File.Exists(path))
      return (null, false);

    try
    {
      var plain = _protector.Unprotect(File.ReadAllBytes(path));
      var snap = JsonSerializer.Deserialize<FiscalJournalSnapshot>(plain, Json);
      // JSON that deserializes to null counts as corrupt, not absent.
      return (snap, snap is null);
    }
    catch
    {
      // A protector that refuses to open must NOT look like an absent journal.
      return (null, true);
    }
  }

  private static void WriteAtomic(string path, byte[] bytes)
  {
    var tmp = path + ".tmp";
    File.WriteAllBytes(tmp, bytes);
    File.Move(tmp, path, overwrite: true);
    // Locking after the move is needed because the renamed file may carry the temp file's broader
    // permissions.
    DataDirectoryPermissions.TryLockFile(path);
  }

  private void TryCopy(string from, string to)
  {
    try
    {
      WriteAtomic(to, File.ReadAllBytes(from));
    }
    catch (Exception ex)
    {
      _logger?.LogWarning(ex, "Fiscal journal could not be rewritten at {Path}.", to);
    }
  }
}

public sealed class FiscalJournalSnapshot
{
  public int V { get; init; } = 1;
  public ulong CouponNumber { get; init; }
  public uint DailyNumber { get; init; }
  public string Nuikf { get; init; } = "";
  public long IssuedAtUnix { get; init; }
  public int CouponCount { get; init; }
  public long AuditSeq { get; init; }
  public string? AuditHash { get; init; }
}

public readonly record struct FiscalJournalRead(FiscalJournalSnapshot? Snapshot, bool Corrupt, bool RecoveredFromMirror = false);
public readonly record struct FiscalDbCursor(ulong MaxCouponNumber, int CouponCount);
