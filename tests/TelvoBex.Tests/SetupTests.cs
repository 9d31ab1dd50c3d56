/*
 * Integration tests for the setup API. They cover the first run with and without a product key,
 * setup by hand, the business logo and icon, branches and POS devices, operators, till settings
 * and permissions, local profiles, the recovery key and business change requests. Each test starts
 * its own AgentHost and brings the till to ready through SetupByHand.ReadyAsync or
 * Flows.FirstRunAsync before signing in, because the order matters: setup writes are open while
 * the till is not ready and need an Admin session once it is. Helpers at the top read error
 * messages, build PNG images with SkiaSharp and look up operator ids by code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;
using TelvoBex.Domain;

namespace TelvoBex.Tests;

/// <summary>First-run setup, the business's own data, operators, till settings, local profiles, recovery.</summary>
public sealed class SetupTests
{
    /// <summary>
    /// Reads the "error" string of a response body; GetProperty throws KeyNotFoundException when
    /// the body has no such field.
    /// </summary>
    private static string Error(JsonElement body) => body.GetProperty("error").GetString()!;

    /// <summary>
    /// Builds a white PNG of the given size with a dark red rectangle of half the width and height
    /// at a quarter offset, and returns it as bare base64. For 1200×300 the rectangle is 600×150 at
    /// (300, 75). Callers add a data-URL prefix themselves where they want one.
    /// </summary>
    private static string Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        // The canvas is scoped so that drawing ends before the bitmap is encoded.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(width / 4, height / 4, width / 2, height / 2, new SKPaint { Color = SKColors.DarkRed });
        }
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(data.ToArray());
    }

    /// <summary>
    /// Single throws when no operator or more than one operator has the code, so a missing or
    /// duplicated code fails the test at this point.
    /// </summary>
    private static async Task<string> OperatorId(HttpClient client, string code)
    {
        var list = await Flows.JsonAsync(await client.GetAsync("/api/setup/operators"), HttpStatusCode.OK);
        return list.EnumerateArray().Single(o => o.GetProperty("code").GetString() == code).GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task First_run_without_a_key_is_refused_then_setup_by_hand_makes_the_till_ready()
    {
        await using var cloud = await StandIn.CloudAsync();
        using var host = new AgentHost(Flows.WithCloud(cloud));
        var client = host.CreateClient();

        // A new host is not ready, and onboarding reports that a product key is required.
        var summary = await Flows.JsonAsync(await client.GetAsync("/api/setup/summary"), HttpStatusCode.OK);
        Assert.False(summary.GetProperty("isReady").GetBoolean());
        var defaults = await Flows.JsonAsync(await client.GetAsync("/api/setup/first-run/defaults"), HttpStatusCode.OK);
        Assert.Equal("Test", defaults.GetProperty("atkEnvironment").GetString());
        var status = await Flows.JsonAsync(await client.GetAsync("/api/onboarding/status"), HttpStatusCode.OK);
        Assert.True(status.GetProperty("productKeyRequired").GetBoolean());
        Assert.False(status.GetProperty("isOnboarded").GetBoolean());

        // The product-key path goes to the cloud, which refuses the key; a plain first run stops at the key check.
        var blank = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/first-run/product-key", new { productKey = " " }), HttpStatusCode.BadRequest);
        // A key made only of whitespace is refused with 400.
        Assert.Equal("Shkruani çelësin e produktit.", Error(blank));
        // The cloud refuses this well-formed key, and its refusal code is passed through in the
        // body.
        var refused = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/first-run/product-key", new { productKey = "ABCDE-12345-FGHIJ-67890" }), HttpStatusCode.BadRequest);
        Assert.Equal("key_unknown", refused.GetProperty("code").GetString());
        var noKey = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/first-run", new
        {
            nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL, adminPin = "4321", operatorPin = "1234",
        }), HttpStatusCode.Conflict);
        // Comparing with the Message of a new ProductKeyRequiredException ties the check to the
        // exception's own text.
        Assert.Equal(new TelvoBex.Application.Licensing.ProductKeyRequiredException().Message, Error(noKey));

        // By hand: each step is open while the till is not ready.
        var noCity = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/setup/business", SetupByHand.Business(city: "")), HttpStatusCode.BadRequest);
        Assert.Equal("City is required.", Error(noCity));
        // ReadyAsync returns the business id, which the operator write below needs.
        var businessId = await SetupByHand.ReadyAsync(client);
        summary = await Flows.JsonAsync(await client.GetAsync("/api/setup/summary"), HttpStatusCode.OK);
        Assert.True(summary.GetProperty("isReady").GetBoolean());
        // Setup by hand leaves one operator.
        Assert.Equal(1, summary.GetProperty("operatorCount").GetInt32());

        // Once ready, the same writes need an Admin session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/setup/operators",
            new { businessId, code = "02", name = "Kasier", pin = "1234", role = "Cashier" })).StatusCode);
        await Flows.SignInAsync(client, "01", SetupByHand.AdminPin);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/operators",
            new { businessId, code = "02", name = "Kasier", pin = "1234", role = "Cashier" }), HttpStatusCode.Created);
    }

    [Fact]
    public async Task Fiscal_first_run_behind_the_product_key_creates_the_till_and_its_operators()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = host.CreateClient();

        // seedArticles: true fills the demo catalogue that the article check at the end relies on.
        var run = await Flows.FirstRunAsync(client, seedArticles: true);
        Assert.Equal("01", run.GetProperty("adminCode").GetString());
        Assert.Equal("02", run.GetProperty("operatorCode").GetString());
        Assert.False(string.IsNullOrWhiteSpace(run.GetProperty("recoveryKey").GetString()));

        var summary = await Flows.JsonAsync(await client.GetAsync("/api/setup/summary"), HttpStatusCode.OK);
        Assert.True(summary.GetProperty("isReady").GetBoolean());
        Assert.Equal(810000001UL, summary.GetProperty("business").GetProperty("nui").GetUInt64());
        var operators = await Flows.JsonAsync(await client.GetAsync("/api/setup/operators"), HttpStatusCode.OK);
        // The first run creates four operators, including "00" and "ATK". Ordinal sorting puts
        // digits before letters, which gives this order no matter how the API orders them.
        Assert.Equal(["00", "01", "02", "ATK"], operators.EnumerateArray().Select(o => o.GetProperty("code").GetString()).Order(StringComparer.Ordinal));
        Assert.True((await Flows.JsonAsync(await client.GetAsync("/api/onboarding/status"), HttpStatusCode.OK)).GetProperty("isOnboarded").GetBoolean());

        var again = await client.PostAsJsonAsync("/api/setup/first-run", new
        {
            nui = 810000001UL, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL, adminPin = "4321", operatorPin = "1234",
        });
        // A second first run on a ready till answers 409.
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        await Flows.SignInAsync(client, "02", Flows.CashierPin);
        var articles = await Flows.JsonAsync(await client.GetAsync("/api/catalog/articles"), HttpStatusCode.OK);
        Assert.True(articles.GetArrayLength() > 1, "the demo catalogue is seeded");
    }

    /// <summary>
    /// Each row must fail with 400. Row one has a PIN of 2 characters against a minimum of 4, and
    /// row two has a zero NUI. Row three is a VAT payer with no VAT number, whose null error means
    /// the expected message comes from VatLetterRules.VatNumberRequiredMessage().
    /// </summary>
    [Theory]
    [InlineData(810000001UL, "12", false, "OperatorPin must be at least 4 characters.")]
    [InlineData(0UL, "1234", false, "NUI is required.")]
    [InlineData(810000001UL, "1234", true, null)]
    public async Task First_run_checks_its_input_before_calling_atk(ulong nui, string operatorPin, bool isVatPayer, string? error)
    {
        // A plain host with no ATK configured, so any answer here comes from input checks alone.
        using var host = new AgentHost();
        var response = await Flows.JsonAsync(await host.CreateClient().PostAsJsonAsync("/api/setup/first-run", new
        {
            nui, fiscalizationNo = "FN-810000001", branchId = 1UL, posId = 1UL, applicationId = 7UL, adminPin = "4321", operatorPin, isVatPayer,
        }), HttpStatusCode.BadRequest);
        Assert.Equal(error ?? VatLetterRules.VatNumberRequiredMessage(), Error(response));
    }

    [Fact]
    public async Task Business_profile_logo_icon_branches_and_pos_devices()
    {
        using var host = new AgentHost();
        var client = host.CreateClient();
        var businessId = await SetupByHand.ReadyAsync(client);
        // Once the till is ready, even reading the business needs a session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/setup/business")).StatusCode);
        await Flows.SignInAsync(client, "01", SetupByHand.AdminPin);

        // The business card itself is the vendor's (Administrator "00") once the till is ready.
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/setup/business", SetupByHand.Business("Emër tjetër")), HttpStatusCode.Forbidden);

        // A base64 payload that is not a PNG or JPEG image is refused with 400.
        var bad = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/setup/business/logo", new { imageBase64 = "bm90IGFuIGltYWdl" }), HttpStatusCode.BadRequest);
        Assert.Equal("Formati duhet të jetë PNG ose JPEG.", Error(bad));
        // For this 1200×300 input the stored logo comes back as 800×200. The 4:1 ratio is kept,
        // and the data-URL prefix is accepted.
        var withLogo = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/setup/business/logo", new { imageBase64 = "data:image/png;base64," + Png(1200, 300) }), HttpStatusCode.OK);
        Assert.True(withLogo.GetProperty("hasLogo").GetBoolean());
        using (var logo = SKBitmap.Decode(await client.GetByteArrayAsync("/api/setup/business/logo")))
            Assert.Equal((800, 200), (logo.Width, logo.Height));

        // An empty image payload is refused with 400.
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/setup/business/icon", new { imageBase64 = "" }), HttpStatusCode.BadRequest);
        // The 300×120 image, sent without a prefix, is stored as a 256×256 square. Its URL carries
        // a ?v= query.
        var icon = await Flows.JsonAsync(await client.PutAsJsonAsync("/api/setup/business/icon", new { imageBase64 = Png(300, 120) }), HttpStatusCode.OK);
        Assert.StartsWith("/api/setup/business/icon?v=", icon.GetProperty("iconUrl").GetString());
        using (var square = SKBitmap.Decode(await client.GetByteArrayAsync("/api/setup/business/icon")))
            Assert.Equal((256, 256), (square.Width, square.Height));
        var business = await Flows.JsonAsync(await client.GetAsync("/api/setup/business"), HttpStatusCode.OK);
        Assert.NotNull(business.GetProperty("iconUrl").GetString());

        // After both deletes, reading either image answers 404.
        await Flows.JsonAsync(await client.DeleteAsync("/api/setup/business/logo"), HttpStatusCode.OK);
        await Flows.JsonAsync(await client.DeleteAsync("/api/setup/business/icon"), HttpStatusCode.OK);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/setup/business/logo")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/setup/business/icon")).StatusCode);

        // A second branch without address or city, a duplicate ATK branch number, an edit.
        var second = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/branches", new { businessId, atkBranchId = 2, name = "Dega Pejë" }), HttpStatusCode.Created);
        // A second branch with the same atkBranchId 2 answers 409.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/branches", new { businessId, atkBranchId = 2, name = "Dyfish" }), HttpStatusCode.Conflict);
        var branchId = second.GetProperty("id").GetString();
        var edited = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/setup/branches/{branchId}",
            new { businessId, atkBranchId = 2, name = "Dega Pejë", address = "Rr. Mbretëresha Teutë", city = "Pejë", phone = "039" }), HttpStatusCode.OK);
        Assert.Equal("Pejë", edited.GetProperty("city").GetString());
        // Editing a branch id that does not exist answers 404.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/setup/branches/{Guid.NewGuid()}", new { businessId, atkBranchId = 2, name = "x" }), HttpStatusCode.NotFound);

        // atkPosId 0 is refused with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/pos-devices", new { branchId, atkPosId = 0, label = "x" }), HttpStatusCode.BadRequest);
        // An empty label gets the default "POS-1". The identifier "2-810000001-3" is made of ATK
        // branch 2, the NUI 810000001 and POS 3, joined by hyphens.
        var pos = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/pos-devices", new { branchId, atkPosId = 3, label = "" }), HttpStatusCode.Created);
        Assert.Equal(("POS-1", "2-810000001-3"), (pos.GetProperty("label").GetString(), pos.GetProperty("telradorIdentifier").GetString()));
        // The edit turns the device off, and the response shows isActive false.
        var posEdited = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/setup/pos-devices/{pos.GetProperty("id").GetString()}",
            new { branchId, atkPosId = 3, applicationId = 9, label = "Arka Pejë", isActive = false }), HttpStatusCode.OK);
        Assert.False(posEdited.GetProperty("isActive").GetBoolean());
        var devices = await Flows.JsonAsync(await client.GetAsync("/api/setup/pos-devices"), HttpStatusCode.OK);
        // Only one device was added in this test, so the count of 2 includes one that already
        // existed. The same holds for the two branches.
        Assert.Equal(2, devices.GetArrayLength());
        Assert.Equal(2, (await Flows.JsonAsync(await client.GetAsync("/api/setup/branches"), HttpStatusCode.OK)).GetArrayLength());
    }

    [Fact]
    public async Task Admin_creates_edits_resets_deactivates_and_deletes_operators()
    {
        using var host = new AgentHost();
        var admin = host.CreateClient();
        var businessId = await SetupByHand.ReadyAsync(admin);
        await Flows.SignInAsync(admin, "01", SetupByHand.AdminPin);

        await Flows.JsonAsync(await admin.PostAsJsonAsync("/api/setup/operators", new { businessId, code = "02", name = "Kasier", pin = "1234", role = "Cashier" }), HttpStatusCode.Created);
        await Flows.JsonAsync(await admin.PostAsJsonAsync("/api/setup/operators", new { businessId, code = "03", name = "Menaxher", pin = "1234", role = "Manager" }), HttpStatusCode.Created);
        // An unknown role name is refused with 400.
        Assert.Equal("Role is invalid.", Error(await Flows.JsonAsync(await admin.PostAsJsonAsync("/api/setup/operators",
            new { businessId, code = "04", name = "X", pin = "1234", role = "Pilot" }), HttpStatusCode.BadRequest)));
        // Code "02" is already taken, so the request answers 409 even without a role.
        await Flows.JsonAsync(await admin.PostAsJsonAsync("/api/setup/operators", new { businessId, code = "02", name = "Dyfish", pin = "1234" }), HttpStatusCode.Conflict);
        // An Admin may not create an Administrator and gets 403.
        await Flows.JsonAsync(await admin.PostAsJsonAsync("/api/setup/operators", new { businessId, code = "05", name = "X", pin = "1234", role = "Administrator" }), HttpStatusCode.Forbidden);

        // Rename and reset the cashier's PIN; the new PIN signs in and must be changed.
        var cashierId = await OperatorId(admin, "02");
        var reset = await Flows.JsonAsync(await admin.PutAsJsonAsync($"/api/setup/operators/{cashierId}",
            new { businessId, code = "02", name = "Kasier Një", pin = "7777", role = "Cashier" }), HttpStatusCode.OK);
        // Setting a new PIN marks the operator as having to change it.
        Assert.True(reset.GetProperty("mustChangePin").GetBoolean());
        var cashier = host.CreateClient();
        var signedIn = await Flows.SignInAsync(cashier, "02", "7777");
        Assert.Equal("Kasier Një", signedIn.GetProperty("operator").GetProperty("name").GetString());
        // A cashier may not edit even their own record and gets 403.
        await Flows.JsonAsync(await cashier.PutAsJsonAsync($"/api/setup/operators/{cashierId}", new { businessId, code = "02", name = "Unë", pin = "", role = "Cashier" }), HttpStatusCode.Forbidden);

        // Deactivated: no more sign-in.
        var managerId = await OperatorId(admin, "03");
        await Flows.JsonAsync(await admin.PutAsJsonAsync($"/api/setup/operators/{managerId}",
            new { businessId, code = "03", name = "Menaxher", pin = "", role = "Manager", isActive = false }), HttpStatusCode.OK);
        // Deactivating the manager makes the old PIN "1234" fail with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().PostAsJsonAsync("/api/auth/login", new { code = "03", pin = "1234" })).StatusCode);

        // Only the vendor touches an Admin; a cashier with no coupons is deleted outright and loses the session.
        await Flows.JsonAsync(await admin.DeleteAsync($"/api/setup/operators/{await OperatorId(admin, "01")}"), HttpStatusCode.Forbidden);
        var deleted = await Flows.JsonAsync(await admin.DeleteAsync($"/api/setup/operators/{cashierId}"), HttpStatusCode.OK);
        Assert.True(deleted.GetProperty("deleted").GetBoolean());
        // The deleted cashier's existing session answers 401 from then on.
        Assert.Equal(HttpStatusCode.Unauthorized, (await cashier.GetAsync("/api/auth/me")).StatusCode);
        // A second delete of the same id answers 404.
        await Flows.JsonAsync(await admin.DeleteAsync($"/api/setup/operators/{cashierId}"), HttpStatusCode.NotFound);
        // This order is the API's own, unlike the sorted check in the first-run test.
        Assert.Equal(["01", "03"], (await Flows.JsonAsync(await admin.GetAsync("/api/setup/operators"), HttpStatusCode.OK)).EnumerateArray().Select(o => o.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Till_settings_role_access_and_permissions_are_read_back_and_enforced()
    {
        using var host = new AgentHost();
        var admin = host.CreateClient();
        var businessId = await SetupByHand.ReadyAsync(admin);
        await Flows.SignInAsync(admin, "01", SetupByHand.AdminPin);
        await Flows.JsonAsync(await admin.PostAsJsonAsync("/api/setup/operators", new { businessId, code = "02", name = "Kasier", pin = "1234", role = "Cashier" }), HttpStatusCode.Created);
        var cashier = host.CreateClient();
        await Flows.SignInAsync(cashier, "02", "1234");

        // An unknown payment method is refused with 400, and the message names it.
        Assert.Equal("Mënyrë pagese e panjohur: Bitcoin.", Error(await Flows.JsonAsync(await admin.PutAsJsonAsync("/api/setup/payments", new { enabled = new[] { "Cash", "Bitcoin" } }), HttpStatusCode.BadRequest)));
        await Flows.JsonAsync(await admin.PutAsJsonAsync("/api/setup/payments", new { enabled = new[] { "Cash", "Cheque" } }), HttpStatusCode.OK);
        // A cashier may read the payment settings but not write them.
        await Flows.JsonAsync(await cashier.PutAsJsonAsync("/api/setup/payments", new { enabled = new[] { "Cash" } }), HttpStatusCode.Forbidden);
        var payments = await Flows.JsonAsync(await cashier.GetAsync("/api/setup/payments"), HttpStatusCode.OK);
        Assert.Equal(["Cash", "Cheque"], payments.GetProperty("methods").EnumerateArray().Where(m => m.GetProperty("enabled").GetBoolean()).Select(m => m.GetProperty("id").GetString()));

        await Flows.JsonAsync(await admin.PutAsJsonAsync("/api/setup/ui-language", new { language = "en-US" }), HttpStatusCode.OK);
        // "en-US" is stored as "en" and can be read back by a client with no session.
        Assert.Equal("en", (await Flows.JsonAsync(await host.CreateClient().GetAsync("/api/setup/ui-language"), HttpStatusCode.OK)).GetProperty("language").GetString());

        // Screen access: the cashier has no "reports" screen until the Admin grants it.
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.GetAsync("/api/report-builder/catalog")).StatusCode);
        // The access map names the role "Pilot", which is not in the roles list, so the request
        // answers 400.
        await Flows.JsonAsync(await admin.PutAsJsonAsync("/api/setup/role-access", new { roles = new[] { new { id = "Cashier", label = "Arkëtar" } }, access = new Dictionary<string, string[]> { ["Pilot"] = ["till"] } }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await admin.PutAsJsonAsync("/api/setup/role-access", new
        {
            roles = new[] { new { id = "Cashier", label = "Arkëtar" }, new { id = "Manager", label = "Menaxher" } },
            access = new Dictionary<string, string[]> { ["Cashier"] = ["till", "reports"], ["Manager"] = ["till"] },
        }), HttpStatusCode.OK);
        var access = await Flows.JsonAsync(await cashier.GetAsync("/api/setup/role-access"), HttpStatusCode.OK);
        Assert.Equal(2, access.GetProperty("roles").GetArrayLength());
        // The cashier's existing session sees the new screen access without signing in again.
        Assert.Equal(HttpStatusCode.OK, (await cashier.GetAsync("/api/report-builder/catalog")).StatusCode);

        // Permission matrix: the role denies two keys, the operator's own override lifts one and adds another.
        Assert.Equal("Funksioni 'nope' nuk ekziston.", Error(await Flows.JsonAsync(await admin.PutAsJsonAsync("/api/setup/permissions/roles",
            new { roles = new Dictionary<string, object> { ["Cashier"] = new { denied = new[] { "nope" } } } }), HttpStatusCode.BadRequest)));
        await Flows.JsonAsync(await admin.PutAsJsonAsync("/api/setup/permissions/roles",
            new { roles = new Dictionary<string, object> { ["Cashier"] = new { denied = new[] { "report.export", "coupon.cancel" } } } }), HttpStatusCode.OK);
        var cashierId = await OperatorId(admin, "02");
        var document = await Flows.JsonAsync(await admin.PutAsJsonAsync($"/api/setup/permissions/operators/{cashierId}",
            new { overrides = new Dictionary<string, string> { ["coupon.cancel"] = "allow", ["article.create"] = "deny" } }), HttpStatusCode.OK);
        // The document lists one operator, the one that now has overrides.
        Assert.Single(document.GetProperty("operators").EnumerateArray());
        // A cashier may not read the whole matrix, but may read their own effective permissions.
        await Flows.JsonAsync(await cashier.GetAsync("/api/setup/permissions"), HttpStatusCode.Forbidden);
        var mine = await Flows.JsonAsync(await cashier.GetAsync("/api/auth/permissions"), HttpStatusCode.OK);
        // The role denies report.export and coupon.cancel. The override allows coupon.cancel and
        // denies article.create, so article.create and report.export remain denied.
        Assert.Equal(["article.create", "report.export"], mine.GetProperty("denied").EnumerateArray().Select(x => x.GetString()));
        var denied = await Flows.JsonAsync(await cashier.GetAsync("/api/reports/export?format=csv"), HttpStatusCode.Forbidden);
        // The 403 body names the permission that blocked the call.
        Assert.Equal("report.export", denied.GetProperty("permission").GetString());
        // The Admin is not affected by the Cashier role's denial.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/reports/export?format=csv")).StatusCode);
    }

    [Fact]
    public async Task Local_profiles_are_created_listed_and_switched_in_atk_test_only()
    {
        // In the Production ATK environment local profiles are not allowed, and creating one
        // answers 403. The block disposes this host before the next one starts.
        using (var production = new AgentHost(new Dictionary<string, string?> { ["Atk:Environment"] = "Production" }))
        {
            var client = production.CreateClient();
            Assert.False((await Flows.JsonAsync(await client.GetAsync("/api/setup/local-profiles"), HttpStatusCode.OK)).GetProperty("allowed").GetBoolean());
            await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/local-profiles", new { label = "x" }), HttpStatusCode.Forbidden);
        }

        // The switch stops the host; the start's run loop (Program.cs) then builds the app again on
        // the new profile, in this test process too. So only one host is used on these folders.
        using var host = new AgentHost();
        var till = host.CreateClient();
        await SetupByHand.ReadyAsync(till);
        var list = await Flows.JsonAsync(await till.GetAsync("/api/setup/local-profiles"), HttpStatusCode.OK);
        // A fresh install has one profile, "default", and it is active.
        Assert.Equal(("default", 1), (list.GetProperty("activeId").GetString(), list.GetProperty("profiles").GetArrayLength()));
        // Activating an unknown profile id answers 409.
        await Flows.JsonAsync(await till.PostAsync("/api/setup/local-profiles/nope/activate", null), HttpStatusCode.Conflict);
        // "DEFAULT" matches the id "default", and activating the active profile answers 200.
        var same = await Flows.JsonAsync(await till.PostAsync("/api/setup/local-profiles/DEFAULT/activate", null), HttpStatusCode.OK);
        Assert.True(same.GetProperty("isActive").GetBoolean());

        var created = await Flows.JsonAsync(await till.PostAsJsonAsync("/api/setup/local-profiles", new { label = "Arka e dytë" }), HttpStatusCode.OK);
        var id = created.GetProperty("id").GetString()!;
        Assert.Equal(("Arka e dytë", true), (created.GetProperty("label").GetString(), created.GetProperty("isActive").GetBoolean()));
        Assert.Contains(id, await File.ReadAllTextAsync(Path.Combine(host.Root, "profiles", "active.json")));
        var database = Path.Combine(host.Root, "profiles", id, "data", "telrador.db");
        // Polls for up to 100 × 200 ms = 20 s while the restarted app creates the new profile's
        // database.
        for (var i = 0; i < 100 && !File.Exists(database); i++) await Task.Delay(200);
        Assert.True(File.Exists(database), "the restarted app opens the new profile's own database");
    }

    [Fact]
    public async Task Recovery_key_backup_is_shown_until_ready_deleted_by_admin_and_resets_the_admin_pin()
    {
        using var host = new AgentHost();
        var client = host.CreateClient();
        // Before the till is ready, the recovery key backup can be read as plaintext with no
        // session. It is kept for the reset below.
        var key = (await Flows.JsonAsync(await client.GetAsync("/api/setup/recovery/install-backup"), HttpStatusCode.OK)).GetProperty("plaintext").GetString()!;
        await SetupByHand.ReadyAsync(client);
        // Once the till is ready, the backup answers 404, and deleting it without a session
        // answers 401.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/setup/recovery/install-backup")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.DeleteAsync("/api/setup/recovery/install-backup")).StatusCode);

        var admin = host.CreateClient();
        await Flows.SignInAsync(admin, "01", SetupByHand.AdminPin);
        // The Admin's delete reports the backup as deleted and no longer existing.
        var removed = await Flows.JsonAsync(await admin.DeleteAsync("/api/setup/recovery/install-backup"), HttpStatusCode.OK);
        Assert.Equal((true, false), (removed.GetProperty("deleted").GetBoolean(), removed.GetProperty("exists").GetBoolean()));

        Assert.Equal("Invalid recovery key.", Error(await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/recovery/reset-admin", new { recoveryKey = "gabim", newPin = "9999" }), HttpStatusCode.BadRequest)));
        // The right key with the PIN "99" is still refused with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/recovery/reset-admin", new { recoveryKey = key, newPin = "99" }), HttpStatusCode.BadRequest);
        // The same key succeeds here, so neither the deleted backup nor the refused attempts made
        // it unusable. The reset applies to Admin "01".
        var reset = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/recovery/reset-admin", new { recoveryKey = key, newPin = "9999" }), HttpStatusCode.OK);
        Assert.Equal("01", reset.GetProperty("code").GetString());

        // After the reset the Admin's old session answers 401, the old PIN no longer signs in, and
        // the new PIN does.
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { code = "01", pin = SetupByHand.AdminPin })).StatusCode);
        await Flows.SignInAsync(client, "01", "9999");
    }

    [Fact]
    public async Task Business_change_request_is_refused_while_the_till_has_no_device_link()
    {
        await using var cloud = await StandIn.CloudAsync();
        using var host = new AgentHost(Flows.WithCloud(cloud));
        var client = host.CreateClient();
        await SetupByHand.ReadyAsync(client);
        // Listing change requests needs a session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/setup/business/change-requests")).StatusCode);
        await Flows.SignInAsync(client, "01", SetupByHand.AdminPin);

        // Without a device link the request answers 503 with code cloud_unavailable.
        var list = await Flows.JsonAsync(await client.GetAsync("/api/setup/business/change-requests"), HttpStatusCode.ServiceUnavailable);
        Assert.Equal("cloud_unavailable", list.GetProperty("code").GetString());
        // A change whose only field is whitespace is refused with 400, before the missing link is
        // reported.
        var empty = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/business/change-requests", new { changes = new { name = " " }, note = "" }), HttpStatusCode.BadRequest);
        Assert.Equal("Shkruani çfarë duhet ndryshuar.", Error(empty));
        // A valid request still answers 503 while the till has no device link.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/setup/business/change-requests",
            new { changes = new { name = "Dyqani i Ri", city = "Gjakovë" }, note = "Ndryshim adrese" }), HttpStatusCode.ServiceUnavailable);
        // The cloud store received no change request.
        Assert.Empty(cloud.Get<CloudStub.CloudStore>().ChangeRequests);
    }
}
