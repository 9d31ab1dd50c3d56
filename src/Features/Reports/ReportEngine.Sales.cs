using System.Globalization;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Enums;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Features.Stock;

namespace TelvoBex.Features.Reports;

public sealed partial class ReportEngine
{
    /// <summary>SALES: one row per line of a fiscal coupon issued in the range — a return or a
    /// cancellation counts against the sales — and one per line of an issued sales invoice that
    /// no coupon covers. The cost of a line is what its stock movements took off the shelf; a
    /// line without a known cost adds its net to NoCost instead (ADR-038).</summary>
    private async Task<List<Fact>> SalesAsync(DateOnly from, DateOnly to, Names names, CancellationToken ct)
    {
        var a = StartUnix(from);
        // Exclusive upper bound: the start of the day after "to", as for the stock stream.
        var b = StartUnix(to.AddDays(1));

        var rates = (await db.VatRates.AsNoTracking().ToListAsync(ct))
            .GroupBy(r => r.Letter).ToDictionary(g => g.Key, g => g.First().RatePercent);

        var coupons = await db.Coupons.AsNoTracking()
            .Include(c => c.Lines).Include(c => c.Payments)
            .Where(c => c.IssuedAtUnix >= a && c.IssuedAtUnix < b)
            .ToListAsync(ct);

        // What left (or came back to) the shelf for each coupon line, valued at the movement's cost.
        var moved = await db.StockMovements.AsNoTracking()
            .Join(db.Coupons.AsNoTracking(), m => m.CouponId, c => c.Id, (m, c) => new { m, c })
            .Where(x => x.c.IssuedAtUnix >= a && x.c.IssuedAtUnix < b && x.m.CouponLineId != null)
            .Select(x => new { Line = x.m.CouponLineId!.Value, x.m.QuantityMilli, x.m.UnitCostMinor })
            .ToListAsync(ct);
        var lineCost = moved.GroupBy(m => m.Line).ToDictionary(
            g => g.Key,
            // A sale movement is negative, so its cost comes out positive; a return's is negative.
            g => (Cost: -g.Sum(m => Cents(m.QuantityMilli, m.UnitCostMinor)), Known: g.Any(m => m.UnitCostMinor > 0)));

        var result = new List<Fact>();
        foreach (var c in coupons)
        {
            // Coupon totals are stored positive; returns and cancellations count against the sales.
            var sign = c.Type == FiscalCouponType.Sale ? 1 : -1;
            var kind = c.Type switch
            {
                FiscalCouponType.Sale => "Sale",
                FiscalCouponType.Return => "Return",
                _ => "Cancel",
            };
            var local = Local(c.IssuedAt);
            var methods = c.Payments.Select(p => p.Method).Distinct().ToList();
            var payment = methods.Count switch
            {
                0 => null,
                1 => methods[0].ToString(),
                _ => "Mixed",
            };

            foreach (var l in c.Lines)
            {
                var gross = l.LineTotalMinor;
                var (net, vat) = gross > 0 && rates.TryGetValue(l.VatLetter, out var rate)
                    ? FiscalMoney.SplitInclusiveVat(gross, rate)
                    : (gross, 0L);

                // The list value of the line, before any offer, cashier discount or share of the
                // coupon's discount; what it came to is the line total.
                var micro = l.LineTotalMicro != 0 ? l.LineTotalMicro : FiscalMoney.MicroFromMinor(l.LineTotalMinor);
                var listMicro = l.Quantity > 0 && l.UnitPriceMinor >= 0
                    ? FiscalMoney.LineTotalMicro(l.UnitPriceMinor, l.Quantity)
                    : micro;
                // PromoMicro is the offer's part of the adjustment, stored negative.
                var offerMicro = -l.PromoMicro;

                var f = new Fact
                {
                    Kind = kind,
                    Day = DateOnly.FromDateTime(local),
                    Hour = local.Hour,
                    OperatorId = c.OperatorId,
                    Payment = payment,
                    Vat = l.VatLetter,
                    Category = (l.CategoryCode ?? "").Trim().ToUpperInvariant(),
                    Offer = l.PromoMicro != 0,
                    Qty = sign * (decimal)l.Quantity,
                    Gross = sign * gross,
                    Net = sign * net,
                    Vat_ = sign * vat,
                    SaleGross = sign * gross,
                    Discount = sign * FiscalMoney.MinorFromMicro(listMicro - micro - offerMicro),
                    OfferDiscount = sign * FiscalMoney.MinorFromMicro(offerMicro),
                    // Only a sale is a basket; returns and cancellations still lower its value.
                    Coupon = c.Type == FiscalCouponType.Sale ? c.Id : null,
                    Entries = 1,
                };
                if (lineCost.TryGetValue(l.Id, out var cost) && cost.Known)
                {
                    f.Cost = cost.Cost;
                    f.CostedRevenue = f.Net;
                }
                else f.NoCost = f.Net;

                SetArticle(f, l.ArticleId, l.Name, names);
                result.Add(f);
            }
        }

        result.AddRange(await InvoiceSalesAsync(from, to, names, ct));
        return result;
    }

    /// <summary>The lines of issued sales invoices dated in the range. An invoice that covers a
    /// coupon is left out: the coupon already counted that sale.</summary>
    private async Task<List<Fact>> InvoiceSalesAsync(DateOnly from, DateOnly to, Names names, CancellationToken ct)
    {
        var fromDay = Day(from);
        var toDay = Day(to);
        var invoices = await db.Set<SalesInvoice>().AsNoTracking().Include(i => i.Lines)
            .Where(i => i.Status == SalesInvoiceStatuses.Issued && i.CoveredByCouponId == null
                && string.Compare(i.Date, fromDay) >= 0 && string.Compare(i.Date, toDay) <= 0)
            .ToListAsync(ct);
        if (invoices.Count == 0) return [];

        // The invoice's stock movements carry its number as their reason. A line records the
        // first movement it made; the parts of a split line follow it in the ledger's order.
        var numbers = invoices.Select(i => i.Number).ToList();
        var moves = await db.StockMovements.AsNoTracking()
            .Where(m => m.Type == StockMovementTypes.Invoice && m.Reason != null && numbers.Contains(m.Reason))
            .Select(m => new { m.Id, m.Seq, m.Reason, m.QuantityMilli, m.UnitCostMinor })
            .ToListAsync(ct);
        var movesOf = moves.GroupBy(m => m.Reason!).ToDictionary(g => g.Key, g => g.OrderBy(m => m.Seq).ToList());

        var result = new List<Fact>();
        foreach (var i in invoices)
        {
            var lineOfMove = i.Lines.Where(l => l.StockMovementId != null)
                .ToDictionary(l => l.StockMovementId!.Value, l => l.Id);
            var cost = new Dictionary<Guid, (long Cost, bool Known)>();
            Guid? current = null;
            foreach (var m in movesOf.TryGetValue(i.Number, out var ms) ? ms : [])
            {
                if (lineOfMove.TryGetValue(m.Id, out var lineId)) current = lineId;
                if (current is not { } id) continue;
                var was = cost.GetValueOrDefault(id);
                cost[id] = (was.Cost - Cents(m.QuantityMilli, m.UnitCostMinor), was.Known || m.UnitCostMinor > 0);
            }

            var day = DateOnly.ParseExact(i.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var payment = i.PaymentStatus == SalesInvoicePayment.Paid ? i.PaymentMethod ?? "Bank" : SalesInvoicePayment.Unpaid;
            foreach (var l in i.Lines)
            {
                var (net, vat) = l.GrossMinor > 0 ? FiscalMoney.SplitInclusiveVat(l.GrossMinor, l.VatPercent) : (l.GrossMinor, 0L);
                var f = new Fact
                {
                    Kind = "Invoice",
                    Day = day,
                    Hour = Local(i.CreatedAt).Hour,
                    OperatorId = i.OperatorId,
                    CustomerId = i.PartnerId,
                    CustomerName = i.BuyerName,
                    Payment = payment,
                    Vat = l.VatLetter,
                    Qty = l.QuantityMilli / 1000m,
                    Gross = l.GrossMinor,
                    Net = net,
                    Vat_ = vat,
                    Discount = l.DiscountMinor,
                    Entries = 1,
                };
                if (cost.TryGetValue(l.Id, out var c) && c.Known)
                {
                    f.Cost = c.Cost;
                    f.CostedRevenue = f.Net;
                }
                else f.NoCost = f.Net;

                SetArticle(f, l.ArticleId, l.Description, names);
                result.Add(f);
            }
        }
        return result;
    }
}
