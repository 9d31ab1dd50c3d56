/*
 * Synchronizes the local article catalog with a cloud catalog, gated by cloud configuration and a
 * consent flag in the key-store metadata. The metadata's catalog role sets the direction. A Pull
 * device only downloads, while a Push device (the default when no role is set) uploads unsynced
 * articles and downloads only when it has no local articles at all. Push sends each article whose
 * CloudSyncedAt is null, then stamps all of them except those the cloud names as failed. Pull
 * upserts articles by edge id, mirrors barcodes, audits only real changes and advances the
 * CloudCatalogSince watermark.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelvoBex.Application.Catalog;
using TelvoBex.Cloud;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Catalog.Barcodes;
using TelvoBex.Infrastructure.Signing;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Cloud;

/// <summary>Синхронизация каталога локалка ↔ облако по консенту каталога.</summary>
public sealed class CloudCatalogSyncService : ICloudCatalogSyncService
{
    private readonly ICloudClient _cloud;
    /// <summary>
    /// Supplies and stores the metadata that gates every operation: consent, device and business
    /// ids, role, barcode seed flag and pull watermark.
    /// </summary>
    private readonly IFiscalKeyStore _keys;
    private readonly TelradorDbContext _db;
    private readonly IOptions<CloudOptions> _options;
    private readonly ILogger<CloudCatalogSyncService> _logger;

    public CloudCatalogSyncService(
        ICloudClient cloud,
        IFiscalKeyStore keys,
        TelradorDbContext db,
        IOptions<CloudOptions> options,
        ILogger<CloudCatalogSyncService> logger)
    {
        _cloud = cloud;
        _keys = keys;
        _db = db;
        _options = options;
        _logger = logger;
    }

    public async Task<CloudCatalogSyncResult> SyncAsync(CancellationToken ct = default)
    {
        // The role is computed before the consent check so that even the empty result reports it.
        var role = CatalogRole(_keys.ReadMetadata());
        if (!_options.Value.IsConfigured || _keys.ReadMetadata() is not { CloudDataConsent: true })
            return new CloudCatalogSyncResult(role, 0, 0, 0, 0);

        int pushed = 0, pulled = 0, created = 0, updated = 0;
        if (IsPull(role))
        {
            var result = await PullPendingAsync(ct);
            pulled = result.Pulled;
            created = result.Created;
            updated = result.Updated;
        }
        else
        {
            pushed = await PushPendingAsync(ct);

            // Runs after the push, so a Push device downloads only when its article table is
            // empty, for example on a fresh database; one local article is enough to skip the
            // download.
            if (await _db.Articles.CountAsync(ct) == 0)
            {
                var result = await PullPendingAsync(ct);
                pulled = result.Pulled;
                created = result.Created;
                updated = result.Updated;
            }
        }

        return new CloudCatalogSyncResult(role, pushed, pulled, created, updated);
    }

    /// <summary>
    /// Returns how many articles were stamped as synced. Returns 0 when the cloud is unconfigured,
    /// there is no consent, the role is Pull, the device id is missing or no article is pending.
    /// </summary>
    public async Task<int> PushPendingAsync(CancellationToken ct = default)
    {
        if (!_options.Value.IsConfigured)
            return 0;

        var meta = _keys.ReadMetadata();
        if (meta is not { CloudDataConsent: true })
            return 0;

        if (IsPull(CatalogRole(meta)))
            return 0; // в роли Pull это устройство в облако не отправляет

        if (meta.CloudDeviceId is not { } deviceId)
            return 0;

        // Первый Push после миграции: перезалить существующие штрихкоды (каждый раз до первого
        // успешного пуша с этого флага), иначе они навсегда остались бы только в локальной БД.
        var seedBarcodes = meta.CloudBarcodesSeeded != true;
        // The seed flag stays unset until a push response confirms barcodes, so every push until
        // then resets all articles that have barcodes.
        if (seedBarcodes)
        {
            // Статьям с главным или дополнительным штрихкодом сбрасываем CloudSyncedAt,
            // чтобы они попали в ближайший Push.
            var withExtra = await _db.ArticleBarcodes.AsNoTracking()
                .Select(b => b.ArticleId).Distinct().ToListAsync(ct);
            var forced = await _db.Articles
                .Where(x => x.CloudSyncedAt != null && (x.Barcode != null || withExtra.Contains(x.Id)))
                .ToListAsync(ct);
            foreach (var x in forced)
                x.CloudSyncedAt = null;
            if (forced.Count > 0)
                await _db.SaveChangesAsync(ct);
        }
        // Includes the rows just reset, so seeding and ordinary pending changes go in one request.
        var pending = await _db.Articles.Where(x => x.CloudSyncedAt == null).ToListAsync(ct);
        if (pending.Count == 0)
            return 0;

        // Articles without extra barcodes get an empty list, never null.
        var extras = await ArticleBarcodeService.ByArticleAsync(_db, ct);
        var request = new CloudCatalogIngestRequest(
            deviceId,
            pending.Select(x =>
                ToIngest(x, extras.GetValueOrDefault(x.Id) ?? Array.Empty<string>())).ToList());

        var response = await _cloud.IngestCatalogAsync(request, ct);
        if (seedBarcodes && response.Barcodes)
        {
            // Metadata is read again rather than reusing meta, so the save starts from the
            // currently stored values and only flips the seed flag.
            var latest = _keys.ReadMetadata();
            if (latest is not null)
                _keys.SaveMetadata(latest with { CloudBarcodesSeeded = true });
        }

        // Не помечаем строки, где облако сообщило об ошибке; остальное считаем синхронизированным.
        var failedIds = new HashSet<Guid>();
        foreach (var error in response.Errors ?? Array.Empty<string>())
        {
            // Only the text before the first colon is parsed as a Guid, so "id:reason" marks that
            // id as failed. Errors without a parseable prefix are ignored, and their articles
            // count as synced.
            var raw = error.Split(':', 2)[0].Trim();
            if (Guid.TryParse(raw, out var id))
                failedIds.Add(id);
        }

        // One timestamp for the whole batch.
        var now = DateTimeOffset.UtcNow;
        var synced = 0;
        foreach (var article in pending)
        {
            if (failedIds.Contains(article.Id))
                continue;
            article.CloudSyncedAt = now;
            synced++;
        }

        await _db.SaveChangesAsync(ct);
        if (synced > 0)
            _logger.LogInformation("Pushed {Count} article(s) to cloud catalog.", synced);
        return synced;
    }

    private async Task<CloudCatalogSyncResult> PullPendingAsync(CancellationToken ct)
    {
        if (!_options.Value.IsConfigured)
            return new CloudCatalogSyncResult("Pull", 0, 0, 0, 0);

        var meta = _keys.ReadMetadata();
        // Without a business id nothing can be listed. The result then carries the literal role
        // "Push".
        if (meta?.CloudBusinessId is not { } businessId)
            return new CloudCatalogSyncResult("Push", 0, 0, 0, 0);

        // New articles are attached to the business with the lowest id.
        var localBusiness = await _db.Businesses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (localBusiness is null)
            return new CloudCatalogSyncResult(CatalogRole(meta), 0, 0, 0, 0);

        var remote = await _cloud.ListArticlesAsync(businessId, meta.CloudCatalogSince, ct);
        if (remote.Count == 0)
            return new CloudCatalogSyncResult(CatalogRole(meta), 0, 0, 0, 0);

        int created = 0;
        int updated = 0;
        var now = DateTimeOffset.UtcNow;
        // Снимок ДО и снимок ПОСЛЕ: в журнал пишутся только статьи, которые реально изменились.
        var applied = new List<(
            Article Row,
            AuditArticlePayload.Snapshot? Before,
            CloudCatalogArticle Remote)>();
        foreach (var item in remote)
        {
            // Skipped items still count in remote.Count and in the watermark below.
            if (item.EdgeArticleId == Guid.Empty)
                continue;

            var row = await _db.Articles.FirstOrDefaultAsync(x => x.Id == item.EdgeArticleId, ct);
            // The before snapshot is null for a new row, so that row always differs from its after
            // snapshot and is always audited.
            AuditArticlePayload.Snapshot? before = row is null
                ? null
                : AuditArticlePayload.Capture(row);
            if (row is null)
            {
                row = new Article
                {
                    Id = item.EdgeArticleId,
                    BusinessId = localBusiness.Id,
                    CreatedAt = item.UpdatedAt
                };
                _db.Articles.Add(row);
                created++;
            }
            else
                updated++;

            // A blank SKU becomes null. Code fields are trimmed and upper-cased, so " kg " is
            // stored as "KG".
            row.Sku = string.IsNullOrWhiteSpace(item.Sku) ? null : item.Sku.Trim();
            row.Name = item.Name.Trim();
            row.UnitPriceMinor = item.UnitPriceMinor;
            row.VatLetter = item.VatLetter.Trim().ToUpperInvariant();
            row.UnitCode = item.UnitCode.Trim().ToUpperInvariant();
            row.CategoryCode = item.CategoryCode.Trim().ToUpperInvariant();
            row.IsActive = item.IsActive;
            // Stamping pulled rows keeps them out of the next push's pending set.
            row.CloudSyncedAt = now;

            applied.Add((row, before, item));
            // A unit or category code first seen here is created as a stub. Both helpers also
            // check tracked entities, so a code already added earlier in this loop is not added
            // twice before the save.
            await EnsureLocalUnitAsync(row.UnitCode, ct);
            await EnsureLocalCategoryAsync(row.CategoryCode, ct);
        }

        // Saved before the barcode pass because that pass queries the database for barcode owners.
        await _db.SaveChangesAsync(ct);
        // Зеркало штрихкодов: облако — источник правды.
        await ApplyBarcodesAsync(applied, now, ct);

        // Пишем в журнал только то, что облако реально изменило.
        foreach (var (row, before, _) in applied)
        {
            var after = AuditArticlePayload.Capture(row);
            // Snapshots are compared with ==, and unchanged rows get no Article.CloudSync entry.
            if (before == after)
                continue;
            _db.AuditLogs.Add(ArticleAudit.Entry("Article.CloudSync", row.Id, before, after, null, now));
        }
        await _db.SaveChangesAsync(ct);

        // The watermark is the largest UpdatedAt across every returned item, including skipped
        // ones. It only moves forward.
        var maxUpdated = remote.Max(x => x.UpdatedAt);
        if (meta.CloudCatalogSince is null || maxUpdated > meta.CloudCatalogSince.Value)
            _keys.SaveMetadata(meta with { CloudCatalogSince = maxUpdated });

        _logger.LogInformation(
            "Pulled {Count} article(s) from cloud catalog ({Created} new, {Updated} updated).",
            remote.Count, created, updated);

        // Pushed is always 0 for a pull.
        return new CloudCatalogSyncResult(CatalogRole(meta), 0, remote.Count, created, updated);
    }

    /// <summary>
    /// Синхронизация штрихкодов после пересева: облачный главный берётся, только если его код
    /// не занят другой статьёй локального дерева (иначе оставляем прежний главный); дополнительные —
    /// каждый, кроме занятых другой статьёй. В журнал попадают только реально изменившиеся наборы.
    /// </summary>
    private async Task ApplyBarcodesAsync(
        List<(Article Row, AuditArticlePayload.Snapshot? Before, CloudCatalogArticle Remote)> applied,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // An item whose ExtraBarcodes is null leaves that article's barcodes untouched. An empty
        // list removes all of its extras.
        var withBarcodes = applied.Where(x => x.Remote.ExtraBarcodes is not null).ToList();
        if (withBarcodes.Count == 0)
            return;

        // Планы строим первыми, по штрихкодам ДО правки: после сохранения предыдущий набор
        // уже не восстановишь, а он нужен для сравнения и журнала.
        var plans = new List<(Article Row, string? PreviousMain, string? Main, List<string> Wanted, List<string> PreviousExtras)>();
        foreach (var (row, _, remote) in withBarcodes)
        {
            // Недопустимый облачный главный не принимаем — оставляем прежний главный.
            var main = string.IsNullOrWhiteSpace(remote.Barcode) ? null : remote.Barcode.Trim();
            // An invalid cloud main barcode is replaced by the current local main. A blank one
            // becomes null and clears the main.
            if (main is not null && !ArticleBarcodeRules.IsValid(main))
                main = row.Barcode;

            var wanted = new List<string>();
            foreach (var raw in remote.ExtraBarcodes!)
            {
                var code = (raw ?? "").Trim();
                // Extras are deduplicated and exclude the main barcode. Invalid codes are dropped,
                // and only the first 20 valid codes are kept.
                if (code.Length == 0 || code == main || wanted.Contains(code))
                    continue;
                if (!ArticleBarcodeRules.IsValid(code) || wanted.Count >= 20)
                    continue;
                wanted.Add(code);
            }

            var current = await _db.ArticleBarcodes
                .Where(b => b.ArticleId == row.Id).ToListAsync(ct);
            var previousExtras = current.OrderBy(b => b.CreatedAt).ThenBy(b => b.Code, StringComparer.Ordinal)
                .Select(b => b.Code).ToList();
            // Extras no longer wanted are deleted, while those still wanted stay as they are.
            _db.ArticleBarcodes.RemoveRange(current.Where(b => !wanted.Contains(b.Code)));

            // Главный и выбывшие освобождаем ПЕРВЫМИ: их коды может занять другая статья того же дерева.
            var prevMain = row.Barcode;
            // A changing main barcode is cleared and saved at the next save, so its code stops
            // counting as owned during the owner checks below.
            if (main != prevMain)
                row.Barcode = null;
            plans.Add((row, prevMain, main, wanted, previousExtras));
        }
        // This one save covers every article in the batch. A code freed by one article can then be
        // taken by another in the second loop.
        await _db.SaveChangesAsync(ct); // уходят и предыдущие главные — их коды могут прийти заново ниже

        foreach (var (row, previousMain, main, wanted, previousExtras) in plans)
        {
            if (main is not null)
            {
                // If another article owns the cloud main, the previous main is restored only while
                // nobody owns it now; otherwise the main stays null.
                var owner = await ArticleBarcodeService.FindOwnerAsync(_db, row.BusinessId, main, ct);
                if (owner is not null && owner.Id != row.Id)
                {
                    _logger.LogWarning(
                        "Cloud barcode {Code} of article {Id} belongs to another local article; kept {Old}.",
                        main, row.Id, previousMain);
                    row.Barcode = previousMain is not null
                        && await ArticleBarcodeService.FindOwnerAsync(_db, row.BusinessId, previousMain, ct) is null
                            ? previousMain : null;
                }
                else
                    row.Barcode = main;
            }

            // Тики CreatedAt — уникальность ключа и стабильный списочный порядок.
            var tick = 0;
            var after = new List<string>();
            foreach (var code in wanted)
            {
                // A code already present was not deleted above and is kept without being inserted
                // again.
                if (previousExtras.Contains(code))
                {
                    after.Add(code);
                    continue;
                }
                // Код занят другой статьёй — пропускаем.
                var owner = await ArticleBarcodeService.FindOwnerAsync(_db, row.BusinessId, code, ct);
                if (owner is not null && owner.Id != row.Id)
                {
                    _logger.LogWarning(
                        "Cloud barcode {Code} of article {Id} belongs to another local article; not taken.",
                        code, row.Id);
                    continue;
                }
                _db.ArticleBarcodes.Add(new ArticleBarcode
                {
                    BusinessId = row.BusinessId,
                    ArticleId = row.Id,
                    Code = code,
                    CreatedAt = now.AddTicks(tick++)
                });
                after.Add(code);
                // Сохраняем каждый добавленный код сразу.
                await _db.SaveChangesAsync(ct);
            }

            // Persists the main-barcode change even when no extra was added.
            await _db.SaveChangesAsync(ct);
            // Surviving previous extras keep their old order and new ones follow. For example,
            // previous [A,B] and after [B,C] give [B,C], which differs from [A,B] and is audited.
            var finalBarcodes = previousExtras.Where(after.Contains)
                .Concat(after.Where(c => !previousExtras.Contains(c))).ToList();

            // В журнал — только реальное изменение набора штрихкодов.
            if (!previousExtras.SequenceEqual(finalBarcodes))
            {
                // Not saved here. The entry is written by the next save: either the following
                // article's saves or the caller's final save.
                _db.AuditLogs.Add(new AuditLog
                {
                    Action = "Article.Barcodes",
                    EntityType = "Article",
                    EntityId = row.Id.ToString(),
                    Details = ArticleAudit.BarcodesDetails(previousExtras, finalBarcodes),
                    At = now
                });
            }
        }
    }

    /// <summary>
    /// Creates a missing unit with its code as its name. It is not saved here; the caller's
    /// SaveChanges persists it.
    /// </summary>
    private async Task EnsureLocalUnitAsync(string code, CancellationToken ct)
    {
        // Checks tracked entities before querying, because unsaved additions are not visible to
        // the database query.
        if (string.IsNullOrWhiteSpace(code) || _db.UnitsOfMeasure.Local.Any(x => x.Code == code))
            return;
        if (await _db.UnitsOfMeasure.AnyAsync(x => x.Code == code, ct))
            return;
        _db.UnitsOfMeasure.Add(new UnitOfMeasure { Code = code, Name = code });
    }

    /// <summary>
    /// Same pattern as the unit helper, applied to categories.
    /// </summary>
    private async Task EnsureLocalCategoryAsync(string code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code) || _db.Categories.Local.Any(x => x.Code == code))
            return;
        if (await _db.Categories.AnyAsync(x => x.Code == code, ct))
            return;
        _db.Categories.Add(new Category { Code = code, Name = code });
    }

    /// <summary>
    /// Case-insensitive, so "pull" counts as Pull. Any other value is treated as Push.
    /// </summary>
    private static bool IsPull(string role) =>
        string.Equals(role, "Pull", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing or blank role defaults to "Push".
    /// </summary>
    private static string CatalogRole(PkiMetadata? meta) =>
        !string.IsNullOrWhiteSpace(meta?.CloudCatalogRole) ? meta!.CloudCatalogRole! : "Push";

    /// <summary>
    /// The article's own Barcode is sent as the main barcode, and the extras are sent alongside it.
    /// </summary>
    private static CloudCatalogArticleIngest ToIngest(Article x, IReadOnlyList<string> extras) =>
        new(x.Id, x.Sku, x.Name, x.UnitPriceMinor, x.VatLetter, x.UnitCode, x.CategoryCode, x.IsActive,
            x.Barcode, extras);
}
