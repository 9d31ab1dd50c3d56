using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AtkStub;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Infrastructure.Time;

namespace TelvoBex.Tests;

/// <summary>Each ATK call through the agent's real client against the ATK stand-in.</summary>
public sealed class AtkTests
{
    private static readonly object Identity = new
    {
        nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL,
    };

    [Fact]
    public async Task Verify_and_csr_give_a_certificate_the_agent_stores()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = host.CreateClient();

        // A fiscalization number that does not match the NUI is refused by ATK, and the agent
        // passes this on as 502 with ATK's message in "error".
        var wrong = await client.PostAsJsonAsync("/api/onboarding/verify",
            new { nui = 810000001UL, fiscalizationNo = "FN-999", branchId = 1UL, posId = 1UL, applicationId = 7UL });
        Assert.Contains("fiskalizimit", (await Flows.JsonAsync(wrong, HttpStatusCode.BadGateway)).GetProperty("error").GetString());

        var verified = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/onboarding/verify", Identity), HttpStatusCode.OK);
        Assert.Equal("Dyqani Test Sh.p.k.", verified.GetProperty("businessName").GetString());
        // Complete accepts only the code that verify returns; "000000" is used below as a code ATK
        // refuses.
        var code = verified.GetProperty("verificationCode").GetString()!;

        // Repeats the identity fields so that each complete call differs only in its code and
        // business name.
        object Complete(string verificationCode, string businessName = "Dyqani Test Sh.p.k.") => new
        {
            nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL,
            businessName, verificationCode,
        };
        var badCode = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/onboarding/complete", Complete("000000")), HttpStatusCode.BadGateway);
        Assert.Contains("verifikimit", badCode.GetProperty("error").GetString());
        // A comma in the business name still gives a CSR that reaches ATK (which refuses only the code here).
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/onboarding/complete", Complete("000000", "Dyqani Test, Sh.p.k.")), HttpStatusCode.BadGateway);
        var complete = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/onboarding/complete", Complete(code)), HttpStatusCode.OK);
        var stored = X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(complete.GetProperty("certificatePath").GetString()!));
        Assert.Equal(atk.Get<AtkStore>().Issued[(810000001UL, 1UL)].Thumbprint, stored.Thumbprint);

        var status = await Flows.JsonAsync(await client.GetAsync("/api/onboarding/status"), HttpStatusCode.OK);
        Assert.True(status.GetProperty("isOnboarded").GetBoolean());
        var agent = await Flows.JsonAsync(await client.GetAsync("/api/status"), HttpStatusCode.OK);
        Assert.True(agent.GetProperty("atk").GetProperty("reachable").GetBoolean());
        Assert.True(agent.GetProperty("clock").GetProperty("telradorTimeSynced").GetBoolean(), "the ATK Date header sets the fiscal clock");
    }

    [Fact]
    public async Task A_signed_coupon_is_accepted_and_its_transaction_id_stored()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        // The extra supportPin gives the support sign-in below, with code "00", a PIN it can use.
        var client = await Flows.AdminAsync(host, extra: new Dictionary<string, object?> { ["supportPin"] = "918273" });
        // A forced new key that ATK refuses (wrong code) leaves the key the stored certificate was issued for.
        var support = host.CreateClient();
        await Flows.SignInAsync(support, "00", "918273");
        await Flows.JsonAsync(await support.PostAsJsonAsync("/api/onboarding/complete", new
        {
            nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL,
            businessName = "Dyqani Test Sh.p.k.", verificationCode = "000000", forceNewKey = true,
        }), HttpStatusCode.BadGateway);

        // The sale that follows is signed with the key that is still stored, so ATK's acceptance
        // shows that the refused forced key left that key in place.
        var coupon = await Flows.SellAsync(client);

        var kept = Assert.Single(atk.Get<AtkStore>().Coupons);
        Assert.Equal("Sent", coupon.GetProperty("transmitStatus").GetString());
        Assert.Equal(kept.TransactionId, coupon.GetProperty("atkTransactionId").GetInt64());
        Assert.Equal(220L, kept.Total);
        // Fetching the coupon again shows that the transaction id was persisted, not only returned
        // in the sale response.
        var again = await Flows.JsonAsync(await client.GetAsync($"/api/coupons/{coupon.GetProperty("id")}"), HttpStatusCode.OK);
        Assert.Equal(kept.TransactionId, again.GetProperty("atkTransactionId").GetInt64());
    }

    [Fact]
    public async Task A_bad_signature_is_refused_and_the_coupon_marked_dead()
    {
        await using var atk = await StandIn.AtkAsync();
        // MovableClock wraps the real TelradorClock and is registered as ITelradorClock, so
        // setting Offset further down shifts the time the agent sees.
        using var host = Flows.FiscalHost(atk, services: s => s.AddSingleton<TelradorClock>()
            .AddSingleton(sp => new MarketTests.MovableClock(sp.GetRequiredService<TelradorClock>()))
            .AddSingleton<ITelradorClock>(sp => sp.GetRequiredService<MarketTests.MovableClock>()));
        var client = await Flows.AdminAsync(host);
        // Kept so that the original certificate can be put back after the refusal.
        var issued = atk.Get<AtkStore>().Issued[(810000001UL, 1UL)];
        // The stand-in now holds another key for this till, so the agent's signature no longer verifies.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        atk.Get<AtkStore>().Issued[(810000001UL, 1UL)] = new CertificateRequest("CN=other", other, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        var refused = await Flows.SellAsync(client, HttpStatusCode.BadGateway);
        Assert.Equal("AtkRejected", refused.GetProperty("code").GetString());
        // ATK's own 400 is reported as atkStatus, while the agent answers 502 with code
        // AtkRejected.
        Assert.Equal(400, refused.GetProperty("atkStatus").GetInt32());

        var coupon = await Flows.JsonAsync(await client.GetAsync($"/api/coupons/{refused.GetProperty("couponId")}"), HttpStatusCode.OK);
        Assert.Equal("Dead", coupon.GetProperty("transmitStatus").GetString());
        Assert.Empty(atk.Get<AtkStore>().Coupons);

        // Even once ATK would take it, a flush minutes later does not resend the dead coupon on its own.
        atk.Get<AtkStore>().Issued[(810000001UL, 1UL)] = issued;
        host.Services.GetRequiredService<MarketTests.MovableClock>().Offset = TimeSpan.FromMinutes(4);
        await Flows.JsonAsync(await client.PostAsync("/api/outbox/flush", null), HttpStatusCode.OK);
        Assert.Empty(atk.Get<AtkStore>().Coupons);
    }

    [Fact]
    public async Task A_503_leaves_the_coupon_queued_until_atk_answers()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        atk.Get<AtkStore>().UnavailableUntil = DateTimeOffset.UtcNow.AddMinutes(5);

        var coupon = await Flows.SellAsync(client);
        Assert.True(coupon.GetProperty("isOffline").GetBoolean());
        Assert.NotEqual("Sent", coupon.GetProperty("transmitStatus").GetString());
        var outbox = await Flows.JsonAsync(await client.GetAsync("/api/outbox/status"), HttpStatusCode.OK);
        Assert.Equal(1, outbox.GetProperty("pending").GetInt32());
        Assert.Empty(atk.Get<AtkStore>().Coupons);

        // ATK answers again: the operator's resend (requeue + flush) sends it without waiting out the
        // backoff; the background drain may get there first (409 "already accepted"/"being sent").
        atk.Get<AtkStore>().UnavailableUntil = default;
        var resend = await client.PostAsync($"/api/coupons/{coupon.GetProperty("id")}/resend", null);
        Assert.Contains(resend.StatusCode, new[] { HttpStatusCode.OK, HttpStatusCode.Conflict });
        var status = "";
        // Polls at most 50 times, 100 ms apart (about 5 s), and stops as soon as the coupon reads
        // Sent, because the background drain sends it at a time of its own.
        for (var i = 0; i < 50 && status != "Sent"; i++, await Task.Delay(100))
            status = (await Flows.JsonAsync(await client.GetAsync($"/api/coupons/{coupon.GetProperty("id")}"), HttpStatusCode.OK))
                .GetProperty("transmitStatus").GetString()!;
        Assert.Equal("Sent", status);
        // Exactly one coupon reached ATK, even though the resend and the drain may both have tried
        // to send it.
        Assert.Single(atk.Get<AtkStore>().Coupons);
    }
}
