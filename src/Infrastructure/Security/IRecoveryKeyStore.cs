namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// The admin recovery key — the way the box owner gets back in when no administrator is left.
/// </summary>
public interface IRecoveryKeyStore
{
    /// <summary>The absolute key-file path, or null when no data root is available.</summary>
    string? KeyFilePath { get; }

    /// <summary>Creates the key when the file does not already exist.</summary>
    bool EnsureCreated();

    /// <summary>Verifies a presented key against the stored one.</summary>
    bool Verify(string? presentedKey);

    /// <summary>The plaintext key, or null when it is not available.</summary>
    string? ReadPlaintext();

    /// <summary>Whether the install backup of the key is still present.</summary>
    bool InstallBackupExists { get; }

    /// <summary>Deletes the install backup of the key.</summary>
    void DeleteInstallBackup();
}
