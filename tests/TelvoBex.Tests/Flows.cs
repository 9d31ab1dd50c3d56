using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Application.Licensing;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Tests;

/// <summary>
/// The steps most jobs begin with (a fiscal first run against the ATK stand-in, and a sign-in) and the
/// small helpers the test files share.
/// </summary>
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

    /// <summary>Settings that turn the cloud on against the cloud stand-in.</summary>
    public static Dictionary<string, string?> WithCloud(StandIn cloud) =>
        new() { ["Cloud:Enabled"] = "true", ["Cloud:BaseUrl"] = cloud.BaseUrl };

    /// <summary>An agent host pointed at the ATK stand-in, past the product-key check.</summary>
    public static AgentHost FiscalHost(StandIn atk, IDictionary<string, string?>? settings = null, Action<IServiceCollection>? services = null)
    {
        var all = new Dictionary<string, string?> { ["Atk:BaseUrl"] = atk.BaseUrl };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) all[key] = value;
        return new AgentHost(all, s => { WithoutProductKey(s); services?.Invoke(s); });
    }

    /// <summary>The first-run fields of a VAT payer (so letters D 8% and E 18% are allowed).</summary>
    public static IReadOnlyDictionary<string, object?> VatPayer { get; } =
        new Dictionary<string, object?> { ["isVatPayer"] = true, ["vatNumber"] = "330000001" };

    /// <summary>
    /// POST /api/setup/first-run for the stand-in's first taxpayer, with any <paramref name="extra"/> fields
    /// (e.g. <see cref="VatPayer"/>, supportPin, atkPin); returns the response body.
    /// </summary>
    public static async Task<JsonElement> FirstRunAsync(HttpClient client, bool seedArticles = false, IReadOnlyDictionary<string, object?>? extra = null)
    {
        var fields = new Dictionary<string, object?>
        {
            ["nui"] = 810000001UL, ["fiscalizationNo"] = "FN-810000001", ["branchId"] = 1UL, ["posId"] = 1UL, ["applicationId"] = 7UL,
            ["adminPin"] = AdminPin, ["operatorPin"] = CashierPin, ["seedArticles"] = seedArticles,
        };
        foreach (var (key, value) in extra ?? new Dictionary<string, object?>()) fields[key] = value;
        var response = await client.PostAsJsonAsync("/api/setup/first-run", fields);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"first run: {(int)response.StatusCode} {body}");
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
    public static async Task<HttpClient> AdminAsync(AgentHost host, bool seedArticles = false, IReadOnlyDictionary<string, object?>? extra = null)
    {
        var client = host.CreateClient();
        var run = await FirstRunAsync(client, seedArticles, extra);
        await SignInAsync(client, run.GetProperty("adminCode").GetString()!, AdminPin);
        return client;
    }

    /// <summary>Asserts the status code and returns the JSON body (default when the body is empty).</summary>
    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected,
            $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri?.PathAndQuery}: {(int)response.StatusCode} {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>A loopback port that was free a moment ago (its listener is stopped again).</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A cash sale of one piece of each named line (unit prices in 10⁻⁴ EUR), paid in full.</summary>
    public static object Sale(params (string Name, long Price)[] lines) => new
    {
        lines = lines.Select(l => new { name = l.Name, unitPriceMinor = l.Price, quantity = 1, vatLetter = "C", unitCode = "copë" }).ToArray(),
        payments = new[] { new { method = "Cash", amountMinor = (long?)null } },
    };

    /// <summary>The business every device link of the tests belongs to, so two linked tills share it.</summary>
    public static readonly Guid CloudBusiness = Guid.NewGuid();

    /// <summary>
    /// The device link as the code stores it after a redeemed key (the licence server here never
    /// gives one): the cloud ids, the catalog role and the device key in the PKI metadata, through
    /// the agent's own key store. No licence, no module grant. Returns the device id.
    /// </summary>
    public static Guid LinkDevice(AgentHost host, string? catalogRole = null)
    {
        var keys = host.Services.GetRequiredService<IFiscalKeyStore>();
        var device = Guid.NewGuid();
        keys.SaveMetadata(keys.ReadMetadata() with
        {
            CloudDeviceId = device, CloudBusinessId = CloudBusiness, CloudDeviceApiKey = "dk-" + device, CloudCatalogRole = catalogRole,
            CloudDataConsent = false,
        });
        return device;
    }

    /// <summary>One cash sale of two lines, as the till sends it (unit prices in 10⁻⁴ EUR).</summary>
    public static async Task<JsonElement> SellAsync(HttpClient client, HttpStatusCode expected = HttpStatusCode.Created) =>
        await JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", new
        {
            lines = new object[]
            {
                new { name = "Bukë", unitPriceMinor = 5000L, quantity = 2f, vatLetter = "C" },
                new { name = "Qumësht", unitPriceMinor = 12000L, quantity = 1f, vatLetter = "C" },
            },
        }), expected);
}

/// <summary>A till made ready by hand, with no product key: the setup routes are open until it is ready.</summary>
internal static class SetupByHand
{
    public const string AdminPin = Flows.AdminPin;

    public static object Business(string name = "Dyqani Test", string city = "Prishtinë") => new
    {
        nui = 810000001UL, name, vatNumber = "", address = "Rr. Nëna Terezë 1", city, phone = "044111222",
    };

    /// <summary>Business, branch 1, POS 1 and the Admin "01" (PIN <see cref="AdminPin"/>); returns the business id.</summary>
    public static async Task<string> ReadyAsync(HttpClient client)
    {
        var business = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/setup/business", Business()), HttpStatusCode.OK);
        var businessId = business.GetProperty("id").GetString()!;
        var branch = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/branches",
            new { businessId, atkBranchId = 1, name = "Qendra", address = "Rr. 1", city = "Prishtinë" }), HttpStatusCode.Created);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/pos-devices",
            new { branchId = branch.GetProperty("id").GetString(), atkPosId = 1, applicationId = 7, label = "Arka 1" }), HttpStatusCode.Created);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/operators",
            new { businessId, code = "01", name = "Admin", pin = AdminPin, role = "Admin" }), HttpStatusCode.Created);
        return businessId;
    }
}
