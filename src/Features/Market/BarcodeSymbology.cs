namespace TelvoBex.Features.Market;

/// <summary>Barcode encoding the HID scan mode can print (06/species: EAN/GS1).</summary>
public enum BarcodeSymbology
{
    /// <summary>
    /// Ean8 and Ean13 carry digits only, while Code128 also takes other characters.
    /// </summary>
    Ean13,
    Ean8,
    Code128
}
