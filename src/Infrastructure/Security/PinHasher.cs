/*
 * Hashes operator PINs with PBKDF2-SHA256 into a self-describing string and checks a PIN against
 * such a string. Verify reads the iteration count, salt and hash length from the stored string, so
 * hashes made with other settings still verify.
 */
using System.Security.Cryptography;
using System.Text;

namespace TelvoBex.Infrastructure.Security;

/// <summary>PBKDF2 hashing for operator PINs. Backend never stores raw PINs.</summary>
public static class PinHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;

    public static string Hash(string pin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pin);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySize);

        // Gives "pbkdf2$100000$" plus a 24-character salt, "$", and a 44-character hash; Base64
        // never produces '$', so the split in Verify is unambiguous.
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string pin, string hash)
    {
        if (string.IsNullOrWhiteSpace(pin) || string.IsNullOrWhiteSpace(hash))
            return false;

        var parts = hash.Split('$', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || parts[0] != "pbkdf2")
            return false;

        if (!int.TryParse(parts[1], out var iterations))
            return false;

        // Blank input or a wrong shape returns false, but salt or hash text that is not valid
        // Base64 makes FromBase64String throw a FormatException.
        var salt = Convert.FromBase64String(parts[2]);
        var expected = Convert.FromBase64String(parts[3]);
        var actual = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(pin),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            expected.Length);

        // The comparison time does not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
