/*
 * Seals and opens secret values with AES-GCM under a 32-byte key. Seal draws a fresh 12-byte
 * random nonce on each call and packs magic, version, nonce, ciphertext and tag into one array.
 * Open checks length, magic and version, slices the same layout apart, and lets GCM verify the
 * tag. The string forms UTF-8 encode the value and store it as the prefix plus unpadded base64url.
 */
using System.Security.Cryptography;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// AES-256-GCM envelopes for secret values.
/// </summary>
public static class TelradorEnvelope
{
    /// <summary>
    /// IsProtectedString checks only this prefix, not whether the rest decodes.
    /// </summary>
    public const string StringPrefix = "telrador1.";

    public const int KeySize = 32;
    public const int NonceSize = 12;
    public const int TagSize = 16;

    private const byte Version = 1;
    private static ReadOnlySpan<byte> Magic => "TELRADOR1"u8;

    /// <summary>
    /// Layout: "TELRADOR1", version byte, 12-byte nonce, ciphertext, 16-byte tag. An empty plaintext
    /// yields a 38-byte envelope.
    /// </summary>
    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext)
    {
        RequireKey(key);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM adds no padding, so the ciphertext has the plaintext's length. A 5-byte plaintext
        // gives a 43-byte envelope.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);

        // The header is the magic plus the version byte; the offsets below start after it.
        var header = Magic.Length + 1;
        var envelope = new byte[header + nonce.Length + ciphertext.Length + tag.Length];
        Magic.CopyTo(envelope);
        envelope[Magic.Length] = Version;
        // With a 10-byte header, the nonce fills bytes 10–21, the ciphertext starts at 22, and the
        // tag takes the last 16 bytes.
        nonce.CopyTo(envelope.AsSpan(header));
        ciphertext.CopyTo(envelope.AsSpan(header + NonceSize));
        tag.CopyTo(envelope.AsSpan(header + NonceSize + ciphertext.Length));
        return envelope;
    }

    public static byte[] Open(ReadOnlySpan<byte> key, ReadOnlySpan<byte> envelope)
    {
        RequireKey(key);
        // Minimum length is 38 bytes (header, nonce, tag); anything shorter cannot hold a valid
        // envelope.
        if (envelope.Length < Magic.Length + 1 + NonceSize + TagSize)
            throw new CryptographicException("Encrypted payload is truncated.");

        // Magic and version are checked before decryption, so a foreign blob gets a specific error
        // rather than a tag mismatch.
        if (!envelope[..Magic.Length].SequenceEqual(Magic))
            throw new CryptographicException("Encrypted payload is not a TELRADOR envelope.");

        var version = envelope[Magic.Length];
        if (version != Version)
            throw new CryptographicException($"Unsupported envelope version {version}.");

        var header = Magic.Length + 1;
        var nonce = envelope.Slice(header, NonceSize);
        // The ciphertext is whatever lies between nonce and tag; a 38-byte envelope holds an empty
        // one.
        var tag = envelope[^TagSize..];
        var ciphertext = envelope.Slice(header + NonceSize, envelope.Length - header - NonceSize - TagSize);
        var plaintext = new byte[ciphertext.Length];

        using var aes = new AesGcm(key, TagSize);
        // Decrypt throws a CryptographicException when the key, nonce, ciphertext or tag don't
        // match, so a tampered or wrong-key envelope returns no plaintext.
        aes.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    public static string SealToString(ReadOnlySpan<byte> key, string plaintext)
    {
        // Empty strings are rejected, so the string form never seals an empty value even though
        // Seal accepts one.
        ArgumentException.ThrowIfNullOrEmpty(plaintext);
        var blob = Seal(key, System.Text.Encoding.UTF8.GetBytes(plaintext));
        return StringPrefix + Base64UrlEncode(blob);
    }

    public static string OpenFromString(ReadOnlySpan<byte> key, string protectedPayload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedPayload);
        if (!IsProtectedString(protectedPayload))
            throw new CryptographicException("Value is not a TELRADOR protected string.");

        // Malformed base64 surfaces here as FormatException, not CryptographicException.
        var blob = Base64UrlDecode(protectedPayload[StringPrefix.Length..]);
        var plain = Open(key, blob);
        return System.Text.Encoding.UTF8.GetString(plain);
    }

    public static bool IsProtectedString(string? value) =>
        !string.IsNullOrEmpty(value) && value.StartsWith(StringPrefix, StringComparison.Ordinal);

    private static void RequireKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeySize)
            throw new CryptographicException($"KEK must be {KeySize} bytes.");
    }

    /// <summary>
    /// Uses the URL-safe alphabet: '=' padding is dropped and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string data)
    {
        var s = data.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length mod 4. A 38-byte envelope encodes to 51 characters, and
        // 51 % 4 = 3 adds one '='. A remainder of 1 cannot come from valid input and makes
        // decoding throw.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
