using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Licensing;
using TelvoBex.Features.Modules;

namespace TelvoBex.Tests;

/// <summary>The steps most jobs begin with: a fiscal first run against the ATK stand-in, and a sign-in.</summary>
public static class Flows
{
    public const string AdminPin = "4321";
    public const string CashierPin = "1234";

    /// <summary>Behind the product-key check: the test's own host registers the code's seam as not required.</summary>
    public static void WithoutProductKey(IServiceCollection services) =>
        services.AddSingleton<IProductKeyPolicy>(new ProductKeyPolicy(false));

    /// <summary>Behind the module check: the test's own host registers a grant source that turns on the given modules.</summary>
    public static Action<IServiceCollection> WithModules(params string[] keys) =>
        services => services.AddSingleton<IModuleGrantSource>(new TestGrant(keys));

    sealed class TestGrant(string[] keys) : IModuleGrantSource
    {
        public Task<ModuleGrant?> GetAsync(CancellationToken ct = default) =>
            Task.FromResult<ModuleGrant?>(new ModuleGrant("Test", keys, DateTimeOffset.UtcNow));
    }

    /// <summary>An agent host pointed at the ATK stand-in, past the product-key check.</summary>
    public static AgentHost FiscalHost(StandIn atk, IDictionary<string, string?>? settings = null, Action<IServiceCollection>? services = null)
    {
        var all = new Dictionary<string, string?> { ["Atk:BaseUrl"] = atk.BaseUrl };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) all[key] = value;
        return new AgentHost(all, s => { WithoutProductKey(s); services?.Invoke(s); });
    }

    /// <summary>POST /api/setup/first-run for the stand-in's first taxpayer; returns the response body.</summary>
    public static async Task<JsonElement> FirstRunAsync(HttpClient client, bool seedArticles = false)
    {
        var response = await client.PostAsJsonAsync("/api/setup/first-run", new
        {
            nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL,
            adminPin = AdminPin, operatorPin = CashierPin, seedArticles,
        });
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"first run: {(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>POST /api/auth/login and set the bearer token on the client.</summary>
    public static async Task<JsonElement> SignInAsync(HttpClient client, string code, string pin)
    {
        var response = await client.PostAsJsonAsync("/api/auth/login", new { code, pin });
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"login {code}: {(int)response.StatusCode} {body}");
        var json = JsonDocument.Parse(body).RootElement.Clone();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", json.GetProperty("token").GetString());
        return json;
    }

    /// <summary>A fiscal first run, then a sign-in as the admin ("01") on a new client.</summary>
    public static async Task<HttpClient> AdminAsync(AgentHost host, bool seedArticles = false)
    {
        var client = host.CreateClient();
        var run = await FirstRunAsync(client, seedArticles);
        await SignInAsync(client, run.GetProperty("adminCode").GetString()!, AdminPin);
        return client;
    }
}
