using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Catalog;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Catalog.Fields;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Catalog.ArticleHistory;

/// <summary>
/// One article, as it has changed — reconstructed from the audit records written for
/// each of those changes, newest change first.
///
/// <para>
/// The record is a before-and-after, so each event carries the changed fields twice;
/// each changed field is sent once, as <c>before → after</c>, and an entry whose event
/// changed nothing the catalog sees is left out rather than shown empty.
/// </para>
///
/// <para>
/// Each event's source is told apart by its action (see <see cref="SourceOf"/>).
/// </para>
/// </summary>
public sealed class ArticleHistoryService
{
    /// <summary>How many of the newest changes the reader sees when no limit is given.</summary>
    public const int DefaultLimit = 200;
    public const int MaxLimit = 1000;

    private TelradorDbContext db;
    public ArticleHistoryService(TelradorDbContext db)
    {
        this.db = db;
    }

    /// <returns>The changes, newest first; or <c>null</c>
    /// when no article has that key (the endpoint answers that with 404).</returns>
    public async Task<IReadOnlyList<ArticleHistoryEntryDto>?> GetAsync(
        Guid articleId,
        int? limit = null,
        CancellationToken ct = default)
    {
        if (!await this.db.Articles.AsNoTracking().AnyAsync(a => a.Id == articleId, ct))
        {
            return null;
        }

        // An absent limit gives 200 and any other value is held to 1..1000, so 0 or a negative
        // number still returns one entry and 5000 returns 1000.
        var take = Math.Clamp(limit ?? DefaultLimit, 1, MaxLimit);
        var key = articleId.ToString();
        var actions = ArticleAudit.Actions.ToList();

        // Ordering and the limit run in memory after this load, so every matching record for the
        // article is read before the newest are picked.
        var records = await this.db.AuditLogs.AsNoTracking()
            .Where(x => x.EntityType == "Article" && x.EntityId == key && actions.Contains(x.Action))
            .ToListAsync(ct);

        // Newest first by when it happened, ties by the order it happened in — the
        // monotonic number is what separates two changes in the same instant.
        var newest = records
            .OrderByDescending(x => x.At)
            .ThenByDescending(x => x.Seq)
            .Take(take)
            .ToList();

        var operatorIds = newest.Where(r => r.OperatorId is not null).Select(r => r.OperatorId!.Value).Distinct().ToList();
        var names = await this.db.Operators.AsNoTracking()
            .Where(o => operatorIds.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id, o => o.Name, ct);

        // Labels are read for all of the shop's field definitions at once, and a key without a
        // definition falls back to the bare key.
        var shopFields = await this.db.Set<ArticleFieldDefinition>().AsNoTracking()
            .ToDictionaryAsync(f => f.Key, f => f.Label, ct);

        var entries = new List<ArticleHistoryEntryDto>(newest.Count);
        foreach (var record in newest)
        {
            var (before, after) = AuditArticlePayload.Parse(record.Details);

            var changes = Changes(before, after, shopFields);
            // A created entry is kept even with no changes, since its creation is itself the
            // event; a later event with nothing visible is dropped.
            if (before is not null && changes.Count == 0)
            {
                continue;
            }

            entries.Add(new ArticleHistoryEntryDto(
                record.At,
                SourceOf(record.Action),
                Created: before is null,
                record.OperatorId,
                record.OperatorId is { } id && names.TryGetValue(id, out var name) ? name : null,
                changes));
        }

        return entries;
    }

    /// <summary>Every change between two readings of one article — the fixed fields first,
    /// in <see cref="FieldNames"/> order, then the article's own, ordered by their key.</summary>
    private static List<ArticleFieldChangeDto> Changes(
        IReadOnlyDictionary<string, string?>? before,
        IReadOnlyDictionary<string, string?>? after,
        IReadOnlyDictionary<string, string> labels)
    {
        var changes = new List<ArticleFieldChangeDto>();

        foreach (var (recorded, field) in FieldNames)
        {
            // A created article has no before reading, so every value it sets shows as a change
            // from null.
            var former = Value(before, recorded, before is null);
            var now = Value(after, recorded, false);
            if (former == now)
            {
                continue;
            }

            // A field written only when set that first appears as 0 is not a change.
            if (former is null && now == "0" && WrittenOnlyWhenSet.Contains(recorded))
            {
                continue;
            }

            changes.Add(new ArticleFieldChangeDto(field, former, now, null));
        }

        // Anything else the article carries, by its own key, labelled by the shop's
        // field definitions where one exists.
        foreach (var recorded in (before?.Keys ?? Array.Empty<string>()).Concat(after!.Keys)
            .Where(k => k.StartsWith("f.", StringComparison.Ordinal))
            .Distinct()
            .Order(StringComparer.Ordinal))
        {
            var former = Value(before, recorded, before is null);
            var now = Value(after, recorded, false);
            if (former == now)
            {
                continue;
            }

            // The prefix is stripped, so "f.colour" is reported as "field:colour" and looked up
            // under "colour".
            var key = recorded["f.".Length..];
            var label = labels.TryGetValue(key, out var name) ? name : key;

            changes.Add(new ArticleFieldChangeDto("field:" + key, former, now, label));
        }

        return changes;
    }

    /// <summary>One reading, as the trail holds it — <c>null</c> where the article does
    /// not hold a value.</summary>
    ///
    /// <param name="noRecord">There is no earlier reading (the event created the article).</param>
    private static string? Value(IReadOnlyDictionary<string, string?>? fields, string recorded, bool noRecord)
    {
        if (noRecord || fields is null)
        {
            return null;
        }

        if (fields.TryGetValue(recorded, out var value))
        {
            // An empty string counts as no value, so going from "" to absent is not a change.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // A field written only when set that the article does not hold reads as 0.
        return WrittenOnlyWhenSet.Contains(recorded) ? "0" : null;
    }

    /// <summary>The change's source, as named by the audit action that recorded it.</summary>
    private static string SourceOf(string action) => action switch
    {
        "Article.CloudSync" => "cloud",
        "Article.VatRegistration" => "vatRegistration",
        "Article.VatReview" => "vatReview",
        "Article.NonVatMigration" => "migration",
        _ => "till",
    };

    /// <summary>The fixed fields, as recorded, and the names they are reported under.</summary>
    private static readonly (string Recorded, string Field)[] FieldNames =
    [
        ("emri", "name"),
        ("sku", "sku"),
        ("barkod", "barcode"),
        ("kodi", "code"),
        ("barkode", "barcodes"),
        ("cmim", "price"),
        ("tvsh", "vatLetter"),
        ("tvshPritje", "vatPending"),
        ("njesi", "unit"),
        ("kategori", "category"),
        ("aktiv", "active"),
        ("oferta", "offer"),
        ("cmimOferta", "offerPrice"),
        ("ofertaNga", "offerFrom"),
        ("ofertaDeri", "offerTo"),
        ("orar", "offerHours"),
        ("dite", "offerDays"),
    ];

    private static readonly HashSet<string> WrittenOnlyWhenSet = new() { "tvshPritje" };
}
