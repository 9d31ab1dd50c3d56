using Microsoft.EntityFrameworkCore;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Documents;

// The account's article codes behind the item lines that carry an article id:
// the invoice DTO holds ids for its item lines, not the codes the document
// shows, so this does the one lookup. A line whose article was deleted (or a
// free-text line with no article at all) renders with no code.
public static class DocumentCodes
{
    public static async Task<IReadOnlyDictionary<Guid, string>> ForAsync(
        TelradorDbContext db, SalesInvoiceDto x, CancellationToken ct)
    {
        // Distinct keeps the IN list short when many lines share one article.
        var ids = x.Lines.Where(l => l.ArticleId is not null)
            .Select(l => l.ArticleId!.Value)
            .Distinct()
            .ToList();
        // Skips the database round trip for invoices with only free-text lines.
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        return await db.Articles.AsNoTracking()
            .Where(a => ids.Contains(a.Id) && a.Code != null)
            .ToDictionaryAsync(a => a.Id, a => a.Code!, ct);
    }
}
