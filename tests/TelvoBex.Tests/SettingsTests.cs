/*
 * Integration tests that drive the HTTP API of a host built around the ATK service from
 * StandIn.AtkAsync, covering e-mail settings, cloud consent and receipt printing. Each test builds
 * its own host and client, makes the calls, and checks both the JSON responses and their side
 * effects. The side effects are the messages held by the local SMTP server and the bytes written
 * to printer device files. The printer tests point the device path at temporary files, read the
 * printed bytes back from them, and delete them in finally blocks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TelvoBex.Tests;

/// <summary>E-mail and cloud settings and the receipt printer.</summary>
public sealed class SettingsTests
{
    [Fact]
    public async Task Smtp_settings_and_test_mails_reach_the_local_smtp_server()
    {
        // Declared first so that `using var` disposes it last, after the host that sends mail to
        // it.
        using var smtp = await LocalSmtp.StartAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);

        var defaults = await Flows.JsonAsync(await client.GetAsync("/api/email/settings"), HttpStatusCode.OK);
        Assert.False(defaults.GetProperty("enabled").GetBoolean());
        // The saved settings come back in the response, so the port and the STARTTLS flag produced
        // by smtp.EmailSettings() can be checked without a second GET.
        var saved = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/email/settings", smtp.EmailSettings()), HttpStatusCode.OK);
        Assert.Equal(smtp.Port, saved.GetProperty("smtpPort").GetInt32());
        Assert.False(saved.GetProperty("smtpUseStartTls").GetBoolean());

        // Two valid recipients should give exactly two messages on the server, which is the count
        // checked below.
        foreach (var to in new[] { "klienti@example.test", "kontabilisti@example.test" })
        {
            var sent = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/email/test", new { to }), HttpStatusCode.OK);
            Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());
        }
        // An empty address is answered with 400 and adds no message, so the count stays at 2.
        var blank = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/email/test", new { to = "" }), HttpStatusCode.BadRequest);
        Assert.Equal("Adresa e emailit nuk është e saktë.", blank.GetProperty("error").GetString());

        // Each message is matched as text by header and body substrings.
        var mails = smtp.Messages();
        Assert.Equal(2, mails.Count);
        Assert.Contains(mails, m => m.Contains("To: kontabilisti@example.test") && m.Contains("From: Dyqani Test <arka@dyqani.test>"));
        Assert.All(mails, m => Assert.Contains("Ky është një email provë nga arka e Dyqani Test Sh.p.k.", m));
    }

    [Fact]
    public async Task Test_mail_without_settings_or_with_a_bad_host_reports_the_failure_and_cashiers_may_not_send()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = host.CreateClient();
        var run = await Flows.FirstRunAsync(client);
        await Flows.SignInAsync(client, run.GetProperty("adminCode").GetString()!, Flows.AdminPin);

        // With no SMTP settings saved, the endpoint still answers 200 and reports the failure
        // through ok=false and a message, not through the status code.
        var unset = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/email/test", new { to = "a@example.test" }), HttpStatusCode.OK);
        Assert.False(unset.GetProperty("ok").GetBoolean());
        Assert.Contains("Email nuk është konfiguruar", unset.GetProperty("message").GetString());

        // The .invalid top-level domain is reserved and never resolves, so the following send
        // fails inside the mail client and is reported the same way.
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/email/settings", LocalSmtp.EmailSettings("no-such-host.invalid", 2525)), HttpStatusCode.OK);
        var bad = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/email/test", new { to = "a@example.test" }), HttpStatusCode.OK);
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Emaili provë nuk u dërgua: ", bad.GetProperty("message").GetString());

        // A second client from the same host carries its own session, so the cashier sign-in does
        // not replace the admin's.
        var cashier = host.CreateClient();
        await Flows.SignInAsync(cashier, run.GetProperty("operatorCode").GetString()!, Flows.CashierPin);
        // A signed-in cashier gets 403 rather than 401, which shows the refusal comes from the
        // role and not from a missing session.
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsJsonAsync("/api/email/test", new { to = "a@example.test" })).StatusCode);
    }

    // Consent, inbox and manifest behind the device link: CloudTests.
    [Fact]
    public async Task Cloud_consent_is_refused_while_the_cloud_is_off()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);

        // A fresh host reports the cloud as not configured, and granting consent then answers 409.
        var consent = await Flows.JsonAsync(await client.GetAsync("/api/cloud/consent"), HttpStatusCode.OK);
        Assert.False(consent.GetProperty("cloudConfigured").GetBoolean());
        var grant = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/cloud/consent", new { granted = true }), HttpStatusCode.Conflict);
        Assert.Equal("Cloud is not enabled on this device.", grant.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Receipt_printer_is_chosen_and_prints_the_test_page_and_templates_to_its_device()
    {
        // GetTempFileName creates empty files, so each device path exists and anything printed to
        // it can be read back.
        var auto = Path.GetTempFileName();
        var chosen = Path.GetTempFileName();
        try
        {
            await using var atk = await StandIn.AtkAsync();
            // The CUPS queue is blanked and a device path is set, so the printer found
            // automatically is the USB device at `auto`.
            using var host = Flows.FiscalHost(atk, new Dictionary<string, string?> { ["Printer:CupsQueue"] = "", ["Printer:DevicePath"] = auto });
            var client = await Flows.AdminAsync(host);

            var settings = await Flows.JsonAsync(await client.GetAsync("/api/printer/settings"), HttpStatusCode.OK);
            Assert.Equal(auto, settings.GetProperty("status").GetProperty("devicePath").GetString());
            var test = await Flows.JsonAsync(await client.PostAsync("/api/printer/test", null), HttpStatusCode.OK);
            Assert.Equal("usb", test.GetProperty("transport").GetString());
            // Latin1 maps every byte to one character, so printer control bytes decode without
            // loss and the text stays searchable.
            Assert.Contains("TELRADOR TEST PRINT", Encoding.Latin1.GetString(await File.ReadAllBytesAsync(auto)));

            // A printer is selected by the id "usb:" followed by the device path; after the change
            // the status is ready and the list contains that id.
            var pick = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printer/settings", new { selectedId = "usb:" + chosen, paperWidthMm = 80 }), HttpStatusCode.OK);
            Assert.True(pick.GetProperty("status").GetProperty("ready").GetBoolean());
            Assert.Contains(pick.GetProperty("printers").EnumerateArray(), p => p.GetProperty("id").GetString() == "usb:" + chosen);
            // 70 mm is refused with 400.
            var wrongPaper = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printer/paper", new { paperWidthMm = 70 }), HttpStatusCode.BadRequest);
            Assert.Equal("Gjerësia e letrës duhet të jetë 58 ose 80 mm.", wrongPaper.GetProperty("error").GetString());

            var templates = await Flows.JsonAsync(await client.GetAsync("/api/printer/templates"), HttpStatusCode.OK);
            Assert.True(templates.GetArrayLength() > 1);
            var preview = await client.GetStringAsync("/api/printer/templates/f4-return/preview");
            Assert.Contains("KUPON FISKAL KTHIMI", preview);
            // These template prints go to `chosen`, the printer selected above, and not to `auto`.
            foreach (var id in new[] { "f1-sale", "f5-cancel" })
                await Flows.JsonAsync(await client.PostAsync($"/api/printer/templates/{id}", null), HttpStatusCode.OK);
            // An unknown template id answers 404.
            await Flows.JsonAsync(await client.PostAsync("/api/printer/templates/nope", null), HttpStatusCode.NotFound);

            var printed = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(chosen));
            // The output starts with ESC @, the ESC/POS initialise command.
            Assert.StartsWith("\u001b@", printed);
            Assert.Contains("ARSYEJA E ANULIMIT", printed);
        }
        finally
        {
            File.Delete(auto);
            File.Delete(chosen);
        }
    }

    [Theory]
    [InlineData(58, 80)] // a narrow roll is stored as 80 mm, as the till service keeps it
    [InlineData(80, 80)]
    public async Task Paper_width_is_kept_as_the_till_settings_store_it(int asked, int kept)
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);

        // Both the paper endpoint and the settings endpoint are checked, and each must report the
        // same stored width.
        var paper = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printer/paper", new { paperWidthMm = asked }), HttpStatusCode.OK);
        Assert.Equal(kept, paper.GetProperty("paperWidthMm").GetInt32());
        var settings = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printer/settings", new { paperWidthMm = asked }), HttpStatusCode.OK);
        Assert.Equal(kept, settings.GetProperty("paperWidthMm").GetInt32());
    }

    [Fact]
    public async Task A_chosen_printer_that_is_gone_answers_503_and_nothing_prints_elsewhere()
    {
        var fallback = Path.GetTempFileName();
        try
        {
            await using var atk = await StandIn.AtkAsync();
            using var host = Flows.FiscalHost(atk, new Dictionary<string, string?> { ["Printer:CupsQueue"] = "", ["Printer:DevicePath"] = fallback });
            var client = await Flows.AdminAsync(host);
            // A unique name under the temp folder that is never created, so the selected USB
            // device does not exist.
            var gone = Path.Combine(Path.GetTempPath(), $"no-printer-{Guid.NewGuid():N}");

            await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printer/settings", new { selectedId = "usb:" + gone }), HttpStatusCode.OK);
            var status = await Flows.JsonAsync(await client.GetAsync("/api/printer/status"), HttpStatusCode.OK);
            Assert.False(status.GetProperty("ready").GetBoolean());
            // Printing to the missing device answers 503, and the message names the missing path.
            var test = await Flows.JsonAsync(await client.PostAsync("/api/printer/test", null), HttpStatusCode.ServiceUnavailable);
            Assert.Equal($"USB {gone} nuk u gjet.", test.GetProperty("error").GetString());
            // The fallback file stays empty, which shows the print was not sent to the configured
            // device path instead.
            Assert.Equal(0, new FileInfo(fallback).Length);
        }
        finally
        {
            File.Delete(fallback);
        }
    }
}
