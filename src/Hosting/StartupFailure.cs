using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Hosting;

/// <summary>
/// Turns a startup exception into something an operator can act on.
/// </summary>
public static class StartupFailure
{
    // Event-log entries are capped well below the 32 KB hard limit.
    private const int EventLogLimit = 30_000;

    /// <summary>
    /// Walks the inner-exception chain and returns the first recognised cause. Anything else gets
    /// the generic message built from the outermost exception.
    /// </summary>
    public static string Describe(Exception ex)
    {
        for (var cursor = ex; cursor is not null; cursor = cursor.InnerException!)
        {
            if (cursor is DataAccessDeniedException)
                return cursor.Message;
            if (cursor is UnauthorizedAccessException)
                return "Arka nuk ka leje te një skedar ose dosje e vet: " + cursor.Message
                     + " Të dhënat nuk janë fshirë. Rikthejeni lejen e dosjes ose riinstaloni të njëjtin version.";
        }

        return "Arka nuk u nis: " + ex.Message;
    }

    public static void Report(Exception ex)
    {
        var summary = Describe(ex);
        Console.Error.WriteLine(summary);
        // The full exception, stack included, goes to stderr after the summary so the cause is
        // always available.
        Console.Error.WriteLine(ex);

        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var message = $"{summary}{Environment.NewLine}{Environment.NewLine}{ex}";
            // Writing under the "TelvoBex" source can throw, for example when the source is not
            // registered. That failure is caught below.
            EventLog.WriteEntry("TelvoBex",
                message.Length <= EventLogLimit ? message : message[..EventLogLimit],
                EventLogEntryType.Error);
        }
        catch (Exception logEx)
        {
            // The Application log may be unavailable; the console still holds the cause.
            Console.Error.WriteLine("Could not write to the Event Log: " + logEx.Message);
        }
    }
}
