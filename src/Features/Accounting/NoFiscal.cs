using TelvoBex.Features.Ocr;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Features.Accounting;

/// <summary>
/// A fiscal key store that owns no files: it has no key and no certificate, and
/// refuses every attempt to create or save one.
/// </summary>
public sealed class NoFiscalKeyStore : IFiscalKeyStore
{
    /// <summary>
    /// The paths are empty because no files exist; callers are meant to check HasPrivateKey and
    /// HasCertificate instead of opening these paths.
    /// </summary>
    public string PrivateKeyPath => "";
    public string CertificatePath => "";
    public string MetadataPath => "";
    public bool HasPrivateKey => false;
    public bool HasCertificate => false;

    public bool EnsureCreated() => throw new FiscalDisabledException("fiscal key");
    public string GenerateAndSavePrivateKey() => throw new FiscalDisabledException("fiscal key");
    public string ReadPrivateKeyPem() => throw new FiscalDisabledException("fiscal key");
    public void SavePrivateKeyPem(string pem) => throw new FiscalDisabledException("fiscal key");
    /// <summary>
    /// Reads answer "nothing stored" rather than throwing, so status pages can show that no
    /// certificate is present; writes refuse.
    /// </summary>
    public string? ReadCertificatePem() => null;
    public void SaveCertificatePem(string pem) => throw new FiscalDisabledException("certificate");
    public PkiMetadata? ReadMetadata() => null;
    public void SaveMetadata(PkiMetadata metadata) => throw new FiscalDisabledException("PKI metadata");

    // There is never a pending cloud link: saving one refuses, reading finds
    // none and clearing has nothing to do.
    public void SavePendingCloudLink(PendingCloudLink link) => throw new FiscalDisabledException("cloud link");
    /// <summary>
    /// Reading finds nothing.
    /// </summary>
    public PendingCloudLink? ReadPendingCloudLink() => null;
    /// <summary>
    /// Clearing is a no-op so that cleanup code runs without error.
    /// </summary>
    public void ClearPendingCloudLink() { }
}

/// <summary>
/// A fiscal signer that is never ready and refuses to sign or verify.
/// </summary>
public sealed class NoFiscalSigner : IFiscalSigner
{
    /// <summary>
    /// IsReady is false so that callers which check readiness first never reach the throwing
    /// methods.
    /// </summary>
    public bool IsReady => false;
    public string SignBase64Protobuf(string base64Protobuf) => throw new FiscalDisabledException("signing");
    public bool VerifyBase64Protobuf(string base64Protobuf, string base64Signature) => throw new FiscalDisabledException("signing");
}

/// <summary>
/// Reading with AI in the cloud is refused, every time; usage is unknown.
/// </summary>
public sealed class NoCloudOcr : ICloudOcrClient
{
    /// <summary>
    /// Throws OcrUnavailableException, not FiscalDisabledException, so callers that already handle
    /// OCR being unavailable show the message and can fall back to local reading.
    /// </summary>
    static OcrUnavailableException Off() => new("Leximi me AI nuk është i disponueshëm në DalroNix Accounting (pa cloud). Faturat lexohen në këtë PC.");

    public Task<CloudOcrResult> ReadPurchaseInvoiceAsync(byte[] document, DateTimeOffset consentAt, CancellationToken ct = default) => throw Off();
    public Task<CloudOcrAny?> ReadAsync(string kind, byte[] document, DateTimeOffset consentAt, CancellationToken ct = default) => throw Off();
    /// <summary>
    /// Null usage means "unknown", not zero; this is the only member that does not throw.
    /// </summary>
    public Task<CloudOcrUsage?> UsageAsync(CancellationToken ct = default) => Task.FromResult<CloudOcrUsage?>(null);
}
