using Microsoft.Extensions.Options;
using TelvoBex.Application.Setup;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>Persistent fiscal printer choice for the Settings UI and till adapter.</summary>
public sealed class PrinterCatalog(
    IOptions<PrinterOptions> options,
    PrinterSelectionState selection,
    ITillSettingsService till,
    IReceiptPrinter printer) : IPrinterCatalog
{
    public PrinterSettingsDto GetSettings()
    {
        var cfg = options.Value;
        var selected = (selection.Queue ?? "").Trim();
        var installed = InstalledPrinterProbe.List();
        // A saved queue that is no longer installed is still listed, marked unavailable, so the
        // Settings UI can show the current choice.
        if (selected.Length > 0 && !installed.Any(p => string.Equals(p.Id, selected, StringComparison.OrdinalIgnoreCase)))
            installed = installed.Concat([new InstalledPrinterDto(selected, selected, KindOf(selected), false)]).ToList();

        return new PrinterSettingsDto(
            cfg.Enabled,
            selected,
            (cfg.CupsQueue ?? "").Trim(),
            installed,
            printer.GetStatus(),
            selection.PaperMm is 58 or 80 ? selection.PaperMm : cfg.PaperWidthMm == 58 ? 58 : 80);
    }

    /// <summary>
    /// Sets (or clears back to automatic) the fiscal printer queue and,
    /// optionally, the paper width (58 or 80 mm). Both are persisted through
    /// the till settings and take effect for the next receipt.
    /// </summary>
    public async Task<PrinterSettingsDto> SelectAsync(string? selectedId, int? paperWidthMm = null, CancellationToken ct = default)
    {
        // Paper first: when no printer id is given, only the paper width
        // changes and the queue choice stays as it is.
        if (paperWidthMm is not null)
        {
            if (paperWidthMm is not (58 or 80))
                throw new ArgumentException("Gjerësia e letrës duhet të jetë 58 ose 80 mm.");
            selection.PaperMm = await till.UpsertPrinterPaperAsync(paperWidthMm.Value, ct);
            // When only a paper width is given, the call returns before the queue is touched, so
            // null keeps the queue while "" resets it to automatic.
            if (selectedId is null) return GetSettings();
        }

        var id = (selectedId ?? "").Trim();
        // Storage is written before the in-memory selection, so a failed write leaves the current
        // choice unchanged.
        if (id.Length > 120) throw new ArgumentException("Emri i printerit është shumë i gjatë.");
        // "auto" is stored as an empty queue, the same as clearing the choice.
        if (id.Equals("auto", StringComparison.OrdinalIgnoreCase)) id = "";
        await till.UpsertPrinterQueueAsync(id, ct);
        selection.Queue = id;
        return GetSettings();
    }

    /// <summary>
    /// Stores the paper width (58 or 80 mm) without touching the printer
    /// queue choice.
    /// </summary>
    public async Task<PrinterSettingsDto> SetPaperAsync(int paperWidthMm, CancellationToken ct = default)
    {
        if (paperWidthMm is not (58 or 80))
            throw new ArgumentException("Gjerësia e letrës duhet të jetë 58 ose 80 mm.");
        // The stored value returned by the till service becomes the selection, rather than the
        // value that was passed in.
        selection.PaperMm = await till.UpsertPrinterPaperAsync(paperWidthMm, ct);
        return GetSettings();
    }

    private static string KindOf(string id)
    {
        if (id.StartsWith("usb:", StringComparison.OrdinalIgnoreCase)) return "usb";
        return OperatingSystem.IsWindows() ? "windows" : "cups";
    }
}
