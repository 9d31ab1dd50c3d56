/*
 * Records for printable barcodes and for reading or replacing scale barcode formats.
 */
namespace TelvoBex.Features.Market;

public sealed record PrintableBarcode(BarcodeSymbology Symbology, string Value);

public sealed record ScaleFormatsDto(IReadOnlyList<ScaleBarcodeFormat> Formats, bool Saved);

/// <summary>
/// Formats is nullable, so a request may omit the list.
/// </summary>
public sealed record SetScaleFormatsRequest(IReadOnlyList<ScaleBarcodeFormat>? Formats);
