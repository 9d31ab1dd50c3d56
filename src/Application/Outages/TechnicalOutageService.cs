using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TelvoBex.Atk;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Outages;

/// <summary>
/// Tracks ATK connectivity outages.
///
/// Policy:
///  - An outage begins at the first ATK-unreachable report and lasts until the next
///    restoration report.
///  - While staff have forced offline mode, restoration reports do not close the outage.
///  - Coupons are linked to an outage through the
///    <c>TechnicalOutage.CouponNumberAtStart..End</c> number range (see <see cref="TechnicalOutage"/>).
/// </summary>
public sealed class TechnicalOutageService : ITechnicalOutageService
{
    public const string KindInternet = "Internet";
    public const string KindForced = "Forced";

    // Guards the read-modify-write of the single open-outage row. EF Core disallows parallel
    // reads on one DbContext, and forced-offline flips can race the watchdog.
    private static readonly SemaphoreSlim Mutex = new(1, 1);
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    private readonly AtkRuntimeState _runtime;
    private readonly ILogger<TechnicalOutageService> _logger;

    public TechnicalOutageService(
        TelradorDbContext db,
        ITelradorClock clock,
        AtkRuntimeState runtime,
        ILogger<TechnicalOutageService> logger)
    {
        _db = db;
        _clock = clock;
        _runtime = runtime;
        _logger = logger;
    }

    // How long before an outage starts an offline coupon at the outage's starting number may
    // have been issued and still be counted as part of that outage.
    private const long FirstSendSeconds = 120;

    /// <inheritdoc />
    public async Task NoteUnreachableAsync(string reason, string kind, CancellationToken ct = default)
    {
        await Mutex.WaitAsync(ct);
        try
        {
            await NoteUnreachableCoreAsync(reason, kind, ct);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so outage tracking never fails the caller.
            // Cancellation while waiting for the lock happens before the try and still throws.
            _logger.LogWarning(ex, "Technical outage start was not recorded.");
        }
        finally
        {
            Mutex.Release();
        }
    }

    /// <inheritdoc />
    public async Task NoteRestoredAsync(CancellationToken ct = default)
    {
        // The forced-offline check runs before the lock, so a restoration report returns without
        // touching the database, and the open outage stays open until a report arrives with forced
        // mode off.
        if (_runtime.ForceOffline)
        {
            return; // staff-selected offline mode stays in effect — no restoration
        }

        await Mutex.WaitAsync(ct);
        try
        {
            await NoteRestoredCoreAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Technical outage end was not recorded.");
        }
        finally
        {
            Mutex.Release();
        }
    }

    /// <inheritdoc />
    public async Task<TechnicalOutageDto?> GetOpenAsync(CancellationToken ct = default)
    {
        var open = await OpenAsync(ct);
        if (open is null)
        {
            return null;
        }

        // The open outage's count has no upper bound, because every coupon since the start belongs
        // to it until restoration.
        var issued = await _db.Coupons.CountAsync(x => x.IssuedAtUnix >= open.StartedAtUnix, ct);
        return ToDto(open, issued);
    }

    /// <inheritdoc />
    public async Task<TechnicalOutageListDto> ListAsync(CancellationToken ct = default)
    {
        // Snapshot first: EF Core disallows two parallel queries on one DbContext, and the
        // per-row coupon counts below must not overlap this read.
        var rows = await _db.TechnicalOutages.AsNoTracking().ToListAsync(ct);
        var openRow = rows
            .Where(x => !x.EndedAtUnix.HasValue)
            .OrderBy(x => x.StartedAtUnix)
            .FirstOrDefault();
        var openIssued = 0;
        if (openRow is not null)
        {
            openIssued = await _db.Coupons.CountAsync(x => x.IssuedAtUnix >= openRow.StartedAtUnix, ct);
        }

        // The open outage's "issued" count is dynamic (coupon numbers advance while it lasts),
        // so the authoritative figure is the live count computed above, not the stored column.
        var all = rows
            .OrderByDescending(x => x.StartedAtUnix)
            .ThenByDescending(x => x.Id)
            .Select(x => ToDto(x, x.EndedAtUnix is null ? openIssued : null))
            .ToList();

        // At most one DTO is marked open, because only rows with no end are open, and the list
        // takes the first of them in newest-first order.
        var current = all.FirstOrDefault(x => x.Open);
        return new TechnicalOutageListDto(current, all);
    }

    private async Task NoteUnreachableCoreAsync(string? reason, string kind, CancellationToken ct)
    {
        // Only one outage is open at a time. Repeated unreachable reports are ignored, so the
        // first report's time, kind and reason are the ones kept.
        if (await OpenAsync(ct) is not null)
        {
            return;
        }

        var now = _clock.UtcNow;
        // The reason is trimmed and cut to at most 500 characters. A null reason falls back to the
        // fixed text.
        var truncated = Truncate(reason, 500) ?? "ATK i paarritshëm";
        // Kind matching ignores case. Any value other than Forced, including null, is stored as
        // Internet.
        var normalizedKind = string.Equals(kind, TechnicalOutageService.KindForced, StringComparison.OrdinalIgnoreCase)
            ? TechnicalOutageService.KindForced
            : TechnicalOutageService.KindInternet;
        // The start number is the highest coupon number existing when the outage is noticed, or 0
        // when there are no coupons.
        var lastCoupon = await LastCouponNumberAsync(ct);
        var row = new TechnicalOutage
        {
            StartedAt = now,
            StartedAtUnix = _clock.ToUnixSeconds(now),
            Kind = normalizedKind,
            Reason = truncated,
            CouponNumberAtStart = lastCoupon,
        };
        _db.TechnicalOutages.Add(row);
        _db.AuditLogs.Add(new AuditLog
        {
            Action = "Outage.Start",
            EntityType = "TechnicalOutage",
            EntityId = row.Id.ToString(),
            Details = $"{normalizedKind}|n={lastCoupon}|{truncated}",
            At = now,
        });

        await _db.SaveChangesAsync(ct);
        _logger.LogWarning(
            "Technical outage started ({Kind}) at coupon {CouponNumber}: {Reason}",
            normalizedKind,
            lastCoupon,
            truncated);
    }

    private async Task NoteRestoredCoreAsync(CancellationToken ct)
    {
        var open = await OpenAsync(ct);
        if (open is null)
        {
            return;
        }

        var now = _clock.UtcNow;
        var endUnix = _clock.ToUnixSeconds(now);
        var lastCoupon = await LastCouponNumberAsync(ct);

        // Both ends of the window are inclusive. A coupon issued in the same second as the end
        // counts toward this outage.
        var issuedInWindow = await _db.Coupons.CountAsync(
            x => x.IssuedAtUnix >= open.StartedAtUnix && x.IssuedAtUnix <= endUnix,
            ct);

        // The coupon at the outage's starting number may itself have failed to reach the ATK
        // shortly before the outage was noticed. If it is offline, was issued within
        // FirstSendSeconds of the start and no earlier closed outage already covers it,
        // the window is moved down so that it includes that coupon.
        var firstIssuedUnix = await _db.Coupons
            .AsNoTracking()
            .Where(x => x.IsOffline && x.CouponNumber == (ulong)open.CouponNumberAtStart)
            .Select(x => (long?)x.IssuedAtUnix)
            .FirstOrDefaultAsync(ct);
        // An earlier closed outage whose end number reaches this outage's start already counts the
        // starting coupon, so the window is not moved a second time.
        var coveredByEarlier = await _db.TechnicalOutages.AnyAsync(
            x => x.Id != open.Id
                && x.EndedAtUnix != null
                && x.CouponNumberAtEnd >= open.CouponNumberAtStart,
            ct);
        // This applies only when the coupon is at most FirstSendSeconds before the start. A coupon
        // issued at 880 against a start at 1000 is 120 seconds early and is included; one issued
        // at 879 is not. A coupon issued after the start gives a negative difference and also
        // passes.
        if (firstIssuedUnix.HasValue
            && !coveredByEarlier
            && open.StartedAtUnix - firstIssuedUnix.Value <= FirstSendSeconds)
        {
            // A coupon issued before the outage began was not part of the time-based count.
            if (firstIssuedUnix.Value < open.StartedAtUnix)
            {
                // The time-based count only covers coupons from StartedAtUnix onward, so a coupon
                // issued before that is added here once.
                issuedInWindow++;
            }

            var numbers = await _db.Coupons
                .AsNoTracking()
                .Select(x => (long)x.CouponNumber)
                .ToListAsync(ct);
            // This moves the start down to the highest existing coupon number below the current
            // start. For example, with numbers 10, 11 and 12 and a start of 12, the new start is
            // 11. If no lower number exists, the start becomes 0.
            open.CouponNumberAtStart = numbers
                .Where(x => x < open.CouponNumberAtStart)
                .DefaultIfEmpty(0)
                .Max();
        }

        open.EndedAt = now;
        open.EndedAtUnix = endUnix;
        open.CouponNumberAtEnd = lastCoupon;
        open.CouponsIssuedDuring = issuedInWindow;

        _db.AuditLogs.Add(new AuditLog
        {
            Action = "Outage.End",
            EntityType = "TechnicalOutage",
            EntityId = open.Id.ToString(),
            Details = $"{open.Kind}|n={open.CouponNumberAtStart}→{lastCoupon}|issued={issuedInWindow}",
            At = now,
        });

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation(
            "Technical outage ended ({Kind}): coupons {Start}→{End}, issued during {Issued}.",
            open.Kind,
            open.CouponNumberAtStart,
            lastCoupon,
            issuedInWindow);
    }

    private async Task<TechnicalOutage?> OpenAsync(CancellationToken ct)
    {
        var open = await _db.TechnicalOutages
            .Where(x => x.EndedAtUnix == null)
            .ToListAsync(ct);

        // If several open rows exist, the oldest one is treated as the open outage, both for new
        // reports and for closing.
        return open.OrderBy(x => x.StartedAtUnix).FirstOrDefault();
    }

    private async Task<long> LastCouponNumberAsync(CancellationToken ct)
    {
        var numbers = await _db.Coupons
            .AsNoTracking()
            .Select(x => (long)x.CouponNumber)
            .ToListAsync(ct);

        // With no coupons the result is 0, the same value the start-number adjustment uses when
        // nothing lower exists.
        return numbers.Count == 0 ? 0 : numbers.Max();
    }

    private TechnicalOutageDto ToDto(TechnicalOutage row, int? issuedOverride = null)
    {
        var open = row.EndedAtUnix is null;
        // An open outage is measured up to the current clock time. A negative span is clamped to 0
        // before the cast to int.
        var durationSeconds = (int)Math.Max(
            0,
            ((row.EndedAt ?? _clock.UtcNow) - row.StartedAt).TotalSeconds);
        var issued = issuedOverride ?? row.CouponsIssuedDuring;

        return new TechnicalOutageDto(
            row.Id,
            row.Kind,
            row.Reason,
            _clock.FormatLocal(row.StartedAt),
            row.EndedAt is null ? null : _clock.FormatLocal(row.EndedAt.Value),
            open,
            row.CouponNumberAtStart,
            row.CouponNumberAtEnd,
            issued,
            durationSeconds);
    }

    private static string? Truncate(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
