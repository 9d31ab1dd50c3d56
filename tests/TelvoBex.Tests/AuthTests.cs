/*
 * Drives operator authentication over HTTP against an in-process host. Each test builds its own
 * AgentHost and brings the till to a ready state through SetupByHand or Flows. It then checks
 * status codes and JSON bodies from the /api/auth endpoints. The three tests cover the sign-in and
 * own-account cycle, the lockout after repeated wrong PINs, and a licence answer that comes before
 * any PIN comparison.
 */
using System.Net;
using System.Net.Http.Json;

namespace TelvoBex.Tests;

/// <summary>Operator sign-in, own account, lockout and the licence gate.</summary>
public sealed class AuthTests
{
    [Fact]
    public async Task Operator_signs_in_reads_and_changes_own_account_and_signs_out()
    {
        using var host = new AgentHost();
        var client = host.CreateClient();
        await SetupByHand.ReadyAsync(client);

        // A guessed PIN is refused with 401 first, so the later success shows that the setup PIN
        // opens code 01, not just any PIN.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/auth/login", new { code = "01", pin = "0000" }), HttpStatusCode.Unauthorized);
        var login = await Flows.SignInAsync(client, "01", SetupByHand.AdminPin);
        // The PIN set during setup is flagged for change at first sign-in, and the session then
        // reads back as an Admin.
        Assert.True(login.GetProperty("operator").GetProperty("mustChangePin").GetBoolean());
        var me = await Flows.JsonAsync(await client.GetAsync("/api/auth/me"), HttpStatusCode.OK);
        Assert.Equal("Admin", me.GetProperty("operator").GetProperty("role").GetString());

        // change-pin checks the current PIN first. A wrong one gives 400 with this exact message,
        // and the next call with the real PIN still succeeds and clears the flag.
        var wrong = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/auth/change-pin", new { currentPin = "0000", newPin = "5555" }), HttpStatusCode.BadRequest);
        Assert.Equal("Current PIN is incorrect.", wrong.GetProperty("error").GetString());
        var changed = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/auth/change-pin", new { currentPin = SetupByHand.AdminPin, newPin = "5555" }), HttpStatusCode.OK);
        Assert.False(changed.GetProperty("operator").GetProperty("mustChangePin").GetBoolean());

        // A name made only of whitespace is a 400. The valid call sets both the full name and the
        // shorter display name.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/auth/change-name", new { name = " " }), HttpStatusCode.BadRequest);
        var renamed = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/auth/change-name", new { name = "Arben Krasniqi", displayName = "Beni" }), HttpStatusCode.OK);
        Assert.Equal("Beni", renamed.GetProperty("operator").GetProperty("displayName").GetString());
        var permissions = await Flows.JsonAsync(await client.GetAsync("/api/auth/permissions"), HttpStatusCode.OK);
        // An Admin has nothing denied, so the list is empty.
        Assert.Equal(0, permissions.GetProperty("denied").GetArrayLength());

        // After logout the session no longer authorises /me. Signing in again with the new PIN and
        // reading the new name shows that both changes were stored, not just kept in the old
        // session.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/me")).StatusCode);
        var again = await Flows.SignInAsync(client, "01", "5555");
        Assert.Equal("Arben Krasniqi", again.GetProperty("operator").GetProperty("name").GetString());
    }

    [Fact]
    public async Task Repeated_wrong_pins_lock_the_code_with_429_and_retry_after()
    {
        using var host = new AgentHost();
        var client = host.CreateClient();
        await SetupByHand.ReadyAsync(client);

        // Five wrong PINs in a row each get 401. The sixth attempt uses the correct PIN and still
        // gets 429, so the lock is checked before the PIN.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { code = "01", pin = "9999" })).StatusCode);
        var locked = await client.PostAsJsonAsync("/api/auth/login", new { code = "01", pin = SetupByHand.AdminPin });
        Assert.Equal(HttpStatusCode.TooManyRequests, locked.StatusCode);
        // The lockout tells the client how long to wait through a positive Retry-After delta.
        Assert.True(locked.Headers.RetryAfter?.Delta > TimeSpan.Zero);
    }

    [Fact]
    public async Task A_blocked_licence_refuses_sign_in_before_the_pin_is_checked()
    {
        // The folders live under a root of their own so that they outlast the first host and the
        // second host can open them. The finally block removes the root because neither host owns
        // it.
        var root = Directory.CreateTempSubdirectory("telvobex-licence-").FullName;
        try
        {
            var folders = new Dictionary<string, string?>
            {
                ["TelvoBex:DataDirectory"] = Path.Combine(root, "data"),
                ["TelvoBex:MachineKeyDirectory"] = Path.Combine(root, "keys"),
                ["TelvoBex:ProfilesRoot"] = Path.Combine(root, "profiles"),
            };
            await using var atk = await StandIn.AtkAsync();
            // The first host finishes the first run and is disposed when this using statement
            // ends, so its data is on disk before the second host starts on the same folders.
            using (var first = Flows.FiscalHost(atk, folders))
                await Flows.FirstRunAsync(first.CreateClient());

            // The same till started as shipped: a certificate, but no cloud link behind it.
            using var host = new AgentHost(new Dictionary<string, string?>(folders) { ["Atk:BaseUrl"] = atk.BaseUrl });
            var client = host.CreateClient();
            // The setup PIN and a wrong one get the same 403 with license_blocked and state
            // Unverified, which shows that the PIN is never compared while the licence is blocked.
            foreach (var pin in new[] { Flows.AdminPin, "0000" })
            {
                var refused = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/auth/login", new { code = "01", pin }), HttpStatusCode.Forbidden);
                Assert.Equal("license_blocked", refused.GetProperty("error").GetString());
                Assert.Equal("Unverified", refused.GetProperty("state").GetString());
            }
            // The block also covers reads such as /me, not only sign-in.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/auth/me")).StatusCode);
        }
        finally
        {
            try { Directory.Delete(root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
