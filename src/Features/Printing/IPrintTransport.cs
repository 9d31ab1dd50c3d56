namespace TelvoBex.Features.Printing;

/// <summary>
/// Production §2.6: ONE print-queue architecture, three destination types — a USB/network
/// printer, SharedFolder (NAS/Dropbox/print-server), Email. Driver/layout is separate
/// (p5); THIS file is the artifact: where a payload must land and how it is rendered.
///
/// Network printing is offered only when another physical printer exists strictly better
/// path: Raw 9100 when the destination is TCP, IPP 2.0 when it is an internet printer.
/// </summary>
public interface IPrintTransport
{
    /// <summary>
    /// Sends the bytes unchanged to the destination.
    /// </summary>
    Task SendRawAsync(PrintDestination d, byte[] payload, CancellationToken ct = default);

    /// <summary>פיצול ראשון של §2.6: ״הדפס״ נפרד מיציאה מבוקרת. <paramref name="pdf"/> מאשר PDF, לא Raw.</summary>
    Task SendDocumentAsync(PrintDestination d, byte[] pdf, string text, CancellationToken ct = default);

    /// <summary>
    /// Delivers a destination of the e-mail type.
    /// </summary>
    Task EmailAsync(PrintDestination d, string subject, string text, string fileName, byte[] pdf, CancellationToken ct = default);
}
