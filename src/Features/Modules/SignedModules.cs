/*
 * Checks that a signed module grant is authentic and meant for this device. Both fields are
 * decoded from base64. The raw payload bytes are checked against an ECDSA SHA-256 signature using
 * each configured PEM public key. Only then is the payload parsed as JSON. Bad base64, a failed
 * signature, bad JSON or a device mismatch all yield null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelvoBex.Features.Modules;

public sealed record SignedModuleGrant(string Payload, string Signature);
public sealed record ModuleGrantPayload(Guid DeviceId, string? Plan, IReadOnlyList<string> Modules, DateTimeOffset IssuedAt);

public sealed class ModuleGrantVerifier
{
    public const string CloudPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYGgu2aDHhdr/Zv7MnNxnEDnJCkM3
        BR8Hxe7vRuttMRvYXIrzieSw4xkgYAPUiDwm6O6zYeOjNtjXpSYJPuqWSg==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IReadOnlyList<string> _publicKeysPem;

    public ModuleGrantVerifier(IReadOnlyList<string> publicKeysPem) => _publicKeysPem = publicKeysPem;

    public static ModuleGrantVerifier Cloud() => new([CloudPublicKeyPem]);

    /// <summary>Payload only if the signature checks out against a known key and the grant belongs to this device
    /// (so a valid grant cannot be replayed on another arka). It knows no clock, so an expired grant stays verifiable.</summary>
    public ModuleGrantPayload? Verify(SignedModuleGrant grant, Guid deviceId)
    {
        byte[] payload;
        byte[] signature;
        try
        {
            payload = Convert.FromBase64String(grant.Payload);
            signature = Convert.FromBase64String(grant.Signature);
        }
        catch (FormatException)
        {
            return null;
        }

        // Any stops at the first key that verifies, and a fresh ECDsa is created and disposed for
        // each key. The signature covers the undecoded JSON bytes, so nothing is parsed from an
        // unsigned payload.
        bool trusted = _publicKeysPem.Any(pem =>
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        });
        if (!trusted)
        {
            return null;
        }

        try
        {
            var content = JsonSerializer.Deserialize<ModuleGrantPayload>(Encoding.UTF8.GetString(payload), Json);
            // Modules is checked because deserialisation can leave it null despite its
            // non-nullable type.
            return content is not null && content.DeviceId == deviceId && content.Modules is not null ? content : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
