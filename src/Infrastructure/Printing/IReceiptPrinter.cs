using TelvoBex.Application.Receipts;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>
/// The agent's local receipt printer.
/// </summary>
public interface IReceiptPrinter
{
    /// <summary>Reads the printer status.</summary>
    PrinterStatusDto GetStatus();

    /// <summary>Prints the receipt.</summary>
    Task<PrintResultDto> PrintAsync(ReceiptDocument doc, CancellationToken ct = default);

    /// <summary>Prints a small diagnostic test page.</summary>
    Task<PrintResultDto> PrintTestAsync(CancellationToken ct = default);

    /// <summary>
    /// Prints pre-rendered raw bytes.
    /// </summary>
    Task<PrintResultDto> PrintRawAsync(byte[] payload, CancellationToken ct = default);
}
