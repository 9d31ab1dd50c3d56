/*
 * Renders a text payload as a PNG QR code with medium error correction and quiet-zone margins. A
 * null or blank payload throws.
 */
using QRCoder;

namespace TelvoBex.Infrastructure.Printing;

public static class QrPng
{
    public static byte[] FromPayload(string payload, int pixelsPerModule = 6)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payload);
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(pixelsPerModule, drawQuietZones: true);
    }
}
