/*
 * Exercises the catalog and partner API through a signed-in Admin client on a host built by
 * Flows.FiscalHost, asserting status codes and JSON payloads. The tests cover reference data and
 * the VAT-letter review that follows a switch to VAT payer, as well as article edits and listing.
 * They also cover import in three file formats, barcodes, change history, extra fields, and the
 * partners module with its registry lookup. Cloud-facing features are checked while unlinked,
 * where they report no work instead of failing. CatalogSteps holds the requests the tests share,
 * and Xlsx builds a small workbook in memory.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TelvoBex.Tests;

/// <summary>Catalog (reference data, articles, import, barcodes, history, fields), partners and the cloud-backed catalog jobs.</summary>
public class CatalogTests
{
    [Fact]
    public async Task Reference_data_units_categories_and_the_vat_letter_review()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk);
        // supportPin is passed as an extra first-run field so that support code 00 can sign in
        // with it later.
        var client = await Flows.AdminAsync(host, extra: new Dictionary<string, object?> { ["supportPin"] = "918273" });
        var biz = await CatalogSteps.BusinessAsync(client);

        var reference = await Flows.JsonAsync(await client.GetAsync("/api/catalog/reference"), HttpStatusCode.OK);
        // Before the business is a VAT payer, only letter C is offered.
        Assert.Equal(["C"], reference.GetProperty("vatRates").EnumerateArray().Select(r => r.GetProperty("letter").GetString()));
        Assert.Contains(reference.GetProperty("units").EnumerateArray(), u => u.GetProperty("code").GetString() == "LTR");
        // Unit codes are trimmed and upper-cased, so " kut " comes back as KUT. The next request
        // with KUT is therefore a duplicate and gets 409, and a blank code gets 400.
        Assert.Equal("KUT", (await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/units", new { code = " kut ", name = "Kuti" }), HttpStatusCode.Created)).GetProperty("code").GetString());
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/units", new { code = "KUT", name = "Kuti 2" }), HttpStatusCode.Conflict);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/units", new { code = " ", name = "Bosh" }), HttpStatusCode.BadRequest);
        // Category codes are upper-cased as well: "pij" is listed as PIJ below. An empty name is
        // refused.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/categories", new { code = "pij", name = "Pije" }), HttpStatusCode.Created);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/categories", new { code = "ZZ", name = "" }), HttpStatusCode.BadRequest);
        Assert.Contains((await Flows.JsonAsync(await client.GetAsync("/api/catalog/categories"), HttpStatusCode.OK)).EnumerateArray(), c => c.GetProperty("code").GetString() == "PIJ");

        var bread = await CatalogSteps.ArticleAsync(client, biz, "B1", "Bukë", "CP", 5000, "AU");
        await CatalogSteps.ArticleAsync(client, biz, "L1", "Lëng", "LTR", 9000, "PIJ");
        // Both articles use letter C, which is valid for a business that isn't a VAT payer, so
        // nothing waits for review yet.
        Assert.Equal(0, (await Flows.JsonAsync(await client.GetAsync("/api/catalog/vat-review"), HttpStatusCode.OK)).GetProperty("pending").GetInt32());

        // The business registers for VAT (the DalroNix support user edits the business): every article waits for a letter.
        var support = host.CreateClient();
        await Flows.SignInAsync(support, "00", "918273");
        // The support session edits the business with isVatPayer set, which puts both existing
        // articles in the review. The review groups them by category with a suggested letter, in
        // this order: AU to D, then PIJ to E.
        await Flows.JsonAsync(await support.PutAsJsonAsync("/api/setup/business", new { nui = 810000001UL, name = "Dyqani Test Sh.p.k.", vatNumber = "330000001", address = "Rr. Nëna Terezë 1", city = "Prishtinë", phone = "044", isVatPayer = true }), HttpStatusCode.OK);
        var review = await Flows.JsonAsync(await client.GetAsync("/api/catalog/vat-review"), HttpStatusCode.OK);
        Assert.Equal(2, review.GetProperty("pending").GetInt32());
        Assert.Equal([("AU", "D"), ("PIJ", "E")], review.GetProperty("categories").EnumerateArray().Select(c => (c.GetProperty("categoryCode").GetString(), c.GetProperty("suggestedLetter").GetString())));

        // A letter that isn't offered (Z) and a body without categories are both 400s and change
        // nothing.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/vat-review", new { categories = new[] { new { categoryCode = "AU", vatLetter = "Z" } } }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/vat-review", new { }), HttpStatusCode.BadRequest);
        // Confirming only AU moves the one AU article, bread, to D. The result is confirmed 1,
        // with the PIJ article stillPending 1.
        var applied = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/vat-review", new { categories = new[] { new { categoryCode = "AU", vatLetter = "D" } } }), HttpStatusCode.OK);
        Assert.Equal((1, 1), (applied.GetProperty("confirmed").GetInt32(), applied.GetProperty("stillPending").GetInt32()));
        Assert.Equal("D", (await Flows.JsonAsync(await client.GetAsync($"/api/catalog/articles/{bread}"), HttpStatusCode.OK)).GetProperty("vatLetter").GetString());
        // Once the business is VAT-registered, letters A, C, D and E are offered.
        Assert.Equal(["A", "C", "D", "E"], (await Flows.JsonAsync(await client.GetAsync("/api/catalog/vat-rates"), HttpStatusCode.OK)).EnumerateArray().Select(r => r.GetProperty("letter").GetString()));
    }

    [Fact]
    public async Task Articles_create_edit_list_search_and_deactivate_with_promo_fields()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var biz = await CatalogSteps.BusinessAsync(client);

        // The article has promoEnabled, a promo price and a window the test expects to include the
        // current day, so the created article reports promoActive.
        var water = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/articles", new { businessId = biz, sku = "U1", name = "Ujë", unitPriceMinor = 3000, vatLetter = "C", unitCode = "LTR", categoryCode = "PJA", promoEnabled = true, promoPriceMinor = 2500, promoStartsOn = "2026-01-01", promoEndsOn = "2099-12-31" }), HttpStatusCode.Created);
        Assert.True(water.GetProperty("promoActive").GetBoolean());
        var bread = await CatalogSteps.ArticleAsync(client, biz, "B1", "Bukë", "CP", 5000, "AU");
        // A blank name is a 400. So is letter E on a business that isn't a VAT payer, and that
        // error mentions TVSH.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/articles", new { businessId = biz, sku = "X", name = " ", unitPriceMinor = 100, vatLetter = "C", unitCode = "CP", categoryCode = "AU" }), HttpStatusCode.BadRequest);
        var letter = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/articles", new { businessId = biz, sku = "X", name = "X", unitPriceMinor = 100, vatLetter = "E", unitCode = "CP", categoryCode = "AU" }), HttpStatusCode.BadRequest);
        Assert.Contains("TVSH", letter.GetProperty("error").GetString());

        // PUT replaces the whole article and returns it. An unknown id gives 404; it does not
        // create a new article.
        var edited = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/catalog/articles/{bread}", new { businessId = biz, sku = "B1", name = "Bukë e zezë", unitPriceMinor = 5500, vatLetter = "C", unitCode = "CP", categoryCode = "AU" }), HttpStatusCode.OK);
        Assert.Equal(5500, edited.GetProperty("unitPriceMinor").GetInt64());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync($"/api/catalog/articles/{Guid.NewGuid()}", new { businessId = biz, sku = "Z", name = "Z", unitPriceMinor = 1, vatLetter = "C", unitCode = "CP", categoryCode = "AU" })).StatusCode);
        // q matches part of a name, so "zez" finds only the renamed bread.
        Assert.Equal(["Bukë e zezë"], (await Flows.JsonAsync(await client.GetAsync("/api/catalog/articles?q=zez"), HttpStatusCode.OK)).EnumerateArray().Select(a => a.GetProperty("name").GetString()));

        // Setting isActive to false hides water from the default list, which holds only active
        // articles. activeOnly=false lists both.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/catalog/articles/{water.GetProperty("id")}", new { businessId = biz, sku = "U1", name = "Ujë", unitPriceMinor = 3000, vatLetter = "C", unitCode = "LTR", categoryCode = "PJA", isActive = false }), HttpStatusCode.OK);
        Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/catalog/articles"), HttpStatusCode.OK)).EnumerateArray());
        Assert.Equal(2, (await Flows.JsonAsync(await client.GetAsync("/api/catalog/articles?activeOnly=false"), HttpStatusCode.OK)).GetArrayLength());

        // The cashier reads the catalog but may not change it.
        var cashier = host.CreateClient();
        // The cashier session can read the list, but writing an article or a unit is answered with
        // 403.
        await Flows.SignInAsync(cashier, "02", Flows.CashierPin);
        Assert.Single((await Flows.JsonAsync(await cashier.GetAsync("/api/catalog/articles"), HttpStatusCode.OK)).EnumerateArray());
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsJsonAsync("/api/catalog/articles", new { businessId = biz, sku = "K", name = "Kafe", unitPriceMinor = 100, vatLetter = "C", unitCode = "CP", categoryCode = "PJA" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsJsonAsync("/api/catalog/units", new { code = "KUT", name = "Kuti" })).StatusCode);
    }

    [Fact]
    public async Task Import_articles_from_json_csv_and_xlsx_with_a_bad_row()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var biz = await CatalogSteps.BusinessAsync(client);
        // The file is sent base64-encoded inside JSON together with its format name. dryRun counts
        // the results without storing anything.
        Task<HttpResponseMessage> Import(string format, byte[] content, bool dryRun = false) =>
            client.PostAsJsonAsync("/api/catalog/articles/import", new { businessId = biz, format, contentBase64 = Convert.ToBase64String(content), dryRun });

        // There are three JSON rows. The first two name their columns differently, and the second
        // writes its price with a decimal comma. The third row has no price and fails.
        var json = """[{"sku":"J1","emri":"Sheqer","cmimi":"1.20","njesia":"KGN","kategoria":"AU"},{"sku":"J2","name":"Kripë","price":"0,80","oferta":"jo","cmimiioferte":"0.70"},{"sku":"J3","name":"Pa çmim"}]"""u8.ToArray();
        // The dry run reports 2 created and 1 failed, yet the list stays empty. The real run then
        // records the failure against row 3, which counts data rows from 1.
        var dry = await Flows.JsonAsync(await Import("json", json, dryRun: true), HttpStatusCode.OK);
        Assert.Equal((2, 1), (dry.GetProperty("created").GetInt32(), dry.GetProperty("failed").GetInt32()));
        Assert.Equal(0, (await Flows.JsonAsync(await client.GetAsync("/api/catalog/articles"), HttpStatusCode.OK)).GetArrayLength());
        var done = await Flows.JsonAsync(await Import("json", json), HttpStatusCode.OK);
        Assert.Equal(3, Assert.Single(done.GetProperty("errors").EnumerateArray()).GetProperty("row").GetInt32());

        // The CSV is semicolon-separated with a header row. C1 is new, and C2 fails on its price
        // "abc", which the error quotes. J1 already exists from the JSON import, so it is updated.
        // That gives created 1, updated 1 and failed 1.
        var csv = await Flows.JsonAsync(await Import("csv", Encoding.UTF8.GetBytes("sku;emri;cmimi;tvsh\nC1;Vaj;3.50;C\nC2;Oriz;abc;C\nJ1;Sheqer kallëp;1.40;C\n")), HttpStatusCode.OK);
        Assert.Equal((1, 1, 1), (csv.GetProperty("created").GetInt32(), csv.GetProperty("updated").GetInt32(), csv.GetProperty("failed").GetInt32()));
        Assert.Contains("abc", csv.GetProperty("errors")[0].GetProperty("message").GetString());
        // The workbook's first row is read as the header, and two articles follow. Bytes that
        // aren't a zip make the whole request a 400, not a row error.
        var xlsx = await Flows.JsonAsync(await Import("xlsx", Xlsx(["sku", "name", "price"], ["X1", "Miell", "0.90"], ["X2", "Makarona", "1.10"])), HttpStatusCode.OK);
        Assert.Equal(2, xlsx.GetProperty("created").GetInt32());
        await Flows.JsonAsync(await Import("xlsx", "not a zip"u8.ToArray()), HttpStatusCode.BadRequest);

        var articles = await Flows.JsonAsync(await client.GetAsync("/api/catalog/articles"), HttpStatusCode.OK);
        // Five articles remain, listed by name: J3 never got in, and J1 now carries its CSV name.
        Assert.Equal(["Kripë", "Makarona", "Miell", "Sheqer kallëp", "Vaj"], articles.EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        // Prices are stored in ten-thousandths. "1.40" becomes 14000, just as 5000 shows as "0.50"
        // in the history below.
        Assert.Contains(articles.EnumerateArray(), a => a.GetProperty("sku").GetString() == "J1" && a.GetProperty("unitPriceMinor").GetInt64() == 14000);
        // The offer column says no, so an offer price alone does not switch the offer on.
        Assert.Contains(articles.EnumerateArray(), a => a.GetProperty("sku").GetString() == "J2" && !a.GetProperty("promoEnabled").GetBoolean());
    }

    [Fact]
    public async Task Portal_catalog_pull_and_field_sync_stop_at_the_device_link()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var cloud = await StandIn.CloudAsync();
        await using var host = Flows.FiscalHost(atk, Flows.WithCloud(cloud));
        // The device link comes only with a product key the cloud accepts; the cloud stand-in refuses every key.
        var client = host.CreateClient();
        // The product key is refused with 400 and a non-empty error text, so the till goes through
        // first run with no link.
        var refused = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/onboarding/product-key", new { productKey = "ABCD-EFGH-IJKL-MNOP", label = "Arka 1" }), HttpStatusCode.BadRequest);
        Assert.False(string.IsNullOrEmpty(refused.GetProperty("error").GetString()));
        await Flows.FirstRunAsync(client);
        await Flows.SignInAsync(client, "01", Flows.AdminPin);
        await CatalogSteps.ArticleAsync(client, await CatalogSteps.BusinessAsync(client), "B1", "Bukë", "CP", 5000, "AU");
        // Unlinked, the sync neither pushes the new article nor pulls anything.
        var sync = await Flows.JsonAsync(await client.PostAsync("/api/catalog/sync", null), HttpStatusCode.OK);
        // Both counters are 0 even though B1 was created just before, and the field sync reports
        // no update.
        Assert.Equal((0, 0), (sync.GetProperty("pushed").GetInt32(), sync.GetProperty("pulled").GetInt32()));
        Assert.False((await Flows.JsonAsync(await client.PostAsync("/api/catalog/fields/sync", null), HttpStatusCode.OK)).GetProperty("updated").GetBoolean());
    }

    [Fact]
    public async Task Barcodes_history_and_extra_fields_of_an_article()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var biz = await CatalogSteps.BusinessAsync(client);
        var bread = await CatalogSteps.ArticleAsync(client, biz, "B1", "Bukë", "CP", 5000, "AU");
        var milk = await CatalogSteps.ArticleAsync(client, biz, "Q1", "Qumësht", "LTR", 9000, "AU");

        // The barcode list is replaced as a whole and returned in the order it was sent.
        Assert.Equal(["3800000000029", "22-B"], (await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/catalog/articles/{bread}/barcodes", new { barcodes = new[] { "3800000000029", "22-B" } }), HttpStatusCode.OK)).EnumerateArray().Select(b => b.GetString()));
        // A barcode already on bread can't also go on milk. The 409 names the article that owns
        // it.
        var taken = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/catalog/articles/{milk}/barcodes", new { barcodes = new[] { "3800000000029" } }), HttpStatusCode.Conflict);
        Assert.Equal(bread, taken.GetProperty("articleId").GetGuid());
        // A barcode with a space in it is rejected with 400.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/catalog/articles/{milk}/barcodes", new { barcodes = new[] { "ab c" } }), HttpStatusCode.BadRequest);
        // A scan that can't be an article code (holding "_") is still found among the extra barcodes.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/catalog/articles/{milk}/barcodes", new { barcodes = new[] { "A_1" } }), HttpStatusCode.OK);
        Assert.Equal("Qumësht", (await Flows.JsonAsync(await client.GetAsync("/api/catalog/barcodes/A_1"), HttpStatusCode.OK)).GetProperty("name").GetString());
        // Lookup also finds an article by an extra barcode that isn't first in its list (22-B on
        // bread). An unknown scan gives 404.
        Assert.Equal("Bukë", (await Flows.JsonAsync(await client.GetAsync("/api/catalog/barcodes/22-B"), HttpStatusCode.OK)).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/catalog/barcodes/999")).StatusCode);

        // Raising bread's price from 5000 to 6000 writes a history entry. Its price change shows
        // the amounts as decimals, 0.50 to 0.60.
        await client.PutAsJsonAsync($"/api/catalog/articles/{bread}", new { businessId = biz, sku = "B1", name = "Bukë", unitPriceMinor = 6000, vatLetter = "C", unitCode = "CP", categoryCode = "AU" });
        var history = await Flows.JsonAsync(await client.GetAsync($"/api/catalog/articles/{bread}/history"), HttpStatusCode.OK);
        // History is newest first. Entry 0 is this edit, and its price change is picked out from
        // among its field changes. The last entry is the creation.
        var change = history[0].GetProperty("changes").EnumerateArray().Single(c => c.GetProperty("field").GetString() == "price");
        Assert.Equal(("0.50", "0.60"), (change.GetProperty("before").GetString(), change.GetProperty("after").GetString()));
        Assert.True(history[history.GetArrayLength() - 1].GetProperty("created").GetBoolean());
        // An unknown article has no history and gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/catalog/articles/{Guid.NewGuid()}/history")).StatusCode);

        // Without a field catalogue from the cloud, an article keeps no extra values.
        Assert.Equal(0, (await Flows.JsonAsync(await client.GetAsync("/api/catalog/fields"), HttpStatusCode.OK)).GetProperty("fields").GetArrayLength());
        // With no fields defined, the PUT drops the ngjyra value and returns an empty object.
        Assert.Equal("{}", (await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/catalog/articles/{bread}/fields", new { values = new { ngjyra = "e kuqe" } }), HttpStatusCode.OK)).GetRawText());
    }

    [Fact]
    public async Task Partners_create_edit_list_and_search_behind_the_module()
    {
        await using var atk = await StandIn.AtkAsync();
        // A host without the partners module answers /api/partners with 404 and code module_off. A
        // second host, using the same atk, switches the module on through its services hook.
        await using (var off = Flows.FiscalHost(atk))
        {
            var plain = await Flows.AdminAsync(off);
            Assert.Equal("module_off", (await Flows.JsonAsync(await plain.GetAsync("/api/partners"), HttpStatusCode.NotFound)).GetProperty("code").GetString());
        }
        await using var host = Flows.FiscalHost(atk, services: Flows.WithModules("partners"));
        var client = await Flows.AdminAsync(host);

        // Kind Arbk needs a NUI, so the partner without one is a 400. A second Arbk partner with
        // an existing NUI gets 409 carrying the first partner's id.
        var supplier = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new { name = "Furnitori A", isCustomer = false, isSupplier = true, kind = "Arbk", nui = "811111111" }), HttpStatusCode.Created);
        var person = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new { name = "Agim Berisha", isCustomer = true, isSupplier = false, kind = "Person", phone = "044" }), HttpStatusCode.Created);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new { name = "", isCustomer = true, isSupplier = false, kind = "Person" }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new { name = "Pa NUI", isCustomer = true, isSupplier = false, kind = "Arbk" }), HttpStatusCode.BadRequest);
        var twice = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new { name = "Furnitori B", isCustomer = false, isSupplier = true, kind = "Arbk", nui = "811111111" }), HttpStatusCode.Conflict);
        Assert.Equal(supplier.GetProperty("id").GetGuid(), twice.GetProperty("existingId").GetGuid());

        var id = person.GetProperty("id").GetGuid();
        // The edit makes the person both customer and supplier. So role=customer returns one
        // partner, and role=supplier returns two: this person and the first supplier.
        var edited = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/partners/{id}", new { name = "Agim Berisha", isCustomer = true, isSupplier = true, kind = "Person", phone = "045", city = "Prishtinë" }), HttpStatusCode.OK);
        Assert.Equal(("045", true), (edited.GetProperty("phone").GetString(), edited.GetProperty("isSupplier").GetBoolean()));
        Assert.Equal(["Agim Berisha"], (await Flows.JsonAsync(await client.GetAsync("/api/partners?q=Agim"), HttpStatusCode.OK)).EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/partners?role=customer"), HttpStatusCode.OK)).EnumerateArray());
        Assert.Equal(2, (await Flows.JsonAsync(await client.GetAsync("/api/partners?role=supplier"), HttpStatusCode.OK)).GetArrayLength());
        // Reading the partner by id returns the city set in the edit.
        Assert.Equal("Prishtinë", (await Flows.JsonAsync(await client.GetAsync($"/api/partners/{id}"), HttpStatusCode.OK)).GetProperty("city").GetString());
    }

    [Fact]
    public async Task Business_registry_lookup_and_contribution_stop_at_the_device_link()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var cloud = await StandIn.CloudAsync();
        await using var host = Flows.FiscalHost(atk, Flows.WithCloud(cloud), Flows.WithModules("partners"));
        var client = await Flows.AdminAsync(host);

        // A five-digit NUI is refused with 400, while the nine-digit one goes on to the lookup.
        await Flows.JsonAsync(await client.GetAsync("/api/partners/registry/12345"), HttpStatusCode.BadRequest);
        // Not linked to the cloud: the lookup is a miss (the till goes on to ARBK) and nothing is sent.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/partners/registry/811111111")).StatusCode);
        // A contribution sent while unlinked still returns 200, but with accepted false.
        var contributed = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners/registry", new { nui = "811111111", name = "Furnitori A", source = "ARBK" }), HttpStatusCode.OK);
        Assert.False(contributed.GetProperty("accepted").GetBoolean());
    }

    /// <summary>
    /// Builds a workbook in memory whose only entry is xl/worksheets/sheet1.xml. The first row
    /// holds the headers.
    /// </summary>
    static byte[] Xlsx(params string[][] rows)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            var sheet = new StringBuilder("""<worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><sheetData>""");
            foreach (var row in rows)
                sheet.Append("<row>").Append(string.Concat(row.Select(c => $"""<c t="inlineStr"><is><t>{c}</t></is></c>"""))).Append("</row>");
            // Disposing the writer at the end of the using block flushes the XML into the entry
            // before the archive is closed.
            using var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
            writer.Write(sheet.Append("</sheetData></worksheet>"));
        }
        // The bytes are read only after the archive is disposed, so the central directory written
        // on dispose is included.
        return ms.ToArray();
    }
}

/// <summary>Small steps the catalog and stock tests share.</summary>
internal static class CatalogSteps
{
    /// <summary>
    /// Reads the business record from setup and returns its id, which the article requests send as
    /// businessId.
    /// </summary>
    public static async Task<Guid> BusinessAsync(HttpClient client) =>
        (await client.GetFromJsonAsync<JsonElement>("/api/setup/business")).GetProperty("id").GetGuid();

    /// <summary>
    /// Creates an article with letter C, which is offered before and after VAT registration in
    /// these tests. The category defaults to PJA, and any status other than 201 fails the test.
    /// </summary>
    public static async Task<Guid> ArticleAsync(HttpClient client, Guid business, string sku, string name, string unit, long priceMinor, string category = "PJA") =>
        (await Flows.JsonAsync(await client.PostAsJsonAsync("/api/catalog/articles", new { businessId = business, sku, name, unitPriceMinor = priceMinor, vatLetter = "C", unitCode = unit, categoryCode = category }), HttpStatusCode.Created))
            .GetProperty("id").GetGuid();

    /// <summary>
    /// Turns (article, quantity) pairs into sale line objects, each with letter C.
    /// </summary>
    public static object[] Lines(params (Guid Article, float Quantity)[] lines) =>
        lines.Select(l => (object)new { articleId = l.Article, quantity = l.Quantity, vatLetter = "C" }).ToArray();

    /// <summary>
    /// Returns the raw response, for tests that check it themselves.
    /// </summary>
    public static Task<HttpResponseMessage> SaleAsync(HttpClient client, object body) => client.PostAsJsonAsync("/api/coupons/sale", body);

    /// <summary>
    /// Wraps the lines in a sale body, posts it and checks the expected status before returning the
    /// JSON.
    /// </summary>
    public static async Task<JsonElement> SellAsync(HttpClient client, HttpStatusCode expected, params (Guid Article, float Quantity)[] lines) =>
        await Flows.JsonAsync(await SaleAsync(client, new { lines = Lines(lines) }), expected);
}
