using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using TelvoBex.Domain.Entities;
using TelvoBex.Endpoints.Security;
using TelvoBex.Features.Modules;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Stock;

/// <summary>
/// Kur operatori vendos, në formën e artikullit, se ai i merr njësitë e veta nga stoku i një tjetri — psh.
/// <c>Pako uji</c> = 12 × <c>Uj mineral</c> — shitja e çdo pake zbret 12 njësi nga stoku i ujit. Stoku i pakos
/// nuk ndiqet më vetë (<c>TracksStock=false</c>); kur hiqet lidhja, ndjekja kthehet.
/// </summary>
public sealed class ArticleStockLink
{
    /// <summary>
    /// Primary key of the link: one article draws from at most one stock source, because the table
    /// is keyed on this column.
    /// </summary>
    public Guid ArticleId { get; set; }
    public Guid StockArticleId { get; set; }
    /// <summary>
    /// Only "pack" or "part" is ever stored by SetAsync. Any value other than "pack" is converted
    /// as "part".
    /// </summary>
    public string Kind { get; set; } = "part";
    /// <summary>
    /// SetAsync keeps this between 2 and 1000, so the divisions in the conversions below never
    /// divide by zero.
    /// </summary>
    public int Units { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Sasia e artikullit (milinjësi) → sasia mbi stokun nga i cili merret.</summary>
    public long ToStockMilli(long milli) => Kind == "pack"
        ? milli * Units
        : (long)Math.Round((decimal)milli / Units, MidpointRounding.AwayFromZero);

    /// <summary>Kostoja e artikullit → kostoja për njësi të stokut nga i cili merret.</summary>
    public long ToStockCost(long cost) => Kind == "pack"
        ? (long)Math.Round((decimal)cost / Units, MidpointRounding.AwayFromZero)
        : cost * Units;
}

public sealed class ArticleStockLinkConfiguration : IEntityTypeConfiguration<ArticleStockLink>
{
    public void Configure(EntityTypeBuilder<ArticleStockLink> e)
    {
        e.ToTable("ArticleStockLinks");
        e.HasKey(x => x.ArticleId);                 // një artikull, një burim
        e.Property(x => x.Kind).HasMaxLength(8);
        e.HasIndex(x => x.StockArticleId);          // «sa artikuj e marrin stokun nga ky»
    }
}

/// <summary>
/// Tabela shtohet te instalimet ekzistuese pa migracion. Me <c>IF NOT EXISTS</c>, ekzekutohet në çdo nisje.
/// </summary>
public static class StockLinksSchema
{
    /// <summary>
    /// Running this twice is harmless, because both statements use IF NOT EXISTS. Column names and
    /// types must match the EF configuration above.
    /// </summary>
    public static async Task EnsureAsync(TelradorDbContext db, CancellationToken ct = default)
    {
        await db.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "ArticleStockLinks" (
                "ArticleId" TEXT NOT NULL CONSTRAINT "PK_ArticleStockLinks" PRIMARY KEY,
                "StockArticleId" TEXT NOT NULL,
                "Kind" TEXT NOT NULL,
                "Units" INTEGER NOT NULL,
                "UpdatedAt" TEXT NOT NULL
            )
            """, ct);
        await db.Database.ExecuteSqlRawAsync("""
            CREATE INDEX IF NOT EXISTS "IX_ArticleStockLinks_StockArticleId" ON "ArticleStockLinks" ("StockArticleId")
            """, ct);
    }
}

public sealed record StockLinkDto(Guid ArticleId, Guid StockArticleId, string Kind, int Units);

public sealed record SetStockLinkRequest(Guid? StockArticleId, string? Kind, int? Units);

/// <summary>
/// Valida dhe ruan lidhjen, dhe e zbaton menjëherë mbi stokun: artikulli që merr stokun nga një tjetër nuk
/// ndjek më stok të vetin (<c>TracksStock=false</c>); kur hiqet lidhja, ndjekja kthehet.
/// </summary>
public sealed class StockLinkService(TelradorDbContext db, ITelradorClock clock)
{
    public const string AuditAction = "Stock.Link";

    public async Task<IReadOnlyList<StockLinkDto>> ListAsync(CancellationToken ct = default)
        => await db.Set<ArticleStockLink>().AsNoTracking()
            .Select(x => new StockLinkDto(x.ArticleId, x.StockArticleId, x.Kind, x.Units))
            .ToListAsync(ct);

    /// <param name="r">Pa <c>StockArticleId</c> → hiqet lidhja.</param>
    public async Task<StockLinkDto?> SetAsync(Guid articleId, SetStockLinkRequest r, Guid? operatorId, CancellationToken ct = default)
    {
        // The article is read untracked. Its own stock row is changed through SetOwnStockAsync,
        // not through this entity.
        var article = await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == articleId, ct);
        if (article is null) return null;

        var links = db.Set<ArticleStockLink>();
        var row = await links.FirstOrDefaultAsync(x => x.ArticleId == articleId, ct);
        var now = clock.UtcNow;

        // A request with no target means unlink. It returns null both when a link was removed and
        // when there was nothing to remove.
        if (r.StockArticleId is not Guid target)
        {
            // Pa lidhje për të hequr: pa gjë për bërë, pa auditim.
            if (row is null) return null;
            links.Remove(row);
            // Restores the article's own stock tracking in the same save that removes the link, so
            // the two never disagree.
            await SetOwnStockAsync(db, articleId, own: true, now, ct);
            db.AuditLogs.Add(Audit(article, "pa lidhje", operatorId, now));
            await db.SaveChangesAsync(ct);
            return null;
        }

        var kind = r.Kind switch
        {
            "pack" => "pack",
            "part" => "part",
            _ => throw new ArgumentException("Zgjidhni: pjesë e artikullit ose paketë me artikullin.")
        };
        // Nën dy njësi lidhja s'ka kuptim.
        if (r.Units is not int units || units < 2 || units > 1000) throw new ArgumentException("Sa copë: nga 2 deri në 1000.");

        if (target == articleId) throw new ArgumentException("Artikulli nuk mund ta marrë stokun nga vetvetja.");

        var other = await db.Articles.AsNoTracking().FirstOrDefaultAsync(a => a.Id == target, ct)
            ?? throw new ArgumentException("Artikulli me stok nuk u gjet.");
        // Zinxhir: artikulli që merr stok nuk mund të japë.
        if (await links.AnyAsync(x => x.ArticleId == target, ct))
            throw new ArgumentException($"«{other.Name}» e merr vetë stokun nga një artikull tjetër: zgjidhni atë.");
        // …dhe artikulli që jep stok nuk mund ta marrë nga një tjetër.
        if (await links.AnyAsync(x => x.StockArticleId == articleId, ct))
            throw new ArgumentException("Artikuj të tjerë e marrin stokun nga ky, prandaj ky nuk mund ta marrë nga një tjetër.");
        // Artikulli me recetë nuk formon stok të vet.
        if (await db.Set<ArticleRecipeLine>().AnyAsync(x => x.ArticleId == articleId, ct))
            throw new ArgumentException("Ky artikull bëhet me recetë: hiqeni recetën para lidhjes.");

        // Tracking is switched off only when the link is first created. A retarget keeps the flag,
        // since it is already off.
        if (row is null)
        {
            row = new ArticleStockLink { ArticleId = articleId };
            links.Add(row);
            await SetOwnStockAsync(db, articleId, own: false, now, ct);
        }
        // An audit entry is written only when a field really changes. Resubmitting the same link
        // just updates UpdatedAt.
        if (row.StockArticleId != target || row.Kind != kind || row.Units != units)
            db.AuditLogs.Add(Audit(article, $"{(kind == "pack" ? "paketë me" : "pjesë e")} {units} × {Clean(other.Name)}", operatorId, now));

        row.StockArticleId = target;
        row.Kind = kind;
        row.Units = units;
        row.UpdatedAt = now;

        // One SaveChanges call commits the link row, the stock flag change and the audit entry
        // together.
        await db.SaveChangesAsync(ct);
        return new StockLinkDto(articleId, target, kind, units);
    }

    /// <summary>Ndez ose fik ndjekjen e stokut të vetë artikullit.</summary>
    public static async Task SetOwnStockAsync(TelradorDbContext db, Guid articleId, bool own, DateTimeOffset now, CancellationToken ct)
    {
        // Makes sure stock items exist before they are looked up. Without this, a new article
        // could have no item whose flag can be toggled.
        await StockService.EnsureItemsAsync(db, now, ct);
        var items = await db.StockItems.Where(i => i.ArticleId == articleId).ToListAsync(ct);
        // Takes the first kept item from Keepers. If there is none, the flag is left as it is,
        // with no error.
        var stock = StockService.Keepers(items).Values.FirstOrDefault();
        if (stock is not null && stock.TracksStock != own)
        {
            stock.TracksStock = own;
            stock.UpdatedAt = now;
        }
    }

    private static AuditLog Audit(Article a, string what, Guid? operatorId, DateTimeOffset now) => new()
    {
        Action = AuditAction,
        EntityType = nameof(Article),
        EntityId = a.Id.ToString(),
        Details = $"emri={Clean(a.Name)};stoku={what}",
        OperatorId = operatorId,
        At = now
    };

    /// <summary>
    /// Semicolons separate the key=value pairs in Details, so they are replaced inside names to
    /// keep the pairs parseable.
    /// </summary>
    private static string Clean(string s) => s.Replace(';', ',');

    public static Task<Dictionary<Guid, ArticleStockLink>> MapAsync(TelradorDbContext db, CancellationToken ct = default)
        => db.Set<ArticleStockLink>().AsNoTracking().ToDictionaryAsync(x => x.ArticleId, ct);
}

public static class StockLinkEndpoints
{
    public static IEndpointRouteBuilder MapStockLinkEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/stock/links").WithTags("Stock").RequireModule("stock");

        group.MapGet("", async (StockLinkService links, CancellationToken ct) =>
            Results.Ok(await links.ListAsync(ct)))
            .WithName("StockLinks").RequireOperator();

        group.MapPut("/{articleId:guid}", async (Guid articleId, SetStockLinkRequest body, HttpContext http, StockLinkService links, CancellationToken ct) =>
        {
            try
            {
                var dto = await links.SetAsync(articleId, body, EndpointAccess.CurrentSession(http)?.Operator.Id, ct);
                // Null with a target means the article was not found, so the response is 404. Null
                // on unlink is a normal 200 with an empty body.
                return dto is null && body.StockArticleId is not null ? Results.NotFound() : Results.Ok(dto);
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        })
            .WithName("SetStockLink").RequireScreen("articles");

        return app;
    }
}
