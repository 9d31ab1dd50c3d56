using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Houdt voorraadpartijen (partijnummer / vervaldatum) bij achter elke voorraadbeweging.
///
/// Bewegingen zonder partijgegevens laten de partijen ongemoeid, behalve retouren en
/// annuleringen: die keren terug in de partijen waaruit eerder verkocht is. Elke
/// wijziging van een partij wordt vastgelegd als (LotId, MovementId)-regel.
/// </summary>
public static class StockLots
{
    /// <summary>Werk de partijen bij voor deze (nieuwe) beweging.</summary>
    public static async Task ApplyAsync(TelradorDbContext db, StockMovement row, NewStockMovement m,
        DateTimeOffset now, CancellationToken ct)
    {
        /// Omdraaien/annuleren: draai elke partij-entry van die beweging om.
        if (m.ReversesMovementId is { } reversed)
        {
            // The reversed movement's lot entries may still be unsaved, so load them into the
            // context and filter Local, which holds both stored and just-added entries.
            await db.Set<StockLotMove>().Where(x => x.MovementId == reversed).LoadAsync(ct);
            var moves = db.Set<StockLotMove>().Local
                .Where(x => x.MovementId == reversed).ToList();
            foreach (var move in moves)
            {
                var lot = await LotAsync(db, move.LotId, ct);
                if (lot is null) continue;
                // Subtracting the original entry undoes it: a sale of -500 adds 500 back, a
                // receipt of +500 removes 500. The result is clamped at zero, so reversing a
                // receipt that has partly been sold leaves the lot at 0.
                lot.QuantityMilli = Math.Max(0, lot.QuantityMilli - move.QuantityMilli);
                lot.UpdatedAt = now;
                // The counter-entry is booked under the new movement, so a later return or
                // reversal sees it in the lot history.
                db.Set<StockLotMove>().Add(new StockLotMove
                {
                    LotId = lot.Id,
                    MovementId = row.Id,
                    QuantityMilli = -move.QuantityMilli,
                    CreatedAt = now
                });
            }
            // A reversal touches only the lots of the reversed movement; LotNo, expiry and the
            // quantity sign of this movement are ignored.
            return;
        }

        var lotNo = Clean(m.LotNo);
        var expiry = Clean(m.ExpiryDate);

        if (row.QuantityMilli > 0)
        {
            /// Retour/annulering zonder aangewezen partij: keert terug in de partijen
            /// waaruit eerder verkocht is.
            if (lotNo is null && expiry is null && m.LotId is null
                && (m.Type == "Return" || m.Type == "Cancel"))
            {
                await GiveBackAsync(db, row, now, ct);
                return;
            }

            /// Zonder partijgegevens: geen partij bijwerken.
            if (lotNo is null && expiry is null && m.LotId is null) return;

            /// Aangewezen partij via LotId, anders de partij met hetzelfde nummer en dezelfde vervaldatum.
            var lots = await LotsOfAsync(db, row.StockItemId, ct);
            // Lot numbers and expiry dates are compared after Trim, with blanks as null, so " A1 "
            // and "A1" land in the same lot.
            var lot = m.LotId is { } id
                ? lots.FirstOrDefault(l => l.Id == id)
                : lots.FirstOrDefault(l => l.LotNo == lotNo && l.ExpiryDate == expiry);
            // An unknown LotId also ends up here and creates a new lot under the given number and
            // expiry.
            if (lot is null)
            {
                lot = new StockLot
                {
                    BusinessId = row.BusinessId,
                    StockItemId = row.StockItemId,
                    LotNo = lotNo,
                    ExpiryDate = expiry,
                    CreatedAt = now
                };
                db.Set<StockLot>().Add(lot);
            }
            lot.QuantityMilli += row.QuantityMilli;
            lot.UpdatedAt = now;
            // The new lot's Id is read before SaveChanges, so this entry uses whatever Id the
            // StockLot object holds at this point.
            db.Set<StockLotMove>().Add(new StockLotMove
            {
                LotId = lot.Id,
                MovementId = row.Id,
                QuantityMilli = row.QuantityMilli,
                CreatedAt = now
            });
            return;
        }

        if (row.QuantityMilli < 0)
        {
            var lots = await LotsOfAsync(db, row.StockItemId, ct);
            if (lots.Count == 0) return;
            // The outgoing quantity as a positive number, e.g. -1500 gives 1500.
            var pull = -row.QuantityMilli;
            /// Een aangewezen partij wordt alleen zelf aangesproken; anders FIFO
            /// (vervaldatum, daarna aanmaakdatum) over de partijen met voorraad.
            var ordered = m.LotId is { } id
                ? lots.Where(l => l.Id == id)
                : lots.Where(l => l.QuantityMilli > 0)
                    .OrderBy(l => l.ExpiryDate ?? "9999-12-31").ThenBy(l => l.CreatedAt);
            // If the lots together hold less than the outgoing quantity, the remainder is not
            // recorded on any lot.
            foreach (var lot in ordered.ToList())
            {
                if (pull <= 0) break;
                var take = Math.Min(pull, lot.QuantityMilli);
                // A designated lot with zero or negative stock is skipped without any entry.
                if (take <= 0) continue;
                lot.QuantityMilli -= take;
                lot.UpdatedAt = now;
                pull -= take;
                db.Set<StockLotMove>().Add(new StockLotMove
                {
                    LotId = lot.Id,
                    MovementId = row.Id,
                    QuantityMilli = -take,
                    CreatedAt = now
                });
            }
        }
    }

    /// <summary>
    /// Retour zonder partij: de hoeveelheid keert terug in de partijen waaruit verkocht
    /// is, meest recent verkochte partij eerst. Per partij keert hoogstens terug wat er
    /// verkocht is, minus wat er al eerder via retour/annulering is teruggekomen.
    /// </summary>
    private static async Task GiveBackAsync(TelradorDbContext db, StockMovement row,
        DateTimeOffset now, CancellationToken ct)
    {
        var lots = await LotsOfAsync(db, row.StockItemId, ct);
        if (lots.Count == 0) return;
        var ids = lots.Select(l => l.Id).ToList();
        // Loads every entry of these lots, so the history of both stored and unsaved movements is
        // available.
        await db.Set<StockLotMove>().Where(x => ids.Contains(x.LotId)).LoadAsync(ct);
        var moves = db.Set<StockLotMove>().Local
            .Where(x => ids.Contains(x.LotId) && x.MovementId != null).ToList();
        var movementIds = moves.Select(x => x.MovementId!.Value).Distinct().ToList();
        var types = await db.StockMovements.AsNoTracking()
            .Where(m => movementIds.Contains(m.Id))
            .Select(m => new { m.Id, m.Type })
            .ToDictionaryAsync(m => m.Id, m => m.Type, ct);
        // Movements added in this context are not in the database yet; their type comes from the
        // change tracker, otherwise their sales would not count.
        foreach (var e in db.ChangeTracker.Entries<StockMovement>()
            .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Added))
            types[e.Entity.Id] = e.Entity.Type;
        bool IsSale(StockLotMove x) =>
            types.GetValueOrDefault(x.MovementId!.Value) == "Sale";
        bool IsReverse(StockLotMove x) =>
            types.GetValueOrDefault(x.MovementId!.Value)
                is "Return" or "Cancel";

        // Only sale entries count as a source; receipts and manual decreases are not returned to.
        var sales = moves.Where(x => x.QuantityMilli < 0 && IsSale(x)).ToList();
        var back = row.QuantityMilli;
        // Example: lot A sold 300 yesterday, lot B sold 200 today: B comes first, then A.
        var qualifying = sales.GroupBy(x => x.LotId)
            .Select(g => new
            {
                Id = g.Key,
                Last = g.Max(x => x.CreatedAt),
                Taken = -g.Sum(x => x.QuantityMilli)
            })
            .OrderByDescending(x => x.Last);
        foreach (var s in qualifying)
        {
            if (back <= 0) break;
            // Earlier returns and cancellations on this lot lower what can still come back: if 300
            // was sold and 100 returned, at most 200 goes back.
            var netBack = moves.Where(x => x.LotId == s.Id && x.QuantityMilli > 0 && IsReverse(x))
                .Sum(x => x.QuantityMilli);
            // Any amount left after all lots is not assigned to a lot.
            var part = Math.Min(back, s.Taken - netBack);
            if (part <= 0) continue;
            var lot = lots.First(l => l.Id == s.Id);
            lot.QuantityMilli += part;
            lot.UpdatedAt = now;
            back -= part;
            db.Set<StockLotMove>().Add(new StockLotMove
            {
                LotId = lot.Id,
                MovementId = row.Id,
                QuantityMilli = part,
                CreatedAt = now
            });
        }
    }

    /// <summary>Alle partijen van een artikel (DB + zojuist toegevoegde entity).</summary>
    public static async Task<List<StockLot>> LotsOfAsync(TelradorDbContext db, Guid stockItemId, CancellationToken ct)
    {
        // Load followed by Local also returns lots that were added but not yet saved, such as a
        // new lot from an earlier movement in the same unit of work.
        await db.Set<StockLot>().Where(l => l.StockItemId == stockItemId).LoadAsync(ct);
        return db.Set<StockLot>().Local.Where(l => l.StockItemId == stockItemId).ToList();
    }

    private static async Task<StockLot?> LotAsync(TelradorDbContext db, Guid id, CancellationToken ct)
    {
        // Looks in the context first, so an unsaved lot is found and no second tracked instance is
        // loaded.
        var local = db.Set<StockLot>().Local.FirstOrDefault(l => l.Id == id);
        return local ?? await db.Set<StockLot>().FirstOrDefaultAsync(l => l.Id == id, ct);
    }

    /// <summary>
    /// Empty and whitespace-only strings count as missing lot data.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
