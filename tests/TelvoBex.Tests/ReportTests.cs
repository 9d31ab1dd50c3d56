using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;

namespace TelvoBex.Tests;

/// <summary>Fixed sales reports and the report builder, over sales issued through the ATK stand-in.</summary>
public sealed class ReportTests
{
    /// <summary>The text of every cell on the first sheet of an XLSX workbook.</summary>
    private static List<string> Cells(byte[] xlsx)
    {
        // An XLSX workbook is a zip of XML parts, and its first sheet is the part
        // xl/worksheets/sheet1.xml.
        using var zip = new ZipArchive(new MemoryStream(xlsx));
        using var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open();
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Joins the t and v descendants of each c element, so a cell yields its text or its number
        // as stored, for example "4.4", and a cell with neither yields "".
        return XDocument.Load(sheet).Descendants(s + "c").Select(c => string.Concat(c.Descendants().Where(e => e.Name == s + "t" || e.Name == s + "v").Select(e => e.Value))).ToList();
    }

    /// <summary>
    /// The host is returned undisposed; each caller takes ownership of it with "using var _ =
    /// host".
    /// </summary>
    private static async Task<(AgentHost Host, HttpClient Client)> TwoSalesAsync(StandIn atk)
    {
        var host = Flows.FiscalHost(atk);
        var client = await Flows.AdminAsync(host);
        await Flows.SellAsync(client);
        await Flows.SellAsync(client);
        return (host, client);
    }

    /// <summary>
    /// Groups by article with quantity then gross, so each row's values hold quantity at index 0
    /// and gross at index 1, over the current month, sorted by gross and cut to the top 10.
    /// </summary>
    private static readonly object ByArticle = new
    {
        source = "sales", groupBy = new[] { "article" }, measures = new[] { "quantity", "gross" },
        filters = new { periodKey = "month" }, sortBy = "gross", top = 10,
    };

    [Fact]
    public async Task Sales_report_previews_and_exports_as_csv_txt_and_xlsx()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client) = await TwoSalesAsync(atk);
        using var _ = host;

        var preview = await Flows.JsonAsync(await client.GetAsync("/api/reports/preview?kind=sales&period=today"), HttpStatusCode.OK);
        Assert.Equal(2, preview.GetProperty("totals").GetProperty("sales").GetInt32());
        // The comma is replaced so that either decimal separator passes: 2 × 2.20 = 4.40.
        Assert.Equal("4.40", preview.GetProperty("totals").GetProperty("salesAmount").GetString()!.Replace(',', '.'));
        Assert.Equal(2, preview.GetProperty("coupons").GetArrayLength());

        var csv = await client.GetAsync("/api/reports/export?kind=sales&period=today&format=csv");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType!.MediaType);
        var csvRows = (await csv.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The CSV opens with a UTF-8 byte order mark, and its header is separated by semicolons.
        Assert.StartsWith("\uFEFFNr. kuponit;", csvRows[0]);
        // One row per sale carries 2.20, written with either separator.
        Assert.Equal(2, csvRows.Count(r => r.Contains("2.20") || r.Contains("2,20")));

        var txt = await client.GetStringAsync("/api/reports/export?kind=sales&period=today&format=txt");
        Assert.Contains("Raport shitjesh", txt);

        var xlsx = await client.GetAsync("/api/reports/export?kind=sales&period=today&format=xlsx");
        Assert.EndsWith(".xlsx", xlsx.Content.Headers.ContentDisposition!.FileName);
        var cells = Cells(await xlsx.Content.ReadAsByteArrayAsync());
        Assert.Contains("Raport shitjesh", cells);
        Assert.Contains(cells, c => c is "4.4" or "4.40");
        // A period with no sales: each total row holds its value, with no SUM that reaches over itself.
        using (var empty = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync("/api/reports/export?kind=sales&period=range&from=2020-01-01&to=2020-01-02&format=xlsx"))))
            Assert.DoesNotContain(empty.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/")),
                e => { using var x = e.Open(); return XDocument.Load(x).Descendants().Any(d => d.Name.LocalName == "f"); });

        // A range with "from" but no "to" is refused with 400.
        var range = await Flows.JsonAsync(await client.GetAsync("/api/reports/preview?period=range&from=2026-01-01"), HttpStatusCode.BadRequest);
        Assert.Equal("Intervali kërkon datën Prej dhe Deri.", range.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Report_builder_runs_exports_saves_lists_and_reopens_a_report()
    {
        await using var atk = await StandIn.AtkAsync();
        var (host, client) = await TwoSalesAsync(atk);
        using var _ = host;

        var run = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/report-builder/run", ByArticle), HttpStatusCode.OK);
        var rows = run.GetProperty("rows").EnumerateArray()
            .ToDictionary(r => r.GetProperty("keys")[0].GetProperty("label").GetString()!, r => r.GetProperty("values"));
        // Rows are keyed by the label of their first group key: bread's quantity of 4 is 2 per
        // sale, and milk's gross of 2.40 is 2 × 1.20.
        Assert.Equal(4m, rows["Bukë"][0].GetDecimal());
        Assert.Equal(2.40m, rows["Qumësht"][1].GetDecimal());

        // A period after today, compared with the days just before it (today among them; a period
        // opening a month would be compared with the month before): under Having quantity >= 3
        // only Bukë counts in the previous total too.
        var today = DateOnly.Parse(run.GetProperty("to").GetString()!);
        // If today is the last day of a month, a one-day period would start on the 1st, so days
        // becomes 2: the period is the 2nd to the 3rd and the days before it are today and the
        // 1st; otherwise the period is tomorrow and the day before it is today.
        var days = today.AddDays(1).Day == 1 ? 2 : 1;
        var compared = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/report-builder/run", new
        {
            source = "sales", groupBy = new[] { "article" }, measures = new[] { "quantity", "gross" }, compare = true,
            filters = new { from = today.AddDays(days).ToString("yyyy-MM-dd"), to = today.AddDays(2 * days - 1).ToString("yyyy-MM-dd"), having = new { measure = "quantity", op = "ge", value = 3m } },
        }), HttpStatusCode.OK);
        // Only bread's quantity of 4 reaches the Having threshold of 3, so the previous totals are
        // [4, 2.00], bread's quantity and gross alone.
        Assert.Equal([4m, 2.00m], compared.GetProperty("previousTotals").EnumerateArray().Select(v => v.GetDecimal()));

        var xlsx = await client.PostAsJsonAsync("/api/report-builder/export", new { definition = ByArticle, format = "xlsx", title = "Më të shiturat" });
        Assert.Contains("Qumësht", Cells(await xlsx.Content.ReadAsByteArrayAsync()));
        var pdf = await client.PostAsJsonAsync("/api/report-builder/export", new { definition = ByArticle, format = "pdf" });
        // A PDF is recognised by its first four bytes, "%PDF".
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString((await pdf.Content.ReadAsByteArrayAsync())[..4]));

        var saved = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/report-builder/saved", new { name = "Më të shiturat", definition = ByArticle }), HttpStatusCode.OK);
        var list = await Flows.JsonAsync(await client.GetAsync("/api/report-builder/saved"), HttpStatusCode.OK);
        var again = Assert.Single(list.EnumerateArray());
        Assert.Equal(saved.GetProperty("id").GetGuid(), again.GetProperty("id").GetGuid());
        // Running the saved definition again must give rows identical to the first run, compared
        // as raw JSON text.
        var reopened = await Flows.JsonAsync(await client.PostAsync("/api/report-builder/run",
            JsonContent.Create(again.GetProperty("definition"))), HttpStatusCode.OK);
        Assert.Equal(run.GetProperty("rows").ToString(), reopened.GetProperty("rows").ToString());
    }

    [Fact]
    public async Task Report_builder_refuses_bad_definitions_duplicate_names_and_cashiers()
    {
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk);
        var client = host.CreateClient();
        var first = await Flows.FirstRunAsync(client);
        await Flows.SignInAsync(client, first.GetProperty("adminCode").GetString()!, Flows.AdminPin);

        // A definition with no measures is refused.
        var empty = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/report-builder/run", new { source = "sales", groupBy = new[] { "article" }, measures = Array.Empty<string>() }), HttpStatusCode.BadRequest);
        Assert.Equal("Zgjidhni të paktën një shifër.", empty.GetProperty("error").GetString());
        var format = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/report-builder/export", new { definition = ByArticle, format = "doc" }), HttpStatusCode.BadRequest);
        Assert.Equal("Formati: xlsx ose pdf.", format.GetProperty("error").GetString());
        await Flows.JsonAsync(await client.PostAsJsonAsync("/api/report-builder/saved", new { name = "Java", definition = ByArticle }), HttpStatusCode.OK);
        // The first save of "Java" succeeds, and a second save under the same name is refused with
        // 400.
        var twice = await Flows.JsonAsync(await client.PostAsJsonAsync("/api/report-builder/saved", new { name = "Java", definition = ByArticle }), HttpStatusCode.BadRequest);
        Assert.Equal("Një raport me këtë emër ekziston.", twice.GetProperty("error").GetString());

        // A cashier, signed in with the operator code and CashierPin, is forbidden from running
        // the builder.
        var cashier = host.CreateClient();
        await Flows.SignInAsync(cashier, first.GetProperty("operatorCode").GetString()!, Flows.CashierPin);
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.PostAsJsonAsync("/api/report-builder/run", ByArticle)).StatusCode);
    }
}
