/*
 * Holds the selected printer queue and paper width, along with the records used to list installed
 * printers and to read or update the printer and paper settings.
 */
using System.Text.Json;

namespace TelvoBex.Infrastructure.Printing;

public sealed class PrinterSelectionState
{
    public string Queue { get; set; } = "";
    /// <summary>
    /// Starts at 0. PrinterOptions.ForPaper leaves the options unchanged for any value other than
    /// 58 or 80.
    /// </summary>
    public int PaperMm { get; set; }
}

public sealed record InstalledPrinterDto(
    string Id,
    string Name,
    string Kind,
    bool Available);

public sealed record PrinterSettingsDto(
    bool Enabled,
    string SelectedId,
    string DefaultId,
    IReadOnlyList<InstalledPrinterDto> Printers,
    PrinterStatusDto Status,
    int PaperWidthMm = 80);

public sealed record UpsertPrinterSettingsRequest(string SelectedId, int? PaperWidthMm = null);

public sealed record UpsertPrinterPaperRequest(int PaperWidthMm);
