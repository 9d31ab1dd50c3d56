using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>
/// Hands bytes to a Windows print queue unchanged through the spooler (winspool), so ESC/POS
/// reaches the printer as is. Windows only.
/// </summary>
public static class WindowsRawPrinter
{
    /// <summary>
    /// Field order and the Unicode charset must match the Win32 DOC_INFO_1 layout. As a class, it
    /// is marshalled as a pointer to that struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pDatatype;
    }

    /// <summary>
    /// SetLastError on every import lets Fail read the Win32 error code that the failing call left
    /// behind.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out nint printer, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(nint printer, int level, [In] DOC_INFO_1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(nint printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(nint printer, byte[] bytes, int count, out int written);

    /// <summary>
    /// Sends <paramref name="payload"/> as one job of the given data type ("RAW" for ESC/POS).
    /// Throws when the queue cannot be opened or does not take every byte.
    /// </summary>
    public static void Send(string printerName, byte[] payload, string dataType)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Printimi RAW përmes Windows mbështetet vetëm në Windows.");

        // If opening fails there is no handle to close, so this check sits outside the try whose
        // finally calls ClosePrinter.
        if (!OpenPrinter(printerName, out var printer, 0))
            throw Fail($"Printeri '{printerName}' nuk u hap");
        try
        {
            // A null pOutputFile sends the job to the printer's port rather than to a file.
            var doc = new DOC_INFO_1 { pDocName = "Kupon", pDatatype = dataType };
            // StartDocPrinter returns the job id, and 0 means failure.
            if (StartDocPrinter(printer, 1, doc) == 0)
                throw Fail($"Printeri '{printerName}' nuk pranoi punën");
            try
            {
                if (!StartPagePrinter(printer))
                    throw Fail($"Printeri '{printerName}' nuk nisi faqen");
                try
                {
                    // The whole payload goes in one write, so a short write is not retried for the
                    // rest.
                    if (!WritePrinter(printer, payload, payload.Length, out var written))
                        throw Fail($"Dërgimi te '{printerName}' dështoi");
                    if (written != payload.Length)
                        throw new InvalidOperationException(
                            $"Printeri '{printerName}' mori vetëm {written} nga {payload.Length} bajt.");
                }
                finally
                {
                    // The finally blocks end the page, then the document, then close the printer,
                    // the reverse of opening. Each one runs only if its own start succeeded.
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    private static InvalidOperationException Fail(string what)
    {
        // This must run directly after the failing call, before any other P/Invoke can overwrite
        // the last error.
        var error = new Win32Exception(Marshal.GetLastWin32Error());
        return new InvalidOperationException($"{what}: {error.Message}", error);
    }
}
