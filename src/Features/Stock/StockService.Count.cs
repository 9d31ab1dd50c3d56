/*
 * Manages the opening-stock period and turns counts and waste into ledger movements. OpeningAsync
 * works out whether the period is open from the StockState row with Id 1 and the clock, and
 * CloseOpeningAsync and both count methods rely on it. CountAsync and CountManyAsync subtract the
 * current balance from the counted quantity. They record the difference as an Opening movement
 * when the item has no movements and the period is open, and otherwise as an Adjustment, which
 * needs a reason. WasteManyAsync records negative Waste movements. Each writer takes the ledger
 * lock, then opens a transaction, and adds audit rows next to the movements before one save.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using TelvoBex.Domain.Entities;

namespace TelvoBex.Features.Stock;

public sealed partial class StockService
{
    /// <summary>Gjendja e periudhës fillestare: e hapur apo jo, deri kur, kur u mbyll me dorë.</summary>
    public async Task<StockOpeningDto> OpeningAsync(CancellationToken ct = default)
    {
        var row = await db.StockState.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1, ct);
        // With no state row, stock has not started yet, so the period counts as open, with no end
        // and no close time.
        if (row is null) return new StockOpeningDto(true, null, null);
        var until = row.StartedAt.AddDays(OpeningDays);
        // The period is open only while nobody has closed it by hand and the clock is before
        // StartedAt plus OpeningDays. For example, stock started on day 0 is open through day 59
        // and closed from day 60.
        return new StockOpeningDto(row.OpeningClosedAt == null && clock.UtcNow < until, until, row.OpeningClosedAt);
    }

    public const int OpeningDays = 60;               // ditët e periudhës fillestare nga nisja e stokut
    public const string OpeningCloseAction = "Stock.OpeningClosed";

    /// <summary>Mbyll me dorë periudhën e gjendjes fillestare.</summary>
    public async Task<StockOpeningDto> CloseOpeningAsync(Guid? operatorId, CancellationToken ct = default)
    {
        // The row is tracked, unlike in OpeningAsync, so that setting OpeningClosedAt below is
        // saved.
        var row = await db.StockState.FirstOrDefaultAsync(s => s.Id == 1, ct)
            ?? throw new ArgumentException("Stoku ende nuk ka nisur.");
        // Closing a second time keeps the first close time and adds no second audit row. The
        // current state is returned in both cases.
        if (row.OpeningClosedAt is null)
        {
            var now = clock.UtcNow;
            row.OpeningClosedAt = now;
            db.AuditLogs.Add(new AuditLog { Action = OpeningCloseAction, EntityType = "StockState", EntityId = "1",
                OperatorId = operatorId, At = now, Details = $"nisur={row.StartedAt:O}" });
            await db.SaveChangesAsync(ct);
        }
        return await OpeningAsync(ct);
    }

    /// <summary>Regjistron numërimin e një artikulli. Artikulli pa lëvizje, brenda periudhës fillestare, merr gjendjen
    /// fillestare (me çmim, kur jepet); përndryshe numërimi pranohet vetëm si korrigjim me arsye.</summary>
    public async Task<StockItemDto?> CountAsync(Guid id, decimal counted, string? reason, Guid? operatorId, CancellationToken ct = default,
        bool correction = false, long? unitCostMinor = null)
    {
        // The price is checked before anything else, so a bad price fails even for an unknown item
        // id.
        var cost = OpeningCost(unitCostMinor);
        if (counted < 0) throw new ArgumentException("Sasia e numëruar nuk mund të jetë negative.");
        // ToMilli rejects more than three decimals and magnitudes above one billion. For example,
        // 2.5 becomes 2500.
        var countedMilli = ToMilli(counted);
        // Pending coupon movements are posted first, so the movements check and the balance read
        // below include recent sales.
        await RefreshAsync(ct);
        var item = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return null;

        var note = CleanReason(reason);
        var hasMovements = await db.StockMovements.AnyAsync(m => m.StockItemId == id, ct);
        // The opening state is only looked up when the item has no movements at all.
        var opening = !hasMovements && (await OpeningAsync(ct)).Open;
        if (!opening && !correction)
            throw new ArgumentException(hasMovements
                ? "Ky artikull ka lëvizje: sasia ndryshon vetëm me blerje, shitje, humbje ose inventar."
                : "Periudha e gjendjes fillestare është mbyllur: malli hyn me faturë blerjeje ose del në inventar.");
        // Outside the opening case a correction needs a reason and takes no price. Its note gets a
        // fixed prefix, which also ends up in the audit text.
        if (!opening && note is null) throw new ArgumentException("Shkruani arsyen e korrigjimit.");
        if (!opening && unitCostMinor is not null) throw new ArgumentException("Çmimi jepet vetëm te gjendja fillestare.");
        if (!opening) note = "Korrigjim nga DalroNix: " + note;

        // The lock is declared before the transaction, so it is disposed after it and stays held
        // until the transaction has ended.
        using var serial = await StockLedger.LockAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var balance = await db.StockBalances.AsNoTracking().FirstOrDefaultAsync(b => b.StockItemId == id, ct);
        // Example: a balance of 4000 and a count of 2.5 (2500) give a delta of -1500. With no
        // balance row, the balance is taken as 0.
        var delta = countedMilli - (balance?.QuantityMilli ?? 0);
        // A count equal to the balance writes no movement and no audit row, but the empty
        // transaction still commits.
        if (delta != 0)
        {
            var now = clock.UtcNow;
            // A cost goes only onto Opening movements; Adjustment movements get null.
            await StockLedger.AppendAsync(db, [new NewStockMovement(item.BusinessId, id, opening ? "Opening" : "Adjustment",
                delta, now, operatorId, opening ? cost : null, Reason: note)], now, ct);
            db.AuditLogs.Add(Audit(CountAction, item,
                $"emri={Clean(item.Name)};para={Fmt(balance?.QuantityMilli ?? 0)};pas={Fmt(countedMilli)};arsye={Clean(note)}{CostDetail(unitCostMinor)}",
                operatorId, now));
            await db.SaveChangesAsync(ct);
        }
        await tx.CommitAsync(ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Exclusive upper limit for a unit cost in minor units.
    /// </summary>
    private const long MaxUnitCostMinor = 1_000_000_000;

    private static long? OpeningCost(long? unitCostMinor)
    {
        // Null passes through unchanged. Negative values and values of MaxUnitCostMinor or more
        // throw.
        if (unitCostMinor is < 0 or >= MaxUnitCostMinor)
            throw new ArgumentException("Çmimi i blerjes duhet të jetë 0 ose më shumë.");
        return unitCostMinor;
    }

    /// <summary>
    /// For the audit text the cost is divided by 10 000 and printed with up to four decimals. For
    /// example, 125000 becomes ";cmimi=12.5". With no cost the result is empty.
    /// </summary>
    private static string CostDetail(long? unitCostMinor) => unitCostMinor is { } c
        ? ";cmimi=" + ((decimal)c / 10_000m).ToString("0.####", CultureInfo.InvariantCulture) : "";

    /// <summary>Fletë numërimi për shumë artikuj: gjendje fillestare për artikujt pa lëvizje gjatë periudhës fillestare,
    /// inventar me arsye për të tjerët.</summary>
    public async Task<StockCountSheetResult> CountManyAsync(StockCountSheetRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        // A null line list is treated as empty and then rejected.
        var lines = request.Lines ?? [];
        if (lines.Count == 0) throw new ArgumentException("Numëroni të paktën një artikull.");
        if (lines.Count > MaxSheetLines) throw new ArgumentException($"Një numërim ka deri në {MaxSheetLines} artikuj.");
        // Duplicate ids are rejected here, which also keeps the ToDictionary calls below from
        // throwing.
        if (lines.Select(l => l.StockItemId).Distinct().Count() != lines.Count)
            throw new ArgumentException("Një artikull është numëruar dy herë.");
        if (lines.Any(l => l.Quantity < 0)) throw new ArgumentException("Sasia e numëruar nuk mund të jetë negative.");

        var counted = lines.ToDictionary(l => l.StockItemId, l => ToMilli(l.Quantity));
        // Only lines that carry a price enter this map, and each price is validated by
        // OpeningCost.
        var openCost = lines.Where(l => l.UnitCostMinor != null)
            .ToDictionary(l => l.StockItemId, l => OpeningCost(l.UnitCostMinor)!.Value);
        var note = CleanReason(request.Reason);
        await RefreshAsync(ct);
        var ids = counted.Keys.ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        // Fewer items than ids means at least one id does not exist.
        if (items.Count != ids.Count) throw new ArgumentException("Një artikull i numëruar nuk u gjet.");
        // Unlike CountAsync, a sheet rejects items whose stock is not tracked.
        if (items.Values.FirstOrDefault(i => !i.TracksStock) is { } notTracked)
            throw new ArgumentException(notTracked.Name + ": stoku nuk ndiqet për këtë artikull.");

        using var serial = await StockLedger.LockAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Balances and movement history are read inside the lock and the transaction, so they
        // match what is appended below.
        var balances = await db.StockBalances.AsNoTracking().Where(b => ids.Contains(b.StockItemId))
            .ToDictionaryAsync(b => b.StockItemId, b => b.QuantityMilli, ct);
        var seen = await db.StockMovements.AsNoTracking().Where(m => ids.Contains(m.StockItemId))
            .Select(m => m.StockItemId).Distinct().ToListAsync(ct);
        var withHistory = seen.ToHashSet();
        var now = clock.UtcNow;
        // The opening state is read once and applies to every line of the sheet.
        bool opening = (await OpeningAsync(ct)).Open;

        var opened = 0;
        var correctingCount = 0;
        var skipped = 0;
        var moves = new List<NewStockMovement>();
        foreach (var (id, after) in counted)
        {
            // An item with no balance row counts from 0.
            var delta = after - (balances.GetValueOrDefault(id));
            // Unchanged lines are skipped before any check. A price or a missing reason on such a
            // line therefore raises no error, and the line is counted as skipped.
            if (delta == 0) continue;

            var item = items[id];
            // A line becomes an Opening only while the period is open and the item has no
            // movements yet.
            var assigned = opening && !withHistory.Contains(id);
            long? cost = openCost.TryGetValue(id, out var oc) ? oc : null;
            if (!assigned && cost is not null)
                throw new ArgumentException(item.Name + ": çmimi jepet vetëm te gjendja fillestare.");
            // The reason is required only once some changed line is a correction. One such line
            // without a reason fails the whole sheet before anything is saved.
            if (!assigned && note is null)
                throw new ArgumentException("Shkruani arsyen e inventarit: disa artikuj dalin me tepricë ose mungesë.");
            // Opening movements keep the plain note, which may be null. Corrections get the
            // "Inventari: " prefix.
            moves.Add(new NewStockMovement(item.BusinessId, id, assigned ? "Opening" : "Adjustment",
                delta, now, operatorId, cost, Reason: assigned ? note : "Inventari: " + note));
            db.AuditLogs.Add(Audit(CountAction, item,
                $"emri={Clean(item.Name)};para={Fmt(balances.GetValueOrDefault(id))};pas={Fmt(after)};arsye={Clean(note)};fleta=po{CostDetail(cost)}",
                operatorId, now));
            if (assigned) opened++;
            else correctingCount++;
        }
        // Example: 5 lines with 3 changes give skipped = 2.
        skipped = counted.Count - moves.Count;
        // With nothing changed, nothing is appended and the empty transaction still commits.
        if (moves.Count > 0)
        {
            await StockLedger.AppendAsync(db, moves, now, ct);
            await db.SaveChangesAsync(ct);
        }
        await tx.CommitAsync(ct);
        return new StockCountSheetResult(opened, correctingCount, skipped);
    }

    /// <summary>Humbje për shumë artikuj njëherësh, me arsye të përbashkët ose për rresht.</summary>
    public async Task<int> WasteManyAsync(StockWasteBatchRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        var lines = request.Lines ?? [];
        if (lines.Count == 0) throw new ArgumentException("Shtoni të paktën një artikull.");
        if (lines.Count > MaxSheetLines) throw new ArgumentException($"Deri në {MaxSheetLines} artikuj njëherësh.");
        var shared = CleanReason(request.Reason);
        // Ids are made distinct only for the lookup, so several lines may name the same item, for
        // example one line per lot.
        var ids = lines.Select(l => l.StockItemId).Distinct().ToList();
        var items = await db.StockItems.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        if (items.Count != ids.Count) throw new ArgumentException("Një artikull nuk u gjet.");

        var now = clock.UtcNow;
        var moves = new List<NewStockMovement>();
        // Movements and audit rows are built before the lock is taken. A bad line throws before
        // anything is saved.
        foreach (var l in lines)
        {
            var item = items[l.StockItemId];
            if (l.Quantity <= 0) throw new ArgumentException(item.Name + ": shkruani sasinë që del si humbje.");
            // The line's reason wins over the shared one. For example, a blank line reason with a
            // shared reason uses the shared one; if both are blank, the call throws.
            var reason = CleanReason(l.Reason) ?? shared ?? throw new ArgumentException(item.Name + ": shkruani arsyen e humbjes.");
            var milli = ToMilli(l.Quantity);
            // Waste is stored as a negative delta. For example, 1.5 becomes -1500.
            moves.Add(new NewStockMovement(item.BusinessId, item.Id, "Waste", -milli, now, operatorId, Reason: reason, LotId: l.LotId));
            db.AuditLogs.Add(Audit(WasteAction, item, $"emri={Clean(item.Name)};sasia={Fmt(milli)};arsye={Clean(reason)}", operatorId, now));
        }

        using var serial = await StockLedger.LockAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await StockLedger.AppendAsync(db, moves, now, ct);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return moves.Count;
    }
}
