using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using UglyToad.PdfPig;

namespace TelvoBex.Tests;

/// <summary>Sales invoices and bank accounts, invoice templates, and the VAT books.</summary>
public class InvoiceTests
{
    /// <summary>
    /// Creates a customer partner and returns its id, which every invoice test uses as the buyer.
    /// The tests that call it also grant the "partners" module, and the post must answer 201.
    /// </summary>
    static async Task<Guid> CustomerAsync(HttpClient client) =>
        (await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new
        {
            name = "Blerësi SH.P.K.", isCustomer = true, isSupplier = false, kind = "Arbk", nui = "810000002",
            city = "Prishtinë", address = "Rr. Nëna Terezë 1",
        }), HttpStatusCode.Created)).GetProperty("id").GetGuid();

    /// <summary>A fiscal sale of the first two seeded articles (1 + 2 pieces); returns the coupon.</summary>
    static async Task<JsonElement> SaleAsync(HttpClient client)
    {
        // Takes the first two catalog articles, so the host's first run must have seeded articles.
        // Take(2) does not throw on a shorter list, so with fewer articles the sale simply has
        // fewer lines.
        var articles = (await client.GetFromJsonAsync<JsonElement>("/api/catalog/articles")).EnumerateArray().Take(2).ToList();
        // The index gives quantities 1 and 2. Each line copies its article's own VAT letter, so
        // the sale passes the letter check whatever the seed data holds.
        return await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", new
        {
            lines = articles.Select((a, i) => new { articleId = a.GetProperty("id").GetGuid(), quantity = i + 1, vatLetter = a.GetProperty("vatLetter").GetString() }).ToArray(),
        }), HttpStatusCode.Created);
    }

    /// <summary>The business's own date (its time zone), as /health tells it.</summary>
    static async Task<DateTime> BusinessTodayAsync(HttpClient client)
    {
        // Splitting on runs of non-digits turns a value such as "25.11.2026 14:30" into 25, 11,
        // 2026, 14, 30. Read as day, month, year, this gives the date the server itself uses, so
        // invoice years and book periods match even when the test machine's clock is in another
        // zone. A leading non-digit would make parts[0] empty and int.Parse would throw.
        var parts = System.Text.RegularExpressions.Regex.Split((await client.GetFromJsonAsync<JsonElement>("/health")).GetProperty("businessLocalTime").GetString()!, @"\D+");
        return new DateTime(int.Parse(parts[2]), int.Parse(parts[1]), int.Parse(parts[0]));
    }

    /// <summary>
    /// Every line gets letter C. Quantities are decimals so fractional amounts such as 2.5 can be
    /// sent, and prices are in 1/10000 €.
    /// </summary>
    static object Lines(params (string Text, decimal Qty, long Price)[] lines) =>
        lines.Select(l => new { description = l.Text, quantity = l.Qty, unitPriceMinor = l.Price, vatLetter = "C" }).ToArray();

    /// <summary>
    /// The host here has no module grant, so each route must answer 404 with the code module_off.
    /// The book routes include a period only so the request is otherwise well formed.
    /// </summary>
    [Theory]
    [InlineData("/api/sales-invoices")]
    [InlineData("/api/bank-accounts")]
    [InlineData("/api/document-templates")]
    [InlineData("/api/sales-book?period=2026-11")]
    [InlineData("/api/purchase-book?period=2026-11")]
    public async Task Without_a_module_grant_the_routes_answer_module_off(string route)
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var body = await Flows.JsonAsync(await client.GetAsync(route), HttpStatusCode.NotFound);
        Assert.Equal("module_off", body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Sales_invoice_by_hand_and_from_coupons_with_pdf_payment_cancel_and_bank_accounts()
    {
        await using var atk = await StandIn.AtkAsync();
        // Granting partners and sales-invoices is also enough for the bank-account routes, which
        // answer module_off without a grant.
        await using var host = Flows.FiscalHost(atk, services: Flows.WithModules("partners", "sales-invoices"));
        var client = await Flows.AdminAsync(host, seedArticles: true);
        var buyer = await CustomerAsync(client);

        // The first account is marked default, and an IBAN written with spaces is accepted.
        var bank = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/bank-accounts", new
        { bankName = "Banka Ekonomike", iban = "XK05 1212 0123 4567 8906", swift = "BAKKXKPR", accountHolder = "Dyqani", currency = "EUR", isDefault = true }), HttpStatusCode.Created);
        // An IBAN such as "jo" is refused with 400 and nothing is stored. The Single check further
        // down relies on this.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/bank-accounts", new { bankName = "B", iban = "jo", currency = "EUR", isDefault = false }), HttpStatusCode.BadRequest);
        // The update sends the same IBAN without spaces and a new bank name. The later listing
        // must still hold exactly one account.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/bank-accounts/{bank.GetProperty("id").GetGuid()}", new
        { bankName = "Banka Ekonomike SH.A.", iban = "XK051212012345678906", swift = "BAKKXKPR", accountHolder = "Dyqani", currency = "EUR", isDefault = true }), HttpStatusCode.OK);
        Assert.Equal("Banka Ekonomike SH.A.", (await client.GetFromJsonAsync<JsonElement>("/api/bank-accounts")).EnumerateArray().Single().GetProperty("bankName").GetString());

        // 2.5 × 12.34 € + 1 × 5.00 € (prices in 1/10000 €, totals in cents).
        var invoice = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-invoices", new
        { partnerId = buyer, lines = Lines(("Shërbim mirëmbajtjeje", 2.5m, 123400), ("Material", 1m, 50000)), notes = "Faleminderit" }), HttpStatusCode.Created);
        var id = invoice.GetProperty("id").GetGuid();
        var number = invoice.GetProperty("number").GetString()!;
        // The number is FS, then the business's year, then a four-digit counter. 0001 holds
        // because this is the first invoice on a fresh host.
        Assert.Equal($"FS-{(await BusinessTodayAsync(client)).Year}-0001", number);
        // 2.5 × 123400 = 308500 in 1/10000 €, which is 3085 cents. 1 × 50000 is 500 cents. The
        // gross is 3585 cents, which is 35.85 €.
        Assert.Equal(3085 + 500, invoice.GetProperty("grossMinor").GetInt64());
        Assert.Equal("Unpaid", invoice.GetProperty("paymentStatus").GetString());
        // The default account is copied onto the invoice, so it is printed on it.
        Assert.Equal(bank.GetProperty("iban").GetString(), invoice.GetProperty("bankAccounts")[0].GetProperty("iban").GetString());

        var pdf = await client.GetAsync($"/api/sales-invoices/{id}/pdf");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        // PdfPig parses the returned bytes. The text of all pages is joined, so the checks pass
        // wherever the number and total land.
        using (var doc = PdfDocument.Open(await pdf.Content.ReadAsByteArrayAsync()))
        {
            var text = string.Join(" ", doc.GetPages().Select(p => p.Text));
            Assert.Contains(number, text);
            // The gross of 3585 cents must appear with a decimal comma as 35,85.
            Assert.Contains("35,85", text);
        }

        // Marking the invoice paid by bank does not stop the cancel below. A paid invoice can
        // still be cancelled.
        var paid = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/sales-invoices/{id}/payment", new { paid = true, method = "Bank" }), HttpStatusCode.OK);
        Assert.Equal("Paid", paid.GetProperty("paymentStatus").GetString());
        var cancelled = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/sales-invoices/{id}/cancel", new { reason = "Blerësi i gabuar" }), HttpStatusCode.OK);
        Assert.Equal("Cancelled", cancelled.GetProperty("status").GetString());
        // Cancelling an already cancelled invoice is a conflict (409), not a repeat success.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/sales-invoices/{id}/cancel", new { reason = "sërish" }), HttpStatusCode.Conflict);

        // From a coupon: the coupon's lines, born paid; a second invoice for it is refused with the first one's id.
        var coupon = await SaleAsync(client);
        // The coupon number comes back as a string, so it is parsed to ulong. This route accepts
        // the coupon number here and the coupon id further down.
        var fromCoupon = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-invoices/from-coupon", new { couponNumber = ulong.Parse(coupon.GetProperty("couponNumber").GetString()!), partnerId = buyer }), HttpStatusCode.Created);
        // The gross is taken from the coupon's total, and the invoice carries both coupon lines.
        Assert.Equal(coupon.GetProperty("totalMinor").GetInt64(), fromCoupon.GetProperty("grossMinor").GetInt64());
        Assert.Equal(2, fromCoupon.GetProperty("lines").GetArrayLength());
        Assert.Equal("Coupon", fromCoupon.GetProperty("paymentMethod").GetString());
        // The same coupon, now named by its id, is refused with 409. The body names the invoice
        // that already covers it.
        var again = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-invoices/from-coupon", new { couponId = coupon.GetProperty("id").GetGuid(), partnerId = buyer }), HttpStatusCode.Conflict);
        Assert.Equal(fromCoupon.GetProperty("id").GetGuid(), again.GetProperty("existingId").GetGuid());
        // An invoice made from a coupon starts paid, and setting it unpaid is refused with 409.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/sales-invoices/{fromCoupon.GetProperty("id").GetGuid()}/payment", new { paid = false }), HttpStatusCode.Conflict);

        // At the till, right after the sale.
        var tillCoupon = await SaleAsync(client);
        // The for-till-sale route issues the invoice for a coupon just sold. The coveredByCouponId
        // field links it back to that coupon.
        var tillInvoice = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-invoices/for-till-sale", new { couponId = tillCoupon.GetProperty("id").GetGuid(), partnerId = buyer }), HttpStatusCode.Created);
        Assert.Equal(tillCoupon.GetProperty("id").GetGuid(), tillInvoice.GetProperty("coveredByCouponId").GetGuid());

        var list = await client.GetFromJsonAsync<JsonElement>("/api/sales-invoices");
        // The listing holds the three invoices of this test. The cancelled hand-made invoice,
        // which was created first, comes last in the order asserted here.
        Assert.Equal(new[] { "Issued", "Issued", "Cancelled" }, list.EnumerateArray().Select(x => x.GetProperty("status").GetString()));
    }

    /// <summary>
    /// Each case breaks one rule of the invoice body. The server's Albanian message is compared
    /// word for word, so changing a message there breaks this test.
    /// </summary>
    [Theory]
    [InlineData("lines", "Shtoni të paktën një rresht.")]
    [InlineData("zero", "Rreshti 1: sasia duhet të jetë mbi zero.")]
    [InlineData("letter", "Rreshti 1: norma e TVSH-së nuk njihet.")]
    [InlineData("due", "Afati i pagesës nuk mund të jetë para datës së faturës.")]
    [InlineData("buyer", "Zgjidhni blerësin.")]
    public async Task A_bad_invoice_is_refused_with_its_reason(string fault, string message)
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk, services: Flows.WithModules("partners", "sales-invoices"));
        var client = await Flows.AdminAsync(host);
        var buyer = await CustomerAsync(client);
        // Any fault name not listed falls to the last arm, which is the "buyer" case with a random
        // partner id that matches no partner.
        object body = fault switch
        {
            "lines" => new { partnerId = buyer, lines = Array.Empty<object>() },
            "zero" => new { partnerId = buyer, lines = Lines(("Mall", 0m, 100)) },
            "letter" => new { partnerId = buyer, lines = new[] { new { description = "Mall", quantity = 1, unitPriceMinor = 100, vatLetter = "Z" } } },
            "due" => new { partnerId = buyer, dueDate = "2000-01-01", lines = Lines(("Mall", 1m, 100)) },
            _ => new { partnerId = Guid.NewGuid(), lines = Lines(("Mall", 1m, 100)) },
        };
        var error = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-invoices", body), HttpStatusCode.BadRequest);
        Assert.Equal(message, error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Only_the_cashier_who_sold_invoices_the_sale_at_the_till()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk, services: Flows.WithModules("partners", "sales-invoices"));
        var admin = await Flows.AdminAsync(host, seedArticles: true);
        var buyer = await CustomerAsync(admin);
        var coupon = await SaleAsync(admin);
        // Operator "02" with CashierPin was created by the first run through its operatorPin
        // field. This cashier did not make the admin's sale, so the till route refuses to invoice
        // it with 400.
        var cashier = host.CreateClient();
        await Flows.SignInAsync(cashier, "02", Flows.CashierPin);
        var error = await Flows.JsonAsync(await cashier.PostAsJsonAsync("/api/sales-invoices/for-till-sale", new { couponId = coupon.GetProperty("id").GetGuid(), partnerId = buyer }), HttpStatusCode.BadRequest);
        Assert.Equal("Fatura për blerësin e këtij kuponi bëhet te Kuponët.", error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Invoice_templates_list_edit_preview_and_default()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk, services: Flows.WithModules("partners", "sales-invoices", "invoice-designer"));
        var client = await Flows.AdminAsync(host);
        // A fresh host has no templates.
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>("/api/document-templates")).EnumerateArray());

        // Half-width sections and a fixed column width are designer features, so saving this
        // layout sets usesDesigner.
        var layout = new
        {
            sections = new object[] { new { key = "buyer" }, new { key = "lines" }, new { key = "totals", half = true }, new { key = "bank", half = true } },
            columns = new object[] { new { key = "description", width = 40 }, new { key = "qty" }, new { key = "amount" } },
            accent = "#1F4E79", paper = "A5",
        };
        // Templates are created with 200, not 201. The first template of a kind becomes the
        // default even without isDefault.
        var first = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/document-templates", new { name = "Klasik", kind = "sales-invoice", layout }), HttpStatusCode.OK);
        Assert.True(first.GetProperty("isDefault").GetBoolean());
        Assert.True(first.GetProperty("layout").GetProperty("usesDesigner").GetBoolean());
        // A later template saved with isDefault true takes the default over from the first one.
        var second = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/document-templates", new { name = "Modern", kind = "sales-invoice", layout = (object?)null, isDefault = true }), HttpStatusCode.OK);
        // A second template of the same kind with an existing name is refused with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/document-templates", new { name = "Modern", kind = "sales-invoice", layout = (object?)null }), HttpStatusCode.BadRequest);

        var edited = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/document-templates/{first.GetProperty("id").GetGuid()}", new { name = "Klasik A5", kind = "sales-invoice", layout = (object?)null }), HttpStatusCode.OK);
        Assert.Equal("Klasik A5", edited.GetProperty("name").GetString());
        var all = (await client.GetFromJsonAsync<JsonElement>("/api/document-templates?kind=sales-invoice")).EnumerateArray().ToList();
        // Editing the first template did not change the default. Exactly one template is default,
        // and it is the second.
        Assert.Equal(second.GetProperty("id").GetGuid(), all.Single(t => t.GetProperty("isDefault").GetBoolean()).GetProperty("id").GetGuid());
        // The default template cannot be deleted. Its error text contains "kryesor".
        var refused = await Flows.JsonAsync(await client.DeleteAsync($"/api/document-templates/{second.GetProperty("id").GetGuid()}"), HttpStatusCode.BadRequest);
        Assert.Contains("kryesor", refused.GetProperty("error").GetString());

        // A buyer's own template is the one its invoices carry.
        var buyer = await CustomerAsync(client);
        // Assigning a template to a partner answers 204. Invoices for that partner then carry it
        // instead of the default.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/document-templates/partners/{buyer}", new { templateId = first.GetProperty("id").GetGuid() })).StatusCode);
        var invoice = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-invoices", new { partnerId = buyer, lines = Lines(("Mall", 1m, 10000)) }), HttpStatusCode.Created);
        Assert.Equal(first.GetProperty("id").GetGuid(), invoice.GetProperty("templateId").GetGuid());

        var png = await client.PostAsJsonAsync("/api/document-templates/preview", new { layout, language = "sq", format = "png" });
        Assert.Equal("image/png", png.Content.Headers.ContentType?.MediaType);
        // The first four bytes must be the PNG signature 0x89 'P' 'N' 'G'.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await png.Content.ReadAsByteArrayAsync())[..4]);
        // With no format given, the preview comes back as a PDF.
        var pdf = await client.PostAsJsonAsync("/api/document-templates/preview", new { layout, language = "en" });
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>
    /// The same designer layout saves with 200 either way. Only the usesDesigner flag depends on
    /// whether the invoice-designer module is granted.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Side_by_side_sections_and_widths_need_the_designer_module(bool designer)
    {
        await using var atk = await StandIn.AtkAsync();
        var modules = designer ? new[] { "partners", "sales-invoices", "invoice-designer" } : new[] { "partners", "sales-invoices" };
        await using var host = Flows.FiscalHost(atk, services: Flows.WithModules(modules));
        var client = await Flows.AdminAsync(host);
        var layout = new { sections = new object[] { new { key = "totals", half = true }, new { key = "bank", half = true } }, columns = new object[] { new { key = "description", width = 50 } } };
        var saved = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/document-templates", new { name = "Imja", kind = "sales-invoice", layout }), HttpStatusCode.OK);
        Assert.Equal(designer, saved.GetProperty("layout").GetProperty("usesDesigner").GetBoolean());
    }

    /// <summary>The cells of sheet1 by reference (A4 → value), read straight from the workbook's XML.</summary>
    static Dictionary<string, string> Cells(byte[] xlsx)
    {
        // An xlsx file is a zip archive, so the first sheet's XML is read directly from it.
        using var zip = new ZipArchive(new MemoryStream(xlsx));
        using var reader = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var sheet = System.Xml.Linq.XDocument.Parse(reader.ReadToEnd());
        System.Xml.Linq.XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // A cell's value comes from its v element, or else from its inline-string t elements. A
        // cell with neither gives an empty string. Text held in the shared-strings table would
        // come back as its index, so the titles checked below must be written inline.
        return sheet.Descendants(ns + "c").ToDictionary(c => (string)c.Attribute("r")!,
            c => (string?)c.Element(ns + "v") ?? string.Concat(c.Descendants(ns + "t").Select(t => t.Value)));
    }

    [Fact]
    public async Task Vat_books_for_a_month_fill_the_atk_templates()
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk, services: Flows.WithModules("books"));
        // The VatPayer first-run fields make the business a VAT payer, and the book kind is then
        // asserted to be "vat".
        var client = await Flows.AdminAsync(host, seedArticles: true, extra: Flows.VatPayer);
        var coupon = await SaleAsync(client);
        var local = await BusinessTodayAsync(client);
        var (period, today) = (local.ToString("yyyy-MM"), local.ToString("yyyy-MM-dd"));

        var book = await Flows.JsonAsync(await client.GetAsync($"/api/sales-book?period={period}"), HttpStatusCode.OK);
        Assert.Equal("vat", book.GetProperty("kind").GetString());
        // The coupon sale shows up as one row with source "daily", and its detail names the coupon
        // number.
        var daily = book.GetProperty("rows").EnumerateArray().Single();
        Assert.Equal("daily", daily.GetProperty("source").GetString());
        Assert.Contains(coupon.GetProperty("couponNumber").GetString()!, daily.GetProperty("detail").GetString());
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-book/entries", new
        { date = today, number = "F-17", buyerName = "Klienti", buyerCode = "810000002", buyerVatNumber = "330000002", amounts = new Dictionary<string, long> { ["12"] = 10000 } }), HttpStatusCode.OK);
        // A box the book does not have, and a month that does not exist, are refused.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-book/entries", new
        { date = today, number = "F-18", buyerName = "Klienti", buyerCode = "810000002", amounts = new Dictionary<string, long> { ["a"] = 100 } }), HttpStatusCode.BadRequest);
        // Month 13 is not a valid period, so it is refused with 400.
        await Flows.JsonAsync(await client.GetAsync("/api/sales-book?period=2026-13"), HttpStatusCode.BadRequest);

        // The entry is created and edited, then deleted with 204, which leaves only F-17 in the
        // entry listing.
        var typo = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-book/entries", new
        { date = today, number = "F-19", buyerName = "Gabim", buyerCode = "810000002", amounts = new Dictionary<string, long> { ["12"] = 1 } }), HttpStatusCode.OK);
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/sales-book/entries/{typo.GetProperty("id").GetGuid()}", new
        { date = today, number = "F-19", buyerName = "Gabim", buyerCode = "810000002", amounts = new Dictionary<string, long> { ["12"] = 2 } }), HttpStatusCode.OK);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/sales-book/entries/{typo.GetProperty("id").GetGuid()}")).StatusCode);
        Assert.Single((await Flows.JsonAsync(await client.GetAsync($"/api/sales-book/entries?period={period}"), HttpStatusCode.OK)).EnumerateArray());

        // The run of the period has 2 rows: the daily coupon row and entry F-17.
        var run = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/sales-book/runs", new { period }), HttpStatusCode.OK);
        Assert.Equal(run.GetProperty("id").GetGuid(), (await Flows.JsonAsync(await client.GetAsync("/api/sales-book/runs"), HttpStatusCode.OK))[0].GetProperty("id").GetGuid());
        Assert.Equal(2, run.GetProperty("rowCount").GetInt32());
        var xlsx = await client.GetAsync($"/api/sales-book/runs/{run.GetProperty("id").GetGuid()}/xlsx");
        var cells = Cells(await xlsx.Content.ReadAsByteArrayAsync());
        Assert.Equal("LIBRI I SHITJES (TVSH)", cells["A1"]);
        // The daily row fills sheet row 4, so F-17 lands on row 5.
        Assert.Equal(daily.GetProperty("number").GetString(), cells["C4"]);
        // Box 12 held 10000 cents, which prints as 100. The R column holds the VAT the server
        // derived: 18% of 100 is 18.
        Assert.Equal(("F-17", "330000002", "100", "18"), (cells["C5"], cells["F5"], cells["M5"], cells["R5"]));

        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/purchase-book/entries", new
        { date = today, number = "B-5", buyerName = "Furnitori", buyerCode = "810000003", buyerVatNumber = "330000003", amounts = new Dictionary<string, long> { ["43"] = 20000 } }), HttpStatusCode.OK);
        var purchases = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/purchase-book/runs", new { period }), HttpStatusCode.OK);
        // 18% of the 20000 cents in box 43 gives 3600 cents in total K1.
        Assert.Equal(3600, purchases.GetProperty("totals").GetProperty("K1").GetInt64());
        var pcells = Cells(await (await client.GetAsync($"/api/purchase-book/runs/{purchases.GetProperty("id").GetGuid()}/xlsx")).Content.ReadAsByteArrayAsync());
        // With no coupon rows in this book, B-5 is on row 4. The amount 20000 cents prints as 200,
        // and its VAT of 36 is in column S rather than R.
        Assert.Equal(("LIBRI I BLERJES (TVSH)", "B-5", "200", "36"), (pcells["A1"], pcells["C4"], pcells["M4"], pcells["S4"]));
    }
}
