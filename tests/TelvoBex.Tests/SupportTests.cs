/*
 * Drives the support ticket routes against the cloud and ATK stub apps, the development-only
 * routes, and a real process of the program started in service mode. The ticket test queues one
 * ticket before the device link and creates another directly after it. It then polls until the
 * background queue has sent the queued one. The service test writes a service.env into the test
 * output folder, starts dotnet on TelvoBex.dll with --service, and removes the file and its temp
 * folder in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelvoBex.Tests;

/// <summary>Support tickets through the cloud stand-in, the development tools and service mode.</summary>
public sealed class SupportTests
{
    /// <summary>
    /// Each ticket gets a new clientId, asks for logs, and sets the problem start five minutes
    /// back.
    /// </summary>
    private static object Ticket(string subject, string message, bool urgent = false) =>
        new { clientId = Guid.NewGuid(), subject, message, urgent, includeLogs = true, problemFrom = DateTimeOffset.UtcNow.AddMinutes(-5) };

    [Fact]
    public async Task Support_tickets_create_list_read_reply_and_the_queue_sends_later()
    {
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, Flows.WithCloud(cloud));
        var c = await Flows.AdminAsync(host);

        // Before the device link the ticket waits in the local queue.
        var queued = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/support/tickets", Ticket("Printeri", "Printeri nuk printon.")), HttpStatusCode.Accepted);
        Assert.True(queued.GetProperty("queued").GetBoolean());
        Flows.LinkDevice(host);

        // Once the device is linked, a ticket is created at once (201). Its first message has
        // author 01, and it keeps the urgent flag.
        var created = (await Flows.JsonAsync(await c.PostAsJsonAsync("/api/support/tickets", Ticket("Kuponi", "Kuponi doli dy herë.", urgent: true)), HttpStatusCode.Created)).GetProperty("ticket");
        Assert.Equal(("01", true), (created.GetProperty("messages")[0].GetProperty("author").GetString(), created.GetProperty("urgent").GetBoolean()));
        // An empty subject is refused, and so is a body with no clientId.
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/support/tickets", Ticket("", "Pa titull.")), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/support/tickets", new { subject = "Pa id", message = "Pa identifikues." }), HttpStatusCode.BadRequest);

        var list = await Flows.JsonAsync(await c.GetAsync("/api/support/tickets"));
        // One created ticket is in items, and the earlier one is still pending in the queue.
        Assert.Equal((1, 1), (list.GetProperty("items").GetArrayLength(), list.GetProperty("pending").GetArrayLength()));
        var id = created.GetProperty("id").GetGuid();
        // A reply raises the message count to 2. An empty reply is refused, and an unknown ticket
        // id answers 404.
        await Flows.JsonAsync(await c.PostAsJsonAsync($"/api/support/tickets/{id}/messages", new { message = "Edhe sot në mëngjes." }));
        await Flows.JsonAsync(await c.PostAsJsonAsync($"/api/support/tickets/{id}/messages", new { message = "" }), HttpStatusCode.BadRequest);
        Assert.Equal(2, (await Flows.JsonAsync(await c.GetAsync($"/api/support/tickets/{id}"))).GetProperty("messageCount").GetInt32());
        await Flows.JsonAsync(await c.GetAsync($"/api/support/tickets/{Guid.NewGuid()}"), HttpStatusCode.NotFound);

        // SupportOutboxHostedService drains the queue (first pass 20 s after start).
        for (var end = DateTime.UtcNow.AddSeconds(40); ; await Task.Delay(500))
        {
            // Polls every 500 ms and fails once 40 s have passed with the queued ticket still
            // pending.
            list = await Flows.JsonAsync(await c.GetAsync("/api/support/tickets"));
            if (list.GetProperty("pending").GetArrayLength() == 0) break;
            Assert.True(DateTime.UtcNow < end, "the queued ticket was not sent");
        }
        // Once sent, the queued ticket shows up in the list under its subject.
        Assert.Contains(list.GetProperty("items").EnumerateArray(), t => t.GetProperty("subject").GetString() == "Printeri");
    }

    [Fact]
    public async Task Development_only_atk_tools_and_api_explorer()
    {
        await using var atk = await StandIn.AtkAsync();
        // In environment Packaged, the OpenAPI document and the dev ATK route both answer 404.
        using (var packaged = Flows.FiscalHost(atk, new Dictionary<string, string?> { ["environment"] = "Packaged" }))
        {
            var p = packaged.CreateClient();
            Assert.Equal(HttpStatusCode.NotFound, (await p.GetAsync("/openapi/v1.json")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await p.GetAsync("/api/dev/atk/offline")).StatusCode);
        }

        // In the default test environment, the OpenAPI document lists the dev route and the Scalar
        // page answers.
        using var host = Flows.FiscalHost(atk);
        var c = await Flows.AdminAsync(host);
        var openApi = await Flows.JsonAsync(await c.GetAsync("/openapi/v1.json"));
        Assert.True(openApi.GetProperty("paths").TryGetProperty("/api/dev/atk/offline", out _));
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/scalar/")).StatusCode);

        // Forcing offline makes the next sale come back with isOffline true; turning it off
        // restores online sales.
        Assert.True((await Flows.JsonAsync(await c.PostAsJsonAsync("/api/dev/atk/offline", new { enabled = true }))).GetProperty("forceOffline").GetBoolean());
        Assert.True((await Flows.SellAsync(c)).GetProperty("isOffline").GetBoolean());
        Assert.False((await Flows.JsonAsync(await c.PostAsJsonAsync("/api/dev/atk/offline", new { enabled = false }))).GetProperty("forceOffline").GetBoolean());
        Assert.False((await Flows.SellAsync(c)).GetProperty("isOffline").GetBoolean());
    }

    /// <summary>
    /// The real program started with --service from the test's output folder, with a service.env beside it.
    /// On Linux the env file and the environment apply; the Windows service host is a no-op.
    /// </summary>
    [Fact]
    public async Task Service_mode_reads_service_env_beside_the_program_and_reports_a_start_failure()
    {
        // A fresh temp folder for data, keys and profiles, while the env file itself sits in the
        // output folder beside TelvoBex.dll.
        var root = Directory.CreateTempSubdirectory("telvobex-service-").FullName;
        var env = Path.Combine(AppContext.BaseDirectory, "service.env");
        var port = Flows.FreePort();
        try
        {
            // The file mixes a comment line, a quoted value and a line that is not a setting, and
            // startup is expected to get past all of them.
            await File.WriteAllLinesAsync(env, [
                "# agent paths for this machine", $"TelvoBex__DataDirectory={root}/data", $"TelvoBex__MachineKeyDirectory=\"{root}/keys\"",
                $"TelvoBex__ProfilesRoot={root}/profiles", $"urls=http://127.0.0.1:{port}", "not a setting"]);
            // ProfilesRoot set in the environment is expected to win over the one in service.env.
            using (var agent = Start(("TelvoBex__ProfilesRoot", $"{root}/profiles-env")))
            {
                using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
                // Polls /health for up to 60 s. Connection errors before the listener is up are
                // swallowed, and an early exit fails the test with the agent's stderr.
                for (var end = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(500))
                {
                    if (agent.HasExited) Assert.Fail(await agent.StandardError.ReadToEndAsync());
                    try { if ((await http.GetAsync("/health")).IsSuccessStatusCode) break; } catch (HttpRequestException) { }
                    Assert.True(DateTime.UtcNow < end, "the agent did not answer");
                }
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/openapi/v1.json")).StatusCode); // environment "Packaged"
                // Kills the whole process tree and waits for the exit before the files are checked
                // and deleted.
                agent.Kill(entireProcessTree: true);
                await agent.WaitForExitAsync();
            }
            // The data and key files land under the service.env paths, the profile under the
            // environment's path, and the service.env profiles folder is not created.
            Assert.True(File.Exists($"{root}/data/telrador.db"));
            Assert.True(File.Exists($"{root}/keys/machine-kek.bin"));
            Assert.True(File.Exists($"{root}/profiles-env/active.json"), "the environment wins over service.env");
            Assert.False(Directory.Exists($"{root}/profiles"));

            // A mistake in service.env: a listener off loopback. The operator gets the cause and exit code 1.
            await File.AppendAllLinesAsync(env, [$"urls=http://0.0.0.0:{port}"]);
            using var failed = Start();
            // stderr is read to its end before the wait, so a full pipe cannot stall the exit.
            var stderr = await failed.StandardError.ReadToEndAsync();
            await failed.WaitForExitAsync();
            Assert.Equal(1, failed.ExitCode);
            Assert.StartsWith("Arka nuk u nis: Refusing to bind", stderr);
        }
        finally
        {
            // Runs even when an assertion fails, removing the env file from the output folder and
            // deleting the temp tree.
            File.Delete(env);
            Directory.Delete(root, recursive: true);
        }

        static Process Start(params (string Key, string Value)[] environment)
        {
            // The working directory is the temp folder, so service.env has to be found beside the
            // program rather than in the current directory.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TelvoBex.dll"));
            start.ArgumentList.Add("--service");
            // With ASPNETCORE_ENVIRONMENT removed, the program uses its own default environment,
            // which the 404 on /openapi/v1.json shows to be Packaged.
            start.Environment.Remove("ASPNETCORE_ENVIRONMENT");
            foreach (var (key, value) in environment) start.Environment[key] = value;
            var process = Process.Start(start)!;
            // Stdout is drained and dropped so the redirected pipe does not fill and block the
            // agent.
            process.OutputDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            return process;
        }
    }
}
