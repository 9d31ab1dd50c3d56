/*
 * Declares the printer status and print-result records, turns printing failures into an HTTP 503
 * JSON error, and holds the printer settings. PrinterOptions can derive a copy sized for 58 or 80
 * mm paper and can read its euro-sign preference.
 */
namespace TelvoBex.Infrastructure.Printing;

public sealed record PrinterStatusDto(
    bool Configured,
    bool Ready,
    string Queue,
    string DevicePath,
    string Transport,
    string Message);

public sealed record PrintResultDto(bool Ok, string Message, string Transport);

internal static class PrinterErrors
{
    private const string DefaultMessage = "Printeri termik nuk u gjet. Lidhe POS-80C me USB, ndeze, pastaj provo përsëri.";

    public static IResult Unavailable(Exception ex) =>
        TypedResults.Json(new { error = Describe(ex) }, statusCode: StatusCodes.Status503ServiceUnavailable);

    /// <summary>
    /// Returns the trimmed message of the first exception in the InnerException chain that is an
    /// invalid-operation, I/O or access error. If that message is blank, or no exception in the
    /// chain matches, it returns DefaultMessage.
    /// </summary>
    private static string Describe(Exception ex)
    {
        if (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            return string.IsNullOrWhiteSpace(ex.Message) ? DefaultMessage : ex.Message.Trim();

        for (var inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is InvalidOperationException or IOException or UnauthorizedAccessException)
                return string.IsNullOrWhiteSpace(inner.Message) ? DefaultMessage : inner.Message.Trim();
        }

        return DefaultMessage;
    }
}

public sealed class PrinterOptions
{
    public const string SectionName = "Printer";

    public bool Enabled { get; set; } = true;
    public string CupsQueue { get; set; } = "POS-80C";
    public string DevicePath { get; set; } = "";
    public int PaperWidthMm { get; set; } = 80;
    public int CharactersPerLine { get; set; } = 48;
    public int PaperWidthDots { get; set; } = 576;
    public bool Cut { get; set; } = true;
    public string EuroSign { get; set; } = "bitmap";

    /// <summary>
    /// Widths other than 58 or 80 return this same instance. A width of 58 returns a copy set to 38
    /// characters and 384 dots. A width of 80 returns a copy that is reset to 48 characters and 576
    /// dots only when the current width is not 80; for example, 58 becomes 80/48/576, while an
    /// existing 80 keeps its own line and dot values.
    /// </summary>
    public PrinterOptions ForPaper(int paperMm)
    {
        if (paperMm is not (58 or 80))
            return this;

        var clone = (PrinterOptions)MemberwiseClone();
        if (paperMm == 58)
        {
            clone.PaperWidthMm = 58;
            clone.CharactersPerLine = 38;
            clone.PaperWidthDots = 384;
        }
        else if (PaperWidthMm != 80)
        {
            clone.PaperWidthMm = 80;
            clone.CharactersPerLine = 48;
            clone.PaperWidthDots = 576;
        }

        return clone;
    }

    /// <summary>
    /// A null preference counts as "bitmap". Case and surrounding spaces are ignored, so " Font "
    /// returns true.
    /// </summary>
    public bool UsesFontEuro()
    {
        var pref = (EuroSign ?? "bitmap").Trim().ToLowerInvariant();
        return pref is "auto" or "font";
    }
}
