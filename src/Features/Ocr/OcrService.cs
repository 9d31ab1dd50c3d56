/*
 * Runs OCR reads for purchase invoices, partner documents, article lists and count sheets, and
 * keeps the OCR settings and the remembered line mappings. Each read checks the document size and
 * asks ChooseAiAsync whether to use the cloud. When a cloud read fails, it falls back to the local
 * reader. The reading is then matched against partners, articles and stock items to build a draft.
 * The settings live in a single row with Id 1, which the status, consent, pause and routing logic
 * share. Mappings saved by RememberAsync are the first thing StockMatcher tries on later invoices
 * from the same supplier.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Cloud;
using TelvoBex.Features.Catalog.Barcodes;
using TelvoBex.Features.Modules;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Stock;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Ocr;

/// <summary>
/// The OCR application service behind <see cref="OcrEndpoints"/>. Documents are read in the till
/// first (<see cref="ILocalInvoiceReader"/> and <see cref="DocumentTextParsers"/>, free, no AI); the
/// paid cloud read (<see cref="ICloudOcrClient"/>) is used only with the store's consent, with the
/// AI not paused and the <c>ocr</c> module on. Every result is a draft a person confirms.
/// </summary>
public sealed class OcrService
{
    /// <summary>Largest document accepted for reading.</summary>
    public const int MaxDocumentBytes = 15 * 1024 * 1024;

    /// <summary>
    /// Reported as the cost of every local read, with the engine name "local" and zero amounts.
    /// </summary>
    private static readonly OcrCostDto NoCost = new(0, 0, 0, "local");

    private readonly TelradorDbContext _db;
    private readonly ILocalInvoiceReader _local;
    private readonly ICloudOcrClient _cloud;
    private readonly ModuleState _modules;
    private readonly IFiscalKeyStore _keys;
    private readonly IOptions<CloudOptions> _cloudOptions;
    private readonly ITelradorClock _clock;
    private readonly ILogger<OcrService> _logger;

    public OcrService(TelradorDbContext db, ILocalInvoiceReader local, ICloudOcrClient cloud, ModuleState modules,
        IFiscalKeyStore keys, IOptions<CloudOptions> cloudOptions, ITelradorClock clock, ILogger<OcrService> logger)
    {
        _db = db;
        _local = local;
        _cloud = cloud;
        _modules = modules;
        _keys = keys;
        _cloudOptions = cloudOptions;
        _clock = clock;
        _logger = logger;
    }

    // ---- settings -----------------------------------------------------------

    public async Task<OcrStatusDto> StatusAsync(CancellationToken ct = default)
    {
        // The settings row may not exist yet. In that case the consent time is null and the AI
        // counts as not paused.
        var settings = await _db.Set<OcrSettings>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        var module = await _modules.IsOnAsync("ocr", ct);
        var linked = CloudLinked();

        CloudOcrUsage? usage = null;
        // The meter is requested only when the module is on and the till is linked, so a
        // local-only till makes no network call here.
        if (module && linked)
        {
            // The meter is only a readout: an unreachable cloud leaves it unknown.
            try { usage = await _cloud.UsageAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogInformation("OCR usage not read: {Reason}", ex.GetType().Name);
            }
        }

        // The checks run in a fixed order: module, link, consent, pause. Only the first failing
        // one explains the state, and the order matches the refusals in ChooseAiAsync.
        var explanation = !module
            ? "Leximi me AI është modul me pagesë dhe nuk është aktiv. Faturat lexohen në arkë falas."
            : !linked
                ? "Arka nuk është e lidhur me DalroNix: faturat lexohen vetëm në arkë."
                : settings?.ConsentAt is null
                    ? "Leximi me AI dërgon dokumentin në DalroNix vetëm pasi administratori jep pëlqimin."
                    : settings.AiPaused
                        ? "Leximi me AI është i ndalur; faturat lexohen në arkë."
                        : "Faturat lexohen në arkë; leximi me AI përdoret kur kërkohet.";

        return new OcrStatusDto(
            ModuleEnabled: module,
            CloudLinked: linked,
            ConsentAt: settings?.ConsentAt,
            ConsentBy: settings?.ConsentBy,
            UsedThisMonth: usage?.UsedThisMonth,
            MonthlyLimit: usage?.MonthlyLimit,
            CloudConfigured: usage?.Configured,
            Explanation: explanation,
            LocalPhotos: _local.PhotosAvailable,
            AiUsedToday: usage?.UsedToday,
            AiDailyLimit: usage?.DailyLimit,
            AiEnabled: !(settings?.AiPaused ?? false),
            LocalProblem: _local.PhotosProblem,
            LocalEngine: _local.PhotosEngine);
    }

    public async Task<OcrStatusDto> SetConsentAsync(bool granted, Guid? operatorId, CancellationToken ct = default)
    {
        var settings = await SettingsAsync(ct);
        if (granted)
        {
            // Granting consent stamps the current time and the operator. Granting again replaces
            // both.
            settings.ConsentAt = _clock.UtcNow;
            settings.ConsentOperatorId = operatorId;
            // The display name is preferred over the login name. An unknown operator id leaves the
            // stored name null.
            settings.ConsentBy = operatorId is { } id
                ? await _db.Operators.Where(o => o.Id == id).Select(o => o.DisplayName ?? o.Name).FirstOrDefaultAsync(ct)
                : null;
        }
        else
        {
            settings.ConsentAt = null;
            settings.ConsentOperatorId = null;
            settings.ConsentBy = null;
        }
        await _db.SaveChangesAsync(ct);
        // The returned status is read fresh after saving, so it includes the meter and the new
        // explanation.
        return await StatusAsync(ct);
    }

    public async Task<OcrStatusDto> SetAiEnabledAsync(bool enabled, Guid? operatorId, CancellationToken ct = default)
    {
        var settings = await SettingsAsync(ct);
        // Pausing only stops cloud reads. The stored consent stays as it was.
        settings.AiPaused = !enabled;
        await _db.SaveChangesAsync(ct);
        return await StatusAsync(ct);
    }

    private async Task<OcrSettings> SettingsAsync(CancellationToken ct)
    {
        // The row is tracked, so the caller's SaveChangesAsync writes either the change or the
        // newly created row.
        var settings = await _db.Set<OcrSettings>().FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (settings is null)
        {
            settings = new OcrSettings();
            // A new row is added to the context only. It is persisted by the caller's save, not
            // here.
            _db.Add(settings);
        }
        return settings;
    }

    // ---- purchase invoice ---------------------------------------------------

    public async Task<OcrPurchaseDraftDto> ReadPurchaseInvoiceAsync(byte[] document, string? mode, Guid? operatorId,
        CancellationToken ct = default)
    {
        Check(document);
        // A non-null result is the consent time to send with the cloud read. A null result means
        // the read stays in the till.
        var useAi = await ChooseAiAsync(mode, document, ct);
        var own = await OwnAsync(ct);

        CloudInvoiceReading reading;
        string method, engine;
        string? fallback = null;
        OcrCostDto cost = NoCost;
        int used = 0, limit = 0;
        int? aiToday = null, aiLimit = null;

        if (useAi is { } consentAt)
        {
            try
            {
                var result = await _cloud.ReadPurchaseInvoiceAsync(document, consentAt, ct);
                (reading, method, engine, cost) = (result.Reading, "ai", result.Cost.Model, result.Cost);
                (used, limit, aiToday, aiLimit) = (result.UsedThisMonth, result.MonthlyLimit, result.UsedToday, result.DailyLimit);
            }
            catch (Exception ex) when (ex is not (OperationCanceledException or OcrUnavailableException or ArgumentException))
            {
                // The cloud read failed: the till reads it instead, and says why.
                _logger.LogInformation("Cloud OCR failed, reading locally: {Reason}", ex.GetType().Name);
                fallback = "Leximi me AI nuk u krye tani; fatura u lexua në arkë.";
                (reading, engine) = ReadLocal(document, own);
                method = "local";
            }
        }
        else
        {
            (reading, engine) = ReadLocal(document, own);
            method = "local";
        }

        return await DraftAsync(reading, method, engine, fallback, cost, used, limit, aiToday, aiLimit, ct);
    }

    private (CloudInvoiceReading Reading, string Engine) ReadLocal(byte[] document, OwnIdentity? own)
    {
        // Local reader failures are rethrown as OcrUnavailableException, the one error type the
        // callers already let through.
        try { return _local.Read(document, own); }
        catch (LocalReadException ex) { throw new OcrUnavailableException(ex.Message); }
    }

    private async Task<OcrPurchaseDraftDto> DraftAsync(CloudInvoiceReading r, string method, string engine,
        string? fallback, OcrCostDto cost, int used, int limit, int? aiToday, int? aiLimit, CancellationToken ct)
    {
        // Supplier: by NUI first, then VAT number, then the exact name.
        Partner? partner = null;
        string? match = null;
        var s = r.Supplier;
        // The supplier is matched by NUI first, then by VAT number, then by exact name. match
        // records which step succeeded and stays null when none did.
        if (s?.Nui is { Length: > 0 } nui)
        {
            partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Nui == nui, ct);
            match = partner is null ? null : "nui";
        }
        if (partner is null && s?.VatNumber is { Length: > 0 } vat)
        {
            partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.VatNumber == vat, ct);
            match = partner is null ? null : "vat";
        }
        if (partner is null && s?.Name is { Length: > 0 } name)
        {
            // The name comparison is case-insensitive by lowering both sides. The text must still
            // equal the stored name or legal name in full.
            var lowered = name.Trim().ToLower();
            partner = await _db.Partners.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Name.ToLower() == lowered || (p.LegalName != null && p.LegalName.ToLower() == lowered), ct);
            match = partner is null ? null : "name";
        }
        var supplier = new OcrSupplierDraft(partner?.Id, partner?.Name, match, s?.Name, s?.Nui,
            s?.VatNumber, s?.FiscalNumber, s?.Address, s?.City);

        // The matcher loads the remembered mappings only for a matched supplier. An unmatched
        // supplier's lines are matched by barcode or name only.
        var matcher = await StockMatcherAsync(partner?.Id, ct);
        var lines = new List<OcrLineDraft>();
        var no = 0;
        foreach (var l in r.Lines ?? [])
        {
            no++;
            // The gross value prefers the read inclusive total. Otherwise it is derived, for
            // example 100 exclusive at 18% gives 118.
            var gross = l.LineTotalInclVat
                ?? (l.LineTotalExclVat is { } excl && l.VatPercent is { } rate ? excl * (1 + rate / 100m) : null);
            var (itemId, itemName, lineMatch) = matcher.Find(l.SupplierCode, l.Barcode, l.Description);
            var unsure = new List<string>();
            if (l.Quantity is null) unsure.Add("quantity");
            if (l.UnitPrice is null) unsure.Add("unitPrice");
            if (l.VatPercent is null) unsure.Add("vatRate");
            if (gross is null) unsure.Add("gross");
            // A missing description is flagged only on low-confidence lines.
            if (l.Confidence == "low" && string.IsNullOrWhiteSpace(l.Description)) unsure.Add("description");
            lines.Add(new OcrLineDraft(no, l.Description, l.SupplierCode, l.Barcode, l.Quantity, l.Unit,
                UnitMinor(l.UnitPrice), l.VatPercent?.ToString("0.##", CultureInfo.InvariantCulture), Minor(gross),
                itemId, itemName, lineMatch, l.Confidence, unsure,
                l.IsService ?? false, l.LotNo, l.ExpiryDate));
        }

        var warnings = new List<string>(r.Warnings ?? []);
        // The fallback notice is placed first, so it appears ahead of the reader's own warnings.
        if (fallback is not null) warnings.Insert(0, fallback);
        return new OcrPurchaseDraftDto(
            r.IsInvoice, r.DocumentType, supplier, r.InvoiceNumber, r.IssueDate, r.Currency, lines,
            Minor(r.TotalInclVat), Minor(r.TotalVat), lines.Sum(x => x.GrossMinor ?? 0), warnings,
            cost, used, limit, method, engine, fallback, aiToday, aiLimit);
    }

    /// <summary>
    /// Stores the operator's accepted "OCR line → stock item" choices for the supplier, so the next
    /// invoice matches by itself. Returns the number of lines remembered.
    /// </summary>
    public async Task<int> RememberAsync(OcrRememberRequest request, CancellationToken ct = default)
    {
        // The partner must exist before any mapping is written. Both checks run before anything is
        // changed.
        if (request.PartnerId == Guid.Empty || !await _db.Partners.AnyAsync(p => p.Id == request.PartnerId, ct))
            throw new ArgumentException("Furnitori nuk u gjet.");
        var ids = (request.Lines ?? []).Select(l => l.StockItemId).Distinct().ToList();
        var known = await _db.Set<StockItem>().Where(i => ids.Contains(i.Id)).Select(i => i.Id).ToListAsync(ct);
        // Every distinct stock item id must exist. A single unknown id rejects the whole request,
        // so nothing is saved.
        if (known.Count != ids.Count)
            throw new ArgumentException("Një artikull i stokut nuk u gjet.");

        // All existing mappings for the partner are loaded once and then looked up in memory by
        // key.
        var mappings = await _db.Set<OcrLineMapping>().Where(m => m.PartnerId == request.PartnerId).ToListAsync(ct);
        var saved = 0;
        foreach (var line in request.Lines ?? [])
        {
            var key = LineKey(line.SupplierCode, line.Description);
            // Lines with neither a code nor a description have no key and are not counted as
            // remembered.
            if (key is null) continue;
            var row = mappings.FirstOrDefault(m => m.Key == key);
            if (row is null)
            {
                row = new OcrLineMapping { PartnerId = request.PartnerId, Key = key };
                _db.Add(row);
                // Adding the new row to the list means a repeated key in the same request updates
                // that row instead of inserting a duplicate.
                mappings.Add(row);
            }
            else if (row.StockItemId != line.StockItemId)
            {
                // The operator chose another article: the memory starts over for this key.
                row.Uses = 0;
            }
            row.StockItemId = line.StockItemId;
            row.Uses++;
            row.UpdatedAt = _clock.UtcNow;
            saved++;
        }
        // All changes are written in one save after the loop, and the return value counts the
        // lines that had a key.
        await _db.SaveChangesAsync(ct);
        return saved;
    }

    // ---- other documents ----------------------------------------------------

    public async Task<PartnerDocDraft> ReadPartnerAsync(byte[] document, string? mode, Guid? operatorId,
        CancellationToken ct = default)
    {
        Check(document);
        // Partner documents may be photos of certificates, so the local path tries the certificate
        // text reader first.
        var (fields, read) = await ReadKindAsync(document, mode, "partner", a => a.Partner, text =>
        {
            return DocumentTextParsers.Partner(text);
        }, photo: true, ct);

        Partner? existing = null;
        // An existing partner is looked up by NUI, then by VAT number, for the operator to see.
        if (fields.Nui is { Length: > 0 } nui)
            existing = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Nui == nui, ct);
        if (existing is null && fields.Vat is { Length: > 0 } vat)
            existing = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.VatNumber == vat, ct);
        return new PartnerDocDraft(fields, existing?.Id, existing?.Name, fields.Warnings, read);
    }

    public async Task<ArticleListDraft> ReadArticleListAsync(byte[] document, string? mode, Guid? operatorId,
        CancellationToken ct = default)
    {
        Check(document);
        var (list, read) = await ReadKindAsync(document, mode, "article-list", a => a.ArticleList,
            DocumentTextParsers.ArticleList, photo: false, ct);

        // Active articles, all extra barcodes and active VAT rates are loaded once and matched in
        // memory for every row.
        var articles = await _db.Articles.AsNoTracking().Where(a => a.IsActive).ToListAsync(ct);
        var barcodes = await _db.Set<ArticleBarcode>().AsNoTracking().ToListAsync(ct);
        var vatRates = await _db.VatRates.AsNoTracking().Where(v => v.IsActive).ToListAsync(ct);
        var rows = new List<ArticleRowDraft>();
        var no = 0;
        foreach (var row in list.Rows)
        {
            no++;
            // A barcode is matched against the article's own barcode first, then against its extra
            // barcodes. Extra barcodes that point to an inactive article are passed over.
            var found = row.Barcode is { Length: > 0 } code
                ? articles.FirstOrDefault(a => a.Barcode == code)
                    ?? barcodes.Where(b => b.Code == code).Select(b => articles.FirstOrDefault(a => a.Id == b.ArticleId)).FirstOrDefault(a => a is not null)
                : null;
            // When no barcode matched, the code is compared case-insensitively, and after that the
            // exact trimmed name.
            found ??= row.Code is { Length: > 0 } sku
                ? articles.FirstOrDefault(a => string.Equals(a.Code, sku, StringComparison.OrdinalIgnoreCase))
                : null;
            found ??= articles.FirstOrDefault(a => string.Equals(a.Name.Trim(), row.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            // The VAT letter requires an active rate with exactly the same percentage. Otherwise
            // the row is flagged "vat".
            var letter = row.VatPercent is { } pct ? vatRates.FirstOrDefault(v => v.RatePercent == pct)?.Letter : null;
            var unsure = new List<string>();
            if (row.Price is null) unsure.Add("price");
            if (letter is null) unsure.Add("vat");
            rows.Add(new ArticleRowDraft(no, row.Name, row.Code, row.Barcode, UnitMinor(row.Price), letter,
                row.Unit, null, row.Category, row.Confidence ?? "low",
                found?.Id, found?.Name, found?.UnitPriceMinor, unsure));
        }
        return new ArticleListDraft(rows, list.Warnings, read);
    }

    public async Task<CountSheetDraft> ReadCountSheetAsync(byte[] document, string? mode, Guid? operatorId,
        CancellationToken ct = default)
    {
        Check(document);
        var (sheet, read) = await ReadKindAsync(document, mode, "count-sheet", a => a.CountSheet,
            DocumentTextParsers.CountSheet, photo: false, ct);

        // No partner is given, so count-sheet rows are never matched from remembered mappings.
        var matcher = await StockMatcherAsync(null, ct);
        var rows = new List<CountRowDraft>();
        var no = 0;
        foreach (var row in sheet.Rows)
        {
            no++;
            // The sheet's code is tried as a barcode, and after that the name is tried.
            var (itemId, itemName, match) = matcher.Find(null, row.Code, row.Name);
            // The printed row number is kept when it was read. Otherwise the position in the sheet
            // is used.
            rows.Add(new CountRowDraft(row.RowNo ?? no, row.Name ?? "", row.Counted, itemId, itemName,
                match ?? "none", row.Confidence ?? "low"));
        }
        return new CountSheetDraft(rows, sheet.Warnings, read);
    }

    /// <summary>
    /// Reads one non-invoice document: in the cloud when the AI is chosen and allowed, otherwise
    /// from the till's text with the rule parser. A failed cloud read falls back to the till.
    /// </summary>
    private async Task<(T Reading, OcrMethodInfo Read)> ReadKindAsync<T>(byte[] document, string? mode, string kind,
        Func<CloudOcrAny, T?> pick, Func<string, T> parse, bool photo, CancellationToken ct) where T : class
    {
        string? fallback = null;
        if (await ChooseAiAsync(mode, document, ct) is { } consentAt)
        {
            try
            {
                // A null from the cloud, as for the barcode kind, or a reading without this kind's
                // part falls back to the till with a notice.
                if (await _cloud.ReadAsync(kind, document, consentAt, ct) is { } any && pick(any) is { } value)
                    return (value, new OcrMethodInfo("ai", any.Cost.Model, null, any.Cost, any.UsedToday, any.DailyLimit));
                fallback = "AI nuk e lexoi këtë dokument; u lexua në arkë.";
            }
            catch (Exception ex) when (ex is not (OperationCanceledException or OcrUnavailableException or ArgumentException))
            {
                _logger.LogInformation("Cloud OCR ({Kind}) failed, reading locally: {Reason}", kind, ex.GetType().Name);
                fallback = "Leximi me AI nuk u krye tani; dokumenti u lexua në arkë.";
            }
        }

        string text, engine;
        try
        {
            // A certificate photo is read twice by the till (two page modes); a PDF keeps its text.
            var certificate = photo ? _local.ReadCertificateText(document) : "";
            (text, engine) = certificate.Trim().Length > 0
                ? (certificate, _local.PhotosEngine ?? "local")
                : _local.ReadText(document);
        }
        catch (LocalReadException ex)
        {
            throw new OcrUnavailableException(ex.Message);
        }
        // Local reads report no cost and no daily meter. Any cloud fallback notice travels with
        // the method info.
        return (parse(text), new OcrMethodInfo("local", engine, fallback, NoCost, null, null));
    }

    // ---- helpers ------------------------------------------------------------

    /// <summary>
    /// The consent time when this read goes to the cloud, null when it stays in the till.
    /// "local" never calls the cloud; "ai" requires the module, the link, the consent and an
    /// unpaused AI, and refuses otherwise; anything else uses the AI only when all of those hold
    /// and the till cannot read the document itself (a photo without a local engine).
    /// </summary>
    private async Task<DateTimeOffset?> ChooseAiAsync(string? mode, byte[] document, CancellationToken ct)
    {
        // The mode is compared trimmed and case-insensitively. Null, empty or unknown modes all
        // behave as automatic.
        var m = (mode ?? "").Trim().ToLowerInvariant();
        if (m == "local")
            return null;

        var settings = await _db.Set<OcrSettings>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        // The refusals are checked in the same order as StatusAsync: module, link, consent, pause.
        // The first failing condition gives the message.
        string? refusal = !await _modules.IsOnAsync("ocr", ct)
            ? "Leximi me AI nuk është aktiv në këtë arkë."
            : !CloudLinked()
                ? "Arka nuk është e lidhur me DalroNix: leximi me AI nuk është i mundur."
                : settings?.ConsentAt is null
                    ? "Leximi me AI kërkon pëlqimin e administratorit (Cilësimet → OCR)."
                    : settings.AiPaused
                        ? "Leximi me AI është i ndalur nga administratori."
                        : null;

        if (m == "ai")
            return refusal is null ? settings!.ConsentAt : throw new OcrUnavailableException(refusal);
        // The till reads a document itself when it has a photo engine or the bytes begin with the
        // PDF signature "%PDF".
        var readsLocally = _local.PhotosAvailable || document.AsSpan().StartsWith("%PDF"u8);
        // In automatic mode, the cloud is used only when it is allowed and the till cannot read
        // the document.
        return refusal is null && !readsLocally ? settings!.ConsentAt : null;
    }

    private bool CloudLinked()
        => _cloudOptions.Value.Enabled && _keys.ReadMetadata()?.CloudDeviceId is not null;

    private static void Check(byte[] document)
    {
        // Empty and oversized documents are rejected as ArgumentException, which the read paths
        // let propagate.
        if (document.Length == 0)
            throw new ArgumentException("Dokumenti është bosh.");
        if (document.Length > MaxDocumentBytes)
            throw new ArgumentException("Dokumenti është shumë i madh (deri në 15 MB).");
    }

    private async Task<OwnIdentity?> OwnAsync(CancellationToken ct)
    {
        // The business with the lowest Id is taken as the buyer. Its numeric NUI is turned into
        // text in the invariant culture so that it compares with the read NUIs.
        var business = await _db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstOrDefaultAsync(ct);
        return business is null ? null : new OwnIdentity(business.Nui.ToString(CultureInfo.InvariantCulture), business.Name);
    }

    private static long? Minor(decimal? value)
        => value is { } v ? (long)Math.Round(v * 100m, MidpointRounding.AwayFromZero) : null;

    /// <summary>A unit price in the units articles and purchase lines keep (10⁻⁴ EUR); totals stay in cents.</summary>
    private static long? UnitMinor(decimal? value)
        => value is { } v ? (long)Math.Round(v * 10000m, MidpointRounding.AwayFromZero) : null;

    /// <summary>The supplier line key: the supplier's code when printed, else the normalised name.</summary>
    private static string? LineKey(string? supplierCode, string? description)
    {
        // Codes are trimmed and upper-cased, so " ab-12" and "AB-12" both give "code:AB-12".
        if (!string.IsNullOrWhiteSpace(supplierCode))
            return Clip("code:" + supplierCode.Trim().ToUpperInvariant());
        // Names are lower-cased and their spaces collapsed, so "  Milk   1L" gives "name:milk 1l".
        var name = string.Join(' ', (description ?? "").ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return name.Length == 0 ? null : Clip("name:" + name);
    }

    private static string Clip(string s) => s.Length > 200 ? s[..200] : s;

    private async Task<StockMatcher> StockMatcherAsync(Guid? partnerId, CancellationToken ct)
    {
        // The stock items are ensured before they are loaded, so the matcher sees them.
        await StockService.EnsureItemsAsync(_db, _clock.UtcNow, ct);
        var items = await _db.Set<StockItem>().AsNoTracking().ToListAsync(ct);
        var articles = await _db.Articles.AsNoTracking().Select(a => new { a.Id, a.Barcode }).ToListAsync(ct);
        var barcodes = await _db.Set<ArticleBarcode>().AsNoTracking().Select(b => new { b.Code, b.ArticleId }).ToListAsync(ct);
        var byBarcode = new Dictionary<string, Guid>();
        // Barcodes are keyed trimmed. TryAdd keeps the first owner, so an article's own barcode
        // wins over the same code as an extra barcode.
        foreach (var a in articles.Where(a => !string.IsNullOrWhiteSpace(a.Barcode)))
            byBarcode.TryAdd(a.Barcode!.Trim(), a.Id);
        foreach (var b in barcodes)
            byBarcode.TryAdd(b.Code.Trim(), b.ArticleId);
        var mappings = partnerId is { } pid
            ? await _db.Set<OcrLineMapping>().AsNoTracking().Where(m => m.PartnerId == pid).ToListAsync(ct)
            : [];
        return new StockMatcher(items, byBarcode, mappings.ToDictionary(m => m.Key, m => m.StockItemId));
    }

    /// <summary>Proposes a stock item for a read line: remembered mapping, barcode, then exact name.</summary>
    private sealed class StockMatcher(List<StockItem> items, Dictionary<string, Guid> articleByBarcode,
        Dictionary<string, Guid> remembered)
    {
        public (Guid? Id, string? Name, string? Match) Find(string? supplierCode, string? barcode, string? name)
        {
            // A remembered mapping is used only while its stock item still exists. Otherwise
            // matching goes on to the barcode.
            if (LineKey(supplierCode, name) is { } key && remembered.TryGetValue(key, out var mapped)
                && items.FirstOrDefault(i => i.Id == mapped) is { } m)
                return (m.Id, m.Name, "memory");
            // A barcode leads to an article, and the article is then matched to the stock item
            // that belongs to it.
            if (!string.IsNullOrWhiteSpace(barcode) && articleByBarcode.TryGetValue(barcode.Trim(), out var articleId)
                && items.FirstOrDefault(i => i.ArticleId == articleId) is { } b)
                return (b.Id, b.Name, "barcode");
            if (!string.IsNullOrWhiteSpace(name)
                && items.FirstOrDefault(i => string.Equals(i.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } n)
                return (n.Id, n.Name, "name");
            return (null, null, null);
        }
    }
}
