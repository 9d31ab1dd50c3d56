/*
 * Creates and tracks fast-food orders numbered per day, plus the delivery-coupon setting kept in a
 * settings row with id 1. An order starts as draft, waiting for a coupon, or, for an on-payment
 * delivery that carries a sale request, as new. AttachAsync binds a coupon and moves a draft to
 * new, and entering new is what sends kitchen tickets through the optional print service.
 * SetStatusAsync then moves orders between new, ready and collected, while DiscardAsync and
 * CancelledAsync move them to cancelled. All order reads go through Dto, which deserializes the
 * stored item and sale JSON.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Printing;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.FastFood;

/// <summary>
/// CancelledAsync is the ICouponFollowUp member. It cancels every open order bound to the original
/// coupon.
/// </summary>
public sealed class OrderService : ICouponFollowUp
{
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    /// <summary>
    /// When no print service is supplied, orders still change state but no tickets are printed.
    /// </summary>
    private readonly PrintService? _printing;
    /// <summary>
    /// Limits the number of lines, not summed quantities: 100 lines of quantity 5 pass, while 101
    /// lines fail.
    /// </summary>
    public const int MaxItems = 100;
    /// <summary>Si shfaqet tek "Veprimet e fundit" kur ndryshon opsioni i porosisë.</summary>
    public const string SettingsAction = "FastFood.Settings";

    public OrderService(TelradorDbContext db, ITelradorClock clock, PrintService? printing = null)
    {
        _db = db;
        _clock = clock;
        _printing = printing;
    }

    /// <summary>
    /// Any type other than takeaway or delivery gets the third label.
    /// </summary>
    private static string TypeLabel(string type) => type switch { "takeaway" => "Me vete", "delivery" => "Dërgesë", _ => "Këtu" };

    private async Task PrintAsync(FastFoodOrder o, CancellationToken ct)
    {
        if (_printing is null) return;
        // A null deserialization result becomes an empty list, so the print call still runs, with
        // no lines.
        var items = JsonSerializer.Deserialize<List<OrderItemDto>>(o.ItemsJson, Json) ?? [];
        // Each line's notes are joined with a comma and a space, and a line without notes passes
        // null.
        await _printing.FastFoodTicketsAsync(o.Number, TypeLabel(o.Type),
            items.Select(i => (i.Name, i.Quantity, i.CategoryCode, i.Notes is { Count: > 0 } ? string.Join(", ", i.Notes) : null)).ToList(),
            o.OperatorId, ct);
    }

    /// <summary>
    /// The business day comes from the local clock, formatted as yyyy-MM-dd. Daily numbering and
    /// ActiveAsync both compare against this exact string.
    /// </summary>
    private string Today() => DateOnly.FromDateTime(_clock.LocalNow.DateTime).ToString("yyyy-MM-dd");

    public async Task<FastFoodOrderDto> CreateAsync(CreateOrderRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        // A null type is checked as the empty string, so it fails the same way as an unknown type.
        if (!OrderTypes.All.Contains(r.Type ?? ""))
        {
            throw new ArgumentException("Zgjidhni: këtu, me vete ose dërgesë.");
        }
        var type = r.Type!;
        // Names are trimmed and cut to 200 characters, notes to 80 with blanks dropped and at most
        // 20 kept, and category codes to 16. A name made only of spaces becomes empty and is
        // rejected below.
        var items = (r.Items ?? []).Select(i => new OrderItemDto(Clip(i.Name, 200), i.Quantity,
            i.Notes?.Select(n => Clip(n, 80)).Where(n => n.Length > 0).Take(20).ToList(), i.CategoryCode is null ? null : Clip(i.CategoryCode, 16))).ToList();
        if (items.Count == 0)
        {
            throw new ArgumentException("Porosia nuk ka asnjë rresht.");
        }
        if (items.Count > MaxItems || items.Any(i => i.Name.Length == 0 || i.Quantity <= 0))
        {
            throw new ArgumentException("Rreshtat e porosisë nuk janë të saktë.");
        }
        string? saleJson = null;
        if (r.Sale is { } sale)
        {
            // Dërgesa pa kupon kreu ekrani është një opsion që biznesi e ka zgjedhur përveç tij.
            if (type != "delivery" || await DeliveryModeAsync(ct) != "on-payment")
            {
                throw new ArgumentException("Pa kupon niset vetëm një dërgesë, kur biznesi e ka zgjedhur kuponin kur paguhet.");
            }
            if (sale.Lines is not { Count: > 0 })
            {
                throw new ArgumentException("Porosia nuk ka asnjë rresht.");
            }
            // Lëshimi i kuponit më vonë e riprodhon këtë kërkesë: operatori që lëshon ose
            // pajisja që e ka artikujt nuk janë të interesit të asaj.
            saleJson = JsonSerializer.Serialize(sale with { Payments = null, OperatorId = null, PosDeviceId = null }, Json);
        }
        // Day and time are read once, so every retry below uses the same business day and
        // CreatedAt.
        var day = Today();
        var now = _clock.UtcNow;
        // A DbUpdateException on attempts 0 to 2 detaches the rejected entity, so the next save
        // does not resend it, and the number is recomputed. A failure on attempt 3 is rethrown, so
        // at most four inserts are tried.
        for (var attempt = 0; ; attempt++)
        {
            // The next number is the day's highest plus one, or 1 on an empty day: if today's
            // maximum is 41, the new order gets 42.
            var number = await _db.Set<FastFoodOrder>().Where(o => o.Day == day).MaxAsync(o => (int?)o.Number, ct) ?? 0;
            // An order without a sale starts as draft and waits for AttachAsync. An on-payment
            // delivery starts as new and is printed at once.
            var order = new FastFoodOrder
            {
                Day = day, Number = number + 1, Type = type,
                ItemsJson = JsonSerializer.Serialize(items, Json),
                CreatedAt = now, OperatorId = operatorId,
                SaleJson = saleJson,
                Status = saleJson is null ? "draft" : "new"
            };
            _db.Add(order);
            try
            {
                await _db.SaveChangesAsync(ct);
                // Porosia pa kupon shkon në kuzhinë vetëm kur del i pagur.
                if (order.Status == "new")
                {
                    await PrintAsync(order, ct);
                }
                return Dto(order);
            }
            catch (DbUpdateException) when (attempt < 3)
            {
                // Dy porosi të njëkohshme morën të njëjtin numër dhe dyshja e rreshtit e refuzoi.
                _db.Entry(order).State = EntityState.Detached;
            }
        }
    }

    /// <summary>Lidh kuponin e shitur me porosinë e hapur. Numri mbetet i pandryshuar,
    /// porosia shkon në kuzhinë edhe me numrin që ka marrë. Idempotente me të njëjtin kupon.</summary>
    public async Task<FastFoodOrderDto?> AttachAsync(Guid id, Guid couponId, CancellationToken ct = default)
    {
        var order = await _db.Set<FastFoodOrder>().FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null)
        {
            return null;
        }
        if (order.CouponId is { } bound)
        {
            // A bound order never switches coupons; asking for a different one throws.
            return bound == couponId ? Dto(order) : throw new ArgumentException("Kjo porosi ka kuponin e vet.");
        }
        // Accepted orders are drafts, plus non-cancelled orders that still hold a sale request,
        // that is, unpaid on-payment deliveries in new or ready.
        if (order.Status == "cancelled"
            || (order.Status != "draft" && order.SaleJson is null))
        {
            throw new ArgumentException("Kjo porosi nuk pret kupon.");
        }
        if (!await _db.Coupons.AnyAsync(c => c.Id == couponId, ct))
        {
            throw new ArgumentException("Kuponi nuk u gjet.");
        }
        order.CouponId = couponId;
        // Only a draft moves to new and prints. An on-payment delivery was printed at creation, so
        // attaching its coupon only clears its unpaid flag in Dto.
        var toKitchen = order.Status == "draft";
        if (toKitchen)
        {
            order.Status = "new";
        }
        await _db.SaveChangesAsync(ct);
        // Printing runs after the save, so the new status is already stored if printing throws.
        if (toKitchen)
        {
            await PrintAsync(order, ct);
        }
        return Dto(order);
    }

    public async Task<bool> DiscardAsync(Guid id, CancellationToken ct = default)
    {
        var order = await _db.Set<FastFoodOrder>().FirstOrDefaultAsync(o => o.Id == id, ct);
        // A missing, coupon-bound or already cancelled order returns false.
        if (order is not { CouponId: null, Status: not "cancelled" })
        {
            return false;
        }
        // Besides drafts, only an unpaid on-payment delivery can be discarded, even if the kitchen
        // already has it.
        if (order.Status != "draft" && order.SaleJson is null)
        {
            return false;
        }
        order.Status = "cancelled";
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Porositë e ditës që ende priten, me ato të mbledhura në dy minutat e fundit.</summary>
    public async Task<IReadOnlyList<FastFoodOrderDto>> ActiveAsync(CancellationToken ct = default)
    {
        var day = Today();
        // This is the cutoff for collected orders: with now at 12:00 UTC, an order collected at
        // 11:59 stays listed, and one collected at 11:57 drops out.
        var since = _clock.UtcNow - CollectedShown;
        var rows = await _db.Set<FastFoodOrder>().AsNoTracking()
            .Where(o => o.Day == day && (o.Status == "new" || o.Status == "ready"
                || o.Status == "collected"))
            .ToListAsync(ct);
        // The database filter keeps only today's new, ready and collected rows, so drafts and
        // cancelled orders never appear. The collected-time window is applied in memory, then rows
        // are sorted by daily number.
        return rows
            .Where(o => o.Status != "collected" || (o.CollectedAt is { } c && c >= since))
            .OrderBy(o => o.Number)
            .Select(Dto)
            .ToList();
    }

    /// <summary>Të pafiskuarat: kanë marrë numër rreshti, por
    /// kuponi ende nuk është lëshuar.</summary>
    public async Task<IReadOnlyList<FastFoodOrderDto>> UnpaidAsync(CancellationToken ct = default)
    {
        var rows = await _db.Set<FastFoodOrder>().AsNoTracking()
            .Where(o => o.SaleJson != null && o.CouponId == null && o.Status != "cancelled")
            .ToListAsync(ct);
        // Sorted in memory by creation instant, across all days.
        return rows.OrderBy(o => o.CreatedAt.UtcTicks).Select(Dto).ToList();
    }

    /// <summary>
    /// A missing settings row or null value yields at-order, so CreateAsync refuses delivery sales
    /// until on-payment is saved.
    /// </summary>
    public async Task<string> DeliveryModeAsync(CancellationToken ct = default)
        => await _db.Set<FastFoodSetting>().AsNoTracking().Where(x => x.Id == 1)
            .Select(x => x.DeliveryCoupon).FirstOrDefaultAsync(ct) ?? "at-order";

    public async Task<FastFoodSettingsDto> SetDeliveryModeAsync(string mode, Guid? operatorId, CancellationToken ct = default)
    {
        if (mode is not ("at-order" or "on-payment"))
        {
            throw new ArgumentException("Zgjidhni: kuponi kur merret porosia ose kur paguhet dërgesa.");
        }
        // When row 1 does not exist, a new row is added; its key is not assigned here.
        var row = await _db.Set<FastFoodSetting>().FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (row is null)
        {
            row = new FastFoodSetting();
            _db.Add(row);
        }
        var nowUtc = _clock.UtcNow;
        // An audit entry is added only when the mode changes or the row is new, and it is saved in
        // the same SaveChangesAsync as the row. Saving the same mode again updates only UpdatedAt.
        if (row.DeliveryCoupon != mode || _db.Entry(row).State == EntityState.Added)
        {
            // Opsioni i porosisë ndryshon punën e tërë ditës, si çdo shkëmbim tjetër.
            _db.AuditLogs.Add(new AuditLog { Action = SettingsAction, EntityType = "FastFoodSettings", EntityId = "1",
                Details = $"kuponiDergeses={mode}", OperatorId = operatorId, At = nowUtc });
        }
        row.DeliveryCoupon = mode;
        row.UpdatedAt = nowUtc;
        await _db.SaveChangesAsync(ct);
        return new FastFoodSettingsDto(mode);
    }

    public async Task<FastFoodOrderDto?> SetStatusAsync(Guid id, string status, CancellationToken ct = default)
    {
        var order = await _db.Set<FastFoodOrder>().FirstOrDefaultAsync(o => o.Id == id, ct);
        // Drafts and cancelled orders return null, the same as a missing order, rather than
        // throwing.
        if (order is null or { Status: "draft" or "cancelled" })
        {
            return null;
        }
        // This check runs before the transition table, so an unpaid delivery cannot be collected
        // even from ready.
        if (status == "collected" && order.SaleJson is not null && order.CouponId is null)
        {
            throw new ArgumentException("Kjo dërgesë nuk është paguar ende: lëshoni kuponin kur paguhet.");
        }
        // The allowed moves are new to ready, ready back to new or on to collected, and collected
        // back to ready. Repeating the current status is also accepted, so new cannot jump
        // straight to collected.
        var allowed = (order.Status, status) switch
        {
            ("new", "ready") => true,
            ("ready", "collected" or "new") => true,
            ("collected", "ready") => true,
            _ => order.Status == status
        };
        if (!allowed)
        {
            throw new ArgumentException("Kjo porosi nuk kalon dot aty.");
        }
        var now = _clock.UtcNow;
        // ReadyAt is stamped only on the new-to-ready move, so undoing a collection keeps the
        // original ReadyAt.
        if (status == "ready" && order.Status == "new")
        {
            order.ReadyAt = now;
        }
        if (status == "collected")
        {
            order.CollectedAt = now;
        }
        // Going back to new clears ReadyAt, and going to ready clears CollectedAt. A repeated
        // collected refreshes CollectedAt.
        if (status == "new")
        {
            order.ReadyAt = null;
        }
        if (status == "ready")
        {
            order.CollectedAt = null;
        }
        order.Status = status;
        await _db.SaveChangesAsync(ct);
        return Dto(order);
    }

    public async Task CancelledAsync(Guid originalCouponId, Guid cancelCouponId, ulong cancelNumber, Guid? operatorId, CancellationToken ct = default)
    {
        // Every order still bound to the original coupon is cancelled in one save. With no match,
        // the method returns without saving.
        var rows = await _db.Set<FastFoodOrder>().Where(o => o.CouponId == originalCouponId && o.Status != "cancelled").ToListAsync(ct);
        if (rows.Count == 0)
        {
            return;
        }
        foreach (var row in rows)
        {
            row.Status = "cancelled";
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Sa kohë shihet porosia pasi del e mbledhur.</summary>
    public static readonly TimeSpan CollectedShown = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Web defaults mean camelCase, case-insensitive JSON. Stored ItemsJson and SaleJson are
    /// written and read with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Unpaid is true only while a sale request exists without a coupon, and only then is the sale
    /// request deserialized into the DTO; otherwise it is null.
    /// </summary>
    private static FastFoodOrderDto Dto(FastFoodOrder o)
        => new(o.Id, o.Number, o.Type, o.Status,
            JsonSerializer.Deserialize<List<OrderItemDto>>(o.ItemsJson, Json) ?? [], o.CreatedAt, o.ReadyAt, o.CollectedAt,
            (o.SaleJson is not null && o.CouponId is null), o.SaleJson is null || o.CouponId is not null ? null : JsonSerializer.Deserialize<SaleRequest>(o.SaleJson, Json));

    /// <summary>
    /// Null becomes empty, then the value is trimmed and truncated: Clip("  Cola Zero  ", 4) gives
    /// "Cola".
    /// </summary>
    private static string Clip(string s, int max)
    {
        var v = (s ?? "").Trim();
        return v.Length <= max ? v : v[..max];
    }
}
