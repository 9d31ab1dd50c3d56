/*
 * Manages dining areas, tables and their grid layout, and runs the life of an open table order:
 * opening, adding and changing lines, sending them to the kitchen, voiding, moving, merging,
 * transferring to another waiter and cancelling. Every method that changes an order first takes
 * the static Gate through LockAsync, then loads the order with OpenOrderAsync, changes the tracked
 * entities, and calls SaveChangesAsync once. It then reloads a fresh read-only DTO through
 * GetAsync. Audit rows are only added to the context, so they are written in the same save as the
 * change they describe.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Stock;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Tables;

/// <summary>
/// Shërbimi i restorantit: sallat dhe tavolinat, planimi i tyre, kamarierët dhe porositë e hapura
/// me artikuj.
///
/// Porosia hapet me porosi eksplicite. Artikujt e padërguar në kuzhinë ndryshohen lirisht,
/// të dërguarit anulohen vetëm me arsye. Porosia e anuluar mbyllet, nuk fshihet.
/// </summary>
public sealed class TableService
{
    // Një kyç i vetëm për të gjithë procesin: hapja/ndryshimet/mbylljet e porosive nuk
    // ndërthuren nën ngarkesë njëkohëshe.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Lirohet vetëm një herë, edhe nëse Dispose thirret disa herë.</summary>
    private sealed class Releaser : IDisposable
    {
        private int _done;
        /// <summary>
        /// Interlocked.Exchange returns the old value, so only the first Dispose sees 0 and
        /// releases the gate; later calls find 1 and do nothing, which keeps the semaphore count
        /// from going above one.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) Gate.Release(); }
    }

    private static async Task<IDisposable> LockAsync(CancellationToken ct)
    {
        // If the token is cancelled while waiting, WaitAsync throws before a Releaser exists, so
        // nothing is released for a wait that never entered.
        await Gate.WaitAsync(ct);
        return new Releaser();
    }

    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;

    // --- Veprimet në regjistrin e auditimit ---

    public const string VoidAction = "TableOrder.Void";
    /// <summary>
    /// These strings become AuditLog.Action in Audit and identify the kind of change; VoidAction
    /// above belongs to the same set.
    /// </summary>
    public const string CancelAction = "TableOrder.Cancel";
    public const string MoveAction = "TableOrder.Move";
    public const string MergeAction = "TableOrder.Merge";
    public const string TransferAction = "TableOrder.Transfer";

    /// <summary>
    /// Caps the number of request items in one AddLinesAsync call, checked before the gate is
    /// taken.
    /// </summary>
    public const int MaxLinesPerAdd = 100;
    /// <summary>
    /// Caps stored lines per order, counted over all lines including voided ones; it is checked
    /// only when a new line would be created, not when quantity is merged into an existing one.
    /// </summary>
    public const int MaxLinesPerOrder = 500;

    public TableService(TelradorDbContext db, ITelradorClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>Sallat me tavolinat e tyre.</summary>
    public async Task<IReadOnlyList<DiningAreaDto>> AreasAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        // Areas and tables are loaded in two queries and grouped in memory; with activeOnly, an
        // active table inside an inactive area is dropped because its area is absent.
        var areas = await _db.Set<DiningArea>().AsNoTracking()
            .Where(a => !activeOnly || a.IsActive)
            .ToListAsync(ct);
        var tables = await _db.Set<DiningTable>().AsNoTracking()
            .Where(t => !activeOnly || t.IsActive)
            .ToListAsync(ct);

        // Tables inside an area are ordered by Y then X, so they read row by row across the grid.
        return areas
            .OrderBy(a => a.SortOrder).ThenBy(a => a.CreatedAt.UtcTicks)
            .Select(a => new DiningAreaDto(
                a.Id, a.Name, a.SortOrder, a.IsActive,
                tables.Where(t => t.AreaId == a.Id).OrderBy(t => t.Y).ThenBy(t => t.X).Select(ToDto).ToList()))
            .ToList();
    }

    // --- Sallat ---

    public async Task<DiningAreaDto> CreateAreaAsync(UpsertAreaRequest request, CancellationToken ct = default)
    {
        var name = AreaName(request.Name);
        if (await _db.Set<DiningArea>().AnyAsync(a => a.Name == name, ct))
            throw new ArgumentException("Kjo sallë ekziston.");

        // Without an explicit SortOrder a new area goes last: with three areas already stored it
        // gets 3.
        var area = new DiningArea
        {
            Name = name,
            SortOrder = request.SortOrder ?? await _db.Set<DiningArea>().CountAsync(ct),
            CreatedAt = _clock.UtcNow,
        };
        _db.Add(area);
        await _db.SaveChangesAsync(ct);
        // Reloads through AreasAsync so the returned DTO includes the area's tables in the same
        // shape as the list endpoint.
        return (await AreasAsync(ct: ct)).Single(a => a.Id == area.Id);
    }

    public async Task<DiningAreaDto?> UpdateAreaAsync(Guid id, UpsertAreaRequest request, CancellationToken ct = default)
    {
        var area = await _db.Set<DiningArea>().FirstOrDefaultAsync(a => a.Id == id, ct);
        if (area is null) return null;
        var name = AreaName(request.Name);
        // The duplicate check excludes the area itself, so saving an area under its own name is
        // allowed.
        if (await _db.Set<DiningArea>().AnyAsync(a => a.Id != id && a.Name == name, ct))
            throw new ArgumentException("Kjo sallë ekziston.");
        // An area cannot be deactivated while any of its tables has an Open order; reactivating or
        // renaming has no such check.
        if (!request.IsActive && await OpenOrdersInAsync(id, ct))
            throw new InvalidOperationException("Salla ka tavolina me porosi të hapura.");

        area.Name = name;
        // A null SortOrder keeps the current position instead of resetting it.
        area.SortOrder = request.SortOrder ?? area.SortOrder;
        area.IsActive = request.IsActive;
        await _db.SaveChangesAsync(ct);
        return (await AreasAsync(ct: ct)).Single(a => a.Id == id);
    }

    // --- Tavolinat ---

    public async Task<DiningTableDto> CreateTableAsync(UpsertTableRequest request, CancellationToken ct = default)
    {
        var table = new DiningTable { CreatedAt = _clock.UtcNow };
        // ApplyAsync validates every field and copies it onto the new entity before it is added,
        // so a failing request never reaches the context.
        await ApplyAsync(table, request, ct);
        _db.Add(table);
        await _db.SaveChangesAsync(ct);
        return ToDto(table);
    }

    public async Task<DiningTableDto?> UpdateTableAsync(Guid id, UpsertTableRequest request, CancellationToken ct = default)
    {
        var table = await _db.Set<DiningTable>().FirstOrDefaultAsync(t => t.Id == id, ct);
        if (table is null) return null;
        // Deactivating a table with an Open order is refused; other edits to an occupied table are
        // allowed.
        if (!request.IsActive && await OpenOrderOfAsync(id, ct) is not null)
            throw new InvalidOperationException("Tavolina ka porosi të hapur.");

        await ApplyAsync(table, request, ct);
        await _db.SaveChangesAsync(ct);
        return ToDto(table);
    }

    /// <summary>
    /// Ruan pozicionimet e të gjitha tavolinave të sallës me një thirrje të vetme.
    /// </summary>
    public async Task<DiningAreaDto?> SaveLayoutAsync(Guid areaId, SaveLayoutRequest request, CancellationToken ct = default)
    {
        if (!await _db.Set<DiningArea>().AnyAsync(a => a.Id == areaId, ct)) return null;

        // A null list is treated as empty, which saves nothing and just returns the area.
        var places = request.Tables ?? Array.Empty<TablePlace>();
        var ids = places.Select(p => p.TableId).ToList();
        // Loads only the listed tables that belong to this area, so an id from another area is
        // missing from the dictionary and rejected below.
        var found = await _db.Set<DiningTable>()
            .Where(t => ids.Contains(t.Id) && t.AreaId == areaId)
            .ToDictionaryAsync(t => t.Id, ct);

        // Tables not listed keep their old position; if the same TableId appears twice, the later
        // entry wins because values are assigned in order.
        foreach (var p in places)
        {
            if (!found.TryGetValue(p.TableId, out var t))
                throw new ArgumentException("Një tavolinë nuk është në këtë sallë.");
            // Each placement is checked against the grid before any value is assigned to that
            // table.
            CheckPlace(t.Name, p.X, p.Y, p.Width, p.Height);
            t.X = p.X; t.Y = p.Y; t.Width = p.Width; t.Height = p.Height;
        }

        await _db.SaveChangesAsync(ct);
        return (await AreasAsync(ct: ct)).Single(a => a.Id == areaId);
    }

    // --- Planimi i gjallë ---

    /// <summary>
    /// Silueta e plotë e restorantit me gjendjen gjallë në çdo tavolinë:
    /// porosia e hapur, kamarieri, totali dhe numri i artikujve të padërguar.
    /// </summary>
    public async Task<FloorDto> FloorAsync(CancellationToken ct = default)
    {
        var areas = await AreasAsync(activeOnly: true, ct);
        // Vetëm sallat dhe tavolinat aktive.
        var tableIds = areas.SelectMany(a => a.Tables).Select(t => t.Id).ToList();
        // Only Open orders of active tables are loaded, with their lines, to compute totals and
        // unsent counts.
        var open = await _db.Set<TableOrder>().AsNoTracking()
            .Include(o => o.Lines)
            .Where(o => o.Status == "Open" && tableIds.Contains(o.TableId))
            .ToListAsync(ct);
        // ToDictionary throws on a repeated TableId, so this expects at most one Open order per
        // table, which OpenAsync checks under the gate.
        var byTable = open.ToDictionary(o => o.TableId);
        // Null waiter ids are filtered out inside OperatorNamesAsync, so orders without a waiter
        // add nothing to the lookup.
        var names = await OperatorNamesAsync(open.Select(o => o.WaiterId), ct);

        var tables = areas.SelectMany(a => a.Tables).Select(t =>
        {
            // A free table leaves o null, and every order field below falls back to null or 0.
            byTable.TryGetValue(t.Id, out var o);
            return new FloorTableDto(
                t.Id, t.AreaId, t.Name, t.Seats, t.Shape, t.X, t.Y, t.Width, t.Height,
                o?.Id, o?.Number, o?.Guests ?? 0, o?.WaiterId,
                o?.WaiterId is { } w ? names.GetValueOrDefault(w) : null,
                o?.OpenedAt,
                o is null ? 0 : TotalOf(o.Lines),
                // Vetëm artikujt e paanuluar që nuk janë dërguar ende në kuzhinë.
                o is null ? 0 : o.Lines.Count(l => l.VoidedAt is null && l.SentAt is null));
        }).ToList();

        // The grid size 24 by 16 matches the bounds enforced by CheckPlace.
        return new FloorDto(24, 16, areas, tables);
    }

    // --- Porositë ---

    public async Task<TableOrderDto?> GetAsync(Guid orderId, CancellationToken ct = default)
    {
        var order = await _db.Set<TableOrder>().AsNoTracking()
            .Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == orderId, ct);
        // ToDtoAsync works on this untracked copy, so building the DTO cannot alter tracked state.
        return order is null ? null : await ToDtoAsync(order, ct);
    }

    public async Task<TableOrderDto?> OpenAsync(Guid tableId, OpenOrderRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        // Guest count 0–200 is validated before waiting on the gate.
        if (request.Guests < 0 || request.Guests > 200)
            throw new ArgumentException("Numri i mysafirëve: 0–200.");

        // Holding the gate across the open-order check and the insert keeps two concurrent calls
        // from opening two orders on the same table.
        using var gate = await LockAsync(ct);

        var table = await _db.Set<DiningTable>().AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tableId && t.IsActive, ct)
            ?? throw new ArgumentException("Tavolina nuk u gjet.");
        // OrderOpenException carries the existing order id and table name.
        var existing = await OpenOrderOfAsync(tableId, ct);
        if (existing is not null)
            throw new OrderOpenException(existing.Id, table.Name);

        // The explicit waiter wins; otherwise the operator opening the order becomes the waiter,
        // and if both are null the order has no waiter.
        var waiter = request.WaiterId ?? operatorId;
        if (waiter is { } w)
            await EnsureWaiterAsync(w, ct);

        // A single counter row, the one with the lowest Id, supplies order numbers; it is created
        // on first use.
        var counter = await _db.Set<TableOrderCounter>().OrderBy(row => row.Id).FirstOrDefaultAsync(ct);
        if (counter is null)
        {
            counter = new TableOrderCounter();
            _db.Add(counter);
        }
        // Example: Last at 41 becomes 42 and the new order is number 42; the counter and the order
        // are saved together below.
        counter.Last++;

        var order = new TableOrder
        {
            Number = counter.Last,
            TableId = tableId,
            Guests = request.Guests,
            WaiterId = waiter,
            OpenedAt = _clock.UtcNow,
            OpenedBy = operatorId,
        };
        _db.Add(order);
        await _db.SaveChangesAsync(ct);
        return await GetAsync(order.Id, ct);
    }

    public async Task<TableOrderDto?> AddLinesAsync(Guid orderId, AddOrderLinesRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        var input = request.Lines ?? Array.Empty<OrderLineRequest>();
        // An empty or null list is rejected before locking.
        if (input.Count == 0)
            throw new ArgumentException("Zgjidhni të paktën një artikull.");
        if (input.Count > MaxLinesPerAdd)
            throw new ArgumentException($"Deri në {MaxLinesPerAdd} artikuj njëherësh.");

        using var gate = await LockAsync(ct);

        // OpenOrderAsync returns null for an unknown id and throws for a closed order.
        var order = await OpenOrderAsync(orderId, ct);
        if (order is null) return null;

        // Distinct ids keep the article query small when the same article is requested several
        // times.
        var ids = input.Select(l => l.ArticleId).Distinct().ToList();
        var articles = await _db.Articles.AsNoTracking()
            .Where(a => ids.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, ct);
        var now = _clock.UtcNow;

        // Items are handled in request order; the first invalid item throws before
        // SaveChangesAsync is reached.
        foreach (var item in input)
        {
            if (!articles.TryGetValue(item.ArticleId, out var a) || !a.IsActive)
                throw new ArgumentException("Artikulli nuk u gjet ose nuk është aktiv.");
            // Articles whose VAT letter is still pending cannot be ordered.
            if (a.VatLetterPending)
                throw new ArgumentException(a.Name + ": shkronja e TVSH-së pret konfirmim nga Administratori.");
            if (item.Quantity <= 0)
                throw new ArgumentException(a.Name + ": sasia duhet të jetë mbi zero.");

            var milli = StockService.ToMilli(item.Quantity);
            var note = NoteOf(item.Note);
            // A matching line must be the same article, still unsent, not voided, and carry the
            // same cleaned note; sent lines are never increased.
            var same = order.Lines.FirstOrDefault(x =>
                x.ArticleId == a.Id && x.SentAt is null && x.VoidedAt is null && x.Note == note);
            if (same is not null)
            {
                // Merging adds quantity without touching the line's price or name snapshot.
                same.QuantityMilli += milli;
            }
            else
            {
                if (order.Lines.Count >= MaxLinesPerOrder)
                    throw new ArgumentException($"Një porosi ka deri në {MaxLinesPerOrder} rreshta.");

                // Name, unit, category and price are copied from the article now, so later article
                // edits do not change lines already on the order.
                var line = new TableOrderLine
                {
                    OrderId = order.Id,
                    LineNo = order.Lines.Count == 0 ? 1 : order.Lines.Max(x => x.LineNo) + 1,
                    ArticleId = a.Id,
                    Name = a.Name,
                    UnitCode = a.UnitCode,
                    CategoryCode = a.CategoryCode,
                    QuantityMilli = milli,
                    UnitPriceMinor = a.UnitPriceMinor,
                    Note = note,
                    AddedAt = now,
                    AddedBy = operatorId,
                };
                // Adding to order.Lines as well lets a later item in the same request merge into
                // this new line and see the updated count.
                order.Lines.Add(line);
                _db.Add(line);
            }
        }

        await _db.SaveChangesAsync(ct);
        return await GetAsync(orderId, ct);
    }

    public async Task<TableOrderDto?> SetQuantityAsync(Guid orderId, Guid lineId, decimal quantity, CancellationToken ct = default, string? note = null)
    {
        // The note is cleaned before the gate so an overlong note fails without waiting.
        var cleanNote = note is null ? null : NoteOf(note);
        if (quantity < 0)
            throw new ArgumentException("Sasia nuk mund të jetë negative.");

        using var gate = await LockAsync(ct);

        var order = await OpenOrderAsync(orderId, ct);
        // Only non-voided lines can be changed; a missing order or line returns null.
        var line = order?.Lines.FirstOrDefault(l => l.Id == lineId && l.VoidedAt is null);
        if (line is null) return null;
        // Sent lines can only be voided with a reason through VoidLineAsync.
        if (line.SentAt is not null)
            throw new InvalidOperationException("Ky artikull është dërguar në kuzhinë: anulojeni me arsye.");

        // Zero deletes the unsent line outright instead of keeping it at zero quantity.
        if (quantity == 0)
        {
            order!.Lines.Remove(line);
            _db.Remove(line);
        }
        else
        {
            line.QuantityMilli = StockService.ToMilli(quantity);
            // A null note leaves the existing note unchanged; a blank note clears it because
            // NoteOf turns whitespace into null.
            if (note is not null)
                line.Note = cleanNote;
        }

        await _db.SaveChangesAsync(ct);
        return await GetAsync(orderId, ct);
    }

    public async Task<TableOrderDto?> VoidLineAsync(Guid orderId, Guid lineId, string? reason, Guid? operatorId, CancellationToken ct = default)
    {
        // The reason is validated before locking: 1–300 characters after trimming.
        var why = ReasonOf(reason);

        using var gate = await LockAsync(ct);

        var order = await OpenOrderAsync(orderId, ct);
        var line = order?.Lines.FirstOrDefault(l => l.Id == lineId && l.VoidedAt is null);
        if (line is null) return null;
        // Voiding works on sent and unsent lines alike, but not once any part has been paid.
        if (line.PaidQuantityMilli > 0)
            throw new InvalidOperationException("Një pjesë e këtij artikulli është paguar tashmë.");

        var now = _clock.UtcNow;
        // The line stays on the order with a void stamp, so it drops out of totals but remains
        // visible and numbered.
        line.VoidedAt = now;
        line.VoidedBy = operatorId;
        line.VoidReason = why;
        // The detail string records whether the line had already gone to the kitchen, using jo or
        // po.
        Audit(VoidAction, order!,
            $"nr={order!.Number};artikulli={Clean(line.Name)};sasia={StockService.FromMilli(line.QuantityMilli)};derguar={(line.SentAt is null ? "jo" : "po")};arsye={Clean(why)}",
            operatorId, now);

        await _db.SaveChangesAsync(ct);
        return await GetAsync(orderId, ct);
    }

    public async Task<SentLinesDto?> SendAsync(Guid orderId, CancellationToken ct = default)
    {
        using var gate = await LockAsync(ct);

        var order = await OpenOrderAsync(orderId, ct);
        if (order is null) return null;

        var now = _clock.UtcNow;
        // Only unsent, unvoided lines are stamped, all with the same time.
        var lines = order.Lines
            .Where(l => l.SentAt is null && l.VoidedAt is null)
            .OrderBy(l => l.LineNo)
            .ToList();
        // Sending with nothing new throws instead of returning an empty batch.
        if (lines.Count == 0)
            throw new InvalidOperationException("Nuk ka artikuj të padërguar në kuzhinë.");
        foreach (var line in lines)
            line.SentAt = now;

        await _db.SaveChangesAsync(ct);
        // The order exists at this point, so the null-forgiving dto is non-null.
        var dto = await GetAsync(orderId, ct);
        var sentIds = lines.Select(l => l.Id).ToHashSet();
        // Returns the whole order plus only the lines stamped in this call, matched by id from the
        // reloaded DTO.
        return new SentLinesDto(dto!, dto!.Lines.Where(l => sentIds.Contains(l.Id)).ToList());
    }

    public async Task<TableOrderDto?> MoveAsync(Guid orderId, Guid toTableId, Guid? operatorId, CancellationToken ct = default)
    {
        using var gate = await LockAsync(ct);

        var order = await OpenOrderAsync(orderId, ct);
        if (order is null) return null;

        var to = await _db.Set<DiningTable>().AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == toTableId && t.IsActive, ct)
            ?? throw new ArgumentException("Tavolina nuk u gjet.");
        // Moving to the current table returns the order unchanged, with no audit row.
        if (to.Id == order.TableId)
            return await GetAsync(orderId, ct);
        // An occupied target is refused; MergeAsync is the path for joining two open orders.
        if (await OpenOrderOfAsync(to.Id, ct) is not null)
            throw new InvalidOperationException("Tavolina " + to.Name + " është e zënë: bashkojini në vend të zhvendosjes.");

        // The source table name is read before TableId changes so the audit row shows both ends.
        var fromName = await TableNameAsync(order.TableId, ct);
        order.TableId = to.Id;
        Audit(MoveAction, order, $"nr={order.Number};nga={Clean(fromName)};te={Clean(to.Name)}", operatorId, _clock.UtcNow);

        await _db.SaveChangesAsync(ct);
        return await GetAsync(orderId, ct);
    }

    public async Task<TableOrderDto?> MergeAsync(Guid orderId, Guid intoOrderId, Guid? operatorId, CancellationToken ct = default)
    {
        // Merging an order into itself is rejected before locking.
        if (orderId == intoOrderId)
            throw new ArgumentException("Zgjidhni një tavolinë tjetër.");

        using var gate = await LockAsync(ct);

        var from = await OpenOrderAsync(orderId, ct);
        var into = await OpenOrderAsync(intoOrderId, ct);
        // Both orders must be Open; OpenOrderAsync throws if either is closed.
        if (from is null || into is null) return null;
        // Only the source is checked for partial payment; the target may already be partly paid.
        if (from.Lines.Any(l => l.PaidQuantityMilli > 0))
            throw new InvalidOperationException("Kjo porosi është paguar pjesërisht: paguani pjesën tjetër më parë.");

        var next = into.Lines.Count == 0 ? 1 : into.Lines.Max(l => l.LineNo) + 1;
        // ToList takes a snapshot before OrderId changes, and every source line moves, voided and
        // sent ones included.
        foreach (var line in from.Lines.OrderBy(l => l.LineNo).ToList())
        {
            line.OrderId = into.Id;
            line.LineNo = next++;
        }
        // Guests are summed, which can exceed the 200 limit used by OpenAsync and SetGuestsAsync.
        into.Guests += from.Guests;

        var now = _clock.UtcNow;
        // The source is closed as Cancelled with a reason naming the target number, and is not
        // deleted.
        from.Status = "Cancelled";
        from.ClosedAt = now;
        from.ClosedBy = operatorId;
        from.CancelReason = $"Bashkuar me porosinë {into.Number}";
        var intoTable = await TableNameAsync(into.TableId, ct);
        // The audit row is attached to the source order, the one that closed.
        Audit(MergeAction, from, $"nr={from.Number};te={into.Number};tavolina={Clean(intoTable)}", operatorId, now);

        await _db.SaveChangesAsync(ct);
        return await GetAsync(into.Id, ct);
    }

    public async Task<TableOrderDto?> TransferAsync(Guid orderId, Guid waiterId, Guid? operatorId, CancellationToken ct = default)
    {
        using var gate = await LockAsync(ct);

        var order = await OpenOrderAsync(orderId, ct);
        if (order is null) return null;

        // The waiter is checked before the same-waiter shortcut, so an inactive waiter id fails
        // even if it is already assigned.
        await EnsureWaiterAsync(waiterId, ct);
        if (order.WaiterId == waiterId)
            return await GetAsync(orderId, ct);

        var names = await OperatorNamesAsync(new Guid?[] { order.WaiterId, waiterId }, ct);
        // With no previous waiter the audit shows an empty name; a missing operator name yields
        // null, which Clean turns into an empty string.
        var previous = order.WaiterId is { } w ? names.GetValueOrDefault(w) : "";
        Audit(TransferAction, order,
            $"nr={order.Number};nga={Clean(previous)};te={Clean(names.GetValueOrDefault(waiterId))}",
            operatorId, _clock.UtcNow);
        // The audit text is built from the old value above, so this assignment can follow it.
        order.WaiterId = waiterId;

        await _db.SaveChangesAsync(ct);
        return await GetAsync(orderId, ct);
    }

    public async Task<TableOrderDto?> SetGuestsAsync(Guid orderId, int guests, CancellationToken ct = default)
    {
        // Same 0–200 range as OpenAsync; zero guests is allowed.
        if (guests < 0 || guests > 200)
            throw new ArgumentException("Numri i mysafirëve: 0–200.");

        using var gate = await LockAsync(ct);

        var order = await OpenOrderAsync(orderId, ct);
        if (order is null) return null;

        order.Guests = guests;
        await _db.SaveChangesAsync(ct);
        return await GetAsync(orderId, ct);
    }

    public async Task<TableOrderDto?> CancelAsync(Guid orderId, string? reason, Guid? operatorId, CancellationToken ct = default)
    {
        using var gate = await LockAsync(ct);

        var order = await OpenOrderAsync(orderId, ct);
        if (order is null) return null;
        // Any partial payment blocks cancelling the whole order.
        if (order.Lines.Any(l => l.PaidQuantityMilli > 0))
            throw new InvalidOperationException("Kjo porosi është paguar pjesërisht: nuk anulohet.");

        var live = order.Lines.Where(l => l.VoidedAt is null).ToList();
        // A reason is optional only when no live lines remain: an order with only voided lines and
        // no reason gets Bosh, while any live line makes ReasonOf demand one.
        var why = live.Count == 0 && string.IsNullOrWhiteSpace(reason) ? "Bosh" : ReasonOf(reason);
        var now = _clock.UtcNow;
        order.Status = "Cancelled";
        order.ClosedAt = now;
        order.ClosedBy = operatorId;
        order.CancelReason = why;

        // Lists each live line as name x quantity so the audit shows what was on the table when
        // cancelled.
        var items = string.Join(",", live.Select(l => $"{Clean(l.Name)} x{StockService.FromMilli(l.QuantityMilli)}"));
        Audit(CancelAction, order,
            $"nr={order.Number};rreshta={live.Count};vlera={TotalOf(order.Lines)};arsye={Clean(why)};artikujt={items}",
            operatorId, now);

        await _db.SaveChangesAsync(ct);
        return await GetAsync(orderId, ct);
    }

    // --- Ndihmësit ---

    private async Task<TableOrder?> OpenOrderAsync(Guid orderId, CancellationToken ct)
    {
        // Loaded with tracking and lines because every caller changes the order or its lines and
        // then saves.
        var order = await _db.Set<TableOrder>()
            .Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == orderId, ct);
        if (order is null) return null;
        // A closed order throws instead of returning null, so callers can tell closed from
        // missing.
        if (order.Status != "Open")
            throw new InvalidOperationException("Kjo porosi është mbyllur.");
        return order;
    }

    /// <summary>
    /// Read-only existence check; callers only test the result for null or use its Id.
    /// </summary>
    private Task<TableOrder?> OpenOrderOfAsync(Guid tableId, CancellationToken ct) =>
        _db.Set<TableOrder>().AsNoTracking()
            .FirstOrDefaultAsync(o => o.TableId == tableId && o.Status == "Open", ct);

    private async Task<bool> OpenOrdersInAsync(Guid areaId, CancellationToken ct)
    {
        var tables = await _db.Set<DiningTable>()
            .Where(t => t.AreaId == areaId)
            .Select(t => t.Id)
            .ToListAsync(ct);
        // The area's table ids are loaded first, then checked for any Open order among them.
        return await _db.Set<TableOrder>().AnyAsync(o => tables.Contains(o.TableId) && o.Status == "Open", ct);
    }

    private async Task EnsureWaiterAsync(Guid waiterId, CancellationToken ct)
    {
        // The operator must exist and be active.
        if (!await _db.Operators.AsNoTracking().AnyAsync(o => o.Id == waiterId && o.IsActive, ct))
            throw new ArgumentException("Kamarieri nuk u gjet ose nuk është aktiv.");
    }

    private async Task ApplyAsync(DiningTable table, UpsertTableRequest r, CancellationToken ct)
    {
        if (!await _db.Set<DiningArea>().AnyAsync(a => a.Id == r.AreaId, ct))
            throw new ArgumentException("Zgjidhni sallën.");

        // A null name becomes empty and is then rejected by the 1–20 length check.
        var name = (r.Name ?? "").Trim();
        if (name.Length > 20 || name.Length == 0)
            throw new ArgumentException("Emri i tavolinës: 1–20 shenja (p.sh. 5 ose T12).");
        // Name uniqueness is enforced only among active tables, and only when the table being
        // saved is active, so an inactive table can share a name.
        if (r.IsActive && await _db.Set<DiningTable>().AnyAsync(t => t.Id != table.Id && t.IsActive && t.Name == name, ct))
            throw new ArgumentException("Tavolina " + name + " ekziston.");
        if (r.Seats < 1 || r.Seats > 50)
            throw new ArgumentException("Vendet: 1–50.");

        // A blank shape defaults to square; others are trimmed and lower-cased before being
        // checked against DiningShapes.All.
        var shape = string.IsNullOrWhiteSpace(r.Shape) ? "square" : r.Shape.Trim().ToLowerInvariant();
        if (!DiningShapes.All.Contains(shape))
            throw new ArgumentException("Forma: square, round ose rect.");
        CheckPlace(name, r.X, r.Y, r.Width, r.Height);

        // Fields are assigned only after every check has passed, so a rejected request leaves the
        // tracked table unchanged.
        table.AreaId = r.AreaId;
        table.Name = name;
        table.Seats = r.Seats;
        table.Shape = shape;
        table.X = r.X; table.Y = r.Y; table.Width = r.Width; table.Height = r.Height;
        table.IsActive = r.IsActive;
    }

    private static void CheckPlace(string name, int x, int y, int w, int h)
    {
        // Width and height are 1–8 cells and the table must fit inside 24 by 16: x 20 with width 4
        // reaches 24 and passes, x 21 with width 4 reaches 25 and throws.
        if (w < 1 || h < 1 || w > 8 || h > 8 || x < 0 || y < 0 || x + w > 24 || y + h > 16)
            throw new ArgumentException($"Tavolina {name} del jashtë planit (24×16).");
    }

    private static string AreaName(string? raw)
    {
        var name = (raw ?? "").Trim();
        if (name.Length > 60 || name.Length == 0)
            throw new ArgumentException("Emri i sallës: 1–60 shenja.");
        return name;
    }

    private static string? NoteOf(string? raw)
    {
        // Whitespace-only notes become null, so they match lines with no note when AddLinesAsync
        // merges.
        var note = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        if (note is not null && note.Length > 120)
            throw new ArgumentException("Shënimi ka deri në 120 shenja.");
        return note;
    }

    private static string ReasonOf(string? raw)
    {
        var reason = (raw ?? "").Trim();
        if (reason.Length == 0)
            throw new ArgumentException("Shkruani arsyen.");
        if (reason.Length > 300)
            throw new ArgumentException("Arsyeja ka deri në 300 shenja.");
        return reason;
    }

    /// <summary>
    /// Sums non-voided lines over the unpaid quantity only, rounding each line away from zero
    /// before summing.
    /// </summary>
    public static long TotalOf(IEnumerable<TableOrderLine> lines) =>
        lines.Where(l => l.VoidedAt is null)
            .Sum(l => (long)Math.Round(
                (decimal)(l.QuantityMilli - l.PaidQuantityMilli) * l.UnitPriceMinor / 100000m,
                MidpointRounding.AwayFromZero));

    private async Task<Dictionary<Guid, string>> OperatorNamesAsync(IEnumerable<Guid?> ids, CancellationToken ct)
    {
        // Nulls and duplicates are dropped before querying; ids with no operator row are simply
        // missing from the result.
        var list = ids.Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
        return await _db.Operators.AsNoTracking()
            .Where(o => list.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id, o => o.Name, ct);
    }

    /// <summary>
    /// An unknown table gives an empty string rather than null.
    /// </summary>
    private async Task<string> TableNameAsync(Guid tableId, CancellationToken ct) =>
        await _db.Set<DiningTable>().AsNoTracking()
            .Where(t => t.Id == tableId)
            .Select(t => t.Name)
            .FirstOrDefaultAsync(ct) ?? "";

    private async Task<TableOrderDto> ToDtoAsync(TableOrder o, CancellationToken ct)
    {
        // One lookup covers every line's AddedBy and the order's waiter.
        var names = await OperatorNamesAsync(o.Lines.Select(l => l.AddedBy).Append(o.WaiterId), ct);
        var tableName = await TableNameAsync(o.TableId, ct);

        return new TableOrderDto(
            o.Id, o.Number, o.TableId, tableName, o.Status, o.Guests, o.WaiterId,
            o.WaiterId is { } w ? names.GetValueOrDefault(w) : null,
            o.OpenedAt, o.ClosedAt, o.CancelReason,
            TotalOf(o.Lines),
            o.Lines.Count(l => l.VoidedAt is null && l.SentAt is null),
            o.Lines.OrderBy(l => l.LineNo).Select(l => new TableOrderLineDto(
                l.Id, l.LineNo, l.ArticleId, l.Name, l.UnitCode, l.CategoryCode,
                StockService.FromMilli(l.QuantityMilli),
                l.UnitPriceMinor,
                l.VoidedAt is null
                    ? (long)Math.Round((decimal)l.QuantityMilli * l.UnitPriceMinor / 100000m, MidpointRounding.AwayFromZero)
                    : 0,
                l.Note, l.AddedAt,
                l.AddedBy is { } by ? names.GetValueOrDefault(by) : null,
                l.SentAt, l.VoidedAt, l.VoidReason,
                StockService.FromMilli(l.PaidQuantityMilli))).ToList());
    }

    private static DiningTableDto ToDto(DiningTable t) =>
        new(t.Id, t.AreaId, t.Name, t.Seats, t.Shape, t.X, t.Y, t.Width, t.Height, t.IsActive);

    /// <summary>
    /// Replaces the characters used as separators in audit detail strings, so free text such as
    /// names or reasons cannot add fields or lines.
    /// </summary>
    private static string Clean(string? v) =>
        (v ?? "").Replace('|', '/').Replace(';', ',').Replace('\n', ' ');

    /// <summary>
    /// Only adds the row to the context; the caller's SaveChangesAsync writes it together with the
    /// order change.
    /// </summary>
    private void Audit(string action, TableOrder o, string details, Guid? operatorId, DateTimeOffset at)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            Action = action,
            EntityType = "TableOrder",
            EntityId = o.Id.ToString(),
            Details = details,
            OperatorId = operatorId,
            At = at,
        });
    }
}
