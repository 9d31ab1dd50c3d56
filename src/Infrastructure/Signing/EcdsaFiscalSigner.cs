/*
 * Signs and verifies a base64 text payload with an ECDSA key read as PEM from the key store. Both
 * methods reload the key on every call and hash the payload the same way. Verification returns
 * false instead of throwing for blank input, a missing key, bad base64 or a cryptographic failure.
 */
using System.Security.Cryptography;
using System.Text;

using TelvoBex.Application;

namespace TelvoBex.Infrastructure.Signing;

public sealed class EcdsaFiscalSigner(IFiscalKeyStore keys) : IFiscalSigner
{
    public bool IsReady => keys.HasPrivateKey;

    public string SignBase64Protobuf(string base64Protobuf)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(base64Protobuf);
        if (!keys.HasPrivateKey)
            throw new InvalidOperationException("Fiscal signer has no private key. Complete PKI onboarding first.");

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(keys.ReadPrivateKeyPem());

        // The base64 characters themselves are hashed, not the decoded protobuf, so signer and
        // verifier must pass the identical string.
        var payloadBytes = Encoding.UTF8.GetBytes(base64Protobuf);
        var hash = SHA256.HashData(payloadBytes);

        // SignHash yields the fixed-length r||s form that VerifyHash below expects.
        var signature = ecdsa.SignHash(hash);

        return Convert.ToBase64String(signature);
    }

    public bool VerifyBase64Protobuf(string base64Protobuf, string base64Signature)
    {
        if (string.IsNullOrWhiteSpace(base64Protobuf) || string.IsNullOrWhiteSpace(base64Signature))
            return false;
        if (!keys.HasPrivateKey)
            return false;

        try
        {
            using var ecdsa = ECDsa.Create();
            // Verification uses the public half of the stored private key, so it needs the same
            // store.
            ecdsa.ImportFromPem(keys.ReadPrivateKeyPem());

            var payloadBytes = Encoding.UTF8.GetBytes(base64Protobuf);
            var hash = SHA256.HashData(payloadBytes);
            var signatureBytes = Convert.FromBase64String(base64Signature);

            return ecdsa.VerifyHash(hash, signatureBytes);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
