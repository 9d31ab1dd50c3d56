/*
 * Drives the agent over HTTP against a cloud StandIn and an ATK StandIn, checking both the licence
 * server's refusals and each family of data calls behind a device link. Most tests build a Linked
 * fixture, which starts both StandIns, a fiscal host configured by CloudOn and a signed-in admin
 * client, and then links the device unless told not to. The tests call agent routes and read the
 * results back from the cloud's CloudStore. Work the agent does in the background, such as the
 * heartbeat or the upload of error reports, is awaited by polling until a condition holds, not by
 * fixed sleeps. CloudDiagnosticsTests reuses CloudOn but builds its own host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Features.Partners;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Tests;

/// <summary>
/// The agent against the cloud stand-in: the licence server's refusals as the agent sees them, and,
/// behind a device link seeded through the agent's own key store, each family of data calls.
/// </summary>
public sealed class CloudTests
{
    /// <summary>
    /// Both base URLs come from StandIns that are already running. A 5-second heartbeat keeps the
    /// heartbeat-driven checks well inside Until's default 20-second limit, which allows about four
    /// beats.
    /// </summary>
    internal static Dictionary<string, string?> CloudOn(StandIn cloud, StandIn atk) => new()
    {
        ["Cloud:Enabled"] = "true",
        ["Cloud:BaseUrl"] = cloud.BaseUrl,
        ["Cloud:HeartbeatSeconds"] = "5",
        ["Atk:BaseUrl"] = atk.BaseUrl,
    };

    /// <summary>
    /// The loop calls done before each wait and checks the deadline only after a false result, so a
    /// condition that is already true returns at once. A timeout fails the test through Assert.True
    /// with "timed out". With the default 20 s and a 250 ms delay, that is roughly 80 polls.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(250))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>Both stand-ins and a fiscal till (past the product key), signed in as admin, linked to the cloud.</summary>
    private sealed class Linked : IAsyncDisposable
    {
        public required StandIn Cloud, Atk;
        public required AgentHost Host;
        public required HttpClient Client;
        /// <summary>
        /// Stays Guid.Empty when StartAsync runs with link false, until the test calls
        /// Flows.LinkDevice itself and stores the result here.
        /// </summary>
        public Guid Device;
        /// <summary>
        /// Resolved from the cloud StandIn on each access, so every read sees the records the agent
        /// has sent so far.
        /// </summary>
        public CloudStub.CloudStore Store => Cloud.Get<CloudStub.CloudStore>();

        /// <summary>
        /// Both StandIns must be up before the host, because CloudOn reads their base URLs.
        /// seedArticles gives the till a catalog that consent can push. With link false the till is
        /// fiscal and signed in but has no device id, which lets a test see the agent's refusal
        /// before linking.
        /// </summary>
        public static async Task<Linked> StartAsync(bool link = true)
        {
            var cloud = await StandIn.CloudAsync();
            var atk = await StandIn.AtkAsync();
            var host = Flows.FiscalHost(atk, CloudOn(cloud, atk));
            var client = await Flows.AdminAsync(host, seedArticles: true);
            var linked = new Linked { Cloud = cloud, Atk = atk, Host = host, Client = client };
            if (link) linked.Device = Flows.LinkDevice(host);
            return linked;
        }

        /// <summary>
        /// Disposes in reverse order of start: first the host, which makes the outgoing calls, then
        /// ATK, then the cloud.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Host.Dispose();
            await Atk.DisposeAsync();
            await Cloud.DisposeAsync();
        }
    }

    // ---- the licence server refuses ---------------------------------------------------------

    [Fact]
    public async Task Product_key_at_first_run_is_refused_by_the_licence_server()
    {
        // This test uses no Linked fixture and no FiscalHost, so the till has neither a redeemed
        // key nor a link.
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = new AgentHost(CloudOn(cloud, atk));
        var client = host.CreateClient();

        // The cloud StandIn answers this well-formed key with key_unknown, not with a format
        // error.
        var refused = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/first-run/product-key",
            new { productKey = "ABCDE-12345-FGHIJ-67890", label = "Arka 1" }), HttpStatusCode.BadRequest);
        Assert.Equal("key_unknown", refused.GetProperty("code").GetString());
        // A blank key and the token route are both refused with 400. Only the status is asserted
        // for these two calls.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/first-run/product-key", new { productKey = " " }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/onboarding/from-token", new { token = "t-1", label = "Arka 1" }), HttpStatusCode.BadRequest);

        // Without a redeemed key ATK onboarding stays shut.
        var verify = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/onboarding/verify",
            new { nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL }), HttpStatusCode.Forbidden);
        Assert.Equal("product_key_required", verify.GetProperty("code").GetString());
        // The status route confirms that none of the refused attempts left the till linked.
        Assert.False((await Flows.JsonAsync(await client.GetAsync("/api/onboarding/status"))).GetProperty("cloudLinked").GetBoolean());
    }

    [Fact]
    public async Task Licence_refresh_refused_by_the_licence_server_revokes_the_till()
    {
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = new AgentHost(CloudOn(cloud, atk));
        // A till linked earlier re-runs its setup (the code's path for a lost certificate).
        var keys = host.Services.GetRequiredService<IFiscalKeyStore>();
        keys.SaveMetadata(new PkiMetadata(810000001, 1, 1, 7, "Dyqani Test", "RKS", DateTimeOffset.UtcNow, "Test",
            CloudDeviceId: Guid.NewGuid(), CloudBusinessId: Guid.NewGuid(), CloudDeviceApiKey: "dk-test"));
        var client = host.CreateClient();
        var run = await Flows.FirstRunAsync(client);

        async Task<string> LicenceState() =>
            (await Flows.JsonAsync(await client.GetAsync("/api/status"))).GetProperty("license").GetProperty("state").GetString()!;
        // Unverified is the state right after setup, before any heartbeat answer comes back. The
        // poll that follows relies on the 5-second heartbeat set by CloudOn.
        Assert.Equal("Unverified", await LicenceState());
        // The heartbeat asks the licence server, which answers 401 license_invalid: revoked for good.
        await Until(async () => await LicenceState() == "Revoked");

        // A revoked licence blocks even an admin login with valid code and PIN. The 403 body
        // carries both the error code and the licence state.
        var login = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/auth/login",
            new { code = run.GetProperty("adminCode").GetString(), pin = Flows.AdminPin }), HttpStatusCode.Forbidden);
        Assert.Equal("license_blocked", login.GetProperty("error").GetString());
        Assert.Equal("Revoked", login.GetProperty("state").GetString());
        // A new key to reactivate with is refused too.
        var again = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/license/reactivate", new { productKey = "ABCDE-12345-FGHIJ-67890" }), HttpStatusCode.BadRequest);
        Assert.Equal("key_unknown", again.GetProperty("code").GetString());
        // The refused reactivation leaves the revoked state as it was.
        Assert.Equal("Revoked", await LicenceState());
    }

    // ---- behind the device link -------------------------------------------------------------

    [Fact]
    public async Task Coupons_and_catalog_go_up_with_consent_and_a_second_till_pulls_the_catalog()
    {
        await using var t = await Linked.StartAsync();
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100), ("Ujë", 50))), HttpStatusCode.Created);
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Çaj", 80))), HttpStatusCode.Created);
        // The device is linked, but before consent nothing is sent, so the cloud holds no coupons.
        Assert.Empty(t.Store.Coupons);

        // Consent sends what is pending at once; later sales go up with the heartbeat.
        await Flows.JsonAsync(await t.Client.PutAsJsonAsync("/api/cloud/consent", new { granted = true }));
        // Both earlier sales arrive during the consent PUT itself, so no polling is needed here.
        // The catalog upload is checked against the agent's own article count.
        Assert.Equal(2, t.Store.Coupons.Count);
        var articles = (await Flows.JsonAsync(await t.Client.GetAsync("/api/catalog/articles"))).GetArrayLength();
        Assert.Equal(articles, t.Store.Articles.Count);
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Lëng", 120))), HttpStatusCode.Created);
        // The third sale has no immediate trigger, so the test waits for the heartbeat to carry it
        // up.
        await Until(() => Task.FromResult(t.Store.Coupons.Count == 3));

        // A second till of the business, on the pulling side, takes the catalog from the cloud.
        using var second = Flows.FiscalHost(t.Atk, CloudOn(t.Cloud, t.Atk));
        // There is no seedArticles here, so any articles this till lists must come from the cloud.
        var client = await Flows.AdminAsync(second);
        Flows.LinkDevice(second, catalogRole: "Pull");
        // This fresh device has sent no coupons, so granting consent reports 0 deleted.
        Assert.Equal(0, (await Flows.JsonAsync(await client.PutAsJsonAsync("/api/cloud/consent", new { granted = true }))).GetProperty("deletedFromCloudCoupons").GetInt32());
        // By this point the second till lists as many articles as the first one uploaded.
        Assert.Equal(articles, (await Flows.JsonAsync(await client.GetAsync("/api/catalog/articles"))).GetArrayLength());
        // A manual sync reports the Pull role and pulls 0, because the catalog already matches the
        // cloud.
        var again = await Flows.JsonAsync(await client.PostAsync("/api/catalog/sync", null));
        Assert.Equal("Pull", again.GetProperty("role").GetString());
        Assert.Equal(0, again.GetProperty("pulled").GetInt32());
    }

    [Fact]
    public async Task Data_consent_is_given_and_withdrawn_at_the_cloud()
    {
        await using var t = await Linked.StartAsync(link: false);
        // Not linked yet: the agent refuses before asking the cloud.
        await Flows.JsonAsync(await t.Client.PutAsJsonAsync("/api/cloud/consent", new { granted = true }), HttpStatusCode.Conflict);
        // The cloud's consent map stays empty, so the refusal happened at the agent.
        Assert.Empty(t.Store.Consent);
        t.Device = Flows.LinkDevice(t.Host);

        // One sale before consent gives the later withdrawal something to delete.
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
        var given = await Flows.JsonAsync(await t.Client.PutAsJsonAsync("/api/cloud/consent", new { granted = true }));
        Assert.True(given.GetProperty("status").GetProperty("granted").GetBoolean());
        Assert.True(t.Store.Consent[t.Device]);

        // Withdrawing sets the device's cloud flag to false and deletes the one coupon uploaded at
        // grant time. The agent reports that count (1), and the store ends up empty.
        var withdrawn = await Flows.JsonAsync(await t.Client.PutAsJsonAsync("/api/cloud/consent", new { granted = false }));
        Assert.False(t.Store.Consent[t.Device]);
        Assert.Equal(1, withdrawn.GetProperty("deletedFromCloudCoupons").GetInt32());
        Assert.Empty(t.Store.Coupons);
        // The agent's own GET then reads granted false.
        Assert.False((await Flows.JsonAsync(await t.Client.GetAsync("/api/cloud/consent"))).GetProperty("granted").GetBoolean());
    }

    [Fact]
    public async Task Heartbeat_reports_the_till_to_the_cloud()
    {
        await using var t = await Linked.StartAsync();
        var sale = await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/coupons/sale", Flows.Sale(("Kafe", 100))), HttpStatusCode.Created);
        // The wait ends when the heartbeat entry for this device appears in the cloud store.
        await Until(() => Task.FromResult(t.Store.Devices.ContainsKey(t.Device)));
        // ToJsonString of the stored node must equal the coupon number text with no quotes, so the
        // heartbeat sends lastCouponNumber as a JSON number, not as a string.
        Assert.Equal(sale.GetProperty("couponNumber").GetString(), t.Store.Devices[t.Device]["lastCouponNumber"]!.ToJsonString());
        // The agent's status shows the cloud as reachable and reports the same device id that the
        // link returned.
        var cloud = (await Flows.JsonAsync(await t.Client.GetAsync("/api/status"))).GetProperty("cloud");
        Assert.True(cloud.GetProperty("reachable").GetBoolean());
        Assert.Equal(t.Device, cloud.GetProperty("deviceId").GetGuid());
    }

    [Fact]
    public async Task Notifications_come_from_the_cloud_and_are_marked_read_there()
    {
        await using var t = await Linked.StartAsync();
        // The lambda assigns this variable on every poll, so the inbox from the last, successful
        // poll is still available after Until returns.
        JsonElement inbox = default;
        // The inbox may start out empty, so it is polled until it holds at least one entry.
        await Until(async () =>
        {
            inbox = await Flows.JsonAsync(await t.Client.GetAsync("/api/cloud/notifications"));
            return inbox.GetProperty("notifications").GetArrayLength() > 0;
        });
        var id = inbox.GetProperty("notifications")[0].GetProperty("id").GetGuid();
        await Flows.JsonAsync(await t.Client.PostAsync($"/api/cloud/notifications/{id}/read", null));
        // Marking a notification read is passed on to the cloud, where that notification gets a
        // ReadAt value.
        Assert.NotNull(t.Store.Notifications[t.Device].Single(n => n.Id == id).ReadAt);
        // The list is empty afterwards, so read notifications are left out and the polled inbox
        // held only this one.
        Assert.Equal(0, (await Flows.JsonAsync(await t.Client.GetAsync("/api/cloud/notifications"))).GetProperty("notifications").GetArrayLength());
        // No update is published: the limited manifest is "nothing to install".
        await Flows.JsonAsync(await t.Client.GetAsync("/api/cloud/update-manifest"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Support_tickets_are_created_listed_read_and_answered_in_the_cloud()
    {
        await using var t = await Linked.StartAsync();
        // A request with an empty subject is refused. The final store count of 2 shows it never
        // reached the cloud.
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/support/tickets",
            new { clientId = Guid.NewGuid(), subject = "", message = "Printeri nuk punon." }), HttpStatusCode.BadRequest);
        // Each create carries a new clientId. The second create leaves out urgent and page, and it
        // still succeeds.
        var created = await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/support/tickets",
            new { clientId = Guid.NewGuid(), subject = "Printeri", message = "Printeri nuk shtyp kuponin.", urgent = true, page = "till" }),
            HttpStatusCode.Created);
        var id = created.GetProperty("ticket").GetProperty("id").GetGuid();
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/support/tickets",
            new { clientId = Guid.NewGuid(), subject = "Raporti Z", message = "Si e nxjerr raportin?" }), HttpStatusCode.Created);

        var list = await Flows.JsonAsync(await t.Client.GetAsync("/api/support/tickets"));
        // The list is not marked offline and holds both tickets created above.
        Assert.False(list.GetProperty("offline").GetBoolean());
        Assert.Equal(2, list.GetProperty("items").GetArrayLength());
        // A reply sent twice with its client id is kept once.
        var reply = new { message = "U rregullua, faleminderit.", clientId = Guid.NewGuid() };
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync($"/api/support/tickets/{id}/messages", reply));
        // Both posts reuse one clientId. After the second post the ticket holds two messages, the
        // opening message and the reply once, so the duplicate added nothing.
        Assert.Equal(2, (await Flows.JsonAsync(await t.Client.PostAsJsonAsync($"/api/support/tickets/{id}/messages", reply))).GetProperty("messages").GetArrayLength());
        var read = await Flows.JsonAsync(await t.Client.GetAsync($"/api/support/tickets/{id}"));
        Assert.Equal("Printeri", read.GetProperty("subject").GetString());
        // The cloud keeps tickets per device, and this device has exactly the two that were
        // created.
        Assert.Equal(2, t.Store.Tickets[t.Device].Count);
    }

    [Fact]
    public async Task Business_change_requests_go_to_the_cloud()
    {
        await using var t = await Linked.StartAsync();
        // An empty changes object with a blank note is refused.
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/setup/business/change-requests", new { changes = new { }, note = " " }), HttpStatusCode.BadRequest);
        var sent = await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/setup/business/change-requests",
            new { changes = new { address = "Rr. Nëna Terezë 5", phone = "044123456" }, note = "Adresa e re" }));
        // A new request comes back as pending.
        Assert.Equal("pending", sent.GetProperty("status").GetString());
        // A null note is accepted when changes are present.
        await Flows.JsonAsync(await t.Client.PostAsJsonAsync("/api/setup/business/change-requests", new { changes = new { city = "Prizren" }, note = (string?)null }));
        var list = await Flows.JsonAsync(await t.Client.GetAsync("/api/setup/business/change-requests"));
        Assert.Equal(2, list.GetArrayLength());
        // The list is in creation order, so index 0 is the first request, the address change.
        Assert.Equal("Rr. Nëna Terezë 5", list[0].GetProperty("changes").GetProperty("address").GetString());
    }

    [Fact]
    public async Task Partner_registry_is_looked_up_and_contributed_to_in_the_cloud()
    {
        await using var t = await Linked.StartAsync();
        // The registry routes sit behind the partners module, which the licence server never grants.
        var off = await Flows.JsonAsync(await t.Client.GetAsync("/api/partners/registry/810000002"), HttpStatusCode.NotFound);
        Assert.Equal("module_off", off.GetProperty("code").GetString());

        // With the HTTP route off, the test reaches the cloud registry through the service itself,
        // resolved in a scope of its own.
        using var scope = t.Host.Services.CreateScope();
        var registry = scope.ServiceProvider.GetRequiredService<PartnerRegistryService>();
        // An id not yet in the registry gives null, not an exception.
        Assert.Null(await registry.FindAsync("810000002"));
        // A five-digit id raises ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => registry.FindAsync("81000"));
        Assert.True(await registry.ContributeAsync(new ContributeRegistryRequest("810000002", "Blerësi SH.P.K.", "Blerësi", "SHPK",
            "601234567", "Rr. 1", "Prishtinë", "Prishtinë", "Aktiv", "arbk")));
        // A contribution with only id, name and source, and the rest null, is also accepted.
        Assert.True(await registry.ContributeAsync(new ContributeRegistryRequest("810000003", "Furnitori", null, null, null, null, null, null, null, "manual")));
        // Spaces around the id are trimmed before the lookup, so the padded id finds the first
        // contribution.
        var found = await registry.FindAsync(" 810000002 ");
        Assert.Equal("Blerësi SH.P.K.", found!.Name);
        // Two contributions make two registry entries at the cloud.
        Assert.Equal(2, t.Store.Registry.Count);
    }

    [Fact]
    public async Task Article_fields_are_pulled_from_the_cloud_and_searchable_ones_find_their_article()
    {
        await using var t = await Linked.StartAsync();
        // The first sync takes the field definitions from the cloud and reports updated.
        Assert.True((await Flows.JsonAsync(await t.Client.PostAsync("/api/catalog/fields/sync", null))).GetProperty("updated").GetBoolean());
        // The same version again changes nothing.
        Assert.False((await Flows.JsonAsync(await t.Client.PostAsync("/api/catalog/fields/sync", null))).GetProperty("updated").GetBoolean());
        var fields = (await Flows.JsonAsync(await t.Client.GetAsync("/api/catalog/fields"))).GetProperty("fields");
        // Only the keys are compared, in the order the agent returns them.
        Assert.Equal(["brand", "volume"], fields.EnumerateArray().Select(f => f.GetProperty("key").GetString()));

        // "brand" is searchable and "volume" is not: the article search finds the first value only.
        var article = (await Flows.JsonAsync(await t.Client.GetAsync("/api/catalog/articles")))[0].GetProperty("id").GetGuid();
        // brand is sent as text and volume as a number, both on the first listed article.
        await Flows.JsonAsync(await t.Client.PutAsJsonAsync($"/api/catalog/articles/{article}/fields", new { values = new { brand = "Jehona", volume = 4321 } }));
        // Sends the query in q and returns the ids of the matching articles.
        async Task<IEnumerable<Guid>> Search(string q) =>
            (await Flows.JsonAsync(await t.Client.GetAsync($"/api/catalog/articles?q={q}"))).EnumerateArray().Select(a => a.GetProperty("id").GetGuid());
        Assert.Equal([article], await Search("Jehona"));
        // The article holds 4321 as its volume, but searching for it does not find the article.
        Assert.DoesNotContain(article, await Search("4321"));
    }
}

/// <summary>The error reports wait for the sender's first round (30 s), so they run beside the rest.</summary>
public sealed class CloudDiagnosticsTests
{
    [Fact]
    public async Task Security_events_and_error_reports_are_uploaded_to_the_cloud()
    {
        // Builds its own host instead of using Linked, with no seeded articles.
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, CloudTests.CloudOn(cloud, atk));
        var client = await Flows.AdminAsync(host);
        // The link is made before the failed login, so the security event carries this device's
        // id, which the assertion below filters on.
        var device = Flows.LinkDevice(host);

        // A wrong PIN on the vendor's system account is a security event.
        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { code = "00", pin = "0000" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // An empty message is refused. Valid reports get 202 Accepted and are uploaded later by
        // the background sender.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/diagnostics/client-errors", new { message = "" })).StatusCode);
        foreach (var message in new[] { "Kuponi nuk u shtyp", "Ekrani ngeci" })
            Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync("/api/diagnostics/client-errors",
                new { message, kind = "screen", screen = "till", stack = "at till.js:1" })).StatusCode);

        var store = cloud.Get<CloudStub.CloudStore>();
        // The loop allows 50 s, more than the sender's first 30 s round. On timeout, the failure
        // message shows both counts.
        for (var end = DateTime.UtcNow.AddSeconds(50); store.Errors.Count < 2 || store.SecurityEvents.IsEmpty; await Task.Delay(500))
            Assert.True(DateTime.UtcNow < end, $"errors {store.Errors.Count}, security events {store.SecurityEvents.Count}");
        Assert.Equal("SystemLoginFailed", store.SecurityEvents.Single(e => e.Device == device).Item["kind"]!.GetValue<string>());
        // Only reports from this device with source pos are compared, and they must appear in the
        // order they were sent.
        Assert.Equal(["Kuponi nuk u shtyp", "Ekrani ngeci"], store.Errors.Where(e => e.Device == device && e.Item["source"]!.GetValue<string>() == "pos").Select(e => e.Item["message"]!.GetValue<string>()));
    }
}
