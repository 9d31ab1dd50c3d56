using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelvoBex.Tests;

/// <summary>Paid modules and the licence against the refusing cloud stand-in.</summary>
public sealed class ModuleTests
{
    /// <summary>
    /// ToDictionary throws on a repeated key, so a duplicate module entry fails the test.
    /// </summary>
    private static Dictionary<string, bool> Enabled(JsonElement modules) => modules.GetProperty("modules").EnumerateArray()
        .ToDictionary(m => m.GetProperty("key").GetString()!, m => m.GetProperty("enabled").GetBoolean());

    [Fact]
    public async Task Without_a_grant_every_module_is_off_and_a_refresh_keeps_them_off()
    {
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, Flows.WithCloud(cloud));
        var client = await Flows.AdminAsync(host);

        var list = await Flows.JsonAsync(await client.GetAsync("/api/modules"), HttpStatusCode.OK);
        Assert.Equal("default", list.GetProperty("source").GetString());
        // Twelve modules are listed and none is enabled; a refresh against the refusing cloud
        // keeps them all off.
        Assert.Equal(12, Enabled(list).Count);
        Assert.DoesNotContain(true, Enabled(list).Values);
        var refreshed = await Flows.JsonAsync(await client.PostAsync("/api/modules/refresh", null), HttpStatusCode.OK);
        Assert.DoesNotContain(true, Enabled(refreshed).Values);

        // The 404 body names the module that guards each route, for example bank accounts under
        // sales-invoices.
        foreach (var (route, module) in new[] { ("/api/partners", "partners"), ("/api/bank-accounts", "sales-invoices"), ("/api/sales-book?period=2026-12", "books") })
        {
            var off = await Flows.JsonAsync(await client.GetAsync(route), HttpStatusCode.NotFound);
            Assert.Equal("module_off", off.GetProperty("code").GetString());
            Assert.Equal(module, off.GetProperty("module").GetString());
        }
        // A client without sign-in gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/api/modules")).StatusCode);
    }

    [Fact]
    public async Task A_test_local_grant_turns_modules_on_only_with_their_prerequisites()
    {
        await using var atk = await StandIn.AtkAsync();
        // The unknown key no-such-module is granted too and does not break the list.
        using var host = Flows.FiscalHost(atk, services: Flows.WithModules("partners", "purchases", "invoice-designer", "no-such-module"));
        var client = await Flows.AdminAsync(host);

        var list = await Flows.JsonAsync(await client.GetAsync("/api/modules"), HttpStatusCode.OK);
        Assert.Equal("licence", list.GetProperty("source").GetString());
        var on = Enabled(list);
        Assert.True(on["partners"]);
        Assert.False(on["purchases"]); // needs stock too
        Assert.False(on["invoice-designer"]); // needs sales-invoices
        // Partners answers, while bank-accounts stays off because sales-invoices was not granted.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/partners")).StatusCode);
        Assert.Equal("module_off", (await Flows.JsonAsync(await client.GetAsync("/api/bank-accounts"), HttpStatusCode.NotFound)).GetProperty("code").GetString());
    }

    // The licence server's refusal on refresh and the revoked till: CloudTests.
    [Fact]
    public async Task Licence_is_not_enforced_before_a_link_and_reactivation_is_refused_unless_revoked()
    {
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, Flows.WithCloud(cloud));
        var client = await Flows.AdminAsync(host);

        var licence = (await Flows.JsonAsync(await client.GetAsync("/api/status"), HttpStatusCode.OK)).GetProperty("license");
        // Before the till is linked, the licence is reported as NotEnforced and allowed.
        Assert.Equal("NotEnforced", licence.GetProperty("state").GetString());
        Assert.True(licence.GetProperty("allowed").GetBoolean());
        await Flows.JsonAsync(await client.PostAsync("/api/modules/refresh", null), HttpStatusCode.OK);
        Assert.Empty(cloud.Get<CloudStub.CloudStore>().Devices);

        // Any product key, even an empty one, is refused with 409 not_revoked.
        foreach (var key in new[] { "AAAA-BBBB-CCCC", "" })
        {
            var refused = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/license/reactivate", new { productKey = key }), HttpStatusCode.Conflict);
            Assert.Equal("not_revoked", refused.GetProperty("code").GetString());
        }
    }
}
