/*
 * Holds the service's constants and shared helpers, the duplicate cleanup for stock items, and the
 * single-item waste and minimum writes. Quantities are kept as longs in thousandths, converted by
 * ToMilli and FromMilli. Audit rows are built with Audit, and their text goes through Clean and
 * Fmt. WasteAsync and SetMinimumAsync each change one item, write one audit row and return the
 * item through GetAsync.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>Gjendja e mallit: sheh si i ka ecur çdo artikulli, regjistron numërime dhe humbje, cakton minimumin.</summary>
public sealed partial class StockService
{
    public const string CountAction = "Stock.Count";
    public const string WasteAction = "Stock.Waste";
    public const string MinimumAction = "Stock.Minimum";
    public const string LotAction = "Stock.Lot";
    public const int MaxReasonLength = 300;
    public const int MaxSheetLines = 5000;

    /// <summary>Njësitë e shërbimeve: artikujt me këto njësi nuk e ndjekin stokun si parazgjedhje.</summary>
    public static readonly HashSet<string> ServiceUnits = new(StringComparer.Ordinal)
    { "SEC", "MIN", "HUR", "DAY", "MON", "ANN", "M4", "UDH", "KMT", "KWH", "NFJ", "NFQ", "PRQ", "DP", "OP", "PRD" };

    /// <summary>Vetëm një krijim i artikujve të stokut njëherësh.</summary>
    private static readonly SemaphoreSlim ItemsGate = new(1, 1);

    /// <summary>Për çdo artikull TELRADOR një rresht stoku: më i vjetri, pastaj sipas id-së.</summary>
    public static Dictionary<Guid, StockItem> Keepers(IEnumerable<StockItem> items)
        => items.Where(i => i.ArticleId != null)
            .GroupBy(i => i.ArticleId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(i => i.CreatedAt).ThenBy(i => i.Id).First());

    /// <summary>Fshin rreshtat e dublikuar që s'kanë referenca në asnjë tabelë me kolonën `StockItemId`;
    /// kur asnjë s'ka referencë, mbetet më i vjetri.</summary>
    private static async Task<List<StockItem>> RemoveDuplicateItemsAsync(TelradorDbContext db, List<StockItem> all, CancellationToken ct)
    {
        var tables = new List<string>();
        var conn = db.Database.GetDbConnection();
        // The connection is opened only if it is not open already.
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync(ct);
        await using (var find = conn.CreateCommand())
        {
            find.CommandText = "SELECT m.name FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table' AND c.name = 'StockItemId'";
            await using var r = await find.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) tables.Add(r.GetString(0));
        }

        async Task<bool> Referenced(Guid id)
        {
            foreach (var table in tables)
            {
                await using var cmd = conn.CreateCommand();
                // Table names are quoted, with embedded quotes doubled. The id is bound as an
                // upper-case string to match how it is compared in those columns.
                cmd.CommandText = "SELECT EXISTS (SELECT 1 FROM \"" + table.Replace("\"", "\"\"") + "\" WHERE \"StockItemId\" = $id)";
                var p = cmd.CreateParameter(); p.ParameterName = "$id"; p.Value = id.ToString().ToUpperInvariant();
                cmd.Parameters.Add(p);
                // The loop stops at the first table that references the id.
                if (Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) != 0) return true;
            }
            return false;
        }

        foreach (var g in all.GroupBy(i => i.ArticleId).Where(g => g.Count() > 1).ToList())
        {
            var keep = new List<StockItem>();
            // Every referenced duplicate is kept, so more than one row may survive, and Keepers
            // then picks among them.
            foreach (var i in g) if (await Referenced(i.Id)) keep.Add(i);
            // When no duplicate is referenced, the oldest one is kept, as in Keepers.
            if (keep.Count == 0) keep.Add(g.OrderBy(i => i.CreatedAt).ThenBy(i => i.Id).First());
            foreach (var stale in g.Where(i => !keep.Contains(i))) db.StockItems.Remove(stale);
        }
        await db.SaveChangesAsync(ct);
        // The list is reloaded so the caller sees only the rows left after the deletes.
        return await db.StockItems.Where(i => i.ArticleId != null).ToListAsync(ct);
    }

    public async Task<StockItemDto?> WasteAsync(Guid id, decimal quantity, string? reason, Guid? operatorId, CancellationToken ct = default, Guid? lotId = null)
    {
        // The quantity and the reason are validated before the item is looked up.
        if (quantity <= 0) throw new ArgumentException("Shkruani sasinë që del si humbje.");
        var note = CleanReason(reason) ?? throw new ArgumentException("Shkruani arsyen e humbjes.");
        var item = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return null;

        var now = clock.UtcNow;
        using var serial = await StockLedger.LockAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Example: 0.75 becomes a delta of -750.
        var delta = -ToMilli(quantity);
        await StockLedger.AppendAsync(db, [new NewStockMovement(item.BusinessId, id, "Waste", delta, now, operatorId,
            Reason: note, LotId: lotId)], now, ct);
        db.AuditLogs.Add(Audit(WasteAction, item, $"emri={Clean(item.Name)};sasia={Fmt(ToMilli(quantity))};arsye={Clean(note)}", operatorId, now));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>Vendos nivelin minimal të artikullit; <c>null</c> e heq.</summary>
    public async Task<StockItemDto?> SetMinimumAsync(Guid id, decimal? minimum, Guid? operatorId, CancellationToken ct = default)
    {
        if (minimum is < 0) throw new ArgumentException("Minimumi nuk mund të jetë negativ.");
        long? milli = minimum is { } m ? ToMilli(m) : null;
        var item = await db.StockItems.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return null;
        // An unchanged minimum writes no audit row.
        if (item.MinQuantityMilli != milli)
        {
            var now = clock.UtcNow;
            var was = item.MinQuantityMilli;
            item.MinQuantityMilli = milli;
            item.UpdatedAt = now;
            // A null minimum appears as an empty value in the audit text.
            db.AuditLogs.Add(Audit(MinimumAction, item, $"emri={Clean(item.Name)};para={(was is { } w ? Fmt(w) : "")};pas={(milli is { } q ? Fmt(q) : "")}", operatorId, now));
            await db.SaveChangesAsync(ct);
        }
        return await GetAsync(id, ct);
    }

    /// <summary>Sasia në mijëshe (tre shifra pas presjes).</summary>
    public static long ToMilli(decimal quantity)
    {
        if (Math.Abs(quantity) > 1_000_000_000m) throw new ArgumentException("Sasia është shumë e madhe.");
        // Example: 1.234 gives 1234, while 1.2345 is rejected.
        if (decimal.Round(quantity, 3) != quantity) throw new ArgumentException("Sasia ka të shumtën 3 shifra pas presjes.");
        return (long)(quantity * 1000m);
    }

    /// <summary>Sasia si numër dhjetor, për paraqitje.</summary>
    public static decimal FromMilli(long milli) => (decimal)milli / 1000m;

    private static StockItemDto ToDto(StockItem i, StockBalance? b, string? sku, bool articleActive, string? barcode = null)
    {
        var qty = b?.QuantityMilli ?? 0;
        var avgCost = b?.AvgCostMinor ?? 0;
        // Example: a quantity of 2500 at an average cost of 12000 gives 2500 × 12000 / 100 000 =
        // 300. A zero or negative quantity is valued at 0.
        var value = qty > 0 ? (long)Math.Round((decimal)qty * avgCost / 100_000m, MidpointRounding.AwayFromZero) : 0;
        return new StockItemDto(i.Id, i.ArticleId, i.Name, sku, i.UnitCode, i.TracksStock, articleActive,
            FromMilli(qty), avgCost, value, b is not null, i.MinQuantityMilli is { } m ? FromMilli(m) : null, barcode);
    }

    private static string? CleanReason(string? reason)
    {
        // A blank reason becomes null, so callers can decide whether it is required. Over 300
        // characters throws.
        var r = (reason ?? "").Trim();
        if (r.Length == 0) return null;
        if (r.Length > MaxReasonLength) throw new ArgumentException($"Arsyeja ka deri në {MaxReasonLength} shenja.");
        return r;
    }

    /// <summary>Sa ditë përpara skadencës paralajmërohet te përmbledhja e stokut.</summary>
    public const int ExpiryWarningDays = 30;

    private static string Fmt(long milli) => FromMilli(milli).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Replaces '|' and ';' and line breaks so the value cannot break the key=value;… layout of the
    /// audit details.
    /// </summary>
    private static string Clean(string? v) => (v ?? "").Replace('|', '/').Replace(';', ',').Replace('\n', ' ');

    private static AuditLog Audit(string action, StockItem item, string details, Guid? operatorId, DateTimeOffset at)
        => new() { Action = action, EntityType = nameof(StockItem), EntityId = item.Id.ToString(), Details = details, OperatorId = operatorId, At = at };

    /// <summary>Afati i lotit në formën yyyy-MM-dd ose <c>null</c>; <paramref name="lineNo"/> shënon rreshtin në mesazhin e gabimit.</summary>
    public static string? ExpiryOrNull(string? raw, int lineNo = 0)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Only the exact yyyy-MM-dd shape parses, so single-digit months are rejected. The date is
        // then written back in the same canonical form.
        if (!DateOnly.TryParseExact(raw.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw new ArgumentException(lineNo > 0 ? $"Rreshti {lineNo}: afati nuk është datë e saktë." : "Afati nuk është datë e saktë.");
        return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
