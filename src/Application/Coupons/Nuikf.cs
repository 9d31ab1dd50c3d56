/*
 * Builds a random 16-character identifier from uppercase letters and digits using the
 * cryptographic random generator.
 */
using System.Security.Cryptography;

namespace TelvoBex.Application.Coupons;

/// <summary>NUIKF: 16 uppercase A–Z and 0–9 (TELRADOR coupon basis id).</summary>
public static class Nuikf
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static string New16()
    {
        Span<char> buf = stackalloc char[16];
        Span<byte> rnd = stackalloc byte[16];
        RandomNumberGenerator.Fill(rnd);
        for (var i = 0; i < 16; i++)
            buf[i] = Alphabet[rnd[i] % Alphabet.Length];
        return new string(buf);
    }
}
