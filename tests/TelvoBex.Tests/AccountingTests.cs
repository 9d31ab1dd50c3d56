using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Coupons;
using TelvoBex.Features.Accounting;

namespace TelvoBex.Tests;

/// <summary>The accounting edition (profile Accounting) and its link to a till agent (profile Full).</summary>
public sealed class AccountingTests
{
    /// <summary>
    /// An accounting agent. Its TELRADOR link uses the code's named HttpClient "telrador-link"; in the test that
    /// client's handler is the till host's in-memory server (a second in-process agent is not on a real port).
    /// </summary>
    private static AgentHost Accounting(AgentHost? till = null, Dictionary<string, string?>? settings = null)
    {
        // The profile goes in first so that any entry in settings, the profile included,
        // overwrites it by key; a null settings adds nothing.
        var all = new Dictionary<string, string?> { ["TelvoBex:Profile"] = "Accounting" };
        foreach (var (k, v) in settings ?? []) all[k] = v;
        return new AgentHost(all, s =>
        {
            if (till is not null)
                s.AddHttpClient("telrador-link").ConfigurePrimaryHttpMessageHandler(() => till.Server.CreateHandler());
        });
    }

    /// <summary>POST /api/accounting/setup, then a sign-in as its admin.</summary>
    private static async Task<HttpClient> SetUpAsync(AgentHost host)
    {
        // The answer to setup carries the generated admin code; signing in with it and the PIN
        // lets the returned client act as that admin in later calls.
        var c = host.CreateClient();
        var setup = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/accounting/setup", new
        {
            businessName = "Zyra Kontabël", nui = 810000009UL, address = "Rr. Dardania 4", city = "Pejë", isVatPayer = false, adminName = "Drita", adminPin = "5555",
        }));
        await Flows.SignInAsync(c, setup.GetProperty("adminCode").GetString()!, "5555");
        return c;
    }

    [Fact]
    public async Task Accounting_setup_business_edit_and_imported_coupons()
    {
        using var host = Accounting();
        var anonymous = host.CreateClient();
        // A fresh host reports that it needs setup before anything else is called.
        Assert.True((await Flows.JsonAsync(await anonymous.GetAsync("/api/accounting/setup/status"))).GetProperty("needsSetup").GetBoolean());
        // A blank business name fails the check with 400.
        await Flows.JsonAsync(await anonymous.PostAsJsonAsync("/api/accounting/setup", new { businessName = " ", nui = 810000009UL, adminName = "Drita", adminPin = "5555" }), HttpStatusCode.BadRequest);
        var c = await SetUpAsync(host);
        // A second setup after one has completed is refused with 409, even with another NUI and
        // business name.
        await Flows.JsonAsync(await anonymous.PostAsJsonAsync("/api/accounting/setup", new { businessName = "Tjetër", nui = 810000010UL, adminName = "X", adminPin = "5555" }), HttpStatusCode.Conflict);

        // Business edits need a session, so the anonymous client gets 401 while the signed-in one
        // below succeeds.
        await Flows.JsonAsync(await anonymous.PutAsJsonAsync("/api/accounting/business", new { businessName = "Pa seancë", isVatPayer = false }), HttpStatusCode.Unauthorized);
        var business = await Flows.JsonAsync(await c.PutAsJsonAsync("/api/accounting/business", new { businessName = "Zyra Kontabël 2", city = "Gjakovë", isVatPayer = true, vatNumber = "330099999" }));
        Assert.Equal(("Zyra Kontabël 2", true), (business.GetProperty("name").GetString(), business.GetProperty("isVatPayer").GetBoolean()));
        // The edited city is also seen in the setup status, not only in the PUT answer.
        Assert.Equal("Gjakovë", (await Flows.JsonAsync(await c.GetAsync("/api/accounting/setup/status"))).GetProperty("business").GetProperty("city").GetString());

        // A new accounting edition has no coupons, and an unknown coupon id gives 404.
        Assert.Equal(0, (await Flows.JsonAsync(await c.GetAsync("/api/coupons/recent"))).GetArrayLength());
        await Flows.JsonAsync(await c.GetAsync($"/api/coupons/{Guid.NewGuid()}"), HttpStatusCode.NotFound);
        // The edition's modules come from its profile, not from a grant.
        var modules = await Flows.JsonAsync(await c.GetAsync("/api/modules"));
        Assert.Equal("profile", modules.GetProperty("source").GetString());
        // Collects the keys of the enabled modules, to show that the profile turns purchases on
        // and market off.
        var on = modules.GetProperty("modules").EnumerateArray().Where(m => m.GetProperty("enabled").GetBoolean()).Select(m => m.GetProperty("key").GetString()).ToList();
        Assert.Contains("purchases", on);
        Assert.DoesNotContain("market", on);
    }

    [Fact]
    public async Task Accounting_pulls_business_catalog_and_coupons_from_a_till_by_hand_and_by_its_poll()
    {
        await using var atk = await StandIn.AtkAsync();
        using var till = Flows.FiscalHost(atk);
        var t = await Flows.AdminAsync(till);
        var tillBusiness = await Flows.JsonAsync(await t.GetAsync("/api/setup/business"));
        // Operator 07 with the Accountant role and PIN 7777 is the account the link signs in with
        // below.
        await Flows.JsonAsync(await t.PostAsJsonAsync("/api/setup/operators", new { businessId = tillBusiness.GetProperty("id").GetGuid(), code = "07", name = "Kontabilisti", pin = "7777", role = "Accountant" }), HttpStatusCode.Created);
        await MarketTests.ArticleAsync(t, "1", "Kafe", 10000);
        await MarketTests.ArticleAsync(t, "2", "Ujë", 5000);
        await Flows.SellAsync(t);
        await Flows.SellAsync(t);

        // A poll every 8 seconds lets the last step of the test see an automatic import well
        // within its 40-second wait.
        using var host = Accounting(till, new() { ["Accounting:LinkPollSeconds"] = "8" });
        var c = await SetUpAsync(host);
        // A URL without a scheme is refused with 400 when saved.
        await Flows.JsonAsync(await c.PutAsJsonAsync("/api/accounting/link", new { telradorUrl = "localhost", operatorCode = "07", pin = "7777" }), HttpStatusCode.BadRequest);
        // Saving a link with the wrong PIN still succeeds; the wrong PIN shows only when the link
        // is tested, which answers ok false.
        await Flows.JsonAsync(await c.PutAsJsonAsync("/api/accounting/link", new { telradorUrl = "http://localhost", operatorCode = "07", pin = "0000" }));
        var wrongPin = await Flows.JsonAsync(await c.PostAsync("/api/accounting/link/test", null));
        Assert.False(wrongPin.GetProperty("ok").GetBoolean());
        await Flows.JsonAsync(await c.PutAsJsonAsync("/api/accounting/link", new { telradorUrl = "http://localhost", operatorCode = "07", pin = "7777" }));
        var test = await Flows.JsonAsync(await c.PostAsync("/api/accounting/link/test", null));
        // The NUI the test returns, 810000001, is the till's business, not the accounting host's
        // 810000009, so the answer came from the till.
        Assert.Equal((true, 810000001UL), (test.GetProperty("ok").GetBoolean(), test.GetProperty("nui").GetUInt64()));

        var sync = await Flows.JsonAsync(await c.PostAsync("/api/accounting/link/sync", null));
        // The manual sync brings both sales and both till articles, and the catalog and recent
        // coupons below show the same counts.
        Assert.Equal((2, 2), (sync.GetProperty("imported").GetInt32(), sync.GetProperty("articlesNew").GetInt32()));
        var link = await Flows.JsonAsync(await c.GetAsync("/api/accounting/link"));
        Assert.NotEqual(JsonValueKind.Null, link.GetProperty("lastSyncAt").ValueKind);
        var imported = await Flows.JsonAsync(await c.GetAsync("/api/coupons/recent"));
        Assert.Equal(2, imported.GetArrayLength());
        Assert.Equal("Bukë", (await Flows.JsonAsync(await c.GetAsync($"/api/coupons/{imported[0].GetProperty("id")}"))).GetProperty("lines")[0].GetProperty("name").GetString());
        Assert.Equal(2, (await Flows.JsonAsync(await c.GetAsync("/api/catalog/articles"))).GetArrayLength());

        // A third sale at the till arrives by TelradorLinkHostedService's poll.
        await Flows.SellAsync(t);
        // Re-reads the recent coupons every 500 ms until there are three; the assert fails only
        // once the 40-second deadline has passed without the poll importing the third sale.
        for (var end = DateTime.UtcNow.AddSeconds(40); (await Flows.JsonAsync(await c.GetAsync("/api/coupons/recent"))).GetArrayLength() < 3; await Task.Delay(500))
            Assert.True(DateTime.UtcNow < end, "the poll did not import the new coupon");
    }

    [Theory]
    [InlineData("GET", "/api/outbox/status")]
    [InlineData("GET", "/api/onboarding/status")]
    [InlineData("POST", "/api/coupons/sale")]
    [InlineData("GET", "/api/ledger")]
    [InlineData("GET", "/api/backup")]
    [InlineData("GET", "/api/email/settings")]
    [InlineData("GET", "/api/market/scale-formats")]
    [InlineData("POST", "/api/modules/refresh")]
    public async Task Accounting_gate_refuses_every_fiscal_route(string method, string route)
    {
        using var host = Accounting();
        var c = await SetUpAsync(host);
        // An empty JSON body goes with every request so that POST routes are not refused for
        // lacking one; each route must answer 404 with the code profile_accounting.
        var refused = await Flows.JsonAsync(await c.SendAsync(new HttpRequestMessage(new HttpMethod(method), route) { Content = JsonContent.Create(new { }) }), HttpStatusCode.NotFound);
        Assert.Equal("profile_accounting", refused.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Accounting_fiscal_services_answer_the_refusal()
    {
        using var host = Accounting();
        host.CreateClient();
        using var scope = host.Services.CreateScope();
        var coupons = scope.ServiceProvider.GetRequiredService<ICouponService>();
        // Beyond the HTTP gate, the coupon service itself throws FiscalDisabledException when
        // called in this profile, and its message names the till product.
        var refused = await Assert.ThrowsAsync<FiscalDisabledException>(() => coupons.ListAsync(10));
        Assert.Contains("DalroNix TELRADOR", refused.Message);
    }
}
