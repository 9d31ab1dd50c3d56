using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Features.Modules;

namespace TelvoBex.Tests;

/// <summary>Paid modules and the licence against the refusing cloud stand-in (issue 12).</summary>
public sealed class ModuleTests
{
    /// <summary>Test-local grant source: behind the module check, as only the test's own host may do.</summary>
    private sealed class TestGrant(params string[] modules) : IModuleGrantSource
    {
        public Task<ModuleGrant?> GetAsync(CancellationToken ct = default) =>
            Task.FromResult<ModuleGrant?>(new ModuleGrant("Test", modules, DateTimeOffset.UtcNow));
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response, HttpStatusCode expected)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{(int)response.StatusCode} {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    private static Dictionary<string, bool> Enabled(JsonElement modules) => modules.GetProperty("modules").EnumerateArray()
        .ToDictionary(m => m.GetProperty("key").GetString()!, m => m.GetProperty("enabled").GetBoolean());

    private static Dictionary<string, string?> WithCloud(StandIn cloud) =>
        new() { ["Cloud:Enabled"] = "true", ["Cloud:BaseUrl"] = cloud.BaseUrl };

    [Fact]
    public async Task Without_a_grant_every_module_is_off_and_a_refresh_keeps_them_off()
    {
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, WithCloud(cloud));
        var client = await Flows.AdminAsync(host);

        var list = await Json(await client.GetAsync("/api/modules"), HttpStatusCode.OK);
        Assert.Equal("default", list.GetProperty("source").GetString());
        Assert.Equal(12, Enabled(list).Count);
        Assert.DoesNotContain(true, Enabled(list).Values);
        var refreshed = await Json(await client.PostAsync("/api/modules/refresh", null), HttpStatusCode.OK);
        Assert.DoesNotContain(true, Enabled(refreshed).Values);

        foreach (var (route, module) in new[] { ("/api/partners", "partners"), ("/api/bank-accounts", "sales-invoices"), ("/api/sales-book?period=2026-12", "books") })
        {
            var off = await Json(await client.GetAsync(route), HttpStatusCode.NotFound);
            Assert.Equal("module_off", off.GetProperty("code").GetString());
            Assert.Equal(module, off.GetProperty("module").GetString());
        }
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("/api/modules")).StatusCode);
    }

    [Fact]
    public async Task A_test_local_grant_turns_modules_on_only_with_their_prerequisites()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, services: s =>
            s.AddSingleton<IModuleGrantSource>(new TestGrant("partners", "purchases", "invoice-designer", "no-such-module")));
        var client = await Flows.AdminAsync(host);

        var list = await Json(await client.GetAsync("/api/modules"), HttpStatusCode.OK);
        Assert.Equal("licence", list.GetProperty("source").GetString());
        var on = Enabled(list);
        Assert.True(on["partners"]);
        Assert.False(on["purchases"]); // needs stock too
        Assert.False(on["invoice-designer"]); // needs sales-invoices
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/partners")).StatusCode);
        Assert.Equal("module_off", (await Json(await client.GetAsync("/api/bank-accounts"), HttpStatusCode.NotFound)).GetProperty("code").GetString());
    }

    // The licence server's refusal on refresh and the revoked till: CloudTests.
    [Fact]
    public async Task Licence_is_not_enforced_before_a_link_and_reactivation_is_refused_unless_revoked()
    {
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, WithCloud(cloud));
        var client = await Flows.AdminAsync(host);

        var licence = (await Json(await client.GetAsync("/api/status"), HttpStatusCode.OK)).GetProperty("license");
        Assert.Equal("NotEnforced", licence.GetProperty("state").GetString());
        Assert.True(licence.GetProperty("allowed").GetBoolean());
        await Json(await client.PostAsync("/api/modules/refresh", null), HttpStatusCode.OK);
        Assert.Empty(cloud.Get<CloudStub.CloudStore>().Devices);

        foreach (var key in new[] { "AAAA-BBBB-CCCC", "" })
        {
            var refused = await Json(await client.PostAsJsonAsync("/api/license/reactivate", new { productKey = key }), HttpStatusCode.Conflict);
            Assert.Equal("not_revoked", refused.GetProperty("code").GetString());
        }
    }
}
