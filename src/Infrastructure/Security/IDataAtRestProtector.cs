namespace TelvoBex.Infrastructure.Security;

/// <summary>Protects local data at rest.</summary>
public interface IDataAtRestProtector
{
    /// <summary>Protects a string.</summary>
    string ProtectString(string plaintext);

    /// <summary>Unprotects a protected string.</summary>
    string UnprotectString(string protectedPayload);

    /// <summary>Protects raw bytes.</summary>
    byte[] Protect(ReadOnlySpan<byte> plaintext);

    /// <summary>Unprotects raw bytes.</summary>
    byte[] Unprotect(ReadOnlySpan<byte> protectedPayload);

    /// <summary>Checks whether a string value is protected.</summary>
    bool IsProtectedString(string value);

    /// <summary>Returns the key for SQLCipher.</summary>
    byte[] GetSqlCipherKey();
}
