using Microsoft.EntityFrameworkCore;

using TelvoBex.Domain.Entities;
using TelvoBex.Features.Stock;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Accounting;

/// <summary>
/// Ankorat që i duhen importit (dega, pajisja POS dhe operatori TELRADOR), krijuar njëherë.
/// Thirrjet e përsëritura nuk krijojnë asgjë të re.
/// </summary>
public static class AccountingBootstrap
{
    /// <summary>Kodi i operatorit teknik që krijohet për importet.</summary>
    public const string TelradorOperatorCode = "TELRADOR";

    /// <summary>
    /// Shënon njëherë fillimin e ndjekjes së stokut, bashkë me numrin e kuponëve
    /// që ekzistojnë deri në atë moment.
    /// </summary>
    public static async Task EnsureStockStartedAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        // If a stock state row already exists, the start mark is kept as it is, so the start time
        // and coupon count are recorded only once.
        if (await db.StockState.AsNoTracking().AnyAsync(ct))
            return;

        // Coupons that exist before tracking starts are counted here so later stock figures can
        // leave them out.
        long onHand = await db.Coupons.LongCountAsync(ct);
        db.StockState.Add(new StockState
        {
            StartedAt = DateTimeOffset.UtcNow,
            CouponsBefore = onHand,
        });
        await db.SaveChangesAsync(ct);
    }

    public static async Task<ImportAnchors> EnsureAnchorsAsync(
        TelradorDbContext db, CancellationToken ct = default)
    {
        // The business with the lowest id is used; without a registered business nothing can be
        // set up.
        Business business = await db.Businesses.OrderBy(b => b.Id).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException(
                "Biznesi nuk është regjistruar ende. Plotësoni konfigurimin e parë.");

        Branch? branch = await db.Branches.OrderBy(b => b.Id)
                            .FirstOrDefaultAsync(b => b.BusinessId == business.Id, ct);
        if (branch is null)
        {
            // A branch created here gets its id from the database only on save, so it is saved
            // before the device below is built.
            branch = new Branch
            {
                BusinessId = business.Id,
                AtkBranchId = 1,
                Name = business.Name,
                Address = business.Address,
                City = business.City,
                Phone = business.Phone,
            };
            db.Branches.Add(branch);
            await db.SaveChangesAsync(ct);
        }

        PosDevice? pos = await db.PosDevices.OrderBy(p => p.Id)
                            .FirstOrDefaultAsync(p => p.BranchId == branch.Id, ct);
        if (pos is null)
        {
            pos = new PosDevice
            {
                BranchId = branch.Id,
                AtkPosId = 1,
                Label = TelradorOperatorCode,
                TelradorIdentifier = $"{branch.AtkBranchId}-{business.Nui}-1",
            };
            db.PosDevices.Add(pos);
        }

        // Operatori TELRADOR merr një PIN të rastit që nuk e di askush dhe mbetet joaktiv.
        Operator? op = await db.Operators
                          .FirstOrDefaultAsync(o => o.BusinessId == business.Id
                                                    && o.Code == TelradorOperatorCode, ct);
        if (op is null)
        {
            // The PIN is 48 hex characters from 24 random bytes and is never shown, and the
            // operator starts inactive, so nobody can sign in with it.
            op = new Operator
            {
                BusinessId = business.Id,
                Code = TelradorOperatorCode,
                Name = TelradorOperatorCode,
                PinHash = PinHasher.Hash(
                    Convert.ToHexString(
                        System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))),
                Role = "Cashier",
                IsActive = false,
                MustChangePin = false,
            };
            db.Operators.Add(op);
        }

        // The database is written only if something was added, so repeat calls do no write.
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(ct);

        return new ImportAnchors(business, branch, pos, op);
    }
}

public sealed record ImportAnchors(
    Business Business, Branch Branch, PosDevice Pos, Operator Operator);
