using Microsoft.EntityFrameworkCore;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Documents;

// Which saved layout a document uses: the operator's per-issue pick when given
// (it must be a live template of that kind), otherwise the buyer's standing
// choice, otherwise the account's own default layout for the kind.
public static class DocumentTemplateChoice
{
    public static async Task<Guid?> ForAsync(
        TelradorDbContext db, string kind, Guid? chosen, Guid? buyers, CancellationToken ct)
    {
        var live = db.Set<DocumentTemplate>().AsNoTracking()
            .Where(t => t.Kind == kind && !t.IsArchived);
        // An explicit pick that is archived or of another kind is an error, not a silent fallback.
        if (chosen is { } id)
            return await live.AnyAsync(t => t.Id == id, ct)
                ? id
                : throw new ArgumentException("Shablloni i zgjedhur nuk u gjet.");
        // A buyer's standing template that was archived since it was set is skipped quietly.
        if (buyers is { } b && await live.AnyAsync(t => t.Id == b, ct)) return b;
        // Null when the kind has no default; if several are flagged, whichever the database
        // returns first wins.
        return await live.Where(t => t.IsDefault).Select(t => (Guid?)t.Id)
            .FirstOrDefaultAsync(ct);
    }
}

public sealed record PartnerTemplateRequest(Guid? TemplateId);
