using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TelvoBex.Infrastructure.Printing;

/// <summary>Lists OS printer queues and checks whether a USB-class queue is plugged in.</summary>
public static class InstalledPrinterProbe
{
    public static IReadOnlyList<InstalledPrinterDto> List()
    {
        var rows = new List<InstalledPrinterDto>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ids are trimmed and compared case-insensitively, so the first row with a given id wins
        // and blank ids are dropped.
        void Add(string id, string name, string kind, bool available)
        {
            var key = id.Trim();
            if (key.Length == 0 || !seen.Add(key)) return;
            rows.Add(new InstalledPrinterDto(key, name.Trim(), kind, available));
        }

        // Windows returns here, so lpstat and the /dev/usb scan run only on other hosts.
        if (OperatingSystem.IsWindows())
        {
            foreach (var n in ListWindowsNames()) Add(n, n, "windows", true);
            return rows;
        }

        // A queue with no "device for" line leaves uri null, which UsbDevicePresent treats as
        // present, so only its lpstat status decides.
        var uris = ParseDeviceUris(Run("lpstat", ["-v"], TimeSpan.FromSeconds(5)));
        foreach (var (name, available) in ParseLpstat(Run("lpstat", ["-p", "-l"], TimeSpan.FromSeconds(5))))
        {
            uris.TryGetValue(name, out var uri);
            Add(name, name, "cups", available && UsbDevicePresent(uri));
        }

        // The "usb:" prefix keeps device-file ids apart from queue names, e.g. "usb:/dev/usb/lp0".
        foreach (var d in ListUsbDevices()) Add("usb:" + d, d, "usb", true);
        return rows;
    }

    public static bool LooksUnavailable(string? status)
    {
        // Blank status counts as unavailable. Otherwise it is a case-insensitive substring test,
        // so "printer Q is idle.  enabled since ..." is available while "printer Q disabled since
        // ..." is not.
        if (string.IsNullOrWhiteSpace(status)) return true;
        string[] offMarkers =
        [
            "disabled",
            "stopped",
            "unplugged",
            "turned off",
            "offline",
            "not connected",
            "unable to connect",
            "not responding",
            "unreachable",
            "paused",
            "unavailable",
            "waiting for printer to become available",
        ];
        return offMarkers.Any(marker => status.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when a USB queue's serial is found in sysfs (or, without a serial,
    /// when any USB printer-class interface is present); non-USB queues always
    /// count as present.
    /// </summary>
    public static bool UsbDevicePresent(string? deviceUri)
    {
        if (string.IsNullOrWhiteSpace(deviceUri) || !deviceUri.Contains("usb://", StringComparison.OrdinalIgnoreCase))
            return true;
        var serial = UsbSerial(deviceUri);
        // Without a serial, a queue is judged by whether any printer-class interface is present at
        // all.
        if (serial.Length == 0) return SysfsHasPrinterClass();
        return SysfsSerials().Any(found => string.Equals(found, serial, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Serial from the serial= parameter of a CUPS device URI, or empty.</summary>
    public static string UsbSerial(string deviceUri)
    {
        var idx = deviceUri.IndexOf("serial=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return "";
        var rest = deviceUri[(idx + "serial=".Length)..];
        var cut = rest.IndexOfAny(['&', ' ', '\r', '\n']);
        if (cut >= 0) rest = rest[..cut];
        return Uri.UnescapeDataString(rest.Trim());
    }

    public static Dictionary<string, string> ParseDeviceUris(string output)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(output)) return map;
        foreach (var rawLine in output.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("device for ", StringComparison.OrdinalIgnoreCase)) continue;
            var rest = line["device for ".Length..];
            var colon = rest.IndexOf(':');
            if (colon <= 0) continue;
            var name = rest[..colon].Trim();
            var uri = rest[(colon + 1)..].Trim();
            if (name.Length > 0 && uri.Length > 0) map[name] = uri;
        }
        return map;
    }

    /// <summary>
    /// (name, available) pairs from lpstat -p -l output. A following status
    /// line that looks unavailable marks the preceding printer unavailable.
    /// </summary>
    public static IReadOnlyList<(string Name, bool Available)> ParseLpstat(string output)
    {
        var rows = new List<(string Name, bool Available)>();
        if (string.IsNullOrWhiteSpace(output)) return rows;

        static bool StatusAvailable(string line) => !LooksUnavailable(line);
        foreach (var rawLine in output.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            // Group 1 of CupsLine is the queue name; the whole line, not just the matched status
            // word, is checked for off-markers.
            var match = CupsLine.Match(line);
            if (match.Success)
            {
                var name = match.Groups[1].Value;
                var available = StatusAvailable(line);
                rows.Add((name, available));
                continue;
            }

            // Catches "printer" lines whose status word CupsLine does not list, taking the second
            // word as the name.
            if (line.StartsWith("printer ", StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) rows.Add((parts[1], StatusAvailable(line)));
            }
            else if (rows.Count > 0 && LooksUnavailable(line))
            {
                // Any other line that looks unavailable is a detail line of the last printer and
                // overrides it to unavailable; detail lines never mark a printer available.
                var (name, _) = rows[^1];
                rows[^1] = (name, false);
            }
        }
        return rows;
    }

    /// <summary>Whether sysfs lists any USB interface of the printer class ("07").</summary>
    private static bool SysfsHasPrinterClass()
    {
        // Interface class 07 is the USB printer class; a missing sysfs or any read error gives
        // false.
        if (!Directory.Exists("/sys/bus/usb/devices")) return false;
        try
        {
            foreach (var dev in Directory.GetDirectories("/sys/bus/usb/devices"))
            {
                var cls = Path.Combine(dev, "bInterfaceClass");
                if (File.Exists(cls) && File.ReadAllText(cls).Trim().Equals("07", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Lazy sequence; directories without a readable, non-empty serial file are skipped, and Any
    /// stops at the first match.
    /// </summary>
    private static IEnumerable<string> SysfsSerials()
    {
        if (!Directory.Exists("/sys/bus/usb/devices")) yield break;
        IEnumerable<string> dirs;
        try
        {
            dirs = Directory.GetDirectories("/sys/bus/usb/devices");
        }
        catch
        {
            yield break;
        }

        foreach (var dev in dirs)
        {
            var f = Path.Combine(dev, "serial");
            if (!File.Exists(f)) continue;
            string v;
            try
            {
                v = File.ReadAllText(f).Trim();
            }
            catch
            {
                continue;
            }
            if (v.Length > 0) yield return v;
        }
    }

    /// <summary>USB printer character devices under /dev/usb, for hosts without a spooler.</summary>
    public static IReadOnlyList<string> ListUsbDevices()
    {
        if (!Directory.Exists("/dev/usb")) return [];
        try
        {
            // Ordinal sort keeps the device order stable between calls.
            return Directory.GetFiles("/dev/usb", "lp*").OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }
        catch
        {
            return [];
        }
    }

    private static readonly Regex CupsLine = new(@"^printer\s+(\S+)\s+(is\s+)?(idle|printing|disabled|stopped|enabled)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static IReadOnlyList<string> ListWindowsNames()
    {
        var output = Run("powershell", ["-NoProfile", "-NonInteractive", "-Command", "Get-CimInstance -ClassName Win32_Printer | ForEach-Object { $_.Name }"], TimeSpan.FromSeconds(8));
        if (string.IsNullOrWhiteSpace(output)) return [];
        // Drops lines that begin with the command's own text and repeated names,
        // case-insensitively.
        return output.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Length > 0 && !x.StartsWith("Get-CimInstance", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns "" when the process cannot start, throws or outruns the timeout; otherwise stdout
    /// and stderr are joined with a newline, so error text reaches the parsers and must simply fail
    /// to match.
    /// </summary>
    private static string Run(string fileName, IReadOnlyList<string> args, TimeSpan timeout)
    {
        try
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

            using var process = Process.Start(psi);
            if (process is null) return "";
            // On timeout the whole process tree is killed and the partial output is discarded.
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Best-effort: the probe has already given up on this command.
                }
                return "";
            }
            return string.Join('\n', new[] { process.StandardOutput.ReadToEnd(), process.StandardError.ReadToEnd() }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        }
        catch
        {
            return "";
        }
    }
}
