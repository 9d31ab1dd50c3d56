using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TelvoBex.Features.Catalog.Fields;
using TelvoBex.Features.Market;
using TelvoBex.Features.Pharmacy;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Tests;

/// <summary>Market (scale labels, shelf labels, net quantity and brand), price changes and pharmacy.</summary>
public sealed class MarketTests
{
    /// <summary>POST /api/catalog/articles (price in 10⁻⁴ EUR); returns the new article's id.</summary>
    internal static async Task<Guid> ArticleAsync(HttpClient c, string code, string name, long price, string unit = "EA")
    {
        // Articles belong to a business, so its id is read from the setup endpoint before every
        // creation.
        var business = await Flows.JsonAsync(await c.GetAsync("/api/setup/business"));
        // The SKU is the code prefixed with "SKU", VAT letter C and category PP are fixed, and the
        // expected answer is 201 Created.
        var a = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/catalog/articles", new
        {
            businessId = business.GetProperty("id").GetGuid(), sku = "SKU" + code, name, unitPriceMinor = price,
            vatLetter = "C", unitCode = unit, categoryCode = "PP", code,
        }), HttpStatusCode.Created);
        return a.GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Completes a 12-digit scale code with the check digit ScaleBarcodes computes, giving a
    /// 13-digit EAN, so no test hard-codes a check digit.
    /// </summary>
    private static string Ean(string twelve) => twelve + ScaleBarcodes.CheckDigit(twelve);

    private static long Price(JsonElement article) => article.GetProperty("unitPriceMinor").GetInt64();

    [Fact]
    public async Task Market_scale_labels_shelf_labels_and_article_info()
    {
        await using var atk = await StandIn.AtkAsync();
        using (var off = Flows.FiscalHost(atk))
        {
            var refused = await Flows.JsonAsync(await (await Flows.AdminAsync(off)).GetAsync("/api/market/scale-formats"), HttpStatusCode.NotFound);
            Assert.Equal("module_off", refused.GetProperty("code").GetString());
        }

        using var host = Flows.FiscalHost(atk, services: Flows.WithModules("market"));
        var c = await Flows.AdminAsync(host);
        // Cheese is sold by the kilogram (unit KGN) at 12,00 €/kg, bread per piece at 0,50 €.
        var cheese = await ArticleAsync(c, "42", "Djathë", 120000, "KGN");
        var bread = await ArticleAsync(c, "43", "Bukë", 5000);

        // Before any formats are saved, the endpoint reports saved as false.
        Assert.False((await Flows.JsonAsync(await c.GetAsync("/api/market/scale-formats"))).GetProperty("saved").GetBoolean());
        // A twelve-character pattern with no C position is refused with 400.
        await Flows.JsonAsync(await c.PutAsJsonAsync("/api/market/scale-formats", new { formats = new[] { new { pattern = "21IIIIIWWWWW" } } }), HttpStatusCode.BadRequest);
        // Patterns are accepted in lower case and stored upper-cased, as the first returned
        // pattern shows.
        var saved = await Flows.JsonAsync(await c.PutAsJsonAsync("/api/market/scale-formats", new { formats = new[] { new { pattern = "20iiiiiwwwwwc" }, new { pattern = "22IIIIIMMMMMC" } } }));
        Assert.Equal("20IIIIIWWWWWC", saved.GetProperty("formats")[0].GetProperty("pattern").GetString());

        // 1.250 kg of cheese, and a 3,00 € label for the same cheese (12 €/kg → 0.25 kg).
        var weighed = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/scale-label", new { code = Ean("200004201250") }));
        // Label 20 00042 01250 splits into prefix 20, item 00042 for article code 42, and weight
        // field 01250, which reads as 1.250 kg.
        Assert.Equal(("weight", 1.25m), (weighed.GetProperty("kind").GetString(), weighed.GetProperty("quantity").GetDecimal()));
        // Label 22 00042 00300 carries a price of 3,00 €; divided by 12,00 €/kg, that gives 0.25
        // kg.
        var priced = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/scale-label", new { code = Ean("220004200300") }));
        Assert.Equal(0.25m, priced.GetProperty("quantity").GetDecimal());
        // The till sells what the label says: 1.250 kg × 12,00 € = 15,00 €.
        var sale = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/coupons/sale", new
        {
            lines = new[] { new { articleId = cheese, quantity = weighed.GetProperty("quantity").GetSingle(), vatLetter = "C" } },
        }), HttpStatusCode.Created);
        // The quantity goes to the till as a float (1.25), and the coupon total is in cents: 1.25
        // × 12,00 € = 1500.
        Assert.Equal(1500, sale.GetProperty("totalMinor").GetInt64());
        // The same weight label with its last digit set to 0 fails the check digit; this error
        // body carries its code under the key kodi.
        var misread = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/scale-label", new { code = "2000042012500" }), HttpStatusCode.BadRequest);
        Assert.Equal("scale_check_digit", misread.GetProperty("kodi").GetString());

        // show=never lists articles that never had a shelf label, here both new ones.
        Assert.Equal(2, (await Flows.JsonAsync(await c.GetAsync("/api/market/shelf-labels?show=never"))).GetArrayLength());
        // Only the media type and the %PDF bytes at the start of the body are checked.
        var pdf = await c.PostAsJsonAsync("/api/market/shelf-labels/pdf", new { articleIds = new[] { cheese }, sheet = "a4-3x8" });
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync())[..4]);

        // A ZPL label printer on loopback keeps the bytes it gets.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint when the
        // destination is registered.
        printer.Start();
        // One connection is accepted and read until the sender closes it, so awaiting this task
        // later yields the whole ZPL job.
        var received = Task.Run(async () =>
        {
            using var socket = await printer.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await socket.GetStream().CopyToAsync(bytes);
            return Encoding.UTF8.GetString(bytes.ToArray());
        });
        var label = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/printing/destinations", new
        {
            name = "Etiketat", kind = "label", host = "127.0.0.1", port = ((IPEndPoint)printer.LocalEndpoint).Port, labelLanguage = "zpl",
        }));
        // Printuar must be 2, and the job must contain both prices and the ^PQ2 print-quantity
        // command for copies = 2.
        var printed = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/shelf-labels/print", new { articleIds = new[] { cheese, bread }, destinationId = label.GetProperty("id").GetGuid(), copies = 2 }));
        Assert.Equal(2, printed.GetProperty("printuar").GetInt32());
        var zpl = await received;
        // The listener is stopped only after the job has been received.
        printer.Stop();
        // The cheese label shows its per-kilogram price and the bread label its piece price, both
        // with comma decimals.
        Assert.Contains("12,00 €/kg", zpl);
        Assert.Contains("0,50 €", zpl);
        Assert.Contains("^PQ2", zpl);
        // Marking with an empty id list is refused.
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/shelf-labels/mark", new { articleIds = Array.Empty<Guid>() }), HttpStatusCode.BadRequest);
        // After the print, the default shelf-label list has no article left waiting.
        Assert.Equal(0, (await Flows.JsonAsync(await c.GetAsync("/api/market/shelf-labels"))).GetArrayLength());

        // GRM is refused as a net unit while g is accepted; the cheese gets 0.5 kg.
        await Flows.JsonAsync(await c.PutAsJsonAsync($"/api/market/article-info/{bread}", new { netQuantity = 500m, netUnit = "GRM", brand = "Furra" }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await c.PutAsJsonAsync($"/api/market/article-info/{bread}", new { netQuantity = 500m, netUnit = "g", brand = "Furra" }));
        await Flows.JsonAsync(await c.PutAsJsonAsync($"/api/market/article-info/{cheese}", new { netQuantity = 0.5m, netUnit = "kg", brand = "Ferma" }));
        Assert.Equal(2, (await Flows.JsonAsync(await c.GetAsync("/api/market/article-info"))).GetArrayLength());
        // Brands entered as Furra then Ferma come back in alphabetical order, compared as raw
        // JSON.
        Assert.Equal("[\"Ferma\",\"Furra\"]", (await Flows.JsonAsync(await c.GetAsync("/api/market/brands"))).GetRawText());
    }

    [Fact]
    public async Task Price_changes_now_undo_cancel_and_from_a_purchase()
    {
        await using var atk = await StandIn.AtkAsync();
        // Proposals from a purchase need partners, stock and purchases besides market.
        using var host = Flows.FiscalHost(atk, services: Flows.WithModules("market", "partners", "stock", "purchases"));
        var c = await Flows.AdminAsync(host);
        var rice = await ArticleAsync(c, "1", "Oriz", 20000);
        var sugar = await ArticleAsync(c, "2", "Sheqer", 15000);
        // Reads an article's current price in 10⁻⁴ EUR.
        async Task<long> PriceOf(Guid id) => Price(await Flows.JsonAsync(await c.GetAsync($"/api/catalog/articles/{id}")));

        // A preview changes nothing: rice at 2,00 € plus 10 % is 2,20 €, which rounding x9 turns
        // into 2,29 € (22900).
        var preview = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/price-changes/preview", new { articleIds = new[] { rice, sugar }, rule = new { kind = "percent", value = 10m, rounding = "x9" } }));
        Assert.Equal(22900, preview[0].GetProperty("newPriceMinor").GetInt64());
        // A 900 % rise is refused with 400.
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/price-changes/preview", new { articleIds = new[] { rice }, rule = new { kind = "percent", value = 900m } }), HttpStatusCode.BadRequest);

        // Amount rules add euros: +0,50 € takes rice from 20000 to 25000 and sugar from 15000 to
        // 20000 in one batch.
        var now = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/price-changes", new { articleIds = new[] { rice, sugar }, rule = new { kind = "amount", value = 0.5m } }));
        Assert.Equal((25000, 20000), (await PriceOf(rice), await PriceOf(sugar)));
        // Undo works on the batch id and reports how many articles it restored.
        var undo = await Flows.JsonAsync(await c.PostAsync($"/api/market/price-changes/{now.GetProperty("id")}/undo", null));
        Assert.Equal(2, undo.GetProperty("restored").GetInt32());
        Assert.Equal(20000, await PriceOf(rice));

        // A batch starting in two days leaves today's price at 20000.
        var planned = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/price-changes", new { articleIds = new[] { rice }, rule = new { kind = "set", value = 3m }, startsOn = DateTime.Now.AddDays(2).ToString("yyyy-MM-dd") }));
        Assert.Equal(20000, await PriceOf(rice));
        // Cancelling sets cancelledAt on the planned batch.
        var cancelled = await Flows.JsonAsync(await c.PostAsync($"/api/market/price-changes/{planned.GetProperty("id")}/cancel", null));
        Assert.NotEqual(JsonValueKind.Null, cancelled.GetProperty("cancelledAt").ValueKind);
        // A start date in the past is refused.
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/price-changes", new { articleIds = new[] { rice }, rule = new { kind = "set", value = 3m }, startsOn = "2020-01-01" }), HttpStatusCode.BadRequest);

        // Two purchase invoices: the second raises the cost of rice from 1,00 € to 1,40 €.
        var supplier = (await Flows.JsonAsync(await c.PostAsJsonAsync("/api/partners", new { name = "Furnitori A", isCustomer = false, isSupplier = true, kind = "Arbk", nui = "811111111" }), HttpStatusCode.Created)).GetProperty("id").GetGuid();
        // The stock item for rice is looked up by article id; First throws if stock holds none for
        // it.
        var item = (await Flows.JsonAsync(await c.GetAsync("/api/stock/items"))).EnumerateArray().First(i => i.GetProperty("articleId").GetGuid() == rice).GetProperty("id").GetGuid();
        // Buys 10 units at the given unit cost, at 0 % VAT and dated today, and returns the
        // purchase id.
        async Task<Guid> Buy(string number, long cost) => (await Flows.JsonAsync(await c.PostAsJsonAsync("/api/purchases", new
        {
            partnerId = supplier, number, date = DateTime.Now.ToString("yyyy-MM-dd"),
            lines = new[] { new { stockItemId = item, description = "Oriz", quantity = 10m, unitPriceMinor = cost, vatRate = "0" } },
        }), HttpStatusCode.Created)).GetProperty("id").GetGuid();
        await Buy("F-1", 10000);
        var second = await Buy("F-2", 14000);
        // The proposal from the second invoice with rounding 10 moves the cost from 1,00 € to 1,40
        // € and suggests 2,80 €, which equals 20000 × 14000 / 10000.
        var proposal = (await Flows.JsonAsync(await c.GetAsync($"/api/market/price-changes/from-purchase/{second}?rounding=10"))).GetProperty("rows")[0];
        Assert.Equal((10000, 14000, 28000), (proposal.GetProperty("costBeforeMinor").GetInt64(), proposal.GetProperty("costNewMinor").GetInt64(), proposal.GetProperty("suggestedPriceMinor").GetInt64()));
        // Rounding 7 is refused.
        await Flows.JsonAsync(await c.GetAsync($"/api/market/price-changes/from-purchase/{second}?rounding=7"), HttpStatusCode.BadRequest);
        // Applying sets the chosen 2,60 € rather than the suggestion.
        await Flows.JsonAsync(await c.PostAsJsonAsync($"/api/market/price-changes/from-purchase/{second}", new { lines = new[] { new { articleId = rice, priceMinor = 26000L } } }));
        Assert.Equal(26000, await PriceOf(rice));
        // Three batches are listed after the three accepted changes: the undone one, the cancelled
        // one and the one from the purchase.
        Assert.Equal(3, (await Flows.JsonAsync(await c.GetAsync("/api/market/price-changes"))).GetArrayLength());
    }

    /// <summary>The business clock with a movable offset: the test's way to let a planned day come.</summary>
    internal sealed class MovableClock(ITelradorClock inner) : ITelradorClock
    {
        /// <summary>
        /// Offset is added to UtcNow, and LocalNow converts that shifted instant, so both move
        /// together; the conversion, formatting and Sync members pass straight through to the inner
        /// clock unshifted.
        /// </summary>
        public TimeSpan Offset { get; set; }
        public string TimeZoneId => inner.TimeZoneId;
        public DateTimeOffset UtcNow => inner.UtcNow + Offset;
        public DateTimeOffset LocalNow => inner.ToLocal(UtcNow);
        public DateTimeOffset ToLocal(DateTimeOffset utcOrAny) => inner.ToLocal(utcOrAny);
        public DateTimeOffset ToUtc(DateTimeOffset localOrAny) => inner.ToUtc(localOrAny);
        public long ToUnixSeconds(DateTimeOffset instant) => inner.ToUnixSeconds(instant);
        public string FormatLocal(DateTimeOffset instant) => inner.FormatLocal(instant);
        public ClockSyncSnapshot Sync => inner.Sync;
    }

    [Fact]
    public async Task Planned_price_change_is_applied_by_the_hosted_service_when_its_day_comes()
    {
        await using var atk = await StandIn.AtkAsync();
        // The concrete TelradorClock is wrapped by one MovableClock singleton, and ITelradorClock
        // resolves to that same instance, so the app and the test see one offset.
        using var host = Flows.FiscalHost(atk, services: s => Flows.WithModules("market")(s.AddSingleton<TelradorClock>()
            .AddSingleton(sp => new MovableClock(sp.GetRequiredService<TelradorClock>()))
            .AddSingleton<ITelradorClock>(sp => sp.GetRequiredService<MovableClock>())));
        var c = await Flows.AdminAsync(host);
        var rice = await ArticleAsync(c, "1", "Oriz", 20000);
        // Tomorrow is taken from the business clock's local date, not the machine's.
        var tomorrow = host.Services.GetRequiredService<ITelradorClock>().LocalNow.AddDays(1).ToString("yyyy-MM-dd");
        var planned = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/market/price-changes", new { articleIds = new[] { rice }, rule = new { kind = "set", value = 3m }, startsOn = tomorrow }));
        Assert.Equal(tomorrow, planned.GetProperty("plannedFor").GetString());

        // The day comes; PlannedPricesHostedService's first pass (15 s after start) applies the batch.
        host.Services.GetRequiredService<MovableClock>().Offset = TimeSpan.FromDays(1);
        await Flows.SignInAsync(c, "01", Flows.AdminPin);
        // Polls every 500 ms for up to 30 s until rice costs 3,00 € (30000); the assertion fails
        // the test once the deadline has passed.
        for (var end = DateTime.UtcNow.AddSeconds(30); Price(await Flows.JsonAsync(await c.GetAsync($"/api/catalog/articles/{rice}"))) != 30000; await Task.Delay(500))
            Assert.True(DateTime.UtcNow < end, "the planned price was not applied");
        // The only batch must now carry appliedAt.
        var batch = (await Flows.JsonAsync(await c.GetAsync("/api/market/price-changes")))[0];
        Assert.NotEqual(JsonValueKind.Null, batch.GetProperty("appliedAt").ValueKind);
    }

    /// <summary>
    /// Worked cases from 2,00 €: amount −0,50 € gives 1,50 €, and set 2,31 € with rounding 5 gives
    /// 2,35 €.
    /// </summary>
    [Theory]
    [InlineData("percent", 10, "x9", 20000L, 22900L)]
    [InlineData("amount", -0.5, "cent", 20000L, 15000L)]
    [InlineData("set", 2.31, "5", 20000L, 23500L)]
    [InlineData("markup", 50, "10", 20000L, 15000L)]
    [InlineData("set", 0.001, "cent", 20000L, null)]
    public void Price_rules_give_the_new_price_or_skip(string kind, double value, string rounding, long price, long? expected)
    {
        // Every case passes the tuple (10000, false); markup 50 on it gives 15000, and set 0.001 €
        // is 10 units, below one cent, which yields no price.
        var (newPrice, skipped) = PriceRules.Apply(new PriceRule(kind, (decimal)value, rounding), price, (10000, false), 0m);
        Assert.Equal(expected, newPrice);
        // A null price must come with a skip reason, and a price without one.
        Assert.Equal(expected is null, skipped is not null);
    }

    [Theory]
    [InlineData("2000042012505", "42", ScaleValueKind.Weight, 1250)]
    [InlineData("2207777003001", "7777", ScaleValueKind.Price, 300)]
    [InlineData("5901234123457", null, null, 0)]
    [InlineData("2000042000001", "scale_zero", null, 0)]
    public void Scale_labels_read_by_the_default_formats(string code, string? item, ScaleValueKind? kind, long value)
    {
        // The check digit is recomputed from the first twelve digits, so the last digit in the
        // data does not matter.
        code = code[..12] + ScaleBarcodes.CheckDigit(code[..12]);
        // For the zero-weight case, the item column holds the expected error code.
        if (item == "scale_zero")
        {
            Assert.Equal(item, Assert.Throws<ScaleLabelException>(() => ScaleBarcodes.Read(code, ScaleBarcodes.Defaults)).Code);
            return;
        }
        var label = ScaleBarcodes.Read(code, ScaleBarcodes.Defaults);
        // Leading zeros of the item field are dropped, so 00042 reads as 42 and 07777 as 7777; the
        // code starting with 59 gives a null label.
        Assert.Equal(item, label?.ItemCode);
        Assert.Equal(kind, label?.Kind);
        Assert.Equal(value, label?.Value ?? 0);
    }

    [Fact]
    public async Task Pharmacy_flags_substitutes_prescription_and_register()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, services: Flows.WithModules("pharmacy"));
        var c = await Flows.AdminAsync(host);
        // The article-field catalogue the cloud would send, stored as the code stores it.
        using (var scope = host.Services.CreateScope())
        {
            // The field definitions are written straight into the database before any article uses
            // them.
            var db = scope.ServiceProvider.GetRequiredService<TelradorDbContext>();
            db.AddRange(new ArticleFieldDefinition { Key = "substanca_aktive", Label = "Substanca aktive" },
                new ArticleFieldDefinition { Key = "doza", Label = "Doza" });
            await db.SaveChangesAsync();
        }
        var brandA = await ArticleAsync(c, "101", "Paracetamol A", 15000);
        var brandB = await ArticleAsync(c, "102", "Paracetamol B", 12000);
        var morphine = await ArticleAsync(c, "103", "Morfinë", 90000);
        // The two brands differ only by an accented ó and a space in the dose, yet brandB is
        // expected as a substitute with the same dose.
        await Flows.JsonAsync(await c.PutAsJsonAsync($"/api/catalog/articles/{brandA}/fields", new { values = new { substanca_aktive = "Paracetamol", doza = "500 mg" } }));
        await Flows.JsonAsync(await c.PutAsJsonAsync($"/api/catalog/articles/{brandB}/fields", new { values = new { substanca_aktive = "Paracetamól", doza = "500mg" } }));
        await Flows.JsonAsync(await c.PutAsJsonAsync($"/api/pharmacy/articles/{brandA}", new { requiresPrescription = true, controlled = false }));
        // Marking an article controlled also makes it require a prescription, although false was
        // sent.
        var controlled = await Flows.JsonAsync(await c.PutAsJsonAsync($"/api/pharmacy/articles/{morphine}", new { requiresPrescription = false, controlled = true }));
        Assert.True(controlled.GetProperty("requiresPrescription").GetBoolean());
        // Only the two flagged articles are listed.
        Assert.Equal(2, (await Flows.JsonAsync(await c.GetAsync("/api/pharmacy/articles"))).GetArrayLength());

        var substitutes = await Flows.JsonAsync(await c.GetAsync($"/api/pharmacy/substitutes/{brandA}"));
        Assert.Equal(brandB, substitutes.GetProperty("items")[0].GetProperty("articleId").GetGuid());
        Assert.True(substitutes.GetProperty("items")[0].GetProperty("sameDose").GetBoolean());

        var sale = await Flows.JsonAsync(await c.PostAsJsonAsync("/api/coupons/sale", new
        {
            lines = new object[] { new { articleId = brandA, quantity = 2f, vatLetter = "C" }, new { articleId = morphine, quantity = 1f, vatLetter = "C" } },
        }), HttpStatusCode.Created);
        var coupon = sale.GetProperty("id").GetGuid();
        // A blank number is refused, and recording the same number on the same coupon a second
        // time conflicts.
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/pharmacy/prescriptions", new { couponId = coupon, number = " ", doctor = "Dr. Arta" }), HttpStatusCode.BadRequest);
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/pharmacy/prescriptions", new { couponId = coupon, number = "R-1", doctor = "Dr. Arta" }));
        await Flows.JsonAsync(await c.PostAsJsonAsync("/api/pharmacy/prescriptions", new { couponId = coupon, number = "R-1", doctor = "Dr. Arta" }), HttpStatusCode.Conflict);

        // Both sold lines appear in the register; the controlled-only filter keeps the morphine
        // line with its number.
        Assert.Equal(2, (await Flows.JsonAsync(await c.GetAsync("/api/pharmacy/register"))).GetArrayLength());
        var register = await Flows.JsonAsync(await c.GetAsync("/api/pharmacy/register?controlledOnly=true"));
        Assert.Equal(("Morfinë", "R-1"), (register[0].GetProperty("article").GetString(), register[0].GetProperty("number").GetString()));

        // Days are the business's (Europe/Belgrade): sold at 00:30 local on 14 Dec, it is listed under the 14th.
        using (var scope = host.Services.CreateScope())
        {
            // IssuedAt moves to 23:30 UTC on 13 Dec, which is 00:30 on 14 Dec in Belgrade at UTC+1
            // in winter.
            var db = scope.ServiceProvider.GetRequiredService<TelradorDbContext>();
            (await db.Set<Prescription>().SingleAsync()).IssuedAt = new DateTimeOffset(2026, 12, 13, 23, 30, 0, TimeSpan.Zero);
            await db.SaveChangesAsync();
        }
        // Both lines are listed for the 14th, so the date filter uses the business's local days.
        Assert.Equal(2, (await Flows.JsonAsync(await c.GetAsync("/api/pharmacy/register?from=2026-12-14&to=2026-12-14"))).GetArrayLength());
    }
}
