using System.Diagnostics;
using Microsoft.Extensions.Options;
using TelvoBex.Application.Receipts;
using TelvoBex.Application.Setup;

namespace TelvoBex.Infrastructure.Printing;

public sealed class EscPosReceiptPrinter : IReceiptPrinter
{
    private readonly PrinterOptions _options;
    private readonly PrinterSelectionState _selection;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
    private readonly IBusinessLogoStore _businessLogos;
    private readonly Microsoft.Extensions.Logging.ILogger<EscPosReceiptPrinter> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Logoja fiskale e lexuar nga disku një herë; <c>[]</c> kur nuk ka logo.</summary>
    private byte[]? _fiscalLogo;

    public EscPosReceiptPrinter(
        IOptions<PrinterOptions> options,
        PrinterSelectionState selection,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment env,
        IBusinessLogoStore businessLogos,
        Microsoft.Extensions.Logging.ILogger<EscPosReceiptPrinter> log)
    {
        _options = options.Value;
        _selection = selection;
        _env = env;
        _businessLogos = businessLogos;
        _log = log;
    }

    public PrinterStatusDto GetStatus()
    {
        if (!_options.Enabled)
            return new PrinterStatusDto(false, false,
                ChosenQueue(), NullIfEmpty(_options.DevicePath),
                null, "Printeri termik është i fikur në konfigurim.");

        // The operator's explicit pick is the truth, not what the environment looks like: "usb:…"
        // means the USB device endpoint; a bare queue name means a system printer
        // (CUPS on macOS/Linux, Windows Spooler on Windows).
        var chosen = ChosenTarget();
        if (chosen.Kind == "usb")
        {
            // Id keeps the "usb:" prefix; dropping the first four characters gives the device
            // path, e.g. "usb:/dev/usb/lp0" becomes "/dev/usb/lp0".
            var port = chosen.Id[4..];
            var present = File.Exists(port);
            return new PrinterStatusDto(true, present, null, port, "usb",
                present ? $"USB {port}" : $"USB {port} nuk u gjet.");
        }

        if (chosen.Kind == "windows" && chosen.Id.Length > 0)
        {
            var printers = InstalledPrinterProbe.List();
            var present = printers.Any(p => string.Equals(p.Id, chosen.Id, StringComparison.OrdinalIgnoreCase));
            return new PrinterStatusDto(true, present, chosen.Id, null, "windows-raw",
                present ? $"Windows {chosen.Id} (RAW ESC/POS)" : $"Printeri '{chosen.Id}' nuk u gjet.");
        }

        var queue = chosen.Id;
        // On Windows this branch is skipped and an empty queue falls to the device path check
        // below.
        if (!string.IsNullOrWhiteSpace(queue) && CupsPlatform)
        {
            // Raw ESC/POS through macOS/Linux CUPS.
            // A queue that CUPS sees but whose device is missing is reported as not ready.
            var ready = CupsQueueReady(queue);
            return new PrinterStatusDto(true, ready.Ready, queue, ResolveDevicePath(), "cups-raw",
                ready.Ready ? $"CUPS {queue} (raw ESC/POS)" : $"CUPS {queue}: {ready.Detail}");
        }

        var path = ResolveDevicePath();
        if (path != null)
            return new PrinterStatusDto(true, true, null, path, "usb", $"USB {path}");
        return new PrinterStatusDto(true, false, queue, null, null,
            "Printeri termik nuk u gjet. Zgjidh një printer te Konfigurimet, ose lidhe me USB.");
    }

    public async Task<PrintResultDto> PrintAsync(ReceiptDocument doc, CancellationToken ct = default)
    {
        var paper = _options.ForPaper(_selection.PaperMm);
        var logo = LoadFiscalLogo();
        var businessLogoPng = await _businessLogos.ReadAsync(ct);
        var payload = EscPosReceiptBuilder.Build(doc, paper, logo, businessLogoPng);
        return await SendAsync(payload, ct);
    }

    public async Task<PrintResultDto> PrintTestAsync(CancellationToken ct = default)
    {
        var paper = _options.ForPaper(_selection.PaperMm);
        return await SendAsync(EscPosReceiptBuilder.BuildTest(paper), ct);
    }

    public Task<PrintResultDto> PrintRawAsync(byte[] payload, CancellationToken ct = default)
        => SendAsync(payload, ct);

    private async Task<PrintResultDto> SendAsync(byte[] payload, CancellationToken ct)
    {
        if (!_options.Enabled)
            throw new InvalidOperationException("Printeri termik është i fikur në konfigurim.");
        // One job at a time: the gate serializes every send so two receipts' bytes never
        // interleave on the same device or queue.
        await _gate.WaitAsync(ct);
        try
        {
            // The operator's explicit pick wins, and it decides their way: "usb:…" the USB endpoint,
            // any other value a system printer (CUPS queue on Unix, installed Windows printer on
            // Windows) handed raw ESC/POS. The server environment never
            // overrides the chosen printer — only "Auto" falls back to USB detection.
            var explicitPick = ChosenTarget();
            // An explicit pick is sent to that target only, and its failure propagates; none of
            // the fallbacks below run for it, so a receipt never lands on a different printer than
            // the one chosen.
            if (explicitPick.Explicit)
                return await SendToAsync(explicitPick, payload, ct);

            var queue = ResolveCupsQueue();
            if (queue != null && CupsPlatform)
            {
                var cups = CupsQueueReady(queue);
                if (cups.Ready)
                {
                    await CupsRawAsync(queue, payload, ct);
                    return new PrintResultDto(true, $"U dërgua raw te {queue}.", "cups-raw");
                }
                // Only in "Auto" mode does a not-ready CUPS queue fall through to the Windows and
                // USB paths below.
                _log.LogWarning("CUPS {Queue} not ready ({Detail}); trying USB.", queue, cups.Detail);
            }

            // Reached on Windows because CupsPlatform is false there; the queue name comes from
            // CupsQueue since no explicit pick exists at this point.
            if (OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(queue))
            {
                // "Auto" on Windows: the configured queue name, as RAW ESC/POS.
                WindowsRawPrinter.Send(queue, payload, "RAW");
                return new PrintResultDto(true, $"U dërgua te {queue}.", "windows-raw");
            }

            var dev = ResolveDevicePath();
            if (dev != null)
                return await WriteUsbAsync(dev, payload, ct);

            throw new InvalidOperationException(
                "Printeri termik nuk u gjet. Zgjidh një printer te Konfigurimet, lidhe me USB, pastaj provo përsëri.");
        }
        finally
        {
            // Released in finally so a failed or cancelled send never leaves the printer locked
            // for later receipts.
            _gate.Release();
        }
    }

    /// <summary>Print to the operator's explicit pick — and to that one only. On failure the caller
    /// sees the real reason (unplugged / spooler offline / busy) instead of a silent fallback that
    /// prints somewhere else entirely.</summary>
    private async Task<PrintResultDto> SendToAsync(PrinterTarget target, byte[] payload, CancellationToken ct)
    {
        // Same prefix strip as in GetStatus: the write goes to the bare device path.
        if (target.Kind == "usb")
            return await WriteUsbAsync(target.Id[4..], payload, ct);
        if (target.Kind == "windows")
        {
            WindowsRawPrinter.Send(target.Id, payload, "RAW");
            return new PrintResultDto(true, $"U dërgua te {target.Id}.", "windows-raw");
        }
        // A CUPS-kind target on a platform without CUPS; Windows is already handled above by
        // ChosenTarget, so this covers other systems and ends in an error.
        if (!CupsPlatform)
        {
            if (OperatingSystem.IsWindows())
            {
                WindowsRawPrinter.Send(target.Id, payload, "RAW");
                return new PrintResultDto(true, $"U dërgua te {target.Id}.", "windows-raw");
            }
            throw new InvalidOperationException($"Printeri '{target.Id}' nuk mbështetet në këtë sistem.");
        }

        var cups = CupsQueueReady(target.Id);
        // An explicit CUPS pick that is not ready throws rather than trying USB, so the operator
        // sees why the receipt did not print.
        if (!cups.Ready)
            throw new InvalidOperationException(NotConnectedMessage(cups.Detail));

        await CupsRawAsync(target.Id, payload, ct);
        return new PrintResultDto(true, $"U dërgua raw te {target.Id}.", "cups-raw");
    }

    private async Task<PrintResultDto> WriteUsbAsync(string device, byte[] payload, CancellationToken ct)
    {
        try
        {
            // WriteThrough with an explicit flush pushes the bytes to the device before success is
            // reported; FileMode.Open never creates a regular file when the device node is
            // missing.
            await using var fs = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough);
            await fs.WriteAsync(payload, ct);
            await fs.FlushAsync(ct);
            return new PrintResultDto(true, "U dërgua te printeri USB.", "usb");
        }
        catch (UnauthorizedAccessException)
        {
            // Lacking permission on the device node is turned into a message pointing the operator
            // to a CUPS queue instead.
            throw new InvalidOperationException(
                $"Nuk ka leje te {device} (grupi lp). Zgjidh radhën CUPS te Konfigurimet.");
        }
        catch (FileNotFoundException)
        {
            throw new InvalidOperationException($"USB {device} nuk u gjet.");
        }
    }

    /// <summary>CUPS queue name: the explicit choice wins, then <c>CupsQueue</c>.
    /// A <c>usb:…</c> pick names no queue → null.</summary>
    private string? ResolveCupsQueue()
    {
        var chosen = ChosenQueue();
        // A "usb:" value names a device, not a queue, so it must never be handed to lp.
        if (chosen.StartsWith("usb:", StringComparison.OrdinalIgnoreCase)) return null;
        return string.IsNullOrWhiteSpace(chosen) ? null : chosen;
    }

    /// <summary>Queue (or installed Windows printer) name the caller chose in the portal; when empty
    /// the server's own <c>CupsQueue</c> is used.</summary>
    private string ChosenQueue()
    {
        var v = (_selection.Queue ?? "").Trim();
        // The portal choice wins; an empty or whitespace choice falls back to the server's
        // CupsQueue, and both missing yield "", never null.
        return v.Length == 0 ? (_options.CupsQueue ?? "").Trim() : v;
    }

    /// <summary>What the operator explicitly chose: a <c>usb:/…</c> device, or a printer name (CUPS
    /// queue on Unix, installed Windows printer on Windows). <c>Explicit</c> is false when they left
    /// "Auto" — the server's own configured queue, or whatever the system has.</summary>
    private PrinterTarget ChosenTarget()
    {
        var chosen = (_selection.Queue ?? "").Trim();
        var explicitPick = chosen.Length > 0;
        // With no explicit pick the configured CupsQueue stands in, still tagged non-explicit, so
        // SendAsync uses its fallback chain.
        var name = explicitPick ? chosen : (_options.CupsQueue ?? "").Trim();

        // The "usb:" check comes before the OS check so a USB pick is treated as a device on every
        // platform, Windows included.
        if (name.StartsWith("usb:", StringComparison.OrdinalIgnoreCase))
            return new PrinterTarget(name, "usb", explicitPick);
        if (OperatingSystem.IsWindows())
            return new PrinterTarget(name, "windows", explicitPick);
        return new PrinterTarget(name, "cups", explicitPick);
    }

    private readonly record struct PrinterTarget(string Id, string Kind, bool Explicit);

    /// <summary>Linux: <c>/dev/usb/lp0</c> · Windows: <c>COM3</c>/<c>LPT1</c>
    /// · macOS: <c>/dev/cu.usbserial-…</c>. Empty/missing file → null.</summary>
    private string? ResolveDevicePath()
    {
        if (string.IsNullOrWhiteSpace(_options.DevicePath)) return null;
        var p = _options.DevicePath.Trim();
        return File.Exists(p) ? p : null;
    }

    /// <summary>Asks <c>lpstat</c> whether the queue is usable: not reported unavailable, its USB
    /// device still present, and idle or printing.</summary>
    private static (bool Ready, string Detail) CupsQueueReady(string queue)
    {
        try
        {
            var (code, output) = Run("lpstat", ["-p", queue, "-l"], TimeSpan.FromSeconds(4));
            // A non-zero exit with output still counts as an answer: the text is inspected below,
            // so "unavailable" or device details reach the operator instead of a generic failure.
            if (code != 0 && string.IsNullOrWhiteSpace(output))
                return (false, "lpstat dështoi.");

            // A CUPS queue that exists but whose device is gone is not ready to print.
            if (InstalledPrinterProbe.LooksUnavailable(output))
                return (false, output.Trim());
            // CUPS can keep a queue available after its USB device disappears, so the configured
            // device must still be present before a raw job is accepted. This runs after the
            // unavailable check and before the idle/printing parsing, which would otherwise
            // certify the stale device.
            var cupsDevice = CupsDeviceUri(queue);
            // The device check sits between the unavailable check and the idle/printing match;
            // moved after the match, a queue whose device was unplugged would still read "idle"
            // and be reported ready.
            if (!InstalledPrinterProbe.UsbDevicePresent(cupsDevice))
                return (false, "not connected");

            if (output.Contains("idle", StringComparison.OrdinalIgnoreCase) ||
                output.Contains("printing", StringComparison.OrdinalIgnoreCase))
                return (true, output.Trim());
            return (false, string.IsNullOrWhiteSpace(output) ? "Printeri nuk u gjet." : output.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Pipe the payload to the queue as <b>raw ESC/POS</b> bytes (equivalent to
    /// <c>lp -d Q -o raw file</c>), using zero filters/drivers, then confirm
    /// that the queue is really ready.</summary>
    private async Task CupsRawAsync(string queue, byte[] payload, CancellationToken ct)
    {
        var tmp = Path.Combine(Path.GetTempPath(), $"telrador-receipt-{Guid.NewGuid():N}.bin");
        await File.WriteAllBytesAsync(tmp, payload, ct);
        try
        {
            // CUPS never rejects a job just because its destination is gone: "lp" returns a request
            // id even when the USB device has been unplugged. Dispatch, then prove the queue
            // really is ready, and fail loudly (and cancel the job) when it is not.
            var (code, output) = Run("lp", ["-d", queue, "-o", "raw", "-o", "job-sheets=none", tmp], TimeSpan.FromSeconds(20));
            if (code != 0)
            {
                _log.LogWarning("lp raw failed for {Queue}: {Output}", queue, output);
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(output) ? $"Dërgimi te {queue} dështoi." : output.Trim());
            }

            // lp exits 0 even when the USB device behind the queue is gone, so readiness is
            // checked again after dispatch; a failed check cancels the just-queued job and throws,
            // so the receipt is reported as not printed instead of waiting in the queue.
            var ready = CupsQueueReady(queue);
            if (!ready.Ready)
            {
                CancelJob(output);
                _log.LogWarning("Printer {Queue} accepted the job but is not connected: {Detail}", queue, ready.Detail);
                throw new InvalidOperationException(NotConnectedMessage(ready.Detail));
            }
        }
        finally
        {
            // The temp file is deleted whether the send succeeds or fails; a failed delete must
            // not hide the print result.
            try { File.Delete(tmp); } catch { /* temp file cleanup is best-effort */ }
        }
    }

    /// <summary>Device URI CUPS holds for the queue (<c>lpstat -v</c>), or null.</summary>
    private static string? CupsDeviceUri(string queue)
    {
        try
        {
            var (_, output) = Run("lpstat", ["-v", queue], TimeSpan.FromSeconds(4));
            // A missing entry for the queue gives null, which UsbDevicePresent then judges.
            return InstalledPrinterProbe.ParseDeviceUris(output).TryGetValue(queue, out var uri) ? uri : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Notice posted to operators when CUPS reports the printer as unavailable.</summary>
    private static string NotConnectedMessage(string detail)
    {
        if (InstalledPrinterProbe.LooksUnavailable(detail))
            return "Printeri nuk është i lidhur ose është i fikur. Kuponi nuk u printua.";
        return string.IsNullOrWhiteSpace(detail)
            ? "Printeri termik nuk u gjet. Kuponi nuk u printua."
            : detail.Trim();
    }

    /// <summary>Best-effort removal of the request <c>lp</c> reported, so an abandoned job does not
    /// linger and resurface once the printer comes back.</summary>
    private void CancelJob(string lpOutput)
    {
        const string marker = "request id is ";
        var at = lpOutput.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return;
        // lp reports e.g. "request id is Q-42 (1 file(s))"; the text after the marker up to the
        // first space gives "Q-42".
        var id = lpOutput[(at + marker.Length)..].Trim();
        var end = id.IndexOf(' ');
        if (end > 0) id = id[..end];
        // Without an id there is nothing to cancel; cancelling stays best-effort and never throws.
        if (id.Length == 0) return;
        TryRun("cancel", [id], TimeSpan.FromSeconds(4));
    }

    /// <summary>macOS and Linux both run CUPS (and both are handled by the raw path in
    /// <see cref="SendAsync"/>); Windows uses the Spooler.</summary>
    private static bool CupsPlatform => OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    private void TryRun(string fileName, IReadOnlyList<string> args, TimeSpan timeout)
    {
        try { Run(fileName, args, timeout); }
        catch (Exception ex) { _log.LogDebug(ex, "{Command} failed.", fileName); }
    }

    private static (int Code, string Output) Run(string fileName, IReadOnlyList<string> args, TimeSpan timeout)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"Nuk u nis {fileName}.");
        // A hung lpstat or lp is killed after the timeout so it cannot hold the print gate
        // forever; the caller gets an exception, which CupsQueueReady turns into "not ready".
        if (!p.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { p.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw new InvalidOperationException($"{fileName} u bllokua.");
        }
        // Output is read only after exit; a tool writing more than the pipe buffer could block
        // until the timeout, which these short lpstat/lp replies are not expected to hit.
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        // Blank streams are dropped so the joined text is empty when the tool said nothing, which
        // the callers check for.
        return (p.ExitCode, string.Join('\n', new[] { output, error }.Where(s => !string.IsNullOrWhiteSpace(s))));
    }

    private byte[]? LoadFiscalLogo()
    {
        // An empty array caches "no logo found", so the fiscal folder is searched only once; a
        // logo added later needs a restart to be seen.
        if (_fiscalLogo != null) return _fiscalLogo.Length == 0 ? null : _fiscalLogo;
        var path = FiscalLogoFiles.Find(_env.WebRootPath);
        if (path == null)
        {
            // Left null, this would repeat the disk lookup on every receipt.
            _fiscalLogo = [];
            return null;
        }
        _fiscalLogo = File.ReadAllBytes(path);
        return _fiscalLogo;
    }

    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Shared lookup for the fiscal logo files under <c>fiscal</c>, used by the thermal
/// printer raster and by emailed invoices. Prefers the <c>logo-v3*</c> and <c>logo-v2*</c> assets,
/// then <c>logo-v1.png</c>, then the unversioned names.</summary>
public static class FiscalLogoFiles
{
    /// <summary>
    /// Order is priority: the first existing file wins, so newer versioned assets shadow the
    /// unversioned names.
    /// </summary>
    private static readonly string[] Names =
    {
        "logo-v3.jpeg", "logo-v3.jpg",
        "logo-v2.jpeg", "logo-v2.jpg", "logo-v1.png",
        "logo.webp",
        "logo.jpg", "logo.jpeg", "logo-rks-mf.png", "logo.png",
    };

    /// <summary>Raster path for the thermal printer under <paramref name="webRoot"/>/fiscal, or null.</summary>
    public static string? Find(string? webRoot)
        => FindNamed(webRoot, Names);

    /// <summary>Path for emailed invoices - prefers a WebP logo
    /// (<c>logo.webp</c>, then the <c>logo-email</c> names). Falls back to <see cref="Find"/>.</summary>
    private static readonly string[] EmailNames =
    {
        "logo.webp", "logo-email.webp", "logo-email.png", "logo-email.jpeg", "logo-email.jpg",
    };

    /// <summary>
    /// Email names are tried first; with none present the printer raster lookup is used, so emails
    /// get a logo whenever the printer would.
    /// </summary>
    public static string? FindEmail(string? webRoot)
        => FindNamed(webRoot, EmailNames) ?? Find(webRoot);

    /// <summary>MIME type for an emailed/printed logo path (<c>image/webp</c>, <c>image/png</c>, or <c>image/jpeg</c>).</summary>
    public static string Mime(string path)
    {
        var ext = Path.GetExtension(path);
        if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase)) return "image/png";
        if (ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)) return "image/webp";
        // Every extension other than .png and .webp, including unknown ones, maps to JPEG.
        return "image/jpeg";
    }

    private static string? FindNamed(string? webRoot, IReadOnlyList<string> names)
    {
        // A null web root falls back to the relative "wwwroot", resolved against the current
        // directory.
        var dir = Path.Combine(webRoot ?? "wwwroot", "fiscal");
        foreach (var n in names)
        {
            var f = Path.Combine(dir, n);
            if (File.Exists(f)) return f;
        }
        return null;
    }
}
