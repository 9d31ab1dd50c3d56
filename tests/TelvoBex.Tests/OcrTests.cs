using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Fluent;
using TelvoBex.Features.Ocr;
using SkiaSharp;

namespace TelvoBex.Tests;

/// <summary>Reading documents with the local tesseract (Debian tesseract-ocr with sqi and eng data).</summary>
public sealed class OcrTests
{
    /// <summary>
    /// This sample invoice is used both as a photo and as a PDF, and its amounts use comma
    /// decimals.
    /// </summary>
    private static readonly string[] Invoice =
    [
        "Furnitori Alfa SH.P.K.",
        "NUI: 811111111",
        "Rr. Nena Tereze nr. 5, Prishtinë",
        "FATURA Nr. F-2026/17",
        "Data: 10.12.2026",
        "Nr. Përshkrimi Sasia Çmimi Vlera",
        "1 Oriz 10 1,20 12,00",
        "2 Sheqer 5 2,00 10,00",
        "Gjithsej me TVSH 22,00",
    ];

    /// <summary>A test host whose data folder holds Debian's tessdata where the code looks for it (data/models/tessdata).</summary>
    internal static AgentHost Host(StandIn atk, params string[] modules)
    {
        var host = Flows.FiscalHost(atk, services: Flows.WithModules(modules));
        // The models folder is created under the host root, then its tessdata entry becomes a
        // symbolic link to the directory holding sqi.traineddata; First throws if the system has
        // none.
        var models = Directory.CreateDirectory(Path.Combine(host.Root, "data", "models")).FullName;
        var debian = Path.GetDirectoryName(Directory.EnumerateFiles("/usr/share/tesseract-ocr", "sqi.traineddata", SearchOption.AllDirectories).First())!;
        Directory.CreateSymbolicLink(Path.Combine(models, "tessdata"), debian);
        return host;
    }

    internal static byte[] Png(IReadOnlyList<string> lines)
    {
        // The height grows by 70 pixels per line plus a 90-pixel margin, and each line's baseline
        // sits at 80 + 70 × i.
        using var bitmap = new SKBitmap(1400, 90 + 70 * lines.Count);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var font = new SKFont(SKTypeface.Default, 40);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            for (var i = 0; i < lines.Count; i++) canvas.DrawText(lines[i], 40, 80 + 70 * i, font, paint);
        }
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    internal static byte[] Pdf(IReadOnlyList<string> lines)
    {
        // QuestPDF needs a licence type set before it generates, and each line becomes one text
        // item in a column.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        return Document.Create(d => d.Page(p => p.Content().Padding(40).Column(c =>
        {
            foreach (var line in lines) c.Item().Text(line);
        }))).GeneratePdf();
    }

    /// <summary>
    /// The document travels as base64 together with a reading mode, which is local unless ai is
    /// asked for.
    /// </summary>
    private static Task<HttpResponseMessage> Read(HttpClient c, string route, byte[] doc, string mode = "local") =>
        c.PostAsJsonAsync(route, new { contentBase64 = Convert.ToBase64String(doc), mode });

    [Fact]
    public async Task Ocr_reads_an_invoice_photo_and_pdf_a_partner_document_an_article_list_and_a_count_sheet()
    {
        await using var atk = await StandIn.AtkAsync();
        using (var off = Flows.FiscalHost(atk))
        {
            // Without the ocr module, even the consent endpoint answers 404 module_off.
            var refused = await Flows.JsonAsync(await (await Flows.AdminAsync(off)).PutAsJsonAsync("/api/ocr/consent", new { granted = true }), HttpStatusCode.NotFound);
            Assert.Equal("module_off", refused.GetProperty("code").GetString());
        }

        using var host = Host(atk, "ocr", "purchases", "partners", "stock");
        // Reading a photo runs tesseract, which takes long while the other tests load the machine.
        var c = host.CreateClient();
        // A fresh client is used so that its five-minute timeout can be set before its first
        // request, and the admin's authorization header is copied onto it.
        c.Timeout = TimeSpan.FromMinutes(5);
        c.DefaultRequestHeaders.Authorization = (await Flows.AdminAsync(host)).DefaultRequestHeaders.Authorization;
        // Articles only: nothing opens the stock list before the count sheet is read.
        var business = await CatalogSteps.BusinessAsync(c);
        // Creates two articles, Oriz and Sheqer, each at 1,00 € in category CP.
        foreach (var name in new[] { "Oriz", "Sheqer" }) await CatalogSteps.ArticleAsync(c, business, name, name, "CP", 10000);
        var status = await Flows.JsonAsync(await c.GetAsync("/api/ocr/status"));
        // With the linked data, the local engine is the tesseract command line and photos are
        // supported.
        Assert.Equal(("tesseract-cli", true), (status.GetProperty("localEngine").GetString(), status.GetProperty("localPhotos").GetBoolean()));

        // The same invoice as a photo and as a PDF must parse alike; only the reported engine
        // differs.
        foreach (var (document, engine) in new[] { (Png(Invoice), "tesseract-cli"), (Pdf(Invoice), "pdf-text") })
        {
            var draft = await Flows.JsonAsync(await Read(c, "/api/purchases/read-invoice", document));
            Assert.Equal((engine, "811111111", "F-2026/17", "2026-12-10"), (draft.GetProperty("engine").GetString(),
                draft.GetProperty("supplier").GetProperty("nui").GetString(), draft.GetProperty("number").GetString(), draft.GetProperty("date").GetString()));
            var line = draft.GetProperty("lines")[0];
            Assert.Equal(("Oriz", 10m, 12000L, 1200L), (line.GetProperty("description").GetString(), line.GetProperty("quantity").GetDecimal(),
                line.GetProperty("unitPriceMinor").GetInt64(), line.GetProperty("grossMinor").GetInt64()));
            Assert.Equal(2200, draft.GetProperty("totalGrossMinor").GetInt64());
        }
        // An empty document is refused.
        await Flows.JsonAsync(await Read(c, "/api/purchases/read-invoice", []), HttpStatusCode.BadRequest);
        // Reading with AI needs the cloud link.
        Assert.Equal("ocr_unavailable", (await Flows.JsonAsync(await Read(c, "/api/purchases/read-invoice", Pdf(Invoice), "ai"), HttpStatusCode.ServiceUnavailable)).GetProperty("code").GetString());

        var partner = (await Flows.JsonAsync(await Read(c, "/api/partners/read-document", Png([
            "Emri i biznesit: Beta Tregti SH.P.K.", "NUI: 812345670", "Nr. i TVSH-së: 330012345", "Adresa: Rr. Agim Ramadani 12", "Komuna: Prizren"])))).GetProperty("fields");
        Assert.Equal(("812345670", "330012345", "Prizren"), (partner.GetProperty("nui").GetString(), partner.GetProperty("vat").GetString(), partner.GetProperty("city").GetString()));

        // The line Pije has no price and is reported as the category of the row below it, and 1,20
        // € becomes 12000.
        var list = (await Flows.JsonAsync(await Read(c, "/api/catalog/articles/read-list", Pdf(["Pije", "1 Kafe espresso 1,20 €", "2 Çaj i zi 0,90 €"])))).GetProperty("rows");
        Assert.Equal(("Kafe espresso", 12000L, "Pije"), (list[0].GetProperty("name").GetString(), list[0].GetProperty("priceMinor").GetInt64(), list[0].GetProperty("category").GetString()));

        var sheet = (await Flows.JsonAsync(await Read(c, "/api/stock/read-count-sheet", Png(["Nr. Emri Barkodi Sasia", "1. Oriz 3800000000012 14", "2. Sheqer 3800000000029 7"])))).GetProperty("rows");
        Assert.Equal(("Sheqer", 7m), (sheet[1].GetProperty("name").GetString(), sheet[1].GetProperty("counted").GetDecimal()));
        // Each counted row is tied to a stock item, here Oriz and Sheqer in sheet order.
        Assert.Equal(["Oriz", "Sheqer"], sheet.EnumerateArray().Select(r => r.GetProperty("stockItemName").GetString()));

        // Consent is recorded with the signed-in admin's display name, and switching AI off is
        // echoed back.
        Assert.Equal("Admin i biznesit", (await Flows.JsonAsync(await c.PutAsJsonAsync("/api/ocr/consent", new { granted = true }))).GetProperty("consentBy").GetString());
        Assert.False((await Flows.JsonAsync(await c.PutAsJsonAsync("/api/ocr/ai", new { enabled = false }))).GetProperty("aiEnabled").GetBoolean());

        // The start-up self-check (LocalOcrCheck, 5 s after start) reads its test line back.
        var recognizer = host.Services.GetRequiredService<LocalTextRecognizer>();
        // Waits up to 30 s, checking every 250 ms, for LocalOcrCheck to set Health, then requires
        // it to be ready, using its problem text as the failure message.
        for (var end = DateTime.UtcNow.AddSeconds(30); recognizer.Health is null; await Task.Delay(250))
            Assert.True(DateTime.UtcNow < end, "the local OCR check did not run");
        Assert.True(recognizer.Health.Ready, recognizer.Health.Problem);
    }

    [Fact]
    public async Task Without_language_data_photos_are_refused_and_text_pdfs_still_read()
    {
        await using var atk = await StandIn.AtkAsync();
        // This host has no tessdata link.
        using var host = Flows.FiscalHost(atk, services: Flows.WithModules("ocr", "purchases", "partners", "stock"));
        var c = await Flows.AdminAsync(host);
        var status = await Flows.JsonAsync(await c.GetAsync("/api/ocr/status"));
        Assert.False(status.GetProperty("localPhotos").GetBoolean());
        Assert.Contains("tessdata", status.GetProperty("localProblem").GetString());
        // A photo is refused with 503 ocr_unavailable, while the PDF is still read from its text.
        Assert.Equal("ocr_unavailable", (await Flows.JsonAsync(await Read(c, "/api/purchases/read-invoice", Png(Invoice)), HttpStatusCode.ServiceUnavailable)).GetProperty("code").GetString());
        Assert.Equal("pdf-text", (await Flows.JsonAsync(await Read(c, "/api/purchases/read-invoice", Pdf(Invoice)))).GetProperty("engine").GetString());
    }

    [Fact]
    public async Task Ai_read_through_the_cloud_stand_in_falls_back_to_the_till()
    {
        await using var cloud = await StandIn.CloudAsync();
        await using var atk = await StandIn.AtkAsync();
        using var host = Flows.FiscalHost(atk, Flows.WithCloud(cloud),
            Flows.WithModules("ocr", "purchases", "partners", "stock"));
        var c = await Flows.AdminAsync(host);
        Flows.LinkDevice(host);
        await Flows.JsonAsync(await c.PutAsJsonAsync("/api/ocr/consent", new { granted = true }));
        var draft = await Flows.JsonAsync(await Read(c, "/api/purchases/read-invoice", Pdf(Invoice), "ai"));
        // The answer comes from the local PDF text reader, with a fallback reason that mentions
        // AI.
        Assert.Equal(("local", "pdf-text"), (draft.GetProperty("method").GetString(), draft.GetProperty("engine").GetString()));
        Assert.Contains("AI", draft.GetProperty("fallbackReason").GetString());
    }
}
