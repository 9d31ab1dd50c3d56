namespace TelvoBex.Features.Ocr;

/// <summary>
/// The ONLY network path in the agent. Production §2.8: the INSTALLER does no OCR
/// (binaries only), so reading a document is the agent's decision, and it must
/// leave the building only as 'document + hint' under the lead consent (ADR-011).
/// No consent → no call; receipts/barcodes never call this at all.
/// </summary>
public interface ICloudOcrClient
{
    /// <summary>
    /// The consent time is passed on every call, so no call can be made without consent.
    /// </summary>
    Task<CloudOcrResult> ReadPurchaseInvoiceAsync(byte[] document, DateTimeOffset consentAt, CancellationToken ct = default);

    /// <summary>Kind-aware read (ADR-013): invoice/receipt/price → v8 /ocr/read; barcode reads locally → null.</summary>
    Task<CloudOcrAny?> ReadAsync(string kind, byte[] document, DateTimeOffset consentAt, CancellationToken ct = default);

    /// <summary>Cloud-side meter for the "You've read N of M this month" readout.</summary>
    Task<CloudOcrUsage?> UsageAsync(CancellationToken ct = default);
}
