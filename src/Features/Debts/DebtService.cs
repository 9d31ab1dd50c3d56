/*
 * Records customer purchases made on account (as debt) and keeps a debt ledger. The balance is
 * always computed by summing `DebtEntry` rows and is never stored. A sale on account takes two
 * steps on the same instance: `CheckSaleAsync` validates the customer and stashes the sale in
 * `_pending`, then `SaleIssuedAsync` writes the positive "sale" entry once the coupon exists.
 * Cancellations, returns and payments add negative entries, and a payment reversal adds a positive
 * one. Payments, reversals and credit settings also write an audit log row. The read methods turn
 * the entries into customer rows and a ledger with running balances, the date the debt has been
 * open since, and a late flag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Coupons;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Modules;
using TelvoBex.Features.Partners;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Debts;

/// <summary>
/// Borxhet: shitja me borxh, pagesat, libri i borxhit. Modul i pagesës: pa
/// të, biznesi punon njësoj si sot. Me të, blerja me borxh kërkon lejim në
/// kartelën e klientit dhe nuk kalon kufirin e borxhit.
///
/// Libri nuk është balancë e mbajtur mënjanë por shuma e radhëve:
///   borxhi = Σ shitje (me borxh) − Σ kthimet e anulimet −
///            − Σ pagesat + Σ pagesat e kthyera mbrapsht
/// </summary>
public sealed partial class DebtService : ISaleCheck, ICouponFollowUp
{
    TelradorDbContext _db;
    ITelradorClock _clock;
    /// <summary>
    /// Checked only when a sale is on account, so the business can run without the "debts" module.
    /// </summary>
    Modules.ModuleState _modules;

    public const string CreditAction = "Debts.Credit";
    public const string PaymentAction = "Debts.Payment";
    public const string ReversalAction = "Debts.Reversal";
    /// <summary>
    /// Amounts are in minor units (cents). `SetCreditAsync` accepts a limit up to and including
    /// this value.
    /// </summary>
    public const long MaxLimitMinor = 100_000_000; // 1 000 000 €

    // Mes CheckSaleAsync-it dhe SaleIssuedAsync-it: kuponi ende nuk është lëshuar.
    (Guid Partner, long Amount, Guid? Operator)? _pending;

    public DebtService(TelradorDbContext db, ITelradorClock clock, Modules.ModuleState modules)
    {
        _db = db;
        _clock = clock;
        _modules = modules;
    }

    // -- korniza: ISaleCheck / ICouponFollowUp -------------------------------

    public async Task CheckSaleAsync(IReadOnlyList<SaleCheckLine> lines, SaleCheckOptions options, CancellationToken ct = default)
    {
        // Cleared first so that a stash left by an earlier check cannot be attached to a later
        // sale that is not on account.
        _pending = null;
        if (options.DebtPartnerId is not { } partnerId)
        {
            return; // pagesë normale
        }

        // Shitja me borxh lejohet vetëm kur biznesi e ka këtë modul.
        if (!await _modules.IsOnAsync("debts", ct))
        {
            throw new ArgumentException("Borxhet nuk janë pjesë e paketës së këtij biznesi.");
        }

        // A missing partner, a missing or disallowed credit row, and an inactive partner all
        // surface as `ArgumentException`, which blocks the sale.
        var partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partnerId, ct)
            ?? throw new ArgumentException("Klienti nuk u gjet.");
        var credit = await _db.Set<CustomerCredit>().AsNoTracking().FirstOrDefaultAsync(c => c.PartnerId == partnerId, ct);
        if (credit is null || !credit.Allowed || !partner.IsActive)
        {
            throw new ArgumentException($"«{partner.Name}» nuk blen me borxh. Lejojeni te Borxhet.");
        }

        // A null limit means there is no ceiling, so the balance is not even queried.
        if (credit.LimitMinor is { } limit)
        {
            var balance = await BalanceAsync(partnerId, ct);
            // Example: balance 30000, limit 50000, sale 25000 gives 55000 > 50000, so the sale is
            // refused and the message offers 20000, shown as "200,00".
            if (balance + options.DebtAmountMinor > limit)
            {
                var available = Math.Max(0, limit - balance);
                throw new ArgumentException($"«{partner.Name}» ka borxh {Euro(balance)} € dhe kufiri është {Euro(limit)} €: me borxh mund të shkojnë edhe {Euro(available)} €.");
            }
        }

        // The coupon id is not known yet, so only partner, amount and operator are kept until
        // `SaleIssuedAsync`.
        _pending = (partnerId, options.DebtAmountMinor, options.OperatorId);
    }

    public async Task SaleIssuedAsync(Guid couponId, ulong couponNumber, CancellationToken ct = default)
    {
        // The deconstruction matches only when a check stashed a sale on account. Otherwise there
        // is nothing to record.
        if (_pending is not var (partnerId, amount, operatorId))
        {
            return; // shitje normale
        }

        // Cleared before saving, so a repeated call for another coupon cannot record the same debt
        // twice.
        _pending = null;
        _db.Set<DebtEntry>().Add(new DebtEntry
        {
            PartnerId = partnerId,
            Kind = "sale",
            AmountMinor = amount,
            CouponId = couponId,
            CouponNumber = couponNumber.ToString(),
            OccurredAt = _clock.UtcNow,
            OperatorId = operatorId,
        });
        await _db.SaveChangesAsync(ct);
    }

    // -- kthime e anulim (nga CouponService) ---------------------------------

    /// <summary>
    /// Sa nga `totalMinor` i zbritet borxhit të këtij blerësi: jo më shumë se
    /// pjesa me borxh e kuponit dhe jo më shumë se borxhi i mbetur.
    /// </summary>
    public async Task<long> ReturnOnAccountAsync(Guid originalCouponId, long totalMinor, CancellationToken ct = default)
    {
        // A null result means the original coupon carried nothing on account, so none of the
        // returned total reduces debt.
        var sale = await OnAccountAsync(originalCouponId, ct);
        if (sale is null)
        {
            return 0;
        }

        var balance = await BalanceAsync(sale.Value.Partner, ct);
        // Takes the smallest of the three amounts, floored at 0. Example: total 8000, on-account
        // part 5000, balance 3000 gives 3000. A negative balance gives 0.
        return Math.Max(0, Math.Min(totalMinor, Math.Min(sale.Value.OnAccountMinor, balance)));
    }

    public async Task CancelledAsync(Guid originalCouponId, Guid cancelCouponId, ulong cancelNumber, Guid? operatorId, CancellationToken ct = default)
    {
        // Nothing is written when the coupon had no on-account part or its amount is zero or
        // negative.
        if (await OnAccountAsync(originalCouponId, ct) is not var (partner, saleId, amount) || amount <= 0)
        {
            return;
        }

        // A cancellation reverses the full on-account amount. `ReversesId` links the entry to the
        // sale, and `Note` carries the original coupon number.
        _db.Set<DebtEntry>().Add(new DebtEntry
        {
            PartnerId = partner,
            Kind = "cancel",
            AmountMinor = -amount,
            ReversesId = saleId,
            CouponId = cancelCouponId,
            CouponNumber = cancelNumber.ToString(),
            Note = await CouponNumberAsync(originalCouponId, ct),
            OccurredAt = _clock.UtcNow,
            OperatorId = operatorId,
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task ReturnedAsync(Guid originalCouponId, Guid returnCouponId, ulong returnNumber, long onAccountMinor, Guid? operatorId, CancellationToken ct = default)
    {
        // The amount comes from the caller and is not re-clamped here. Zero or a negative value
        // writes nothing.
        if (onAccountMinor <= 0 || await OnAccountAsync(originalCouponId, ct) is not { } open)
        {
            return;
        }

        _db.Set<DebtEntry>().Add(new DebtEntry
        {
            PartnerId = open.Partner,
            Kind = "return",
            AmountMinor = -onAccountMinor,
            ReversesId = open.SaleId,
            CouponId = returnCouponId,
            CouponNumber = returnNumber.ToString(),
            Note = await CouponNumberAsync(originalCouponId, ct),
            OccurredAt = _clock.UtcNow,
            OperatorId = operatorId,
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Numri i kuponit origjinal.</summary>
    async Task<string?> CouponNumberAsync(Guid couponId, CancellationToken ct)
    {
        // The cast to a nullable type makes a missing coupon yield null instead of 0.
        var nr = await _db.Coupons.AsNoTracking().Where(c => c.Id == couponId).Select(c => (ulong?)c.CouponNumber).FirstOrDefaultAsync(ct);
        return nr is { } n ? n.ToString() : null;
    }

    // -- leximi --------------------------------------------------------------

    /// <summary>Gjendja e borxhit të një klienti.</summary>
    public async Task<DebtCreditDto?> CreditAsync(Guid partnerId, CancellationToken ct = default)
    {
        var credit = await _db.Set<CustomerCredit>().AsNoTracking().FirstOrDefaultAsync(c => c.PartnerId == partnerId, ct);
        // The short-circuit skips the partner query when there is no credit row or it is not
        // allowed.
        var allowed = credit is not null && credit.Allowed
            && await _db.Partners.AsNoTracking().AnyAsync(p => p.Id == partnerId && p.IsActive, ct);
        var balance = await BalanceAsync(partnerId, ct);
        return new DebtCreditDto(
            partnerId,
            allowed,
            balance,
            credit?.LimitMinor,
            credit?.LimitMinor is { } limit ? Math.Max(0, limit - balance) : null);
    }

    /// <summary>Klientët me borxh ose të lejuar: lista e ekranit Borxhet.</summary>
    public async Task<IReadOnlyList<DebtCustomerDto>> ListAsync(CancellationToken ct = default)
    {
        // All credit rows and all entries are loaded, and entries are grouped per partner in
        // memory.
        var credits = await _db.Set<CustomerCredit>().AsNoTracking().ToDictionaryAsync(c => c.PartnerId, ct);
        var entriesList = await _db.Set<DebtEntry>().AsNoTracking().ToListAsync(ct);
        var entries = entriesList.GroupBy(e => e.PartnerId).ToDictionary(g => g.Key, g => g.ToList());
        // Partners with either a credit row or any entry are considered. Ids with no partner row
        // are dropped.
        var ids = credits.Keys.Union(entries.Keys).ToList();
        var partners = await _db.Partners.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        var rows = ids.Where(partners.ContainsKey)
            .Select(id => Customer(partners[id], credits.GetValueOrDefault(id), entries.GetValueOrDefault(id) ?? []))
            .Where(c => c.Allowed || c.BalanceMinor != 0)
            .OrderByDescending(c => c.Late)
            .ThenByDescending(c => c.BalanceMinor)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase);

        return [.. rows];
    }

    /// <summary>Libri analitik: çfarë ka bërë, me ç’pagu e sa u ka mbetur.</summary>
    public async Task<DebtAccountDto?> AccountAsync(Guid partnerId, CancellationToken ct = default)
    {
        var partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partnerId, ct);
        if (partner is null)
        {
            return null;
        }

        var credit = await _db.Set<CustomerCredit>().AsNoTracking().FirstOrDefaultAsync(c => c.PartnerId == partnerId, ct);
        var entries = await _db.Set<DebtEntry>().AsNoTracking().Where(e => e.PartnerId == partnerId).ToListAsync(ct);
        // Operator ids are resolved to names in one query. An unknown id shows as null.
        var opIds = entries.Where(e => e.OperatorId is not null).Select(e => e.OperatorId!.Value).Distinct().ToList();
        var ops = await _db.Operators.AsNoTracking().Where(o => opIds.Contains(o.Id)).ToDictionaryAsync(o => o.Id, o => o.Name, ct);
        // Marks each payment that a later reversal undid, so the ledger can flag it.
        var reversed = entries.Where(e => e.Kind == "reversal" && e.ReversesId is not null).Select(e => e.ReversesId!.Value).ToHashSet();

        var dto = Customer(partner, credit, entries);
        var running = 0L;
        // The running balance is summed oldest-first, then the list is reversed. Rows show newest
        // first, each with the balance as it stood after that entry.
        var rows = Ordered(entries).Select(e =>
        {
            running += e.AmountMinor;
            return new DebtEntryDto(
                e.Id, e.Kind, e.AmountMinor, running, e.CouponNumber, e.Method, e.Note, e.OccurredAt,
                e.OperatorId is { } op ? ops.GetValueOrDefault(op) : null,
                reversed.Contains(e.Id));
        }).Reverse().ToList();

        return new DebtAccountDto(dto, rows);
    }

    // Radhë sipas kohës; në të njëjtin çast shitja del para të tjerave.
    static IEnumerable<DebtEntry> Ordered(IEnumerable<DebtEntry> entries) =>
        entries.OrderBy(e => e.OccurredAt.UtcTicks).ThenBy(e => e.Kind == "sale" ? 0 : 1);

    /// <summary>
    /// Builds one customer row from in-memory entries. The caller must pass all of that partner's
    /// entries, or the balance, "since" and late values will be wrong.
    /// </summary>
    DebtCustomerDto Customer(Partner p, CustomerCredit? credit, List<DebtEntry> entries)
    {
        var balance = entries.Sum(e => e.AmountMinor);
        // Every credit (payments, returns, cancellations) is pooled and applied to debts oldest
        // first, so "since" is the date of the oldest sale not fully covered. A reversed payment
        // and its reversal cancel out and take no part.
        var reversedPayments = entries.Where(e => e.Kind == "reversal" && e.ReversesId is not null).Select(e => e.ReversesId!.Value).ToHashSet();
        // Reversal entries are positive, so they never enter this credit pool. Example: sales 100
        // then 50 and a payment of 120 give unpaid 120. 120−100 leaves 20, and 20−50 drops below
        // 0, so "since" is the second sale's date.
        var unpaid = -entries.Where(e => e.AmountMinor < 0 && !reversedPayments.Contains(e.Id)).Sum(e => e.AmountMinor);
        DateTimeOffset? since = null;
        if (balance > 0)
        {
            // Reversals are excluded as debts because their matching payment was already left out
            // of the pool.
            foreach (var debt in Ordered(entries.Where(e => e.AmountMinor > 0 && e.Kind != "reversal")))
            {
                unpaid -= debt.AmountMinor;
                if (unpaid < 0)
                {
                    since = debt.OccurredAt;
                    break;
                }
            }
        }

        // Late only when there is an open sale and a due period, and more than that many days (not
        // equal) have passed since that sale.
        var late = since is { } s && credit?.DueDays is { } days && (_clock.UtcNow - s).TotalDays > days;
        // Reversed payments are skipped. `lastPayment` is null when no valid payment exists.
        var reversed = entries.Where(e => e.Kind == "reversal").Select(e => e.ReversesId).ToHashSet();
        var lastPayment = entries.Where(e => e.Kind == "payment" && !reversed.Contains(e.Id))
            .Select(e => (DateTimeOffset?)e.OccurredAt).Max();

        return new DebtCustomerDto(
            p.Id, p.Name, p.Phone,
            credit?.Allowed ?? false, credit?.LimitMinor, credit?.DueDays,
            balance, since, lastPayment, late);
    }

    // -- shkrim --------------------------------------------------------------

    public async Task<DebtCustomerDto?> SetCreditAsync(Guid partnerId, SetCustomerCreditRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        var partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partnerId, ct);
        if (partner is null)
        {
            return null;
        }

        // Only enabling needs the customer flag. Disabling is accepted for any partner.
        if (r.Allowed && !partner.IsCustomer)
        {
            throw new ArgumentException("Vetëm një klient blen me borxh: shënojeni si klient te Partnerët.");
        }
        // The limit must be above 0 and at most `MaxLimitMinor`. Null is accepted and means no
        // limit.
        if (r.LimitMinor is { } limit && (limit <= 0 || limit > MaxLimitMinor))
        {
            throw new ArgumentException("Kufiri: më shumë se 0 dhe deri në 1 000 000 €.");
        }
        // Null is accepted and means no due period, which turns the late flag off.
        if (r.DueDays is { } due && (due < 1 || due > 365))
        {
            throw new ArgumentException("Ditët për pagesë: nga 1 deri në 365.");
        }

        // This query is tracked, unlike the reads, so the assignments below are saved.
        var credit = await _db.Set<CustomerCredit>().FirstOrDefaultAsync(c => c.PartnerId == partnerId, ct);
        if (credit is null)
        {
            credit = new CustomerCredit { PartnerId = partnerId };
            _db.Add(credit);
        }

        var now = _clock.UtcNow;
        // Every field is overwritten, so a request with a null limit or null due days clears the
        // stored value.
        credit.Allowed = r.Allowed;
        credit.LimitMinor = r.LimitMinor;
        credit.DueDays = r.DueDays;
        credit.UpdatedAt = now;
        // Details are semicolon-separated key=value pairs. `Note` and `Audit` replace semicolons
        // in free text so the pairs stay separable.
        _db.AuditLogs.Add(Audit(CreditAction, partner, $"lejohet={(r.Allowed ? "po" : "jo")};kufiri={(r.LimitMinor is { } k ? Euro(k) : "pa kufi")};ditet={r.DueDays?.ToString() ?? "-"}", operatorId, now));

        await _db.SaveChangesAsync(ct);
        // Re-reads through `AccountAsync` so the returned row reflects the saved state.
        return (await AccountAsync(partnerId, ct))?.Customer;
    }

    /// <summary>Pagesa. Kthimi mbrapsht: <see cref="ReverseAsync"/>.</summary>
    public async Task<DebtAccountDto?> PayAsync(Guid partnerId, DebtPaymentRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        var partner = await _db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partnerId, ct);
        if (partner is null)
        {
            return null;
        }
        // A null method is checked as an empty string and fails unless the allowed set contains
        // "".
        if (!DebtPaymentMethods.All.Contains(r.Method ?? ""))
        {
            throw new ArgumentException("Zgjidhni si u pagua: para në dorë, kartë ose bankë.");
        }
        if (r.AmountMinor <= 0)
        {
            throw new ArgumentException("Shkruani shumën e paguar.");
        }

        var method = r.Method!;
        var note = Note(r.Note);
        var balance = await BalanceAsync(partnerId, ct);
        // Overpaying is refused. With a zero or negative balance, every positive amount is
        // refused.
        if (r.AmountMinor > balance)
        {
            throw new ArgumentException(balance > 0 ? $"«{partner.Name}» ka borxh vetëm {Euro(balance)} €." : $"«{partner.Name}» nuk ka borxh.");
        }

        var now = _clock.UtcNow;
        // A payment is stored as a negative amount, which lowers the summed balance.
        _db.Set<DebtEntry>().Add(new DebtEntry
        {
            PartnerId = partnerId,
            Kind = "payment",
            AmountMinor = -r.AmountMinor,
            Method = method,
            Note = note,
            OccurredAt = now,
            OperatorId = operatorId,
        });
        // `mbetet` is the balance after this payment, computed from the balance read before
        // saving.
        _db.AuditLogs.Add(Audit(PaymentAction, partner, $"shuma={Euro(r.AmountMinor)};menyra={method};mbetet={Euro(balance - r.AmountMinor)}", operatorId, now));
        await _db.SaveChangesAsync(ct);

        return await AccountAsync(partnerId, ct);
    }

    public async Task<DebtAccountDto?> ReverseAsync(Guid entryId, DebtReverseRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        if (await _db.Set<DebtEntry>().AsNoTracking().FirstOrDefaultAsync(e => e.Id == entryId, ct) is not { } entry)
        {
            return null;
        }
        // Only payments can be reversed. Sales change only through coupon cancellation or return.
        if (entry.Kind != "payment")
        {
            throw new ArgumentException("Kthehet mbrapsht vetëm një pagesë; shitjet ndryshojnë me anulimin ose kthimin e kuponit.");
        }
        // Each payment can be reversed at most once.
        if (await _db.Set<DebtEntry>().AnyAsync(e => e.ReversesId == entryId && e.Kind == "reversal", ct))
        {
            throw new ArgumentException("Kjo pagesë është kthyer mbrapsht tashmë.");
        }

        var reason = Note(r.Reason);
        // The reason is trimmed and capped by `Note`, and it must keep at least 3 characters.
        if (reason is null || reason.Length < 3)
        {
            throw new ArgumentException("Shkruani arsyen.");
        }

        // `FirstAsync` throws if the entry's partner row no longer exists.
        var partner = await _db.Partners.AsNoTracking().FirstAsync(p => p.Id == entry.PartnerId, ct);
        var now = _clock.UtcNow;
        // The reversal negates the payment, which restores the debt. Example: a payment of −2000
        // gets a reversal of +2000.
        _db.Set<DebtEntry>().Add(new DebtEntry
        {
            PartnerId = entry.PartnerId,
            Kind = "reversal",
            AmountMinor = -entry.AmountMinor,
            Method = entry.Method,
            Note = reason,
            ReversesId = entry.Id,
            OccurredAt = now,
            OperatorId = operatorId,
        });
        // The audited amount is positive, the sum that was paid.
        _db.AuditLogs.Add(Audit(ReversalAction, partner, "shuma=" + Euro(-entry.AmountMinor) + ";arsye=" + reason, operatorId, now));
        await _db.SaveChangesAsync(ct);

        return await AccountAsync(entry.PartnerId, ct);
    }

    static string? Note(string? s)
    {
        // Semicolons become commas, so a note or reason cannot break the key=value layout of audit
        // details.
        var t = (s ?? "").Trim().Replace(';', ',');
        // Empty or whitespace-only input becomes null. Longer text is cut to its first 300
        // characters.
        return t.Length == 0 ? null : t.Length <= 300 ? t : t[..300];
    }

    /// <summary>
    /// Formats minor units as euros with a comma separator. Example: 12345 gives "123,45" and −50
    /// gives "-0,50".
    /// </summary>
    public static string Euro(long minor) => ((decimal)minor / 100).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// The entity is always the partner, and the partner's name is stored at the front of the
    /// details with semicolons replaced.
    /// </summary>
    static AuditLog Audit(string action, Partner p, string details, Guid? operatorId, DateTimeOffset now) => new()
    {
        Action = action,
        EntityType = "Partner",
        EntityId = p.Id.ToString(),
        Details = "klienti=" + p.Name.Replace(';', ',') + ";" + details,
        OperatorId = operatorId,
        At = now,
    };

    /// <summary>
    /// This is the single balance formula used by the sale check, returns and payments: the signed
    /// sum of all the partner's entries.
    /// </summary>
    public Task<long> BalanceAsync(Guid partnerId, CancellationToken ct = default) =>
        _db.Set<DebtEntry>().Where(e => e.PartnerId == partnerId).SumAsync(e => e.AmountMinor, ct);
}
