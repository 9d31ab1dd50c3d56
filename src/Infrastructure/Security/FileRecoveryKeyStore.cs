/*
 * Keeps the per-install recovery key encrypted with IDataAtRestProtector at RecoveryKeyEncPath,
 * generating it on first need and moving a plaintext legacy file into the encrypted form once.
 * Public methods take _gate and then call the Unlocked helpers, which rely on that lock being
 * held. EnsureCreated, Verify and ReadPlaintext all create the key when neither file exists.
 * Whenever a key is created or migrated, it is also written in plaintext to
 * RecoveryInstallBackupPath for the operator, and DeleteInstallBackup erases that file.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Production <see cref="IRecoveryKeyStore"/>: per-install secret kept encrypted at rest,
/// never compiled into exe/dll.
/// Migrates a legacy plaintext key file once into the encrypted file.
/// </summary>
public sealed class FileRecoveryKeyStore : IRecoveryKeyStore
{
  private static readonly UTF8Encoding Utf8NoBom = new(false);

  private readonly LocalDataDirectory _paths;
  private readonly IDataAtRestProtector _protector;
  private readonly ILogger<FileRecoveryKeyStore>? _logger;
  /// <summary>
  /// Guards every file step; call the *Unlocked methods only while holding it.
  /// </summary>
  private readonly object _gate = new();

  public FileRecoveryKeyStore(
    LocalDataDirectory paths,
    IDataAtRestProtector protector,
    ILogger<FileRecoveryKeyStore>? logger = null)
  {
    _paths = paths;
    _protector = protector;
    _logger = logger;
  }

  public string KeyFilePath => _paths.RecoveryKeyEncPath;

  /// <summary>
  /// True only when a new key was generated; false when an encrypted key already existed or a
  /// legacy key was migrated.
  /// </summary>
  public bool EnsureCreated()
  {
    lock (_gate)
      return EnsureCreatedUnlocked();
  }

  public bool Verify(string presentedKey)
  {
    if (string.IsNullOrWhiteSpace(presentedKey))
      return false;

    lock (_gate)
    {
      // Creates a key only when both files are absent; an existing legacy file is read as it is,
      // without migration.
      if (!File.Exists(_paths.RecoveryKeyEncPath) && !File.Exists(_paths.RecoveryKeyLegacyPath))
        EnsureCreatedUnlocked();

      var expected = NormalizeKey(ReadPlaintextUnlocked());
      var presented = NormalizeKey(presentedKey);
      // An empty stored key never matches, and unequal lengths return early; FixedTimeEquals then
      // compares the bytes without stopping at the first difference.
      if (expected.Length == 0 || presented.Length != expected.Length)
        return false;

      var a = Encoding.UTF8.GetBytes(presented);
      var b = Encoding.UTF8.GetBytes(expected);
      return CryptographicOperations.FixedTimeEquals(a, b);
    }
  }

  public string ReadPlaintext()
  {
    lock (_gate)
    {
      if (!File.Exists(_paths.RecoveryKeyEncPath) && !File.Exists(_paths.RecoveryKeyLegacyPath))
        EnsureCreatedUnlocked();
      return ReadPlaintextUnlocked();
    }
  }

  private bool EnsureCreatedUnlocked()
  {
    Directory.CreateDirectory(_paths.DataDirectory);
    Directory.CreateDirectory(_paths.MachineKeyDirectory);

    if (File.Exists(_paths.RecoveryKeyEncPath))
    {
      DataDirectoryPermissions.TryLockFile(_paths.RecoveryKeyEncPath, _logger);
      return false;
    }

    if (File.Exists(_paths.RecoveryKeyLegacyPath))
    {
      var legacy = NormalizeKey(File.ReadAllText(_paths.RecoveryKeyLegacyPath, Utf8NoBom));
      if (legacy.Length > 0)
      {
        // The encrypted copy and the backup are written before the legacy file is erased, so a
        // throw before the erase leaves the legacy key in place.
        WriteEncryptedUnlocked(legacy);
        WriteInstallBackupUnlocked(legacy);
        // An old plaintext key must not survive.
        SecureFile.OverwriteAndDelete(_paths.RecoveryKeyLegacyPath);
        _logger?.LogWarning(
          "Migrated plaintext recovery key to {Enc}. Copy {Backup} to paper/USB kept offline, then delete that backup file.",
          _paths.RecoveryKeyEncPath,
          _paths.RecoveryInstallBackupPath);
        return false;
      }

      // A legacy file holding only whitespace is erased, and a fresh key is generated below.
      SecureFile.OverwriteAndDelete(_paths.RecoveryKeyLegacyPath);
    }

    var key = GenerateKey();
    WriteEncryptedUnlocked(key);
    WriteInstallBackupUnlocked(key);
    _logger?.LogWarning(
      "Created encrypted recovery key. Save {Backup} offline (Admin PIN recovery). A copy of data/ is not enough.",
      _paths.RecoveryInstallBackupPath);
    return true;
  }

  private string ReadPlaintextUnlocked()
  {
    if (File.Exists(_paths.RecoveryKeyEncPath))
    {
      var sealed_ = File.ReadAllBytes(_paths.RecoveryKeyEncPath);
      var plain = _protector.Unprotect(sealed_);
      return NormalizeKey(Encoding.UTF8.GetString(plain));
    }

    if (File.Exists(_paths.RecoveryKeyLegacyPath))
      return NormalizeKey(File.ReadAllText(_paths.RecoveryKeyLegacyPath, Utf8NoBom));

    throw new InvalidOperationException("Recovery key is missing. Restart telvobex to create one.");
  }

  /// <summary>
  /// True while the plaintext copy written for the operator is still on disk.
  /// </summary>
  public bool InstallBackupExists => File.Exists(_paths.RecoveryInstallBackupPath);

  public void DeleteInstallBackup()
  {
    lock (_gate)
    {
      if (File.Exists(_paths.RecoveryInstallBackupPath))
        SecureFile.OverwriteAndDelete(_paths.RecoveryInstallBackupPath);
    }
  }

  private void WriteEncryptedUnlocked(string key)
  {
    var plain = Encoding.UTF8.GetBytes(key);
    var sealed_ = _protector.Protect(plain);
    File.WriteAllBytes(_paths.RecoveryKeyEncPath, sealed_);
    DataDirectoryPermissions.TryLockFile(_paths.RecoveryKeyEncPath, _logger);
  }

  /// <summary>
  /// One-time human backup for install documentation. The operator should move this
  /// file off-disk (print, USB, safe).
  /// </summary>
  private void WriteInstallBackupUnlocked(string key)
  {
    File.WriteAllText(_paths.RecoveryInstallBackupPath, key + Environment.NewLine, Utf8NoBom);
    DataDirectoryPermissions.TryLockFile(_paths.RecoveryInstallBackupPath, _logger);
  }

  /// <summary>
  /// 32 random bytes make 44 Base64 characters; trimming the one '=' pad leaves 43, and '+' and '/'
  /// become '-' and '_'.
  /// </summary>
  private static string GenerateKey()
    => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
      .TrimEnd('=')
      .Replace('+', '-')
      .Replace('/', '_');

  private static string NormalizeKey(string value)
    => value.Trim().TrimStart('\uFEFF');
}
