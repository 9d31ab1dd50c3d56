namespace TelvoBex.Infrastructure.Printing;

/// <summary>The printer selection and paper settings.</summary>
public interface IPrinterCatalog
{
    /// <summary>Returns the current printer settings.</summary>
    PrinterSettingsDto GetSettings();

    /// <summary>Selects a printer, optionally setting the paper width in millimetres.</summary>
    Task<PrinterSettingsDto> SelectAsync(string selectedId, int? paperWidthMm = null, CancellationToken ct = default);

    /// <summary>Sets the paper width in millimetres.</summary>
    Task<PrinterSettingsDto> SetPaperAsync(int paperWidthMm, CancellationToken ct = default);
}
