/*
 * Integration tests for the table-service and fast-food modules, the till's quick buttons and
 * print routing, each run against a fresh host over HTTP. StartAsync builds the host with the
 * requested module grants, seeded articles and an admin client, and returns the host for the test
 * to dispose. Kitchen and bar tickets go to NetworkPrinter, a loopback socket that records each
 * connection as one decoded job. Because printing happens behind the API, tests wait for jobs with
 * JobsAsync before asserting on them. The last test also sends jobs through a raw CUPS queue and a
 * local SMTP server, and removes the queue afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TelvoBex.Tests;

/// <summary>Restaurant tables, fast food, till quick buttons and print routing.</summary>
public class TableTests
{
    /// <summary>A network printer: a loopback TCP listener that keeps every job's bytes (ESC/POS in code page 858).</summary>
    sealed class NetworkPrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which Port reads back once the
        /// listener has started; every destination a test creates points at that port.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// The accept loop appends from a thread-pool thread while tests read, so every access to
        /// this list goes through lock (_jobs).
        /// </summary>
        readonly List<string> _jobs = [];
        /// <summary>
        /// .NET only ships a few encodings by default, and Encoding.GetEncoding(858) fails unless
        /// the code-pages provider is registered first; the static constructor does this once,
        /// before any instance decodes a job.
        /// </summary>
        static NetworkPrinter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public NetworkPrinter()
        {
            // Start must come before Port is read, because LocalEndpoint only reports the assigned
            // port after the listener is bound.
            _listener.Start();
            // The accept loop runs unobserved in the background; once Dispose stops the listener,
            // the pending accept throws and the exception stays inside the discarded task.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Each accepted connection is treated as exactly one print job, so a sender
                    // that split a ticket over two connections would produce two entries.
                    using var client = await _listener.AcceptTcpClientAsync();
                    using var bytes = new MemoryStream();
                    // CopyToAsync only completes when the sender closes its side of the
                    // connection, so a job becomes visible only after the print client has
                    // finished and closed.
                    await client.GetStream().CopyToAsync(bytes);
                    // Decoding with code page 858 turns accented text and the euro sign back into
                    // strings, so tests can search tickets with plain Contains.
                    lock (_jobs) _jobs.Add(Encoding.GetEncoding(858).GetString(bytes.ToArray()));
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Polls every 100 ms, at most 50 times (about 5 s), until at least count jobs arrived; it
        /// returns whatever is there even when short, so the caller's assertion reports the
        /// shortfall. For example, JobsAsync(3) with only two jobs waits the full 5 s and returns
        /// two.
        /// </summary>
        public async Task<IReadOnlyList<string>> JobsAsync(int count)
        {
            for (var i = 0; i < 50 && Jobs.Count < count; i++) await Task.Delay(100);
            return Jobs;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the loop keeps
        /// appending.
        /// </summary>
        List<string> Jobs { get { lock (_jobs) return [.. _jobs]; } }

        /// <summary>
        /// Stopping the listener also ends the background accept loop.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

    /// <summary>
    /// The caller owns the returned host and must dispose it; every test does so with await using
    /// var _h = host. The article list is read once after seeding, in the order the catalog
    /// endpoint returns it.
    /// </summary>
    static async Task<(AgentHost Host, HttpClient Client, List<JsonElement> Articles)> StartAsync(StandIn atk, params string[] modules)
    {
        var host = Flows.FiscalHost(atk, services: Flows.WithModules(modules));
        var client = await Flows.AdminAsync(host, seedArticles: true);
        var articles = (await client.GetFromJsonAsync<JsonElement>("/api/catalog/articles")).EnumerateArray().ToList();
        return (host, client, articles);
    }

    /// <summary>
    /// Picks the first article whose categoryCode equals category exactly; First throws if the
    /// seeded catalog has none.
    /// </summary>
    static JsonElement Article(List<JsonElement> articles, string category) =>
        articles.First(a => a.GetProperty("categoryCode").GetString() == category);

    /// <summary>Two network printers: drinks (category PJA) go to the bar, everything else to the kitchen.</summary>
    static async Task RouteKitchenAsync(HttpClient client, NetworkPrinter printer)
    {
        // Both destinations share the one loopback port, so the tests tell the tickets apart by
        // the destination name printed on them (BARI, KUZHINA or Bari, Kuzhina). Only the bar
        // destination sets a 58 mm paper width.
        var kitchen = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/printing/destinations", new { name = "Kuzhina", kind = "network", host = "127.0.0.1", port = printer.Port }));
        var bar = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/printing/destinations", new { name = "Bari", kind = "network", host = "127.0.0.1", port = printer.Port, paperWidthMm = 58 }));
        // The first route sends the pja category to the bar, and the second route has a null
        // category, which acts as the fallback to the kitchen for everything else. The lower-case
        // code is accepted; a later test reads a stored code back as PJA.
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printing/routes/kitchen", new
        {
            routes = new object[]
            {
                new { purpose = "kitchen", categoryCode = "pja", destinationId = Id(bar) },
                new { purpose = "kitchen", categoryCode = (string?)null, destinationId = Id(kitchen) },
            },
        }));
    }

    /// <summary>
    /// The host here is built without the module services that StartAsync adds, so each route must
    /// answer 404 with the code module_off instead of its normal body.
    /// </summary>
    [Theory]
    [InlineData("/api/tables/floor")]
    [InlineData("/api/fastfood/modifier-groups")]
    [InlineData("/api/fastfood/orders")]
    public async Task Without_a_module_grant_the_routes_answer_module_off(string route)
    {
        await using var atk = await StandIn.AtkAsync();
        await using var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        Assert.Equal("module_off", (await Flows.JsonAsync(await client.GetAsync(route), HttpStatusCode.NotFound)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Floor_plan_areas_tables_and_layout()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, _) = await StartAsync(atk, "tables");
        await using var _h = host;
        // Areas carry a sortOrder; the floor view later lists them as Salla then Tarraca verore,
        // matching 1 then 2.
        var hall = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/areas", new { name = "Salla", sortOrder = 1 }));
        var terrace = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/areas", new { name = "Tarraca", sortOrder = 2 }));
        // A name of only whitespace counts as empty and is refused with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/areas", new { name = " " }), HttpStatusCode.BadRequest);
        // The rename is checked through the floor view, which must show the new name.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/tables/areas/{Id(terrace)}", new { name = "Tarraca verore", sortOrder = 2 }));

        var t1 = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/", new { areaId = Id(hall), name = "T1", seats = 4, shape = "square", x = 0, y = 0, width = 2, height = 2 }));
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/", new { areaId = Id(hall), name = "T2", seats = 2, shape = "round", x = 3, y = 0, width = 2, height = 2 }));
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/", new { areaId = Id(terrace), name = "V1", seats = 6, shape = "square", x = 0, y = 0, width = 3, height = 2 }));
        // A table at x 23 with width 2 is refused as lying off the plan, and the error text is
        // checked. Because it is never created, the floor later holds three tables, not four.
        var outside = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/", new { areaId = Id(hall), name = "T9", seats = 2, shape = "round", x = 23, y = 0, width = 2, height = 2 }), HttpStatusCode.BadRequest);
        Assert.Contains("jashtë planit", outside.GetProperty("error").GetString());

        // The layout call changes position and size in one request; T1 goes from (0,0) at 2×2 to
        // (1,4) at 3×2, which the floor view confirms.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/tables/areas/{Id(hall)}/layout", new { tables = new[] { new { tableId = Id(t1), x = 1, y = 4, width = 3, height = 2 } } }));
        var floor = await Flows.JsonAsync(await client.GetAsync("/api/tables/floor"));
        Assert.Equal(new[] { "Salla", "Tarraca verore" }, floor.GetProperty("areas").EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        var moved = floor.GetProperty("tables").EnumerateArray().Single(t => t.GetProperty("name").GetString() == "T1");
        Assert.Equal((1, 4, 3), (moved.GetProperty("x").GetInt32(), moved.GetProperty("y").GetInt32(), moved.GetProperty("width").GetInt32()));
        Assert.Equal(3, floor.GetProperty("tables").GetArrayLength());
    }

    /// <summary>A hall with tables T1..Tn.</summary>
    static async Task<List<Guid>> TablesAsync(HttpClient client, int count)
    {
        // The hall gets no sortOrder, and each table is placed at x = 3·i with width 2, so T1, T2
        // and T3 sit at x 0, 3 and 6 with a one-cell gap and never overlap.
        var hall = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/areas", new { name = "Salla" }));
        var ids = new List<Guid>();
        for (var i = 0; i < count; i++)
            ids.Add(Id(await Flows.JsonAsync(await client.PostAsJsonAsync("/api/tables/", new { areaId = Id(hall), name = $"T{i + 1}", seats = 4, shape = "square", x = 3 * i, y = 0, width = 2, height = 2 }))));
        return ids;
    }

    [Fact]
    public async Task Table_orders_send_kitchen_and_bar_tickets_move_merge_transfer_and_cancel()
    {
        // The printer is created before the host, so it is disposed after the host and stays open
        // while the host shuts down.
        using var printer = new NetworkPrinter();
        await using var atk = await StandIn.AtkAsync();
        var (host, client, articles) = await StartAsync(atk, "tables");
        await using var _h = host;
        await RouteKitchenAsync(client, printer);
        var tables = await TablesAsync(client, 3);
        // drink is the first PJA article, routed to the bar; food is the first article of any
        // other category and falls through to the kitchen route.
        var (drink, food) = (Article(articles, "PJA"), articles.First(a => a.GetProperty("categoryCode").GetString() != "PJA"));

        var order = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/tables/{tables[0]}/order", new { guests = 2 }));
        // A table holds one open order at a time: a second open answers 409 and returns the id of
        // the existing order.
        var busy = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/tables/{tables[0]}/order", new { guests = 2 }), HttpStatusCode.Conflict);
        Assert.Equal(Id(order), busy.GetProperty("orderId").GetGuid());
        var url = $"/api/tables/orders/{Id(order)}";
        // Line order in the response follows the request, which later code relies on when it takes
        // lines[1] as the food line carrying the note.
        order = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/lines", new { lines = new object[] { new { articleId = Id(drink), quantity = 2 }, new { articleId = Id(food), quantity = 1, note = "pa kripë" } } }));
        // An article id that does not exist rejects the whole request with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/lines", new { lines = new object[] { new { articleId = Guid.NewGuid(), quantity = 1 } } }), HttpStatusCode.BadRequest);
        Assert.Equal(2, order.GetProperty("unsentLines").GetInt32());

        // Sending prints one ticket per destination that has lines, so the drink and the food give
        // two Printed results.
        var sent = await Flows.JsonAsync(await client.PostAsync($"{url}/send", null));
        Assert.Equal(new[] { "Printed", "Printed" }, sent.GetProperty("prints").EnumerateArray().Select(p => p.GetProperty("status").GetString()));
        await Flows.JsonAsync(await client.PostAsync($"{url}/send", null), HttpStatusCode.Conflict); // nothing left unsent
        // Waits for both tickets: the bar ticket shows "quantity x name", and the kitchen ticket
        // carries the line note and the marker that it is not a fiscal coupon.
        var tickets = await printer.JobsAsync(2);
        Assert.Contains(tickets, t => t.Contains("BARI") && t.Contains("2 x " + drink.GetProperty("name").GetString()));
        Assert.Contains(tickets, t => t.Contains("KUZHINA") && t.Contains("pa kripë") && t.Contains("JO KUPON FISKAL"));
        // Once a line has been sent to the kitchen, its quantity can no longer be edited (409); it
        // has to be voided with a reason instead, and the void prints a single cancellation
        // ticket.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"{url}/lines/{order.GetProperty("lines")[1].GetProperty("id").GetGuid()}", new { quantity = 3 }), HttpStatusCode.Conflict);
        var voided = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/lines/{order.GetProperty("lines")[1].GetProperty("id").GetGuid()}/void", new { reason = "Klienti ndryshoi mendje" }));
        Assert.Single(voided.GetProperty("prints").EnumerateArray());
        // Index 2 is the void ticket, because the first two jobs were already collected before the
        // void was requested.
        Assert.Contains("ANULUAR", (await printer.JobsAsync(3))[2]);

        // Moving keeps the same order id and shows the new table name, which is why url stays
        // valid afterwards.
        order = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/move", new { tableId = tables[1] }));
        Assert.Equal("T2", order.GetProperty("tableName").GetString());
        var other = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/tables/{tables[2]}/order", new { guests = 1 }));
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/tables/orders/{Id(other)}/lines", new { lines = new object[] { new { articleId = Id(drink), quantity = 1 } } }));
        // Merging the order from T3 into this one adds the guest counts (2 + 1 = 3). The total of
        // 150 comes from the lines still active after the void, at the seeded prices.
        order = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/tables/orders/{Id(other)}/merge", new { intoOrderId = Id(order) }));
        Assert.Equal((3, 150L), (order.GetProperty("guests").GetInt32(), order.GetProperty("totalMinor").GetInt64()));

        var operators = await client.GetFromJsonAsync<JsonElement>("/api/setup/operators");
        var cashier = operators.EnumerateArray().Single(o => o.GetProperty("role").GetString() == "Cashier");
        // The waiter can be any operator; the cashier is picked by role and must be the only one
        // with that role, or Single throws.
        order = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/transfer", new { waiterId = Id(cashier) }));
        Assert.Equal(cashier.GetProperty("name").GetString(), order.GetProperty("waiterName").GetString());
        // 500 guests is outside the accepted range and is refused with 400.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"{url}/guests", new { guests = 500 }), HttpStatusCode.BadRequest);
        var cancelled = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/cancel", new { reason = "U larguan" }));
        Assert.Equal("Cancelled", cancelled.GetProperty("status").GetString());
        // No table has an open order now. T1 was freed by the move, T3 by the merge and T2 by the
        // cancel.
        Assert.All((await Flows.JsonAsync(await client.GetAsync("/api/tables/floor"))).GetProperty("tables").EnumerateArray(), t => Assert.Equal(JsonValueKind.Null, t.GetProperty("orderId").ValueKind));
    }

    [Fact]
    public async Task Paying_a_table_order_issues_fiscal_coupons_part_by_part()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, articles) = await StartAsync(atk, "tables");
        await using var _h = host;
        var tables = await TablesAsync(client, 1);
        var (drink, food) = (Article(articles, "PJA"), articles.First(a => a.GetProperty("categoryCode").GetString() != "PJA"));
        var order = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/tables/{tables[0]}/order", new { guests = 2 }));
        var url = $"/api/tables/orders/{Id(order)}";
        order = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/lines", new { lines = new object[] { new { articleId = Id(drink), quantity = 2 }, new { articleId = Id(food), quantity = 1 } } }));
        // lines[0] is the drink line because lines keep the order in which they were posted.
        var drinkLine = order.GetProperty("lines")[0].GetProperty("id").GetGuid();

        // A part names a line and a quantity, here one of the two drinks. The quote for it must
        // equal the fiscal coupon that paying the same part issues.
        var part = new { lines = new[] { new { lineId = drinkLine, quantity = 1m } } };
        var quote = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/quote", part));
        var first = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/pay", part));
        // After a partial payment the order stays open, and it can no longer be cancelled (409).
        Assert.False(first.GetProperty("closed").GetBoolean());
        Assert.Equal(quote.GetProperty("totalMinor").GetInt64(), first.GetProperty("coupon").GetProperty("totalMinor").GetInt64());
        await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/cancel", new { reason = "x" }), HttpStatusCode.Conflict);

        // An empty body pays whatever is left, which closes the order as Paid.
        var rest = await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/pay", new { }));
        Assert.True(rest.GetProperty("closed").GetBoolean());
        Assert.Equal("Paid", rest.GetProperty("order").GetProperty("status").GetString());
        var payments = (await Flows.JsonAsync(await client.GetAsync($"{url}/payments"))).EnumerateArray().ToList();
        // The payments add up to the order total, and each pay issued its own coupon, so this
        // fresh host lists exactly two recent coupons.
        Assert.Equal(order.GetProperty("totalMinor").GetInt64(), payments.Sum(p => p.GetProperty("amountMinor").GetInt64()));
        Assert.Equal(2, (await Flows.JsonAsync(await client.GetAsync("/api/coupons/recent"))).GetArrayLength());
        // Paying a closed order again answers 409.
        await Flows.JsonAsync(await client.PostAsJsonAsync($"{url}/pay", new { }), HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task FastFood_modifier_groups_and_article_modifiers()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, articles) = await StartAsync(atk, "fastfood");
        await using var _h = host;
        var sauce = Article(articles, "PJA");
        // An option linked to an article and marked included gets a price of 0. The plain Ketchup
        // option has no article at all.
        var group = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/fastfood/modifier-groups", new
        {
            name = "Salcat", minChoices = 0, maxChoices = 2, isActive = true,
            options = new object[] { new { name = "Ketchup" }, new { name = "Salcë kosi", articleId = Id(sauce), included = true } },
        }));
        Assert.Equal(0, group.GetProperty("options")[1].GetProperty("priceMinor").GetInt64());
        // An empty group name is refused with 400, so only one group exists afterwards, as Single
        // later confirms.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/fastfood/modifier-groups", new { name = "", minChoices = 0, maxChoices = 1, isActive = true, options = Array.Empty<object>() }), HttpStatusCode.BadRequest);
        // The PUT replaces the whole group: name, choice limits and the option list.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/fastfood/modifier-groups/{Id(group)}", new
        { name = "Salcat e shtëpisë", minChoices = 1, maxChoices = 1, isActive = true, options = new object[] { new { name = "Ketchup" } } }));
        var groups = await Flows.JsonAsync(await client.GetAsync("/api/fastfood/modifier-groups"));
        Assert.Equal("Salcat e shtëpisë", groups.EnumerateArray().Single().GetProperty("name").GetString());

        var burger = articles.First(a => a.GetProperty("categoryCode").GetString() != "PJA");
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/fastfood/article-modifiers/{Id(burger)}", new { groupIds = new[] { Id(group) } }));
        // Mapping an article to an unknown group id is refused with 400, and the earlier mapping
        // survives unchanged.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/fastfood/article-modifiers/{Id(burger)}", new { groupIds = new[] { Guid.NewGuid() } }), HttpStatusCode.BadRequest);
        var map = (await Flows.JsonAsync(await client.GetAsync("/api/fastfood/article-modifiers"))).EnumerateArray().Single();
        Assert.Equal((Id(burger), Id(group)), (map.GetProperty("articleId").GetGuid(), map.GetProperty("groupIds")[0].GetGuid()));
    }

    /// <summary>
    /// Builds a coupon-sale body with one line at the article's own price and one included line
    /// forced to a unit price of 0. Such zero lines are accepted only when the fastfood module is
    /// granted.
    /// </summary>
    static object Sale(JsonElement paid, JsonElement included) => new
    {
        lines = new object[]
        {
            new { articleId = Id(paid), quantity = 1, vatLetter = paid.GetProperty("vatLetter").GetString() },
            new { articleId = Id(included), name = "Salcë e përfshirë", unitPriceMinor = 0, quantity = 1, vatLetter = included.GetProperty("vatLetter").GetString(), included = true },
        },
    };

    [Fact]
    public async Task FastFood_orders_from_till_to_kitchen_ready_screen_delivery_and_coupon()
    {
        using var printer = new NetworkPrinter();
        await using var atk = await StandIn.AtkAsync();
        var (host, client, articles) = await StartAsync(atk, "fastfood");
        await using var _h = host;
        await RouteKitchenAsync(client, printer);
        var (drink, food) = (Article(articles, "PJA"), articles.First(a => a.GetProperty("categoryCode").GetString() != "PJA"));

        // A new fast-food order starts as a draft numbered 1 on this fresh host. Items that name
        // category PJA are routed to the bar, and items without a category go to the kitchen
        // fallback route.
        var order = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/fastfood/orders", new
        {
            type = "takeaway",
            items = new object[] { new { name = "Burger", quantity = 2, notes = new[] { "pa qepë" } }, new { name = "Ayran", quantity = 1, notes = Array.Empty<string>(), categoryCode = "PJA" } },
        }));
        Assert.Equal(("draft", 1), (order.GetProperty("status").GetString(), order.GetProperty("number").GetInt32()));
        // An order without items is refused with 400.
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/fastfood/orders", new { type = "takeaway", items = Array.Empty<object>() }), HttpStatusCode.BadRequest);

        // The till sells it (with a 0 € included line) and hands the coupon to the order: it goes to the kitchen.
        var coupon = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Sale(food, drink)), HttpStatusCode.Created);
        // The included line keeps a total of 0 on the issued coupon.
        Assert.Equal(0, coupon.GetProperty("lines")[1].GetProperty("lineTotalMinor").GetInt64());
        // Attaching the coupon turns the draft into a new order and prints its kitchen and bar
        // tickets; the kitchen ticket shows the order number as POROSIA 1.
        order = await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/fastfood/orders/{Id(order)}/coupon", new { couponId = Id(coupon) }));
        Assert.Equal("new", order.GetProperty("status").GetString());
        var tickets = await printer.JobsAsync(2);
        Assert.Contains(tickets, t => t.Contains("POROSIA 1") && t.Contains("Kuzhina") && t.Contains("2 x Burger") && t.Contains("pa qepë"));
        Assert.Contains(tickets, t => t.Contains("Bari") && t.Contains("1 x Ayran"));

        var url = $"/api/fastfood/orders/{Id(order)}/status";
        // The status cannot jump from new straight to collected; it has to pass through ready
        // first.
        await Flows.JsonAsync(await client.PutAsJsonAsync(url, new { status = "collected" }), HttpStatusCode.BadRequest);
        Assert.Equal("ready", (await Flows.JsonAsync(await client.PutAsJsonAsync(url, new { status = "ready" }))).GetProperty("status").GetString());
        Assert.Equal("ready", (await Flows.JsonAsync(await client.GetAsync("/api/fastfood/orders"))).EnumerateArray().Single().GetProperty("status").GetString());
        await Flows.JsonAsync(await client.PutAsJsonAsync(url, new { status = "collected" }));

        // A delivery paid on arrival: in the kitchen at once, the coupon later.
        Assert.Equal("at-order", (await Flows.JsonAsync(await client.GetAsync("/api/fastfood/settings"))).GetProperty("deliveryCoupon").GetString());
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/fastfood/settings", new { deliveryCoupon = "on-payment" }));
        var delivery = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/fastfood/orders", new
        { type = "delivery", items = new object[] { new { name = "Pica", quantity = 1, notes = Array.Empty<string>() } }, sale = Sale(food, drink) }));
        // The delivery's sale body is stored with it and comes back unchanged from the unpaid
        // list. The test posts that body to issue the coupon once the delivery is paid.
        Assert.True(delivery.GetProperty("unpaid").GetBoolean());
        var unpaid = (await Flows.JsonAsync(await client.GetAsync("/api/fastfood/orders/unpaid"))).EnumerateArray().Single();
        // An unpaid delivery may reach ready but cannot be collected (400) until a coupon is
        // attached.
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/fastfood/orders/{Id(delivery)}/status", new { status = "ready" }));
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/fastfood/orders/{Id(delivery)}/status", new { status = "collected" }), HttpStatusCode.BadRequest);
        var paid = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", unpaid.GetProperty("sale")), HttpStatusCode.Created);
        await Flows.JsonAsync(await client.PostAsJsonAsync($"/api/fastfood/orders/{Id(delivery)}/coupon", new { couponId = Id(paid) }));
        Assert.Empty((await Flows.JsonAsync(await client.GetAsync("/api/fastfood/orders/unpaid"))).EnumerateArray());
        await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/fastfood/orders/{Id(delivery)}/status", new { status = "collected" }));
        // Exactly three jobs: two from the takeaway order and one kitchen ticket for the
        // delivery's single item.
        Assert.Equal(3, (await printer.JobsAsync(3)).Count);

        // A draft that never got a coupon can be deleted, which answers 204 No Content.
        var draft = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/fastfood/orders", new { type = "eatin", items = new object[] { new { name = "Sallatë", quantity = 1, notes = Array.Empty<string>() } } }));
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/fastfood/orders/{Id(draft)}")).StatusCode);
    }

    [Fact]
    public async Task Included_zero_euro_lines_need_the_fastfood_module()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client, articles) = await StartAsync(atk, "tables");
        await using var _h = host;
        // Without the fastfood module the same sale body fails, because its second line is an
        // included 0 € line.
        var error = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/coupons/sale", Sale(articles[0], articles[1])), HttpStatusCode.BadRequest);
        Assert.Equal("Rreshtat 0 € në meny janë vetëm me modulin FastFood.", error.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Till_quick_buttons_read_with_etag_and_save()
    {
        await using var atk = await StandIn.AtkAsync();
        // No module is granted, so quick buttons must work without one.
        var (host, client, articles) = await StartAsync(atk);
        await using var _h = host;
        // The response to the first read is kept because its ETag is reused later.
        var empty = await client.GetAsync("/api/till/quick-buttons");
        Assert.Empty((await Flows.JsonAsync(empty)).EnumerateArray());
        // Three articles in reverse catalog order, to show that the saved order is the requested
        // one and not the catalog's.
        var chosen = articles.Take(3).Select(Id).Reverse().ToArray();
        Assert.Equal(chosen, (await Flows.JsonAsync(await client.PutAsJsonAsync("/api/till/quick-buttons", new { articleIds = chosen }))).EnumerateArray().Select(x => x.GetGuid()));
        // An unknown article id is refused with 400 and leaves the saved buttons unchanged.
        await Flows.JsonAsync(await client.PutAsJsonAsync("/api/till/quick-buttons", new { articleIds = new[] { Guid.NewGuid() } }), HttpStatusCode.BadRequest);

        // Sends a conditional GET with the ETag of an earlier response; the ! assumes the server
        // always returns one.
        async Task<HttpResponseMessage> IfNoneMatch(HttpResponseMessage earlier)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/till/quick-buttons");
            request.Headers.IfNoneMatch.Add(earlier.Headers.ETag!);
            return await client.SendAsync(request);
        }
        // The ETag from before the save no longer matches, so the full new list comes back. Asking
        // again with that response's ETag gives 304 Not Modified.
        var changed = await IfNoneMatch(empty);
        Assert.Equal(chosen, (await Flows.JsonAsync(changed)).EnumerateArray().Select(x => x.GetGuid()));
        Assert.Equal(HttpStatusCode.NotModified, (await IfNoneMatch(changed)).StatusCode);
    }

    /// <summary>Runs a CUPS command; true when it exits with 0.</summary>
    static bool Cups(string command, params string[] args)
    {
        // Both output streams are redirected so the command writes nothing to the test log;
        // standard output is also read for the check below.
        using var p = Process.Start(new ProcessStartInfo(command, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Waits up to 10 s. Reading ExitCode throws if the process has still not exited by then.
        p.WaitForExit(10_000);
        // A zero exit still counts as failure when the output says "not running", which is how
        // this code detects a stopped scheduler from lpstat -r.
        return p.ExitCode == 0 && !p.StandardOutput.ReadToEnd().Contains("not running");
    }

    [Fact]
    public async Task Print_destinations_network_os_queue_and_email_with_routes_job_log_and_retry()
    {
        using var printer = new NetworkPrinter();
        using var smtp = await LocalSmtp.StartAsync();
        // An OS queue: a raw CUPS queue whose device is the network printer (Debian cups; the scheduler is started if none runs).
        Process? scheduler = null;
        // The scheduler is started in the foreground only when none runs, and then polled for up
        // to 5 s until lpstat reports it up; only a scheduler started here is killed at the end.
        if (!Cups("lpstat", "-r"))
        {
            scheduler = Process.Start(new ProcessStartInfo("cupsd", ["-f"]) { RedirectStandardError = true })!;
            for (var i = 0; i < 50 && !Cups("lpstat", "-r"); i++) await Task.Delay(100);
        }
        // Putting the printer's port in the queue name gives each run its own queue.
        var queue = $"telvobex-{printer.Port}";
        // A raw queue whose device is a socket URI passes the bytes unchanged to the loopback
        // printer, so jobs from the system destination appear in printer's job list.
        Assert.True(Cups("lpadmin", "-p", queue, "-E", "-v", $"socket://127.0.0.1:{printer.Port}", "-m", "raw"), "lpadmin (apt-get install cups)");
        // The finally block removes the queue and stops a scheduler started here, even when an
        // assertion fails.
        try
        {
            await using var atk = await StandIn.AtkAsync();
            var (host, client, _) = await StartAsync(atk);
            await using var _h = host;
            // Email destinations send through the local SMTP server configured here.
            await Flows.JsonAsync(await client.PutAsJsonAsync("/api/email/settings", smtp.EmailSettings()));

            var network = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/printing/destinations", new { name = "Kuzhina", kind = "network", host = "127.0.0.1", port = printer.Port }));
            var system = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/printing/destinations", new { name = "Bari", kind = "system", printerName = queue, copies = 2 }));
            var email = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/printing/destinations", new { name = "Zyra", kind = "email", emailTo = "shefi@dyqani.test, kuzhinieri@dyqani.test" }));
            // A network destination without a host is refused, and a duplicate name is refused
            // even for another kind, so three destinations remain.
            await Flows.JsonAsync(await client.PostAsJsonAsync("/api/printing/destinations", new { name = "Pa IP", kind = "network" }), HttpStatusCode.BadRequest);
            await Flows.JsonAsync(await client.PostAsJsonAsync("/api/printing/destinations", new { name = "Kuzhina", kind = "email", emailTo = "a@b.test" }), HttpStatusCode.BadRequest);
            Assert.Equal(3, (await Flows.JsonAsync(await client.GetAsync("/api/printing/destinations"))).GetArrayLength());

            foreach (var d in new[] { network, system, email })
                Assert.Equal("Printed", (await Flows.JsonAsync(await client.PostAsync($"/api/printing/destinations/{Id(d)}/test", null))).GetProperty("status").GetString());
            // The email destination sends nothing to the socket, so the two test pages come from
            // the network and system destinations, and one of them carries the bar's name.
            var printed = await printer.JobsAsync(2);
            Assert.Equal(2, printed.Count(t => t.Contains("Provë printimi") && t.Contains("Çaj me limon")));
            Assert.Contains(printed, t => t.Contains("BARI"));
            // The email test yields exactly one message, titled with the destination name and
            // carrying a PDF, and it must reach the second address of the list as well.
            var mail = Assert.Single(smtp.Messages());
            Assert.Contains("Subject: Zyra", mail);
            Assert.Contains("application/pdf", mail);
            Assert.Contains("kuzhinieri@dyqani.test", mail);

            // The route is stored with an upper-case category code, as the read-back shows.
            await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printing/routes/kitchen", new { routes = new[] { new { purpose = "kitchen", categoryCode = "pja", destinationId = Id(system) } } }));
            Assert.Equal("PJA", (await Flows.JsonAsync(await client.GetAsync("/api/printing/routes/kitchen")))[0].GetProperty("categoryCode").GetString());
            // A route to an unknown destination, or a purpose other than kitchen, is refused with
            // 400.
            await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printing/routes/kitchen", new { routes = new[] { new { purpose = "kitchen", categoryCode = "X", destinationId = Guid.NewGuid() } } }), HttpStatusCode.BadRequest);
            await Flows.JsonAsync(await client.PutAsJsonAsync("/api/printing/routes/nowhere", new { routes = Array.Empty<object>() }), HttpStatusCode.BadRequest);

            // A printer that does not answer: the job fails with the reason, and prints on retry once the address is right.
            var deadPort = Flows.FreePort();
            // Pointing the destination at a port with no listener makes the test job fail, and its
            // lastError names the host and port.
            await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/printing/destinations/{Id(network)}", new { name = "Kuzhina", kind = "network", host = "127.0.0.1", port = deadPort }));
            var failed = await Flows.JsonAsync(await client.PostAsync($"/api/printing/destinations/{Id(network)}/test", null));
            Assert.Equal("Failed", failed.GetProperty("status").GetString());
            Assert.Contains($"127.0.0.1:{deadPort}", failed.GetProperty("lastError").GetString());
            await Flows.JsonAsync(await client.PutAsJsonAsync($"/api/printing/destinations/{Id(network)}", new { name = "Kuzhina", kind = "network", host = "127.0.0.1", port = printer.Port }));
            // Retrying reuses the failed job against the corrected address, so attempts becomes 2.
            // The job log then holds four jobs: the three earlier tests and this one.
            var retried = await Flows.JsonAsync(await client.PostAsync($"/api/printing/jobs/{Id(failed)}/retry", null));
            Assert.Equal(("Printed", 2), (retried.GetProperty("status").GetString(), retried.GetProperty("attempts").GetInt32()));
            Assert.Equal(4, (await Flows.JsonAsync(await client.GetAsync("/api/printing/jobs"))).GetArrayLength());
            // Retrying a job id that does not exist answers 404.
            await Flows.JsonAsync(await client.PostAsync($"/api/printing/jobs/{Guid.NewGuid()}/retry", null), HttpStatusCode.NotFound);
        }
        finally
        {
            // The cleanup ignores the results, so a failed removal does not hide the test's own
            // failure.
            Cups("lpadmin", "-x", queue);
            // Only a scheduler started by this test is killed, and it gets up to 5 s to exit
            // before being disposed.
            if (scheduler is not null) { scheduler.Kill(); scheduler.WaitForExit(5000); scheduler.Dispose(); }
        }
    }
}
