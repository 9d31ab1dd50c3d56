using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Ledger;
using TelvoBex.Application.Setup;
using TelvoBex.Features.Diagnostics;

namespace TelvoBex.Tests;

/// <summary>
/// The agent's upkeep: offline mode, ATK exports, integrity, ledger, backup, status, fiscal clock,
/// audit trail, error capture and database start-up. Fiscal work begins behind the product key.
/// </summary>
public sealed class UpkeepTests
{
    /// <summary>
    /// SupportPin and AtkPin go into the first run as the supportPin and atkPin settings. They are
    /// then reused to sign in as account "00" and as the "ATK" inspector, so the first-run values
    /// and the sign-ins must stay in step.
    /// </summary>
    private const string SupportPin = "555555";
    private const string AtkPin = "777777";

    /// <summary>First run with known support/ATK PINs, signed in as the vendor account "00"; returns the recovery key.</summary>
    private static async Task<(HttpClient Client, string RecoveryKey)> VendorAsync(AgentHost host)
    {
        // The same client does the first run and the sign-in, and callers reuse it for requests
        // that need the vendor session.
        var client = host.CreateClient();
        var run = await Flows.FirstRunAsync(client, extra: new Dictionary<string, object?> { ["supportPin"] = SupportPin, ["atkPin"] = AtkPin });
        await Flows.SignInAsync(client, "00", SupportPin);
        // GetProperty throws if the first-run answer has no recoveryKey, so a change in that
        // answer fails here and not later in the restore or acknowledge steps that need the key.
        return (client, run.GetProperty("recoveryKey").GetString()!);
    }

    /// <summary>Changes the agent's database file directly, as someone with the disk in hand would.</summary>
    private static void Sql(string dataDirectory, string sql)
    {
        // Pooling=False makes disposing the connection really close the file handle. No pooled
        // handle is then left open while the agent keeps using the file or a test deletes it.
        using var db = new SqliteConnection($"Data Source={Path.Combine(dataDirectory, "telrador.db")};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // The affected-row count is ignored, so a statement that matches no row still passes
        // without error.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// One sale goes out while ATK answers. A three-second stub outage then forces a second sale
    /// into the outbox, and the test waits for the background sync to deliver it and close the
    /// outage.
    /// </summary>
    [Fact]
    public async Task Offline_sale_is_queued_with_an_outage_and_sent_when_ATK_is_back()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        // This first sale reaches the stub straight away, so the later target of two stub coupons
        // means one direct sale plus one delivered from the queue.
        var online = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100), ("Ujë", 50))), HttpStatusCode.Created);

        // A plain HttpClient is used here because the request goes to the stub's own URL, not to
        // the agent host.
        await new HttpClient().PostAsync($"{atk.BaseUrl}/stub/outage?seconds=3", null);
        var offline = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Çaj", 80))), HttpStatusCode.Created);
        Assert.True(offline.GetProperty("isOffline").GetBoolean());
        // Only the sale made during the outage is pending, so the outbox count is exactly 1.
        Assert.Equal(1, (await Flows.JsonAsync(await client.GetAsync("/api/outbox/status"))).GetProperty("pending").GetInt32());
        Assert.True((await Flows.JsonAsync(await client.GetAsync("/api/outages"))).GetProperty("current").GetProperty("open").GetBoolean());
        // A coupon ATK already holds is not sent again.
        await Flows.JsonAsync(await client.PostAsync($"/api/coupons/{online.GetProperty("id")}/resend", null), HttpStatusCode.Conflict);

        // OutboxSyncHostedService drains the queue once ATK answers again.
        // Its retry waits grow (10, 20, 40 s), so a loaded machine may need a while.
        await Task.Delay(TimeSpan.FromSeconds(3.5));
        // The loop checks every 500 ms and stops as soon as the stub holds two coupons. The
        // 90-second cap covers retry waits of 10 + 20 + 40 = 70 s with room to spare.
        for (var end = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < end && atk.Get<AtkStub.AtkStore>().Coupons.Count < 2;)
            await Task.Delay(500);
        // The count is checked again after the loop, so a loop that ran out of time fails here
        // instead of passing quietly.
        Assert.Equal(2, atk.Get<AtkStub.AtkStore>().Coupons.Count);
        Assert.Equal("Sent", (await Flows.JsonAsync(await client.GetAsync($"/api/coupons/{offline.GetProperty("id")}"))).GetProperty("transmitStatus").GetString());
        var outages = await Flows.JsonAsync(await client.GetAsync("/api/outages"));
        // Once the queue has drained there is no current outage. items[0] is the outage this test
        // caused, because the host is fresh, and it must now be closed.
        Assert.Equal(JsonValueKind.Null, outages.GetProperty("current").ValueKind);
        Assert.False(outages.GetProperty("items")[0].GetProperty("open").GetBoolean());
        // A manual flush afterwards finds nothing left to send, which shows the background drain
        // emptied the outbox.
        Assert.Equal(0, (await Flows.JsonAsync(await client.PostAsync("/api/outbox/flush", null))).GetProperty("stillPending").GetInt32());
    }

    [Fact]
    public async Task ATK_exports_give_CSV_and_PDF_and_the_audit_files_need_the_audit_password()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var (client, _) = await VendorAsync(host);
        // The 60-second outage outlasts the whole test, so both sales below stay unsent and the
        // exports have rows to show.
        await new HttpClient().PostAsync($"{atk.BaseUrl}/stub/outage?seconds=60", null);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100), ("Ujë", 50))), HttpStatusCode.Created);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Çaj", 80))), HttpStatusCode.Created);

        Assert.Equal(2, (await Flows.JsonAsync(await client.GetAsync("/api/export/unsent"))).GetProperty("count").GetInt32());
        // Trimming drops the trailing newline, and the header line is subtracted. Two sales give
        // three lines, and 3 - 1 = 2.
        Assert.Equal(2, (await client.GetStringAsync("/api/export/unsent.csv")).Trim().Split('\n').Length - 1);
        // The outage export is expected to carry the failure text recorded for the outage the stub
        // caused.
        Assert.Contains("ATK 503", await client.GetStringAsync("/api/export/outages.csv"));
        // Each PDF is checked only by the "%PDF" signature that every PDF file starts with, not by
        // its content.
        foreach (var pdf in new[] { "/api/export/unsent.pdf", "/api/export/outages.pdf" })
            Assert.StartsWith("%PDF", await client.GetStringAsync(pdf));
        // A day-first, dot-separated date in the from filter is refused with 400 and is not read
        // as a date.
        await Flows.JsonAsync(await client.GetAsync("/api/export/unsent?from=13.12.2026"), HttpStatusCode.BadRequest);

        // The audit files: refused until the cloud hands the till its audit password, then only with it.
        Assert.False((await Flows.JsonAsync(await client.GetAsync("/api/setup/atk-audit"))).GetProperty("configured").GetBoolean());
        // While no audit password is configured, the audit CSV is refused outright, whatever
        // header is sent.
        await Flows.JsonAsync(await client.GetAsync("/api/export/audit.csv"), HttpStatusCode.Forbidden);
        // The settings service is taken from a new scope and not from the root provider. True
        // means the password from the cloud was applied.
        using (var scope = host.Services.CreateScope())
            Assert.True(await scope.ServiceProvider.GetRequiredService<ITillSettingsService>().ApplyAtkAuditPasswordFromCloudAsync("kontroll-2026"));
        Assert.True((await Flows.JsonAsync(await client.GetAsync("/api/setup/atk-audit"))).GetProperty("configured").GetBoolean());
        // Audit sends the vendor's request with the password in the X-Atk-Audit-Password header,
        // so the same session is tested with different passwords.
        async Task<HttpResponseMessage> Audit(string path, string password)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Add("X-Atk-Audit-Password", password);
            return await client.SendAsync(request);
        }
        // A wrong password is refused with 403, the same as when no password is configured.
        await Flows.JsonAsync(await Audit("/api/export/audit.csv", "gabim"), HttpStatusCode.Forbidden);
        var csv = await (await Audit("/api/export/audit.csv", "kontroll-2026")).Content.ReadAsStringAsync();
        Assert.Contains("Outage.Start", csv);
        Assert.StartsWith("%PDF", await (await Audit("/api/export/audit.pdf", "kontroll-2026")).Content.ReadAsStringAsync());
        // The audit integrity check sits behind the same password header as the audit files.
        Assert.True((await Flows.JsonAsync(await Audit("/api/export/audit/integrity", "kontroll-2026"))).GetProperty("ok").GetBoolean());

        // The ATK inspector's own account needs no password.
        var inspector = host.CreateClient();
        // The inspector uses a fresh client with no vendor session and sends no audit password
        // header, yet reading the audit CSV succeeds.
        await Flows.SignInAsync(inspector, "ATK", AtkPin);
        Assert.Equal(HttpStatusCode.OK, (await inspector.GetAsync("/api/export/audit.csv")).StatusCode);
    }

    /// <summary>
    /// The test takes a clean chain after one sale, shows that zeroed line totals still verify,
    /// then alters an audit row. It checks that sales stop and that only the real recovery key
    /// clears the break.
    /// </summary>
    [Fact]
    public async Task A_broken_audit_chain_blocks_sales_until_acknowledged_with_the_recovery_key()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var (client, recoveryKey) = await VendorAsync(host);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
        Assert.True((await Flows.JsonAsync(await client.GetAsync("/api/integrity/"))).GetProperty("ok").GetBoolean());
        // Lines from before the micro-euro column (LineTotalMicro 0) still match their signed copy.
        Sql(Path.Combine(host.Root, "data"), "UPDATE CouponLines SET LineTotalMicro = 0");
        // The POST runs a fresh verification. With every line's LineTotalMicro set to 0, the
        // coupon check must still report ok.
        Assert.True((await Flows.JsonAsync(await client.PostAsync("/api/integrity/verify", null))).GetProperty("coupons").GetProperty("ok").GetBoolean());

        // This changes Details on the third-oldest audit row by At (OFFSET 2) and leaves
        // everything else as it was, so the chain check no longer matches that row.
        Sql(Path.Combine(host.Root, "data"), "UPDATE AuditLogs SET Details = 'ndryshuar' WHERE Id = (SELECT Id FROM AuditLogs ORDER BY At LIMIT 1 OFFSET 2)");
        var verdict = await Flows.JsonAsync(await client.PostAsync("/api/integrity/verify", null));
        Assert.False(verdict.GetProperty("chain").GetProperty("ok").GetBoolean());
        // breakPending stays true until someone acknowledges the break, and that state is what the
        // sale refusal below depends on.
        Assert.True(verdict.GetProperty("chain").GetProperty("breakPending").GetBoolean());
        // A new anonymous client also sees ok false, so the break state is held by the agent and
        // not by one session.
        Assert.False((await Flows.JsonAsync(await host.CreateClient().GetAsync("/api/integrity/"))).GetProperty("ok").GetBoolean());
        // Only failure is checked here, not a particular status code, so any refusal of the sale
        // satisfies the test.
        Assert.False((await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Ujë", 50)))).IsSuccessStatusCode);

        // A wrong recovery key is answered with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/integrity/acknowledge", new { recoveryKey = "jo-ky" }), HttpStatusCode.BadRequest);
        // The anonymous object takes its property name from the variable, so the JSON field is
        // recoveryKey, the same as in the failing call above.
        var acknowledged = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/integrity/acknowledge", new { recoveryKey }));
        Assert.True(acknowledged.GetProperty("chain").GetProperty("acknowledged").GetBoolean());
        // After the acknowledgement the same sale that was refused is now created.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Ujë", 50))), HttpStatusCode.Created);
    }

    [Fact]
    public async Task The_coupon_ledger_is_mirrored_downloaded_and_refuses_a_restore_without_the_right_key()
    {
        await using var atk = await StandIn.AtkAsync();
        // A temporary directory serves as Ledger:SecondaryDirectory, so the ledger is written in a
        // second place the test can read from disk.
        var mirror = Directory.CreateTempSubdirectory("telvobex-mirror-").FullName;
        using var host = Flows.FiscalHost(atk, new Dictionary<string, string?> { ["Ledger:SecondaryDirectory"] = mirror });
        var (client, recoveryKey) = await VendorAsync(host);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
        await Task.Delay(1100); // a record's At carries the second
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Ujë", 50))), HttpStatusCode.Created);
        // Same business, shop, device and cashier: one context record for both coupons in each copy.
        Assert.Equal(2, host.Services.GetRequiredService<ICouponLedger>().ReadAll().Contexts.Count);

        // The ledger status gives the count of the two sales, whether the secondary copy is
        // healthy, and the secondary file's path used below.
        var status = await Flows.JsonAsync(await client.GetAsync("/api/ledger"));
        Assert.Equal(2, status.GetProperty("couponCount").GetInt32());
        Assert.True(status.GetProperty("secondaryOk").GetBoolean());
        var bytes = await client.GetByteArrayAsync("/api/ledger/download");
        // The downloaded ledger must equal the mirror file byte for byte.
        Assert.Equal(bytes, await File.ReadAllBytesAsync(status.GetProperty("secondaryPath").GetString()!));

        async Task<HttpResponseMessage> Restore(string key)
        {
            // The multipart form has the ledger bytes as the "file" part and the key as the
            // "recoveryKey" field.
            var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "coupon-ledger.sefledger" }, { new StringContent(key), "recoveryKey" } };
            return await client.PostAsync("/api/ledger/restore-upload", form);
        }
        // Both an empty key and a wrong key are refused with 400, before anything is imported.
        await Flows.JsonAsync(await Restore(""), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await Restore("jo-ky"), HttpStatusCode.BadRequest);
        // With the right key the upload is taken in (the endpoint then restarts the agent, which a test host can't).
        Assert.Equal(2, host.Services.GetRequiredService<ICouponLedger>().ImportPrimary(bytes, recoveryKey));

        // Another till's ledger opens here only with that till's recovery key; once taken in, this till reads it with its own key.
        using var other = Flows.FiscalHost(atk);
        var (otherClient, otherKey) = await VendorAsync(other);
        await Flows.JsonAsync(await otherClient.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Çaj", 80))), HttpStatusCode.Created);
        // The other till's ledger is imported with the other till's key, and this host's status is
        // then read back.
        host.Services.GetRequiredService<ICouponLedger>().ImportPrimary(await otherClient.GetByteArrayAsync("/api/ledger/download"), otherKey);
        status = await Flows.JsonAsync(await client.GetAsync("/api/ledger"));
        Assert.Equal((false, 2), (status.GetProperty("locked").GetBoolean(), status.GetProperty("couponCount").GetInt32()));
        Directory.Delete(mirror, true);
    }

    [Fact]
    public async Task Fiscal_backups_are_created_listed_downloaded_and_a_restore_needs_the_recovery_key()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var (client, _) = await VendorAsync(host);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
        var first = await Flows.JsonAsync(await client.PostAsync("/api/backup", null));
        await Task.Delay(1100); // the file name carries the second
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Ujë", 50))), HttpStatusCode.Created);
        var second = await Flows.JsonAsync(await client.PostAsync("/api/backup", null));
        // The second backup was taken after two sales, so its couponCount is 2.
        Assert.Equal(2, second.GetProperty("couponCount").GetInt32());

        // Both backups appear in the list because the 1.1-second gap keeps their file names apart.
        var list = (await Flows.JsonAsync(await client.GetAsync("/api/backup"))).GetProperty("data");
        Assert.Equal(2, list.GetArrayLength());
        var name = first.GetProperty("fileName").GetString();
        // A listed backup can be downloaded by its fileName and is not empty.
        Assert.NotEmpty(await client.GetByteArrayAsync($"/api/backup/{name}"));
        // An unknown backup name gives 404 and not an empty file.
        await Flows.JsonAsync(await client.GetAsync("/api/backup/mungon.sefbackup"), HttpStatusCode.NotFound);
        // The restore is refused with 400 for both an empty key and a wrong key. No restore with
        // the right key is tried here.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/backup/restore", new { fileName = name, recoveryKey = "" }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/backup/restore", new { fileName = name, recoveryKey = "jo-ky" }), HttpStatusCode.BadRequest);
        // A cashier may not touch backups.
        var cashier = host.CreateClient();
        // The cashier signs in as "02" on its own client and is refused with 403 on the backup
        // list.
        await Flows.SignInAsync(cashier, "02", Flows.CashierPin);
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.GetAsync("/api/backup")).StatusCode);
    }

    [Fact]
    public async Task Background_upkeep_runs_the_chain_verify_the_scheduled_backup_and_keeps_error_reports_without_a_device_link()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var cloud = await StandIn.CloudAsync();
        using var host = Flows.FiscalHost(atk, new Dictionary<string, string?>
        {
            ["Integrity:ChainVerifyMinutes"] = "1", ["Backup:IntervalHours"] = "1",
            ["Cloud:Enabled"] = "true", ["Cloud:BaseUrl"] = cloud.BaseUrl,
        });
        var (client, _) = await VendorAsync(host);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
        // A client error with a message is accepted with 202. A message of only whitespace is
        // refused with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/diagnostics/client-errors", new { message = "TypeError: x is undefined", screen = "till" }), HttpStatusCode.Accepted);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/diagnostics/client-errors", new { message = " " }), HttpStatusCode.BadRequest);
        // The same audit row is altered before the scheduled verify runs. The later failed chain
        // result can only come from the background check, because this test never calls verify by
        // hand.
        Sql(Path.Combine(host.Root, "data"), "UPDATE AuditLogs SET Details = 'ndryshuar' WHERE Id = (SELECT Id FROM AuditLogs ORDER BY At LIMIT 1 OFFSET 2)");

        await Task.Delay(TimeSpan.FromSeconds(70)); // both first run one minute after start
        var integrity = await Flows.JsonAsync(await client.GetAsync("/api/integrity/"));
        Assert.False(integrity.GetProperty("chain").GetProperty("ok").GetBoolean());
        // Exactly one backup exists even though the test never asks for one, so it was made by the
        // schedule.
        Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/backup"))).GetProperty("data").EnumerateArray());
        // The cloud refuses the device link: the dashboard says so, and ErrorReportSender keeps the reports queued.
        var cloudStatus = (await Flows.JsonAsync(await client.GetAsync("/api/status"))).GetProperty("cloud");
        Assert.True(cloudStatus.GetProperty("configured").GetBoolean());
        Assert.Equal("not linked", cloudStatus.GetProperty("error").GetString());
        // Peek(50) reads up to 50 queued reports. The test expects the posted "pos" report and at
        // least one report from another source.
        var reports = host.Services.GetRequiredService<ErrorReportQueue>().Peek(50);
        Assert.Contains(reports, r => r.Source == "pos" && r.Message.Contains("TypeError"));
        Assert.Contains(reports, r => r.Source != "pos");
    }

    [Fact]
    public async Task Status_shows_ATK_reachability_outage_licence_cloud_printer_integrity_and_clock()
    {
        // The stub is not wrapped in await using because the test disposes it midway to take ATK
        // down.
        var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var (client, _) = await VendorAsync(host);
        var anon = host.CreateClient();
        // /health and /api/status both answer an anonymous client.
        Assert.Equal("ok", (await Flows.JsonAsync(await anon.GetAsync("/health"))).GetProperty("status").GetString());
        var up = await Flows.JsonAsync(await anon.GetAsync("/api/status"));
        Assert.True(up.GetProperty("atk").GetProperty("reachable").GetBoolean());
        Assert.True(up.GetProperty("certificate").GetProperty("ready").GetBoolean());
        Assert.True(up.GetProperty("integrity").GetProperty("ok").GetBoolean());
        // The licence state reads "NotEnforced" on this host.
        Assert.Equal("NotEnforced", up.GetProperty("license").GetProperty("state").GetString());
        Assert.False(up.GetProperty("cloud").GetProperty("configured").GetBoolean());
        Assert.True(up.GetProperty("printer").TryGetProperty("ready", out _));
        Assert.True(up.GetProperty("clock").GetProperty("telradorTimeSynced").GetBoolean());

        // Once the stub is disposed, the next status shows ATK unreachable, the agent offline and
        // an open outage of kind "Internet".
        await atk.DisposeAsync();
        var down = await Flows.JsonAsync(await anon.GetAsync("/api/status"));
        Assert.False(down.GetProperty("atk").GetProperty("reachable").GetBoolean());
        Assert.True(down.GetProperty("atkOffline").GetBoolean());
        Assert.Equal("Internet", down.GetProperty("openOutage").GetProperty("kind").GetString());
        var queued = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
        Assert.True(queued.GetProperty("isOffline").GetBoolean());
        // The sale made while ATK is down is counted in outboxCount on the status.
        Assert.Equal(1, (await Flows.JsonAsync(await anon.GetAsync("/api/status"))).GetProperty("outboxCount").GetInt32());
    }

    [Fact]
    public async Task A_skewed_ATK_clock_shows_as_skew_and_setting_the_OS_clock_is_refused_off_Windows()
    {
        // skew is captured by the middleware closure below. Changing it later changes the Date
        // header the stub sends from then on.
        var skew = TimeSpan.FromHours(1);
        // Port 0 lets the system pick a free port. The real address is only known after StartAsync
        // and is read from IServerAddressesFeature.
        var app = AtkStub.AtkServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        app.Use(async (ctx, next) =>
        {
            // OnStarting sets Date just before the headers are sent, so it replaces any value set
            // earlier. "R" writes the RFC 1123 form that HTTP Date headers use.
            ctx.Response.OnStarting(() => { ctx.Response.Headers.Date = (DateTimeOffset.UtcNow + skew).ToString("R"); return Task.CompletedTask; });
            await next();
        });
        // Once the app has started, the try/finally stops and disposes it even if an assertion
        // fails.
        await app.StartAsync();
        try
        {
            var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            // This host is built without a product key and checks the clock every second, so the
            // skew shows up quickly.
            using var host = new AgentHost(new Dictionary<string, string?> { ["Atk:BaseUrl"] = url, ["TelradorTime:MonitorSeconds"] = "1" }, Flows.WithoutProductKey);
            var (client, _) = await VendorAsync(host);
            var cashier = host.CreateClient();
            await Flows.SignInAsync(cashier, "02", Flows.CashierPin);

            var clock = (await Flows.JsonAsync(await cashier.GetAsync("/health"))).GetProperty("clock");
            Assert.True(clock.GetProperty("timeFresh").GetBoolean());
            // The stub's Date is an hour ahead, so the OS clock reads about -3600 s against it.
            // The range allows ten seconds either way.
            Assert.InRange(clock.GetProperty("osSkewSeconds").GetDouble(), -3610, -3590);
            Assert.InRange((await Flows.JsonAsync(await client.GetAsync("/api/status"))).GetProperty("clock").GetProperty("osSkewSeconds").GetDouble(), -3610, -3590);
            // Receipts carry ATK time, not the OS time.
            var coupon = await Flows.JsonAsync(await cashier.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
            // issuedAt is about 60 minutes ahead of real UTC. The range of 55 to 65 minutes shows
            // that the receipt took ATK's shifted time.
            Assert.InRange((coupon.GetProperty("issuedAt").GetDateTimeOffset() - DateTimeOffset.UtcNow).TotalMinutes, 55, 65);

            // A cashier may not set the clock (403). The vendor is answered 409 with a message
            // naming Windows, so the test expects to run on another system.
            Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsync("/api/status/clock/sync", null)).StatusCode);
            var refused = await Flows.JsonAsync(await client.PostAsync("/api/status/clock/sync", null), HttpStatusCode.Conflict);
            Assert.Contains("Windows", refused.GetProperty("error").GetString());

            // ATK's clock falls back behind the receipt already issued: the clock monitor logs it.
            skew = TimeSpan.Zero;
            await cashier.GetAsync("/api/status");
            var inspector = host.CreateClient();
            await Flows.SignInAsync(inspector, "ATK", AtkPin);
            var audit = "";
            // The increment part of the loop waits 500 ms after each read, so the audit CSV is
            // read up to 20 times, about ten seconds in all, until the entry appears.
            for (var i = 0; i < 20 && !audit.Contains("Clock.SiatkBehindLastIssued"); i++, await Task.Delay(500))
                audit = await inspector.GetStringAsync("/api/export/audit.csv");
            Assert.Contains("Clock.SiatkBehindLastIssued", audit);
        }
        finally
        {
            // The stub is stopped before it is disposed, so its server shuts down before its
            // services are released.
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    [Fact]
    public async Task API_calls_are_audited_with_secrets_masked_wrong_PINs_lock_out_and_ETags_answer_304()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var anon = host.CreateClient();
        HttpResponseMessage? last = null;
        // Six logins with a wrong PIN for "02" are made in a row. Only the last answer is checked:
        // it must be 429 with a Retry-After header.
        for (var i = 0; i < 6; i++)
            last = await anon.PostAsJsonAsync("/api/auth/login", new { code = "02", pin = "9999" });
        Assert.Equal(HttpStatusCode.TooManyRequests, last!.StatusCode);
        Assert.NotNull(last.Headers.RetryAfter);

        // The audit password is set from the cloud side so the admin can read the audit CSV with
        // the header below.
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ITillSettingsService>().ApplyAtkAuditPasswordFromCloudAsync("kontroll-2026");
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/export/audit.csv");
        request.Headers.Add("X-Atk-Audit-Password", "kontroll-2026");
        var csv = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        // The failed logins are audited as calls, but secrets appear only as "***". Neither the
        // wrong PIN nor the admin PIN may show up anywhere in the CSV.
        Assert.Contains("POST /api/auth/login", csv);
        Assert.Contains("***", csv);
        Assert.DoesNotContain("9999", csv);
        Assert.DoesNotContain(Flows.AdminPin, csv);

        // /api/modules returns an ETag. Sending it back in If-None-Match must give 304 with no
        // body.
        var modules = await client.GetAsync("/api/modules");
        Assert.NotNull(modules.Headers.ETag);
        var again = new HttpRequestMessage(HttpMethod.Get, "/api/modules");
        again.Headers.IfNoneMatch.Add(modules.Headers.ETag);
        Assert.Equal(HttpStatusCode.NotModified, (await client.SendAsync(again)).StatusCode);
    }

    [Fact]
    public async Task The_database_is_created_seeded_patched_on_an_older_file_and_rebuilt_from_the_ledger()
    {
        await using var atk = await StandIn.AtkAsync();
        // A temporary root holds the data, keys and profiles folders, so the three hosts below
        // start one after another on the same files.
        var root = Directory.CreateTempSubdirectory("telvobex-db-").FullName;
        var folders = new Dictionary<string, string?>
        {
            ["TelvoBex:DataDirectory"] = Path.Combine(root, "data"),
            ["TelvoBex:MachineKeyDirectory"] = Path.Combine(root, "keys"),
            ["TelvoBex:ProfilesRoot"] = Path.Combine(root, "profiles"),
        };
        var data = Path.Combine(root, "data");
        try
        {
            // The first host creates and seeds the database: four VAT rates and at least one unit
            // and one category. Then it records two sales.
            using (var host = Flows.FiscalHost(atk, folders))
            {
                var client = await Flows.AdminAsync(host);
                var catalog = (await Flows.JsonAsync(await client.GetAsync("/api/status"))).GetProperty("catalog");
                Assert.Equal(4, catalog.GetProperty("vatCount").GetInt32());
                Assert.True(catalog.GetProperty("unitCount").GetInt32() > 0 && catalog.GetProperty("categoryCount").GetInt32() > 0);
                await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
                await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Ujë", 50))), HttpStatusCode.Created);
            }

            // An older database, last opened by an older version: a column added later is missing.
            Sql(data, "ALTER TABLE TillSettings DROP COLUMN AtkAuditPasswordHash");
            File.Delete(Path.Combine(data, "agent-version"));
            File.WriteAllText(Path.Combine(data, "agent-version"), "0.9.0");
            using (var host = Flows.FiscalHost(atk, folders))
            {
                var client = host.CreateClient();
                await Flows.SignInAsync(client, "01", Flows.AdminPin);
                // The column is back after the patch but holds no value, so the audit password
                // reads as not configured.
                Assert.False((await Flows.JsonAsync(await client.GetAsync("/api/setup/atk-audit"))).GetProperty("configured").GetBoolean());
                // The database was copied aside before the upgrade patches touched it.
                Assert.Single(Directory.GetDirectories(Path.Combine(root, "keys", "backups", "pre-update"), "*-0.9.0-to-*"));
            }

            // The database file is gone: the coupons come back from the coupon ledger.
            foreach (var file in Directory.GetFiles(data, "telrador.db*")) File.Delete(file);
            using (var host = Flows.FiscalHost(atk, folders))
            {
                var client = host.CreateClient();
                var status = await Flows.JsonAsync(await client.GetAsync("/api/status"));
                // Both coupons are rebuilt from the coupon ledger even though the database file
                // was gone.
                Assert.Equal(2, status.GetProperty("catalog").GetProperty("couponCount").GetInt32());
                // The lost audit rows show as a chain break that blocks sales until acknowledged.
                Assert.Equal("AuditChainBroken", status.GetProperty("integrity").GetProperty("code").GetString());
                // The operator who issued them comes back with the ledger's context.
                await Flows.SignInAsync(client, "01", Flows.AdminPin);
                // After signing in as "01", the recent-coupon list again holds both rebuilt
                // coupons.
                Assert.Equal(2, (await Flows.JsonAsync(await client.GetAsync("/api/coupons/recent"))).GetArrayLength());
            }
        }
        finally
        {
            // Clearing the pools releases connections the hosts may still hold. An IOException
            // during the directory delete is ignored, so a failed cleanup does not fail the test.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
