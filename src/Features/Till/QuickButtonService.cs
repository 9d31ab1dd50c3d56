/*
 * Stores the till's quick buttons as QuickButton rows, each holding an article id and a position,
 * and reads them back in position order. GetAsync drops buttons whose article is inactive.
 * SetAsync validates a new list, replaces all rows in a single save with an audit entry, and
 * returns the result through GetAsync.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Till;

/// <summary>
/// Konfigurimi global i butonave të shpejtë të arkës — deri në 16 artikuj (në rend),
/// të ruajtur në databazë.
/// </summary>
public sealed class QuickButtonService
{
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    public const int Max = 16;
    public const string ChangedAction = "Till.QuickButtonsChanged";

    public QuickButtonService(TelradorDbContext db, ITelradorClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>ID-të e artikullave sipas rendit; artikujt jo-aktivë bien mënjanë.</summary>
    public async Task<IReadOnlyList<Guid>> GetAsync(CancellationToken ct = default)
    {
        // Both queries load into memory and the filter runs there; for buttons A, B, C with B
        // inactive, the result is A, C in position order.
        List<QuickButton> buttons = await _db.Set<QuickButton>().AsNoTracking().OrderBy(b => b.Position).ToListAsync(ct);
        List<Guid> active = await _db.Articles.AsNoTracking().Where(a => a.IsActive).Select(a => a.Id).ToListAsync(ct);
        HashSet<Guid> activeSet = active.ToHashSet();
        return buttons.Where(b => activeSet.Contains(b.ArticleId)).Select(b => b.ArticleId).ToList();
    }

    public async Task<IReadOnlyList<Guid>> SetAsync(IReadOnlyList<Guid> articleIds, Guid? operatorId, CancellationToken ct = default)
    {
        // A null list counts as empty, and Distinct keeps first occurrences, so A, B, A becomes A,
        // B before the Max check.
        List<Guid> ids = (articleIds ?? []).Distinct().ToList();
        if (ids.Count > Max)
        {
            throw new ArgumentException($"Deri në {Max} butona.");
        }

        List<Guid> found = await _db.Articles.AsNoTracking().Where(a => ids.Contains(a.Id)).Select(a => a.Id).ToListAsync(ct);
        // Because the ids are distinct, a shorter found list means some id matched no article;
        // inactive articles still pass this check.
        if (found.Count != ids.Count)
        {
            throw new ArgumentException("Një artikull nuk u gjet.");
        }

        IReadOnlyList<Guid> current = await GetAsync(ct);
        // When the list already matches the active buttons, nothing is written and no audit entry
        // is added.
        if (current.SequenceEqual(ids))
        {
            return current;
        }

        DbSet<QuickButton> set = _db.Set<QuickButton>();
        List<QuickButton> existing = await _db.Set<QuickButton>().ToListAsync(ct);
        // Rows are removed and rewritten with positions 0 to n-1 rather than updated in place, so
        // an empty list clears every button.
        set.RemoveRange(existing);
        for (int i = 0; i < ids.Count; i++)
        {
            _db.Add(new QuickButton { ArticleId = ids[i], Position = i });
        }

        _db.AuditLogs.Add(new AuditLog
        {
            Action = ChangedAction,
            EntityType = "Till",
            OperatorId = operatorId,
            At = _clock.UtcNow,
            Details = $"{ids.Count} butona",
        });
        await _db.SaveChangesAsync(ct);
        // Reading back through GetAsync leaves any inactive articles that were just saved out of
        // the returned list.
        return await GetAsync(ct);
    }
}
