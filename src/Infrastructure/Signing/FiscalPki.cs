using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TelvoBex.Infrastructure.Signing;

/// <summary>ESIC / TELRADOR attributes on subject DN: C=, O= NUI, OU= POS ID, L= branch ID.</summary>
public static class FiscalPki
{
    public const string DefaultCountry = "RKS";

    public static ECDsa CreatePrivateKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static string CreateCsrPem(
        ECDsa privateKey,
        string country,
        ulong nui,
        ulong posId,
        ulong branchId,
        string businessName)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(country);
        ArgumentException.ThrowIfNullOrWhiteSpace(businessName);

        // The CN value is quoted so commas and other special characters stay inside the RDN; inner quotes are doubled.
        var cn = "\"" + businessName.Trim().Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        // NUI, POS ID and branch ID are written as decimal text, for example OU=12 for posId 12.
        var subject = $"C={country.Trim()}, O={nui}, OU={posId}, L={branchId}, CN={cn}";
        var request = new CertificateRequest(subject, privateKey, HashAlgorithmName.SHA256);
        var pem = request.CreateSigningRequestPem();
        return pem.Trim();
    }

    public static string CreateCsrPemFromPemKey(
        string privateKeyPem,
        string country,
        ulong nui,
        ulong posId,
        ulong branchId,
        string businessName)
    {
        // The curve comes from the imported PEM. The key is disposed when the CSR is done.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        return CreateCsrPem(ecdsa, country, nui, posId, branchId, businessName);
    }
}
