/*
 * Sends each print job by one transport, picked from the destination's fields in a fixed order:
 * the till's receipt printer by kind, then TCP when a host is set, then a named OS queue, and
 * otherwise an operator-facing error. Documents need a named queue, and e-mail needs at least one
 * parsed address. Failures caught here are rethrown as InvalidOperationException with the
 * operator's message, while cancellation by the caller passes through unchanged. The TCP and lp
 * paths each link a private timeout to the caller's token, so a stalled printer or spooler ends in
 * a timeout error instead of hanging.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using TelvoBex.Application.Email;
using TelvoBex.Infrastructure.Printing;

namespace TelvoBex.Features.Printing;

/// <summary>
/// Delivers print jobs: raw bytes to a network printer over TCP (port 9100 by default), to the
/// till's own receipt printer, or to an OS print queue (Windows spooler, elsewhere CUPS through
/// <c>lp</c>); documents to an OS queue as PDF; e-mail through the agent's SMTP settings.
/// Failures throw with a message for the operator; <see cref="PrintService"/> records them on the job.
/// </summary>
public sealed class PrintTransport : IPrintTransport
{
    /// <summary>
    /// Covers connect, write and flush together; only its expiry, not a caller cancellation, is
    /// reported as the printer not answering.
    /// </summary>
    private static readonly TimeSpan NetworkTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Covers reading lp's output and waiting for it to exit; on expiry the lp process tree is
    /// killed.
    /// </summary>
    private static readonly TimeSpan QueueTimeout = TimeSpan.FromSeconds(30);

    private readonly IReceiptPrinter _receiptPrinter;
    private readonly IEmailService _email;

    public PrintTransport(IReceiptPrinter receiptPrinter, IEmailService email)
    {
        _receiptPrinter = receiptPrinter;
        _email = email;
    }

    public async Task SendRawAsync(PrintDestination d, byte[] payload, CancellationToken ct = default)
    {
        // Order matters: a till destination goes to the local receipt printer even if Host or
        // PrinterName is set, and a Host takes precedence over a PrinterName.
        if (d.Kind == PrintKinds.Till)
        {
            var result = await _receiptPrinter.PrintRawAsync(payload, ct);
            if (!result.Ok)
                throw new InvalidOperationException(result.Message);
            return;
        }
        if (!string.IsNullOrWhiteSpace(d.Host))
        {
            // Port falls back to 9100 when unset, so Host set with Port null sends to host:9100.
            await SendTcpAsync(d.Host, d.Port ?? 9100, payload, ct);
            return;
        }
        if (!string.IsNullOrWhiteSpace(d.PrinterName))
        {
            // Windows spools the bytes with datatype RAW; elsewhere lp gets them with -o raw and a
            // copy count of 1, since the rendered payload already repeats its copies.
            if (OperatingSystem.IsWindows())
                WindowsRawPrinter.Send(d.PrinterName, payload, "RAW");
            else
                await LpAsync(d.PrinterName, payload, raw: true, 1, ct);
            return;
        }
        throw new InvalidOperationException($"Printeri '{d.Name}' nuk ka adresë as printer të zgjedhur.");
    }

    public async Task SendDocumentAsync(PrintDestination d, byte[] pdf, string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(d.PrinterName))
            throw new InvalidOperationException($"Printeri '{d.Name}' nuk ka printer të zgjedhur.");
        // Windows sends the text once per copy, at least once even if Copies is zero or negative;
        // other platforms pass the PDF and Copies to lp, which clamps them to 1–5.
        if (OperatingSystem.IsWindows())
        {
            // The spooler takes plain text from any driver; a PDF needs a PDF-aware driver.
            for (var i = 0; i < Math.Max(1, d.Copies); i++)
                WindowsRawPrinter.Send(d.PrinterName, Encoding.UTF8.GetBytes(text), "TEXT");
            return;
        }
        // CUPS converts the PDF for the printer.
        await LpAsync(d.PrinterName, pdf, raw: false, d.Copies, ct);
    }

    public Task EmailAsync(PrintDestination d, string subject, string text, string fileName, byte[] pdf, CancellationToken ct = default)
    {
        // An empty address list stops here, before the mail service is called.
        var to = PrintService.Addresses(d.EmailTo);
        if (to.Count == 0)
            throw new InvalidOperationException($"Printeri '{d.Name}' nuk ka adresë emaili.");
        return _email.SendDocumentAsync(to, subject, text, fileName, pdf, ct);
    }

    private static async Task SendTcpAsync(string host, int port, byte[] payload, CancellationToken ct)
    {
        // Cancels on NetworkTimeout or on the caller's token; the catch filter below tells the two
        // apart by checking ct.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(NetworkTimeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, timeout.Token);
            await using var stream = client.GetStream();
            await stream.WriteAsync(payload, timeout.Token);
            await stream.FlushAsync(timeout.Token);
            // A clean close so the printer sees the end of the job.
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException($"Printeri {host}:{port} nuk u përgjigj brenda {NetworkTimeout.TotalSeconds:0} sekondave.");
        }
        catch (SocketException ex)
        {
            // Refused or unreachable connections report their SocketErrorCode to the operator.
            throw new InvalidOperationException($"Printeri {host}:{port} nuk u arrit ({ex.SocketErrorCode}).");
        }
    }

    /// <summary>Hands a file to a CUPS queue with <c>lp</c>: raw bytes as they are, or a PDF for CUPS to convert.</summary>
    private static async Task LpAsync(string queue, byte[] payload, bool raw, int copies, CancellationToken ct)
    {
        // A unique temp file per job keeps concurrent jobs apart; the finally block below removes
        // it whatever the outcome.
        var file = Path.Combine(Path.GetTempPath(), $"telvobex-print-{Guid.NewGuid():N}" + (raw ? ".bin" : ".pdf"));
        await File.WriteAllBytesAsync(file, payload, ct);
        try
        {
            var psi = new ProcessStartInfo("lp")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("-d");
            psi.ArgumentList.Add(queue);
            if (raw)
            {
                // Raw payloads already hold their copies.
                psi.ArgumentList.Add("-o");
                psi.ArgumentList.Add("raw");
            }
            else
            {
                psi.ArgumentList.Add("-n");
                // Copies are clamped and formatted invariantly, so Copies 0 prints 1 and Copies 8
                // prints 5.
                psi.ArgumentList.Add(Math.Clamp(copies, 1, 5).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            psi.ArgumentList.Add("-o");
            psi.ArgumentList.Add("job-sheets=none");
            psi.ArgumentList.Add(file);

            Process process;
            try
            {
                // Both a null process and a missing lp binary (Win32Exception) become operator
                // errors.
                process = Process.Start(psi) ?? throw new InvalidOperationException("lp nuk u nis.");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                throw new InvalidOperationException("Sistemi i printimit (CUPS, komanda lp) nuk është instaluar.");
            }
            using (process)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(QueueTimeout);
                // stderr is read alongside stdout so neither pipe fills and blocks lp; its text is
                // awaited only on a nonzero exit code.
                var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
                await process.StandardOutput.ReadToEndAsync(timeout.Token);
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    // Kill can throw if lp already exited, which is ignored; a caller cancellation
                    // rethrows as is, and only QueueTimeout expiry becomes a timeout message.
                    try { process.Kill(true); } catch (InvalidOperationException) { }
                    if (ct.IsCancellationRequested) throw;
                    throw new InvalidOperationException($"Printeri '{queue}' nuk e pranoi punën me kohë.");
                }
                if (process.ExitCode != 0)
                {
                    var error = (await stderr).Trim();
                    // lp's stderr is trimmed and cut to 200 characters for the message.
                    throw new InvalidOperationException($"Printeri '{queue}' nuk e pranoi punën: {(error.Length > 200 ? error[..200] : error)}");
                }
            }
        }
        finally
        {
            // An IOException on delete is swallowed so it cannot replace the job's own result or
            // exception.
            try { File.Delete(file); } catch (IOException) { }
        }
    }
}
