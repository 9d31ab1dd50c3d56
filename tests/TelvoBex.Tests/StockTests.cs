/*
 * Exercises the stock, debts and purchases routes of a fiscal host running against the ATK stub,
 * with each test starting its own host with the modules it names. StartAsync builds the host and
 * an admin client and reads the business id. KafeAndMilkAsync and SupplierAsync create the shared
 * articles and partner, and ItemsAsync maps articles to the stock item ids that later requests
 * address. QuantitiesAsync reads quantities back for the final balance checks. One test reads the
 * database directly through the host's services to wait for a background booking.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Persistence;

namespace TelvoBex.Tests;

/// <summary>Stock, customer debts and purchases (modules stock, debts, purchases), each behind its module check.</summary>
public class StockTests
{
    /// <summary>
    /// The module set for the two purchase tests, whose invoices and orders use a supplier partner,
    /// stock items and the purchases routes together.
    /// </summary>
    static readonly string[] All = ["partners", "stock", "purchases", "debts"];

    /// <summary>A fiscal host with the given modules on, an admin client, and the business id.</summary>
    static async Task<(AgentHost Host, HttpClient Client, Guid Business)> StartAsync(StandIn atk, params string[] modules)
    {
        // The host is returned undisposed, and each caller takes ownership of it with an await
        // using.
        var host = Flows.FiscalHost(atk, services: Flows.WithModules(modules));
        var client = await Flows.AdminAsync(host);
        // The business id comes from the setup route, and CatalogSteps.ArticleAsync needs it to
        // create articles.
        var business = (await client.GetFromJsonAsync<JsonElement>("/api/setup/business")).GetProperty("id").GetGuid();
        return (host, client, business);
    }

    [Theory]
    [InlineData("/api/stock/items", "stock")]
    [InlineData("/api/stock/recipes", "stock")]
    [InlineData("/api/debts", "debts")]
    [InlineData("/api/purchases/orders", "purchases")]
    public async Task Without_a_grant_the_module_routes_answer_module_off(string route, string module)
    {
        // With no modules granted, each route answers 404 with a JSON body naming the code
        // module_off and the module that gates the route; for example, /api/stock/recipes gives
        // stock.
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        var off = await Flows.JsonAsync(await client.GetAsync(route), HttpStatusCode.NotFound);
        Assert.Equal("module_off", off.GetProperty("code").GetString());
        Assert.Equal(module, off.GetProperty("module").GetString());
    }

    [Fact]
    public async Task Stock_items_opening_lots_minimum_tracking_and_log()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, biz) = await StartAsync(atk, "stock");
        // The host is declared after atk, so it is disposed first, while the ATK stub it talks to
        // is still running.
        await using var _ = host;
        var (kafe, qum) = await KafeAndMilkAsync(client, biz);
        var items = await ItemsAsync(client);

        // The first count of an item with no movements becomes its opening balance: 12 units at
        // unit cost 4000.
        var opened = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[kafe]}/count", new { quantity = 12, reason = "Gjendja fillestare", unitCostMinor = 4000 }), HttpStatusCode.OK);
        Assert.Equal(12m, opened.GetProperty("quantity").GetDecimal());
        // A second count on the same item is refused because the item already has a movement.
        var again = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[kafe]}/count", new { quantity = 10, reason = "x" }), HttpStatusCode.BadRequest);
        Assert.Contains("ka lëvizje", again.GetProperty("error").GetString());

        // Lots take ISO dates; the dotted date on the next line is refused, so only lot L-7 is
        // listed.
        var lot = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[kafe]}/lots", new { lotNo = "L-7", expiryDate = "2099-01-31", quantity = 11 }), HttpStatusCode.OK);
        Assert.Equal("L-7", lot.GetProperty("lotNo").GetString());
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[kafe]}/lots", new { lotNo = "L-8", expiryDate = "31.01.2099", quantity = 1 }), HttpStatusCode.BadRequest);
        Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/stock/lots"), HttpStatusCode.OK)).EnumerateArray());

        // A negative minimum is refused. A minimum of 20 against 12 on hand puts Kafe below
        // minimum in the summary.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/stock/items/{items[kafe]}/minimum", new { minimum = -1 }), HttpStatusCode.BadRequest);
        Assert.Equal(20m, (await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/stock/items/{items[kafe]}/minimum", new { minimum = 20 }), HttpStatusCode.OK)).GetProperty("minQuantity").GetDecimal());
        // Milk stops being tracked, which leaves Kafe as the only tracked item.
        Assert.False((await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/stock/items/{items[qum]}/tracking", new { tracksStock = false }), HttpStatusCode.OK)).GetProperty("tracksStock").GetBoolean());

        // A lot long expired: counted as expired, and among the lots expiring within 30 days too.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[kafe]}/lots", new { lotNo = "L-1", expiryDate = "2020-01-31", quantity = 1 }), HttpStatusCode.OK);
        // tracked 1 is Kafe alone, and belowMinimum 1 is its 12 < 20. Lot L-1 counts once under
        // expired and once under expiringSoon, while L-7 falls under neither.
        var summary = await Flows.JsonAsync(await client.GetAsync("/api/stock/summary"), HttpStatusCode.OK);
        Assert.Equal(1, summary.GetProperty("tracked").GetInt32());
        Assert.Equal(1, summary.GetProperty("belowMinimum").GetInt32());
        Assert.Equal((1, 1), (summary.GetProperty("expired").GetInt32(), summary.GetProperty("expiringSoon").GetInt32()));
        // Adding lots records no movement, so Kafe still has only its Opening movement, and the
        // log holds that one entry.
        var moves = await Flows.JsonAsync(await client.GetAsync($"/api/stock/items/{items[kafe]}/movements"), HttpStatusCode.OK);
        Assert.Equal("Opening", Assert.Single(moves.EnumerateArray()).GetProperty("type").GetString());
        Assert.True((await Flows.JsonAsync(await client.GetAsync("/api/stock/integrity"), HttpStatusCode.OK)).GetProperty("ok").GetBoolean());
        Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/stock/log"), HttpStatusCode.OK)).EnumerateArray());
        // The date filter takes ISO dates and still finds the opening entry; a dotted date is
        // refused with 400.
        Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/stock/log?from=2026-01-01&to=2099-12-31"), HttpStatusCode.OK)).EnumerateArray());
        await Flows.JsonAsync(await client.GetAsync("/api/stock/log?from=13.12.2026"), HttpStatusCode.BadRequest);

        // Closing the opening period returns open = false. After that, a count on milk is refused
        // even though milk has no movements.
        Assert.False((await Flows.JsonAsync(await client.PostAsync("/api/stock/opening/close", null), HttpStatusCode.OK)).GetProperty("open").GetBoolean());
        var closed = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[qum]}/count", new { quantity = 3, reason = "vonë" }), HttpStatusCode.BadRequest);
        Assert.Contains("mbyllur", closed.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Count_sheet_pdf_a_count_and_waste()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, biz) = await StartAsync(atk, "stock");
        await using var _ = host;
        var (kafe, qum) = await KafeAndMilkAsync(client, biz);
        var items = await ItemsAsync(client);

        // The count sheet is checked by its content type and by its first four bytes.
        var pdf = await client.GetAsync("/api/stock/count-sheet.pdf");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        Assert.Equal("%PDF"u8.ToArray(), (await pdf.Content.ReadAsByteArrayAsync())[..4]);

        // Neither item has movements yet, so both lines become openings: Kafe 10 and milk 4.5.
        var sheet = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/stock/counts", new { lines = new[] { new { stockItemId = items[kafe], quantity = 10m }, new { stockItemId = items[qum], quantity = 4.5m } }, reason = "Numërimi i parë" }), HttpStatusCode.OK);
        Assert.Equal(2, sheet.GetProperty("openings").GetInt32());
        // On the recount, Kafe going from 10 to 9 is one adjustment, and milk staying at 4.5 is
        // unchanged.
        var recount = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/stock/counts", new { lines = new[] { new { stockItemId = items[kafe], quantity = 9m }, new { stockItemId = items[qum], quantity = 4.5m } }, reason = "Inventar" }), HttpStatusCode.OK);
        Assert.Equal((1, 1), (recount.GetProperty("adjustments").GetInt32(), recount.GetProperty("unchanged").GetInt32()));

        // Waste needs a non-blank reason; with one, milk drops to 4.5 − 0.5 = 4.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[qum]}/waste", new { quantity = 1, reason = " " }), HttpStatusCode.BadRequest);
        Assert.Equal(4m, (await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/stock/items/{items[qum]}/waste", new { quantity = 0.5m, reason = "Prishur" }), HttpStatusCode.OK)).GetProperty("quantity").GetDecimal());
        // The batch waste with one line reports recorded 1, and Kafe drops to 9 − 2 = 7.
        Assert.Equal(1, (await Flows.JsonAsync(await client.PostAsJsonAsync("/api/stock/waste", new { lines = new[] { new { stockItemId = items[kafe], quantity = 2m } }, reason = "Thyer" }), HttpStatusCode.OK)).GetProperty("recorded").GetInt32());

        // Filtered by type Waste, the log is expected to list the later batch entry before the
        // single-item one.
        var waste = await Flows.JsonAsync(await client.GetAsync("/api/stock/log?type=Waste"), HttpStatusCode.OK);
        Assert.Equal(["Thyer", "Prishur"], waste.EnumerateArray().Select(r => r.GetProperty("reason").GetString()));
        Assert.Equal(7m, (await QuantitiesAsync(client))[kafe]);
    }

    [Fact]
    public async Task Recipes_links_and_the_sale_without_stock_rule()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, biz) = await StartAsync(atk, "stock");
        await using var _ = host;
        var (kafe, qum) = await KafeAndMilkAsync(client, biz);
        var mak = await CatalogSteps.ArticleAsync(client, biz, "M1", "Makiato", "CP", 12000);
        var pako = await CatalogSteps.ArticleAsync(client, biz, "P6", "Kafe pako 6", "PK", 50000);
        var items = await ItemsAsync(client);
        // Opening counts of 8 Kafe and 1 milk; the response is not checked.
        await client.PostAsJsonAsync("/api/stock/counts", new { lines = new[] { new { stockItemId = items[kafe], quantity = 8m }, new { stockItemId = items[qum], quantity = 1m } }, reason = "Fillim" });

        // A recipe that uses its own article as a component is refused.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/stock/recipes/{mak}", new { lines = new[] { new { componentArticleId = mak, quantity = 1m } } }), HttpStatusCode.BadRequest);
        // One makiato uses 1 Kafe and 0.1 milk.
        var recipe = await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/stock/recipes/{mak}", new { lines = new[] { new { componentArticleId = kafe, quantity = 1m }, new { componentArticleId = qum, quantity = 0.1m } } }), HttpStatusCode.OK);
        Assert.Equal(2, recipe.GetProperty("lines").GetArrayLength());
        Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/stock/recipes"), HttpStatusCode.OK)).EnumerateArray());
        // Each pack article sold takes 6 units of Kafe.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/stock/links/{pako}", new { stockArticleId = kafe, kind = "pack", units = 6 }), HttpStatusCode.OK);
        Assert.Equal("pack", Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/stock/links"), HttpStatusCode.OK)).EnumerateArray()).GetProperty("kind").GetString());

        // The sale-without-stock rule starts as warn, refuses unknown values, and is set to block
        // for the sales below.
        Assert.Equal("warn", (await Flows.JsonAsync(await client.GetAsync("/api/stock/settings"), HttpStatusCode.OK)).GetProperty("sellWithoutStock").GetString());
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/stock/settings", new { sellWithoutStock = "maybe" }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/stock/settings", new { sellWithoutStock = "block" }), HttpStatusCode.OK);

        // 8 Kafe on hand: a pack of 6 and a makiato pass; a second pack needs 6 more and is refused,
        // although the first sale is not booked into stock yet.
        await CatalogSteps.SellAsync(client, HttpStatusCode.Created, (pako, 1f), (mak, 1f));
        // The second pack needs 6 Kafe, but only 8 − 6 − 1 = 1 remains, so the error quotes 1.
        var refused = await Flows.JsonAsync(await CatalogSteps.SaleAsync(client, new { lines = CatalogSteps.Lines((pako, 1f)) }), HttpStatusCode.BadRequest);
        Assert.Contains("në stok ka vetëm 1", refused.GetProperty("error").GetString());
        // An override with the short reason "ok" is refused. A longer reason lets the sale
        // through, and the sale is then listed with that reason.
        await Flows.JsonAsync(await CatalogSteps.SaleAsync(client, new { lines = CatalogSteps.Lines((pako, 1f)), allowWithoutStock = true, allowWithoutStockReason = "ok" }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await CatalogSteps.SaleAsync(client, new { lines = CatalogSteps.Lines((pako, 1f)), allowWithoutStock = true, allowWithoutStockReason = "Malli erdhi sot" }), HttpStatusCode.Created);
        var exceptional = Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/stock/settings/sold-without-stock"), HttpStatusCode.OK)).EnumerateArray());
        Assert.Equal("Malli erdhi sot", exceptional.GetProperty("reason").GetString());

        // Kafe is 8 − 6 − 1 − 6 = −5, and milk is 1 − 0.1 = 0.9.
        var on = await QuantitiesAsync(client);
        Assert.Equal((-5m, 0.9m), (on[kafe], on[qum]));
    }

    [Fact]
    public async Task Issued_coupons_are_booked_into_stock_by_the_background_service()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, biz) = await StartAsync(atk, "stock");
        await using var _ = host;
        var (kafe, qum) = await KafeAndMilkAsync(client, biz);
        var mak = await CatalogSteps.ArticleAsync(client, biz, "M1", "Makiato", "CP", 12000);
        // Sets the makiato recipe to 1 Kafe and 0.1 milk per unit; the response is not checked.
        await client.PutAsJsonAsync($"/api/stock/recipes/{mak}", new { lines = new[] { new { componentArticleId = kafe, quantity = 1m }, new { componentArticleId = qum, quantity = 0.1m } } });
        await ItemsAsync(client); // the stock starts here; coupons from now on are booked

        // A single coupon holds two makiatos and one Kafe.
        var sale = await CatalogSteps.SellAsync(client, HttpStatusCode.Created, (mak, 2f), (kafe, 1f));
        var coupon = sale.GetProperty("id").GetGuid();
        var booked = false;
        // Polls up to 60 times, 500 ms apart (about 30 s), for the row that marks the coupon as
        // booked. Each pass opens a new scope, so it gets its own TelradorDbContext.
        for (var i = 0; i < 60 && !booked; i++)
        {
            await Task.Delay(500);
            using var scope = host.Services.CreateScope();
            booked = await scope.ServiceProvider.GetRequiredService<TelradorDbContext>().StockCouponPosts.AnyAsync(p => p.CouponId == coupon);
        }
        Assert.True(booked, "the hosted service did not book the coupon");
        var on = await QuantitiesAsync(client);
        // Kafe is −(2 × 1 + 1) = −3 and milk is −(2 × 0.1) = −0.2. The makiato stays at 0 because
        // its components are booked in its place.
        Assert.Equal((-3m, -0.2m, 0m), (on[kafe], on[qum], on[mak]));
    }

    [Fact]
    public async Task Sell_on_account_within_the_limit_then_pay_and_reverse()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, biz) = await StartAsync(atk, "partners", "debts");
        await using var _ = host;
        var kafe = await CatalogSteps.ArticleAsync(client, biz, "K1", "Kafe", "CP", 100000); // 10 €
        var agim = (await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new { name = "Agim Berisha", isCustomer = true, isSupplier = false, kind = "Person", phone = "044 111 222" }), HttpStatusCode.Created)).GetProperty("id").GetGuid();
        // Builds a sale of qty Kafe with one Other payment of amount, charged to the customer
        // through debtPartnerId. Two Kafe at 10 € pair with 2000 here, and so on.
        object OnAccount(float qty, long amount) => new { lines = CatalogSteps.Lines((kafe, qty)), payments = new[] { new { method = "Other", amountMinor = amount } }, debtPartnerId = agim };

        // Refused while the customer has no credit allowed.
        var notAllowed = await Flows.JsonAsync(await CatalogSteps.SaleAsync(client, OnAccount(1, 1000)), HttpStatusCode.BadRequest);
        Assert.Contains("nuk blen me borxh", notAllowed.GetProperty("error").GetString());
        // Sets a credit limit of 5000 with 30 due days.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/debts/{agim}/credit", new { allowed = true, limitMinor = 5000, dueDays = 30 }), HttpStatusCode.OK);
        await Flows.JsonAsync(await CatalogSteps.SaleAsync(client, OnAccount(2, 2000)), HttpStatusCode.Created);
        // The balance is 2000 after the previous sale. This sale would take it to 2000 + 4000 =
        // 6000, over the 5000 limit, so it is refused, and 5000 − 2000 = 3000 stays available.
        var over = await Flows.JsonAsync(await CatalogSteps.SaleAsync(client, OnAccount(4, 4000)), HttpStatusCode.BadRequest);
        Assert.Contains("kufiri", over.GetProperty("error").GetString());
        Assert.Equal(3000, (await Flows.JsonAsync(await client.GetAsync($"/api/debts/{agim}/credit"), HttpStatusCode.OK)).GetProperty("availableMinor").GetInt64());

        // This payment is refused; the accepted one differs by a lowercase method and a note. The
        // balance then falls to 2000 − 500 = 1500.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/debts/{agim}/payments", new { amountMinor = 500, method = "Cash" }), HttpStatusCode.BadRequest);
        var paid = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/debts/{agim}/payments", new { amountMinor = 500, method = "cash", note = "pjesa e parë" }), HttpStatusCode.OK);
        Assert.Equal(1500, paid.GetProperty("customer").GetProperty("balanceMinor").GetInt64());
        // The payment entry's id is taken from the returned entries. Reversing it brings the
        // balance back to 2000, and the customer list shows the same.
        var payment = paid.GetProperty("entries").EnumerateArray().First(e => e.GetProperty("kind").GetString() == "payment").GetProperty("id").GetGuid();
        var reversed = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/debts/entries/{payment}/reverse", new { reason = "Gabim në shumë" }), HttpStatusCode.OK);
        Assert.Equal(2000, reversed.GetProperty("customer").GetProperty("balanceMinor").GetInt64());
        var list = Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/debts"), HttpStatusCode.OK)).EnumerateArray());
        Assert.Equal(2000, list.GetProperty("balanceMinor").GetInt64());
    }

    [Fact]
    public async Task Purchase_invoice_with_lines_attachment_last_price_and_cancel()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, biz) = await StartAsync(atk, All);
        await using var _ = host;
        var (kafe, qum) = await KafeAndMilkAsync(client, biz);
        var items = await ItemsAsync(client);
        var sup = await SupplierAsync(client);
        // Builds one invoice from the supplier under a given number and Kafe quantity: Kafe (with
        // a lot) and milk for resale, plus a transport expense line that has no stock item.
        object Invoice(string number, decimal qty) => new { partnerId = sup, number, date = "2026-12-10", kind = "Domestic", lines = new object[] {
            new { stockItemId = items[kafe], quantity = qty, unitPriceMinor = 5000, vatRate = "18", purpose = "Resale", lotNo = "L1", expiryDate = "2099-01-01" },
            new { stockItemId = items[qum], quantity = 5m, unitPriceMinor = 6000, vatRate = "8", purpose = "Resale" },
            new { description = "Transporti", quantity = 1m, unitPriceMinor = 20000, vatRate = "18", purpose = "Expense" } } };

        // A blank number with no lines is refused.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/purchases", new { partnerId = sup, number = " ", date = "2026-12-10", kind = "Domestic", lines = Array.Empty<object>() }), HttpStatusCode.BadRequest);
        var doc = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/purchases", Invoice("F-1", 10m)), HttpStatusCode.Created);
        // The totals divide line amounts by 100: Kafe 10 × 5000 = 50000 → 500, milk 5 × 6000 →
        // 300, transport 20000 → 200. VAT is 18% of 500 = 90, 8% of 300 = 24 and 18% of 200 = 36.
        Assert.Equal((500 + 300 + 200, 90 + 24 + 36), (doc.GetProperty("netMinor").GetInt64(), doc.GetProperty("vatMinor").GetInt64()));
        // Reusing number F-1 for the same supplier is a conflict, whatever the lines.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/purchases", Invoice("F-1", 1m)), HttpStatusCode.Conflict);
        var id = doc.GetProperty("id").GetGuid();

        // Content that is not valid base64 is refused. The stored PDF comes back byte for byte
        // with the application/pdf content type.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/purchases/{id}/attachment", new { fileName = "f1.pdf", contentBase64 = "not base64!" }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/purchases/{id}/attachment", new { fileName = "f1.pdf", contentBase64 = Convert.ToBase64String("%PDF-1.4 fatura"u8.ToArray()) }), HttpStatusCode.OK);
        var file = await client.GetAsync($"/api/purchases/{id}/attachment");
        Assert.Equal("application/pdf", file.Content.Headers.ContentType?.MediaType);
        Assert.Equal("%PDF-1.4 fatura", await file.Content.ReadAsStringAsync());

        // The last price for this supplier and Kafe comes from F-1: 5000.
        var last = await Flows.JsonAsync(await client.GetAsync($"/api/purchases/last-price?partnerId={sup}&stockItemId={items[kafe]}"), HttpStatusCode.OK);
        Assert.Equal((5000, "F-1"), (last.GetProperty("unitPriceMinor").GetInt64(), last.GetProperty("number").GetString()));
        Assert.True(Assert.Single((await Flows.JsonAsync(await client.GetAsync("/api/purchases?from=2026-12-01&to=2026-12-31"), HttpStatusCode.OK)).EnumerateArray()).GetProperty("hasAttachment").GetBoolean());
        // The invoice added 10 Kafe and 5 milk to stock.
        Assert.Equal((10m, 5m), ((await QuantitiesAsync(client))[kafe], (await QuantitiesAsync(client))[qum]));

        // Cancelling needs a reason and works once, giving status Cancelled; a second cancel is a
        // conflict. Kafe then goes back from 10 to 0.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/purchases/{id}/cancel", new { reason = "" }), HttpStatusCode.BadRequest);
        Assert.Equal("Cancelled", (await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/purchases/{id}/cancel", new { reason = "Fatura e gabuar" }), HttpStatusCode.OK)).GetProperty("status").GetString());
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/purchases/{id}/cancel", new { reason = "Përsëri" }), HttpStatusCode.Conflict);
        Assert.Equal(0m, (await QuantitiesAsync(client))[kafe]);
    }

    [Fact]
    public async Task Purchase_order_from_the_proposal_as_pdf_and_email_to_the_supplier()
    {
        // LocalSmtp captures the mail that the order send produces.
        using var smtp = await LocalSmtp.StartAsync();
        await using var atk = await StandIn.AtkAsync();
        var (host, client, biz) = await StartAsync(atk, All);
        await using var _ = host;
        var (kafe, qum) = await KafeAndMilkAsync(client, biz);
        var items = await ItemsAsync(client);
        var sup = await SupplierAsync(client);
        // Invoice F-9, at VAT 0, puts 4 Kafe and 2 milk in stock; its response is not checked.
        await client.PostAsJsonAsync("/api/purchases", new { partnerId = sup, number = "F-9", date = "2026-12-01", kind = "Domestic", lines = new[] {
            new { stockItemId = items[kafe], quantity = 4m, unitPriceMinor = 5000, vatRate = "0", purpose = "Resale" },
            new { stockItemId = items[qum], quantity = 2m, unitPriceMinor = 6000, vatRate = "0", purpose = "Resale" } } });
        // With minimum 10 and 4 on hand, the proposal suggests 10 − 4 = 6 Kafe. Milk, with no
        // minimum set here, gets 0.
        await client.PutAsJsonAsync($"/api/stock/items/{items[kafe]}/minimum", new { minimum = 10 });

        var proposal = await Flows.JsonAsync(await client.GetAsync($"/api/purchases/orders/proposal?partnerId={sup}"), HttpStatusCode.OK);
        var proposed = proposal.EnumerateArray().ToDictionary(r => r.GetProperty("stockItemId").GetGuid(), r => r.GetProperty("proposed").GetDecimal());
        Assert.Equal((6m, 0m), (proposed[items[kafe]], proposed[items[qum]]));
        // An order with no lines is refused.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/purchases/orders", new { partnerId = sup, lines = Array.Empty<object>() }), HttpStatusCode.BadRequest);
        // The expected price is optional on a line.
        var order = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/purchases/orders", new { partnerId = sup, notes = "Sa më shpejt", lines = new object[] {
            new { stockItemId = items[kafe], quantity = 2m, expectedPriceMinor = 5000L }, new { stockItemId = items[qum], quantity = 3m }, new { stockItemId = items[kafe], quantity = 4m } } }), HttpStatusCode.OK);
        // The two Kafe lines are one order line of 6.
        Assert.Equal([6m, 3m], order.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("quantity").GetDecimal()));
        var id = order.GetProperty("id").GetGuid();
        var pdf = await client.GetAsync($"/api/purchases/orders/{id}/pdf");
        Assert.Equal("%PDF"u8.ToArray(), (await pdf.Content.ReadAsByteArrayAsync())[..4]);

        // Points the e-mail settings at the local SMTP server before any send.
        await client.PutAsJsonAsync("/api/email/settings", smtp.EmailSettings());
        // An invalid address is refused. An empty one sends to the supplier's stored e-mail, which
        // the single captured mail contains along with a PDF part.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/purchases/orders/{id}/send", new { to = "pa-adrese" }), HttpStatusCode.BadRequest);
        var sent = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/purchases/orders/{id}/send", new { to = "" }), HttpStatusCode.OK);
        Assert.Equal(("Sent", "porosi@furnitori.test"), (sent.GetProperty("status").GetString(), sent.GetProperty("sentTo").GetString()));
        var mail = Assert.Single(smtp.Messages());
        Assert.Contains("porosi@furnitori.test", mail);
        Assert.Contains("application/pdf", mail);
        // A sent order can still be cancelled.
        Assert.Equal("Cancelled", (await Flows.JsonAsync(await client.PostAsync($"/api/purchases/orders/{id}/cancel", null), HttpStatusCode.OK)).GetProperty("status").GetString());
    }

    /// <summary>The two articles most stock jobs start from: Kafe (CP, 1.00 €) and Qumësht (LTR, 0.80 €).</summary>
    static async Task<(Guid Kafe, Guid Qum)> KafeAndMilkAsync(HttpClient client, Guid business) =>
        (await CatalogSteps.ArticleAsync(client, business, "K1", "Kafe", "CP", 10000), await CatalogSteps.ArticleAsync(client, business, "Q1", "Qumësht", "LTR", 8000));

    /// <summary>
    /// Creates a supplier-only partner of kind Arbk with an e-mail. It serves as the invoice
    /// partner and as the order's default recipient.
    /// </summary>
    static async Task<Guid> SupplierAsync(HttpClient client) =>
        (await Flows.JsonAsync(await client.PostAsJsonAsync("/api/partners", new { name = "Furnitori A", isCustomer = false, isSupplier = true, kind = "Arbk", nui = "811111111", email = "porosi@furnitori.test" }), HttpStatusCode.Created)).GetProperty("id").GetGuid();

    /// <summary>Article id → stock item id.</summary>
    static async Task<Dictionary<Guid, Guid>> ItemsAsync(HttpClient client) =>
        (await Flows.JsonAsync(await client.GetAsync("/api/stock/items"), HttpStatusCode.OK)).EnumerateArray()
            .ToDictionary(i => i.GetProperty("articleId").GetGuid(), i => i.GetProperty("id").GetGuid());

    /// <summary>Article id → quantity on hand.</summary>
    static async Task<Dictionary<Guid, decimal>> QuantitiesAsync(HttpClient client) =>
        (await Flows.JsonAsync(await client.GetAsync("/api/stock/items"), HttpStatusCode.OK)).EnumerateArray()
            .ToDictionary(i => i.GetProperty("articleId").GetGuid(), i => i.GetProperty("quantity").GetDecimal());
}
