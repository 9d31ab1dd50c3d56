using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelvoBex.Tests;

/// <summary>
/// Debian's aiosmtpd (python3-aiosmtpd) on a free loopback port, keeping mail in a Maildir.
/// Started once the port accepts connections; the process is killed on dispose.
/// </summary>
internal sealed class LocalSmtp : IDisposable
{
    private readonly Process _process;
    private readonly string _folder;

    private LocalSmtp(Process process, string folder, int port) => (_process, _folder, Port) = (process, folder, port);

    public int Port { get; }

    /// <summary>The Maildir's "new" folder, where each delivered message is one file.</summary>
    public string Inbox => Path.Combine(_folder, "new");

    public static async Task<LocalSmtp> StartAsync(int? port = null)
    {
        port ??= Flows.FreePort();
        // The handler creates the Maildir only when the folder does not exist yet.
        var folder = Path.Combine(Path.GetTempPath(), $"telvobex-mail-{Guid.NewGuid():N}");
        var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(python,
                ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", folder])
            {
                RedirectStandardError = true, RedirectStandardOutput = true,
            },
        };
        // Both pipes are drained as the process writes, so it never blocks on a full pipe and nothing
        // here waits for a stream to end while the server runs.
        var errors = new StringBuilder();
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (errors) errors.AppendLine(e.Data); };
        process.OutputDataReceived += (_, _) => { };
        process.Start();
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        var smtp = new LocalSmtp(process, folder, port.Value);
        for (var i = 0; i < 100; i++)
        {
            if (process.HasExited)
            {
                process.WaitForExit(); // the redirected streams are read to their end
                smtp.Dispose();
                lock (errors) Assert.Fail("aiosmtpd did not start (apt-get install python3-aiosmtpd): " + errors);
            }
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port.Value);
                return smtp;
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }
        smtp.Dispose();
        throw new TimeoutException("aiosmtpd did not listen");
    }

    /// <summary>The body of PUT /api/email/settings that sends through the given server, without TLS or sign-in.</summary>
    public static object EmailSettings(string host, int port) => new
    {
        enabled = true, smtpHost = host, smtpPort = port, smtpUseStartTls = false,
        smtpFromAddress = "arka@dyqani.test", smtpFromName = "Dyqani Test",
    };

    /// <summary>The body of PUT /api/email/settings that sends through this server.</summary>
    public object EmailSettings() => EmailSettings("127.0.0.1", Port);

    /// <summary>The files of the delivered messages.</summary>
    public IReadOnlyList<string> MessageFiles() => Directory.Exists(Inbox) ? Directory.GetFiles(Inbox) : [];

    /// <summary>The text of each delivered message.</summary>
    public IReadOnlyList<string> Messages() => MessageFiles().Select(File.ReadAllText).ToList();

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
