/*
 * Decides whether a sale may go ahead when stock is short, and keeps the single setting row (Id 1)
 * that chooses the mode. CheckSaleAsync runs before a coupon is issued: with the stock module on
 * and the mode "block", it turns sale lines into per-item needs in thousandths and compares them
 * with balances adjusted by coupons not yet posted. It then either throws, or stores the shortfall
 * in _letThrough when the caller allows the sale and gives a reason. SaleIssuedAsync, called
 * afterwards on the same instance, writes that stored shortfall as an audit entry, and
 * SoldWithoutStockAsync reads those entries back.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Nëse artikulli s'ka asgjë në stok, çka bëhet me shitjen.
/// </summary>
public sealed class StockSaleRuleService : ISaleCheck
{
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    private ModuleState _modules;

    public const string AuditAction = "Stock.SaleRule";

    public const string SoldWithoutStockAction = "Stock.SoldWithoutStock";

    public StockSaleRuleService(TelradorDbContext db, ITelradorClock clock, ModuleState modules)
    {
        _db = db;
        _clock = clock;
        _modules = modules;
    }

    public async Task<StockSaleSettingsDto> GetAsync(CancellationToken ct = default)
        => new(await ModeAsync(ct));

    public async Task<StockSaleSettingsDto> SetAsync(SaveStockSaleSettingsRequest r, Guid? operatorId,
        CancellationToken ct = default)
    {
        string mode = (r.SellWithoutStock ?? "").Trim().ToLowerInvariant();
        if (!SellWithoutStockModes.All.Contains(mode))
        {
            throw new ArgumentException("Zgjidhni: lejo me njoftim ose mos lejo.");
        }
        StockSaleSetting? b = await _db.Set<StockSaleSetting>().FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (b == null)
        {
            b = new StockSaleSetting();
            _db.Set<StockSaleSetting>().Add(b);
        }
        // An unchanged mode on an existing row returns without saving or auditing, but a newly
        // added row is always saved.
        if (b.SellWithoutStock == mode && _db.Entry(b).State != EntityState.Added)
        {
            return new StockSaleSettingsDto(mode);
        }
        // A new row logs "warn" as its previous value, because ModeAsync reports "warn" when the
        // row is missing.
        string para = _db.Entry(b).State == EntityState.Added ? "warn" : b.SellWithoutStock;
        b.SellWithoutStock = mode;
        b.UpdatedAt = _clock.UtcNow;
        _db.AuditLogs.Add(new AuditLog
        {
            Action = AuditAction,
            EntityType = "StockSaleSetting",
            EntityId = "1",
            OperatorId = operatorId,
            At = _clock.UtcNow,
            Details = $"para={para};pas={mode}",
        });
        await _db.SaveChangesAsync(ct);
        return new StockSaleSettingsDto(mode);
    }

    /// <summary>
    /// Returns "warn" when row 1 does not exist or its column is null.
    /// </summary>
    private async Task<string> ModeAsync(CancellationToken ct)
        => await _db.Set<StockSaleSetting>().AsNoTracking().Where(x => x.Id == 1)
            .Select(x => x.SellWithoutStock).FirstOrDefaultAsync(ct) ?? "warn";

    /// <summary>Pika që porta ngarkon para se të lëshohet kuponi.</summary>
    public async Task CheckSaleAsync(IReadOnlyList<SaleCheckLine> lines, SaleCheckOptions options,
        CancellationToken ct = default)
    {
        // Cleared first, so a check that returns early or throws cannot leave an earlier allowance
        // for SaleIssuedAsync to log.
        _letThrough = null;
        if (lines.All(l => l.ArticleId is not { }))
        {
            return;
        }
        // Only "block" mode checks balances. Any other mode, or a disabled stock module, lets
        // every sale through here.
        if (!await _modules.IsOnAsync("stock", ct) || await ModeAsync(ct) != "block")
        {
            return;
        }

        List<StockItem> items = await _db.StockItems.AsNoTracking()
            .Where(i => i.ArticleId != null)
            .ToListAsync(ct);
        Dictionary<Guid, StockItem> keepers = StockService.Keepers(items);
        StockSplit split = await StockSplit.LoadAsync(_db, keepers, ct);

        // linja → sasi në magazinë
        Dictionary<Guid, (StockItem Item, long Milli, string Name)> needs = new();
        foreach (SaleCheckLine l in lines)
        {
            if (l.ArticleId is not { } art)
            {
                continue;
            }
            // The quantity becomes thousandths, rounded away from zero: 1.5 gives 1500 and 0.0005
            // gives 1. Split.Parts maps the article to one or more stock items, each with its own
            // share.
            foreach (StockSplit.Part p in split.Parts(art, (long)Math.Round(l.Quantity * 1000m, MidpointRounding.AwayFromZero)))
            {
                StockItem it = p.Item;
                string name = p.Recipe == null ? l.Name : $"{it.Name} ({p.Recipe})";
                // Several lines or recipes can hit the same stock item. Their thousandths are
                // summed, and the name from the first hit is kept.
                needs[it.Id] = needs.TryGetValue(it.Id, out (StockItem Item, long Milli, string Name) e)
                    ? (it, e.Milli + p.Milli, e.Name)
                    : (it, p.Milli, name);
            }
        }
        if (needs.Count == 0)
        {
            return;
        }

        List<Guid> ids = needs.Keys.ToList();
        Dictionary<Guid, long> have = await _db.StockBalances.AsNoTracking()
            .Where(b => ids.Contains(b.StockItemId))
            .ToDictionaryAsync(b => b.StockItemId, b => b.QuantityMilli, ct);

        // Coupons with no StockCouponPosts row are not yet booked into balances, so their lines
        // are applied here: sale coupons take stock away, other types (cancel, return) bring it
        // back, each only for items this sale needs.
        if (await _db.StockState.AsNoTracking().AnyAsync(ct))
        {
            List<Coupon> issued = await _db.Coupons
                .AsNoTracking()
                .Where(c => !_db.StockCouponPosts.Any(p => p.CouponId == c.Id))
                .Include(c => c.Lines)
                .ToListAsync(ct);

            // Sale coupons subtract and every other type adds. Math.Abs drops the sign of the line
            // quantity, so the coupon type alone sets the direction.
            foreach ((int Sign, Guid? ArticleId, float Quantity) in issued
                .SelectMany(c => c.Lines.Where(line => line.ArticleId != null)
                    .Select(line => (Sign: c.Type is FiscalCouponType.Sale ? -1 : 1,
                        line.ArticleId,
                        line.Quantity))))
            {
                foreach (StockSplit.Part p in split.Parts(ArticleId!.Value, (long)Math.Round((decimal)Quantity * 1000, MidpointRounding.AwayFromZero)))
                {
                    // Only items this sale needs are adjusted, which keeps have limited to the
                    // keys of needs plus loaded balances.
                    if (needs.ContainsKey(p.Item.Id))
                    {
                        have[p.Item.Id] = have.GetValueOrDefault(p.Item.Id) + (Sign * Math.Abs(p.Milli));
                    }
                }
            }
        }

        // An item with no balance row counts as 0. Example: need 2000 against have 1500 is
        // deficient, while need 1500 against have 1500 is not.
        List<((StockItem Item, long Milli, string Name) Need, long Have)> deficient = needs
            .Where(x => x.Value.Milli > have.GetValueOrDefault(x.Key))
            .Select(x => (x.Value, have.GetValueOrDefault(x.Key)))
            .ToList();
        if (deficient.Count == 0)
        {
            return;
        }

        if (!options.AllowWithoutStock)
        {
            ((StockItem it, long milli, string name), long avail) = deficient[0];
            throw new ArgumentException(avail > 0
                ? $"«{name}»: në stok ka vetëm {StockService.FromMilli(avail):0.###} {it.UnitCode}. Shitja pa stok nuk lejohet."
                : $"«{name}» nuk ka stok. Shitja pa stok nuk lejohet.");
        }

        // ';' and '|' separate fields and items in the audit Details that SoldWithoutStockAsync
        // splits, so they are replaced here and in the item names.
        string reason = (options.Reason ?? "").Trim().Replace(';', ',').Replace('|', '/');
        // The length is checked after trimming, so two letters padded with spaces are still
        // rejected.
        if (reason.Length < 3)
        {
            throw new ArgumentException("Shkruani arsyen pse lejohet kjo shitje pa stok.");
        }
        if (reason.Length > 300)
        {
            reason = reason[..300];
        }
        // Each entry reads like "name: 2 nga 1.5 kg", meaning needed amount, then amount on hand,
        // then the unit.
        _letThrough = (
            deficient.Select(x => $"{x.Need.Name.Replace(';', ',').Replace('|', '/')}: {StockService.FromMilli(x.Need.Milli):0.###} nga {StockService.FromMilli(x.Have):0.###} {x.Need.Item.UnitCode}")
                .ToList(),
            reason, options.OperatorId);
    }

    /// <summary>
    /// Holds state between CheckSaleAsync and SaleIssuedAsync, so both calls must go to the same
    /// instance for the same sale.
    /// </summary>
    private (List<string> Lines, string Reason, Guid? OperatorId)? _letThrough;

    public async Task SaleIssuedAsync(Guid couponId, ulong couponNumber, CancellationToken ct = default)
    {
        // Nothing is logged when the last check found no shortfall, or when the allowance was
        // already used.
        if (_letThrough is not { } letThrough)
        {
            return;
        }
        // Cleared before saving, so a second call for another coupon writes nothing.
        _letThrough = null;
        _db.AuditLogs.Add(new AuditLog
        {
            Action = SoldWithoutStockAction,
            EntityType = "Coupon",
            EntityId = couponId.ToString(),
            OperatorId = letThrough.OperatorId,
            At = _clock.UtcNow,
            Details = $"kuponi={couponNumber};arsye={letThrough.Reason};artikuj={string.Join("|", letThrough.Lines)}",
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Regjistri</summary>
    public async Task<IReadOnlyList<SoldWithoutStockDto>> SoldWithoutStockAsync(int take = 200, CancellationToken ct = default)
    {
        List<AuditLog> events = await _db.AuditLogs.AsNoTracking()
            .Where(a => a.Action == SoldWithoutStockAction)
            .ToListAsync(ct);
        // Every matching event is loaded, then ordered and cut in memory. Take is clamped, so 0
        // becomes 1 and 5000 becomes 1000.
        List<AuditLog> rows = events.OrderByDescending(a => a.At)
            .Take(Math.Clamp(take, 1, 1000))
            .ToList();
        // Operator names are fetched in one query for the distinct ids, and entries without an
        // operator are left out of it.
        List<Guid> ids = rows.Where(r => r.OperatorId != null).Select(r => r.OperatorId!.Value).Distinct().ToList();
        Dictionary<Guid, string> names = await _db.Operators.AsNoTracking()
            .Where(o => ids.Contains(o.Id)).ToDictionaryAsync(o => o.Id, o => o.Name, ct);
        return rows.Select(r =>
        {
            // Splitting at the first '=' only keeps any '=' inside a value. Missing keys become
            // empty strings, and an unknown operator id gives a null name.
            Dictionary<string, string> d = (r.Details ?? "").Split(';').Select(x => x.Split('=', 2))
                .Where(x => x.Length == 2).ToDictionary(x => x[0], x => x[1]);
            return new SoldWithoutStockDto(r.At, r.OperatorId is Guid id ? names.GetValueOrDefault(id) : null,
                d.GetValueOrDefault("kuponi") ?? "", d.GetValueOrDefault("arsye") ?? "",
                (d.GetValueOrDefault("artikuj") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries));
        }).ToList();
    }
}
