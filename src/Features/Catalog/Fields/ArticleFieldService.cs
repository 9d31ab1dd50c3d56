/*
 * Reads and writes custom article fields: a catalog of field definitions, and per-article values
 * kept as one JSON object per article in a separate values row keyed by article id.
 * GetDefinitionsAsync returns the catalog, the attribute keys and the last sync time.
 * GetValuesAsync reads an article's values, and SetValuesAsync replaces them. SearchTextAsync
 * flattens searchable values into one string per article. SetValuesAsync checks and normalizes
 * each catalog field through Normalize, compares the result with the stored JSON through Same, and
 * only then writes the row and an audit entry in one SaveChangesAsync; failed checks throw
 * ArgumentException before anything is saved.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Catalog;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Catalog.Fields;

/// <summary>
/// Definicionet e fushave + vlerat.
///
/// <para>Vlerat (JSON) ruhen në tabelë të veçantë, jo në objektin Article: tabela
/// e artikujve nuk ndryshon.</para>
/// </summary>
public sealed class ArticleFieldService
{
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;

    /// <summary>
    /// Upper bound on the trimmed length of a text-type value, checked in the default branch of
    /// Normalize and quoted in its error message.
    /// </summary>
    public const int MaxText = 500;

    public ArticleFieldService(TelradorDbContext db, ITelradorClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// Makes three untracked reads: definitions sorted by SortOrder then Key, attribute keys in key
    /// order, and the sync-state row with the lowest Id. SyncedAt is null when no sync-state row
    /// exists yet.
    /// </summary>
    public async Task<ArticleFieldsDto> GetDefinitionsAsync(CancellationToken ct = default)
    {
        List<ArticleFieldDefinition> fields = await _db.Set<ArticleFieldDefinition>()
            .AsNoTracking()
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Key)
            .ToListAsync(ct);

        List<string> attributes = await _db.Set<ArticleAttributeSwitch>()
            .AsNoTracking()
            .Select(x => x.Key)
            .OrderBy(x => x)
            .ToListAsync(ct);

        ArticleFieldSyncState? state = await _db.Set<ArticleFieldSyncState>()
            .AsNoTracking()
            .OrderBy(row => row.Id)
            .FirstOrDefaultAsync(ct);

        return new ArticleFieldsDto(
            fields.Select(ToDto).ToList(),
            attributes,
            state?.SyncedAt);
    }

    // ----------------------------------------------------------------- Vlerat

    /// <summary>Vlerat e një artikulli. <c>null</c> nëse artikulli nuk gjendet.</summary>
    public async Task<Dictionary<string, JsonElement>?> GetValuesAsync(
        Guid articleId,
        CancellationToken ct = default)
    {
        // The article check comes first, so a missing article yields null, while an existing
        // article without a values row yields an empty dictionary from Parse.
        if (!await _db.Articles.AnyAsync(x => x.Id == articleId, ct))
            return null;

        ArticleFieldValues? row = await _db.Set<ArticleFieldValues>()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.ArticleId == articleId, ct);

        return Parse(row?.ValuesJson);
    }

    /// <summary>
    /// Ruan vlerat e shënuara. Çelësat që nuk janë në katalog hidhen — faqja nuk
    /// mund të shpikë fusha. Kur asgjë nuk ndryshon, nuk shkruhet asgjë.
    /// <c>null</c> nëse artikulli nuk gjendet.
    /// </summary>
    public async Task<Dictionary<string, JsonElement>?> SetValuesAsync(
        Guid articleId,
        IReadOnlyDictionary<string, JsonElement>? values,
        Guid? operatorId,
        CancellationToken ct = default)
    {
        if (!await _db.Articles.AnyAsync(x => x.Id == articleId, ct))
            return null;

        // Definitions are only read, so they are untracked; the values row below is tracked so
        // that edits to it are saved.
        List<ArticleFieldDefinition> fields = await _db.Set<ArticleFieldDefinition>()
            .AsNoTracking()
            .ToListAsync(ct);

        ArticleFieldValues? row = await _db.Set<ArticleFieldValues>()
            .FirstOrDefaultAsync(x => x.ArticleId == articleId, ct);

        // after starts as a copy of the stored values, so stored keys that are no longer in the
        // catalog survive the save. Request keys that are not in the catalog are never read,
        // because the loop walks the catalog, not the request.
        Dictionary<string, JsonElement> before = Parse(row?.ValuesJson);
        Dictionary<string, JsonElement> after = new(before, StringComparer.Ordinal);
        values ??= new Dictionary<string, JsonElement>();

        // Vetëm çelësat e katalogut shkruhen — çdo gjë tjetër në paketë mbetet.
        foreach (ArticleFieldDefinition field in fields)
        {
            string label = field.Label;

            // A missing key and an empty value (null, or a blank string) are treated alike: a
            // required field throws, and an optional one loses its stored value. For example,
            // sending an empty string for an optional field removes that key from after.
            if (!values.TryGetValue(field.Key, out JsonElement raw) || IsEmpty(raw))
            {
                if (field.Required)
                    throw new ArgumentException($"«{label}» është i detyrueshëm.");

                after.Remove(field.Key);
                continue;
            }

            // Normalize may throw ArgumentException; since nothing is saved before
            // SaveChangesAsync, a failing field leaves the stored values as they were.
            after[field.Key] = Normalize(field, raw);
        }

        // Values are compared by their raw JSON text, so resubmitting the same normalized values
        // skips the write, the UpdatedAt change and the audit entry.
        if (Same(before, after))
            return after;

        // One timestamp from the injected clock is used for both the values row and the audit
        // entry.
        DateTimeOffset now = _clock.UtcNow;
        string json = JsonSerializer.Serialize(after);

        if (row is null)
        {
            _db.Set<ArticleFieldValues>().Add(new ArticleFieldValues
            {
                ArticleId = articleId,
                ValuesJson = json,
                UpdatedAt = now,
            });
        }
        else
        {
            row.ValuesJson = json;
            row.UpdatedAt = now;
        }

        // The audit details receive both versions, flattened by Plain into sorted field/text
        // pairs; the entry is saved in the same SaveChangesAsync as the values.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "Article.Fields",
            EntityType = "Article",
            EntityId = articleId.ToString(),
            Details = ArticleAudit.FieldsDetails(Plain(before), Plain(after)),
            OperatorId = operatorId,
            At = now,
        });

        await _db.SaveChangesAsync(ct);
        return after;
    }

    /// <summary>
    /// Teksti i fushave të <b>kërkueshme</b>, për të gjithë artikujt — furnizon
    /// kërkimin. Kthen zbrazur kur nuk ka fushë të kërkueshme, pa lexuar vlerat.
    /// </summary>
    public async Task<Dictionary<Guid, string>> SearchTextAsync(CancellationToken ct = default)
    {
        // Only keys of fields flagged Searchable are used; when there are none, the values table
        // is not read at all.
        List<string> keys = await _db.Set<ArticleFieldDefinition>()
            .AsNoTracking()
            .Where(x => x.Searchable)
            .Select(x => x.Key)
            .ToListAsync(ct);

        if (keys.Count == 0)
            return new Dictionary<Guid, string>();

        // Every values row is loaded and parsed in memory, because the values are stored as JSON
        // text.
        List<ArticleFieldValues> rows = await _db.Set<ArticleFieldValues>()
            .AsNoTracking()
            .ToListAsync(ct);

        Dictionary<Guid, string> text = [];

        foreach (ArticleFieldValues row in rows)
        {
            Dictionary<string, JsonElement> values = Parse(row.ValuesJson);

            // Joins the text form of the searchable values present in this row with spaces,
            // skipping empty texts; rows that produce no text get no entry. For example,
            // searchable values "red" and 42 give those two words joined by one space.
            string joined = string.Join(" ", keys
                .Where(values.ContainsKey)
                .Select(k => Text(values[k]))
                .Where(t => t.Length > 0));

            if (joined.Length > 0)
                text[row.ArticleId] = joined;
        }

        return text;
    }

    // ----------------------------------------------------------------- Ndihmëse

    /// <summary>Sipas llojit: numri/data/zgjedhja kontrollohen, teksti priret.</summary>
    private static JsonElement Normalize(ArticleFieldDefinition f, JsonElement raw)
    {
        // The text form is trimmed once and reused by each branch that parses text; a JSON number
        // arrives here as its raw text.
        string text = Text(raw).Trim();

        switch (f.Type)
        {
            // A JSON number is kept as a decimal. A string is accepted with a comma or a dot as
            // separator, so "1,5" becomes "1.5" and is stored as the number 1.5.
            case "number":
                if (raw.ValueKind == JsonValueKind.Number)
                    return JsonSerializer.SerializeToElement(raw.GetDecimal());

                // Pranohen edhe presja edhe pika, gjithnjë në formën kanonike me pikë.
                if (!decimal.TryParse(
                        text.Replace(',', '.'),
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out decimal number))
                {
                    throw new ArgumentException($"«{f.Label}» duhet të jetë numër.");
                }

                return JsonSerializer.SerializeToElement(number);

            // Real JSON booleans pass through. Strings are lowercased and matched against the
            // listed yes and no words, so "PO" and "1" become true, and any other word throws.
            case "bool":
                if (raw.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return raw.Clone();

                return JsonSerializer.SerializeToElement(text.ToLowerInvariant() switch
                {
                    "true" or "po" or "da" or "yes" or "1" => true,
                    "jo" or "no" or "ne" or "false" or "0" => false,
                    _ => throw new ArgumentException($"«{f.Label}»: po ose jo."),
                });

            // Either accepted pattern is parsed with the invariant culture and stored as a
            // yyyy-MM-dd string, so a day entered in the dotted form is saved the same way as the
            // dashed form.
            case "date":
                // Pranohen yyyy-MM-dd dhe dd.MM.yyyy; data ruhet gjithnjë në formën e parë.
                if (!DateOnly.TryParseExact(
                        text,
                        ["yyyy-MM-dd", "dd.MM.yyyy"],
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateOnly date))
                {
                    throw new ArgumentException($"«{f.Label}» duhet të jetë datë.");
                }

                return JsonSerializer.SerializeToElement(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            // Options are stored as one newline-separated string. The input must equal one option
            // ignoring case, and the option's own spelling is what gets stored. With no options,
            // the list holds a single empty string.
            case "choice":
                string pick = (f.Options ?? "").Split('\n', StringSplitOptions.None)
                    .FirstOrDefault(o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"«{f.Label}»: zgjidhni një nga mundësitë.");

                return JsonSerializer.SerializeToElement(pick);

            // Text and any other type end up here: after the length check against MaxText, the
            // trimmed text is stored.
            default:
                if (text.Length > MaxText)
                    throw new ArgumentException($"«{f.Label}»: deri në {MaxText} shenja.");

                return JsonSerializer.SerializeToElement(text);
        }
    }

    /// <summary>Bosh do të thotë: mos ruaj fare vlerë për këtë fushë.</summary>
    private static bool IsEmpty(JsonElement v) =>
        v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ||
        (v.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(v.GetString()));

    /// <summary>Vlera në formë teksti — për kërkim, regjistër dhe paraqitje.</summary>
    private static string Text(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => "",
    };

    /// <summary>
    /// Returns a new ordinal-keyed dictionary in every case. Blank input, the JSON literal null and
    /// JSON that fails to parse all become empty, so a later SetValuesAsync replaces unreadable
    /// stored text with fresh JSON.
    /// </summary>
    private static Dictionary<string, JsonElement> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        try
        {
            Dictionary<string, JsonElement>? parsed =
                JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

            return parsed is null
                ? new Dictionary<string, JsonElement>(StringComparer.Ordinal)
                : new Dictionary<string, JsonElement>(parsed, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // JSON i dëmtuar trajtohet si pa vlera.
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Equal when both hold the same keys and every value has identical raw JSON text. Equal counts
    /// plus every key of a being found in b is enough, because dictionary keys are unique.
    /// </summary>
    private static bool Same(Dictionary<string, JsonElement> a, Dictionary<string, JsonElement> b)
    {
        if (a.Count != b.Count)
            return false;

        return a.All(kv => b.TryGetValue(kv.Key, out JsonElement other)
            && other.GetRawText() == kv.Value.GetRawText());
    }

    /// <summary>
    /// Orders by key with ordinal comparison, so the audit details list fields in a stable order,
    /// each value in its Text form.
    /// </summary>
    private static IReadOnlyList<(string Field, string Value)> Plain(Dictionary<string, JsonElement> values) =>
        values.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => (kv.Key, Text(kv.Value)))
            .ToList();

    /// <summary>
    /// Splits Options on newlines back into a list, reversing how they are stored; null or empty
    /// Options give an empty array.
    /// </summary>
    internal static ArticleFieldDto ToDto(ArticleFieldDefinition x) => new(
        x.Key, x.Label, x.LabelSr, x.LabelEn, x.Type, x.Unit,
        string.IsNullOrEmpty(x.Options) ? Array.Empty<string>() : x.Options.Split('\n', StringSplitOptions.None),
        x.Required, x.Searchable);
}
