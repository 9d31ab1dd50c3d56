/*
 * Quotes and pays off an open table order, whole or by chosen lines, by turning the picked line
 * quantities into one coupon sale. PayAsync holds a process-wide gate, loads the open order, picks
 * quantities, issues the coupon, then adds the paid quantities, a payment row and an audit entry
 * in one save. It closes the order once every non-voided line is covered. If the coupon was issued
 * but the save fails, it logs and throws an exception carrying the coupon. QuoteAsync takes the
 * same picking path without issuing anything.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Stock;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Tables;

/// <summary>Pays off a table order: one coupon, the amounts are the lines'.</summary>
public sealed class TablePaymentService
{
    public const string PayAction = "TableOrder.Pay";

    /// <summary>
    /// A static single permit shared by every instance in the process, so two payments never
    /// interleave their load, coupon and save steps.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    private readonly ICouponService _coupons;
    private readonly TableService _tables;
    private readonly ILogger<TablePaymentService> _logger;

    public TablePaymentService(TelradorDbContext db, ITelradorClock clock, ICouponService coupons,
                               TableService tables, ILogger<TablePaymentService> logger)
    {
        _db = db; _clock = clock; _coupons = coupons; _tables = tables; _logger = logger;
    }

    /// <summary>What closing the order, or this part of it, would cost — for the button, on
    /// screen, before anyone has decided to pay.</summary>
    public async Task<SaleQuoteDto?> QuoteAsync(Guid orderId, PayOrderRequest request, CancellationToken ct = default)
    {
        var order = await LoadOpenAsync(orderId, ct);
        if (order is null) return null;
        // Pick runs here too, so a quote rejects the same bad selections a payment would; no
        // operator is passed.
        return await _coupons.QuoteAsync(SaleOf(Pick(order, request), request, null), ct);
    }

    public async Task<OrderPaidDto?> PayAsync(Guid orderId, PayOrderRequest request, Guid? operatorId,
                                              CancellationToken ct = default)
    {
        // Waiting before the load means a second payer reads the first one's paid quantities or
        // closed status.
        await Gate.WaitAsync(ct);
        try
        {
            var order = await LoadOpenAsync(orderId, ct);
            if (order is null) return null;

            var picked = Pick(order, request);
            var sale = SaleOf(picked, request, operatorId);

            string? atkWarning = null;
            CouponDto coupon;
            try { coupon = await _coupons.SaleAsync(sale, ct); }
            catch (AtkRejectedException e)
            {
                // The rejected coupon was still stored under e.CouponId; if it can be read back,
                // payment carries on and the rejection message goes back as a warning, otherwise
                // the original exception is rethrown.
                var saved = await _coupons.GetAsync(e.CouponId, ct);
                if (saved is null) throw;
                coupon = saved; atkWarning = e.Message;
            }

            var now = _clock.UtcNow;
            try
            {
                // Quantities are in thousandths, so paying 1.5 pieces adds 1500.
                foreach (var (line, quantity) in picked) line.PaidQuantityMilli += quantity;

                _db.Add(new TableOrderPayment
                {
                    OrderId = order.Id, CouponId = coupon.Id, CouponNumber = coupon.CouponNumber,
                    AmountMinor = coupon.TotalMinor, PaidAt = now, OperatorId = operatorId,
                });

                // Paid off when nothing that matters is left — a voided line owes nothing.
                var closed = order.Lines.Where(l => !l.VoidedAt.HasValue)
                                        .All(l => l.PaidQuantityMilli >= l.QuantityMilli);
                // Example: lines of 2000 fully paid plus one voided unpaid line give closed =
                // true.
                if (closed)
                {
                    order.Status = "Paid";
                    order.ClosedAt = now;
                    order.ClosedBy = operatorId;
                }

                _db.AuditLogs.Add(new AuditLog
                {
                    Action = PayAction, EntityType = "TableOrder", EntityId = order.Id.ToString(),
                    Details = $"nr={order.Number};kuponi={coupon.CouponNumber};shuma={coupon.TotalMinor};" +
                              $"rreshta={picked.Count};mbyllur={(closed ? "po" : "jo")}",
                    OperatorId = operatorId, At = now,
                });

                await _db.SaveChangesAsync(ct);
                // The order view is fetched through TableService after the save, so it reflects
                // the new paid quantities.
                return new OrderPaidDto(await _tables.GetAsync(order.Id, ct), coupon, closed, atkWarning);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // The coupon exists, so the order cannot be answered for a second time.
                _logger.LogError(e, "Coupon {Coupon} paid table order {Order}, but the order was not updated.",
                    coupon.CouponNumber, order.Number);
                throw new TablePaymentNotRecordedException(coupon, order.Number);
            }
        }
        finally { Gate.Release(); }
    }

    public async Task<IReadOnlyList<TableOrderPaymentDto>> PaymentsAsync(Guid orderId, CancellationToken ct = default)
    {
        var rows = await _db.Set<TableOrderPayment>().AsNoTracking()
            .Where(p => p.OrderId == orderId).ToListAsync(ct);
        // Sorted after loading, by UTC ticks, so rows with different offsets keep their true
        // payment order.
        return rows.OrderBy(p => p.PaidAt.UtcTicks)
                   .Select(p => new TableOrderPaymentDto(p.CouponId, p.CouponNumber, p.AmountMinor, p.PaidAt))
                   .ToList();
    }

    private async Task<TableOrder?> LoadOpenAsync(Guid orderId, CancellationToken ct)
    {
        var order = await _db.Set<TableOrder>().Include(o => o.Lines)
            .FirstOrDefaultAsync(o => o.Id == orderId, ct);
        if (order is null) return null;
        // A missing order yields null, but a closed one throws, so callers can tell the two apart.
        if (order.Status != "Open")
            throw new InvalidOperationException("Kjo porosi është mbyllur.");
        return order;
    }

    /// <summary>Nothing chosen means the rest. A chosen list has to be honest.</summary>
    public static List<(TableOrderLine Line, long Quantity)> Pick(TableOrder order, PayOrderRequest request)
    {
        // Open lines are the non-voided ones with something still owed, in line-number order.
        var open = order.Lines.Where(l => !l.VoidedAt.HasValue && l.PaidQuantityMilli < l.QuantityMilli)
                              .OrderBy(l => l.LineNo).ToList();
        if (open.Count == 0) throw new InvalidOperationException("Nuk ka mbetur asgjë për të paguar.");

        if (request.Lines is { Count: > 0 } chosen)
        {
            var picked = new List<(TableOrderLine, long)>();
            // Repeated entries for one line are summed and checked once, e.g. two entries of 1
            // become 2000 against what is owed.
            foreach (var group in chosen.GroupBy(c => c.LineId))
            {
                var line = open.FirstOrDefault(l => l.Id == group.Key)
                           ?? throw new ArgumentException("Një artikull nuk është për t'u paguar.");
                var quantity = StockService.ToMilli(group.Sum(c => c.Quantity));
                var owing = line.QuantityMilli - line.PaidQuantityMilli;
                if (quantity <= 0 || quantity > owing)
                    throw new ArgumentException($"{line.Name}: mbeten {StockService.FromMilli(owing)} për t'u paguar.");
                // Fractions are allowed only to settle the exact remainder: with 2500 owing, 1000
                // or 2500 pass, 1500 fails.
                if (quantity % 1000 != 0 && quantity != owing)
                    throw new ArgumentException($"{line.Name}: paguhet me copë të plota.");
                picked.Add((line, quantity));
            }
            return picked;
        }
        // With no lines chosen, every open line is paid for its full remainder.
        return open.Select(l => (l, l.QuantityMilli - l.PaidQuantityMilli)).ToList();
    }

    private static SaleRequest SaleOf(List<(TableOrderLine Line, long Quantity)> picked, PayOrderRequest request,
                                      Guid? operatorId)
    {
        if (picked.Count == 0) throw new ArgumentException("Nuk ka asgjë për të paguar në këtë pjesë.");
        // Each sale line carries only the article and the quantity converted back to units.
        var lines = picked.Select(p => new SaleLineRequest(
            p.Line.ArticleId, null, null, (float)StockService.FromMilli(p.Quantity),
            null, null, null, null, null, null, null, null, null, false)).ToList();
        // Payments and whole-sale discounts come straight from the request.
        return new SaleRequest(lines, operatorId, null, request.Payments,
            null, request.TotalDiscountPercent, request.TotalDiscountAmountMinor,
            false, null, false, null, null);
    }
}

/// <summary>The coupon is fiscal and valid; the order update is not the client's problem.</summary>
public sealed class TablePaymentNotRecordedException : InvalidOperationException
{
    /// <summary>
    /// Keeps the issued coupon so the caller can report it along with the warning not to pay again.
    /// </summary>
    public TablePaymentNotRecordedException(CouponDto coupon, long orderNumber)
        : base($"Kuponi {coupon.CouponNumber} u lëshua, por porosia {orderNumber} nuk u përditësua. Mos e paguani përsëri.")
        => Coupon = coupon;

    public CouponDto Coupon { get; } = null!;
}
