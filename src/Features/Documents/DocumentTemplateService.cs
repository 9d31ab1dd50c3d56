/*
 * Handles the printable document templates for each document kind, with each template's layout
 * stored as JSON. The list and get methods read only non-archived rows, without tracking. Create
 * and update check the kind and name, keep names unique per kind ignoring case, and keep at most
 * one default per kind through MakeDefaultAsync. Every change adds an audit row and saves once.
 * LayoutForAsync picks the layout used to generate a document, and SetPartnerTemplateAsync links a
 * buyer to one sales-invoice template.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Documents;

/// <summary>
/// Shabllonet e dokumenteve të printueshme (fatura e shitjes, porosia për blerje…): pamja për çdo lloj dokumenti,
/// me një shabllon kryesor për llojin. Çdo ndryshim auditohet.
/// </summary>
public sealed class DocumentTemplateService(TelradorDbContext db, ITelradorClock clock)
{
    /// <summary>
    /// The cap counts only non-archived templates of one kind and is checked only in CreateAsync,
    /// so archiving a template frees a slot.
    /// </summary>
    public const int MaxPerKind = 30;
    public const string AuditAction = "Documents.Template";
    public const string PartnerAuditAction = "Documents.PartnerTemplate";

    /// <summary>Shabllonet e një lloji (aktivet), kryesori i pari.</summary>
    public async Task<IReadOnlyList<DocumentTemplateDto>> ListAsync(string? kind, CancellationToken ct = default)
    {
        IQueryable<DocumentTemplate> q = db.Set<DocumentTemplate>().AsNoTracking().Where(t => !t.IsArchived);
        if (!string.IsNullOrWhiteSpace(kind)) q = q.Where(t => t.Kind == kind);
        // Sorting happens in memory after the query so a culture-aware, case-insensitive comparer
        // can be used. Sorting IsDefault descending puts the default template first.
        return (await q.ToListAsync(ct)).OrderByDescending(t => t.IsDefault).ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).Select(Dto).ToList();
    }

    public async Task<DocumentTemplateDto?> GetAsync(Guid id, CancellationToken ct = default)
    {
        DocumentTemplate? t = await db.Set<DocumentTemplate>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && !x.IsArchived, ct);
        return t is null ? null : Dto(t);
    }

    public async Task<DocumentTemplateDto> CreateAsync(SaveDocumentTemplateRequest r, Guid? operatorId, CancellationToken ct = default, bool designer = true)
    {
        // Kind rejects unknown kinds, and Name trims the name and cuts it to 80 characters. Both
        // throw ArgumentException before any database work.
        string kind = Kind(r.Kind), name = Name(r.Name);
        // With 30 active templates of a kind, the count is 30 >= MaxPerKind, so creating a 31st
        // throws.
        if (await db.Set<DocumentTemplate>().CountAsync(t => t.Kind == kind && !t.IsArchived, ct) >= MaxPerKind)
            throw new ArgumentException($"Deri në {MaxPerKind} shabllone për një lloj dokumenti.");
        await EnsureUniqueAsync(kind, name, null, ct);
        // This database query can't see the template that is not yet saved, so first is true only
        // when the kind has no active templates.
        bool first = !await db.Set<DocumentTemplate>().AnyAsync(x => x.Kind == kind && !x.IsArchived, ct);
        // With designer false, the normalized layout goes through DesignFrom with no base layout.
        // UpdateAsync passes the stored layout as the base instead.
        DocumentTemplate t = new()
        {
            Kind = kind, Name = name,
            LayoutJson = (designer ? DocumentLayout.Normalize(r.Layout) : DocumentLayout.Normalize(r.Layout).DesignFrom(null)).ToJson(),
            CreatedAt = clock.UtcNow, UpdatedAt = clock.UtcNow,
        };
        db.Set<DocumentTemplate>().Add(t);
        // MakeDefaultAsync only changes tracked entities, so the new template and the cleared
        // defaults are all committed by the single SaveChangesAsync below.
        if (first || r.IsDefault == true)
            await MakeDefaultAsync(t, ct); // i pari i llojit bëhet automatikisht kryesor
        // The audit row is added before saving, so the template change and its audit entry are
        // written in the same SaveChangesAsync call.
        db.AuditLogs.Add(Audit(t, "krijuar", operatorId));
        await db.SaveChangesAsync(ct);
        return Dto(t);
    }

    public async Task<DocumentTemplateDto?> UpdateAsync(Guid id, SaveDocumentTemplateRequest r, Guid? operatorId, CancellationToken ct = default, bool designer = true)
    {
        // This query is tracked, unlike in GetAsync, so the property changes below are persisted
        // by SaveChangesAsync.
        DocumentTemplate? t = await db.Set<DocumentTemplate>().FirstOrDefaultAsync(x => x.Id == id && !x.IsArchived, ct);
        if (t is null) return null;
        // A null Name keeps the current name. The template's own id is left out of the uniqueness
        // check, so changing only the letter case of its own name passes.
        if (r.Name is not null) { string name = Name(r.Name); await EnsureUniqueAsync(t.Kind, name, t.Id, ct); t.Name = name; }
        if (r.Layout is not null)
        {
            DocumentLayout layout = DocumentLayout.Normalize(r.Layout);
            // With designer false, the incoming layout is combined through DesignFrom with the
            // layout already stored, not taken as it is.
            t.LayoutJson = (designer ? layout : layout.DesignFrom(DocumentLayout.FromJson(t.LayoutJson))).ToJson();
        }
        // IsDefault false or null never clears an existing default. Only archiving unsets it.
        if (r.IsDefault == true && !t.IsDefault) await MakeDefaultAsync(t, ct);
        // UpdatedAt and an audit row are written even when the request changes nothing.
        t.UpdatedAt = clock.UtcNow;
        db.AuditLogs.Add(Audit(t, "ndryshuar", operatorId));
        await db.SaveChangesAsync(ct);
        return Dto(t);
    }

    /// <summary>Arkivim (jo fshirje). Shablloni kryesor nuk hiqet sa ka të tjerë të llojit; bëje tjetrin kryesor më parë.</summary>
    public async Task<bool> ArchiveAsync(Guid id, Guid? operatorId, CancellationToken ct = default)
    {
        DocumentTemplate? t = await db.Set<DocumentTemplate>().FirstOrDefaultAsync(x => x.Id == id && !x.IsArchived, ct);
        if (t is null) return false;
        // A default template that has active siblings can't be archived. A default that is the
        // only template of its kind can be archived, which leaves the kind with no default.
        // LayoutForAsync then falls back to DocumentLayout.Standard.
        if (t.IsDefault && await db.Set<DocumentTemplate>().AnyAsync(x => x.Kind == t.Kind && !x.IsArchived && x.Id != t.Id, ct))
            throw new ArgumentException("Ky është shablloni kryesor: bëni një tjetër kryesor para se ta hiqni.");

        t.IsArchived = true;
        t.IsDefault = false;
        t.UpdatedAt = clock.UtcNow;
        db.AuditLogs.Add(Audit(t, "hequr", operatorId));
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Pamja për gjenerim: sipas shabllonit të kërkuar nëse ka, përndryshe kryesorin e llojit, përndryshe standardin.</summary>
    public async Task<DocumentLayout> LayoutForAsync(string kind, Guid? templateId, CancellationToken ct = default)
    {
        IQueryable<DocumentTemplate> q = db.Set<DocumentTemplate>().AsNoTracking();
        // The requested template must match both id and kind. An unknown id or a different kind
        // falls through to the kind's default.
        DocumentTemplate? t = templateId is { } id ? await q.FirstOrDefaultAsync(x => x.Id == id && x.Kind == kind, ct) : null;
        t ??= await q.FirstOrDefaultAsync(x => x.Kind == kind && x.IsDefault && !x.IsArchived, ct);
        return t is null ? DocumentLayout.Standard : DocumentLayout.FromJson(t.LayoutJson);
    }

    /// <summary>Shablloni i faturës për blerësin. Pa shabllon përdoret kryesori.</summary>
    public async Task<bool> SetPartnerTemplateAsync(Guid partnerId, Guid? templateId, Guid? operatorId, CancellationToken ct = default)
    {
        Partners.Partner? partner = await db.Partners.FirstOrDefaultAsync(p => p.Id == partnerId, ct);
        if (partner is null) return false;
        string? name = null;
        // Only non-archived sales-invoice templates are accepted. A null templateId means the
        // partner uses the default template.
        if (templateId is { } id) // vetëm shabllone të faturës së shitjes
            name = await db.Set<DocumentTemplate>().AsNoTracking().Where(t => t.Id == id && t.Kind == "sales-invoice" && !t.IsArchived).Select(t => t.Name).FirstOrDefaultAsync(ct)
                   ?? throw new ArgumentException("Shablloni nuk u gjet.");
        // This check comes after validation, so an invalid templateId still throws even when it
        // equals the current value.
        if (partner.InvoiceTemplateId == templateId) return true;   // pa ndryshim: pa auditim të zbrazët
        partner.InvoiceTemplateId = templateId;
        partner.UpdatedAt = clock.UtcNow;
        // Semicolons in names become commas because Details is a list of key=value pairs separated
        // by semicolons. A null name is logged as the default label.
        db.AuditLogs.Add(new AuditLog { Action = PartnerAuditAction, EntityType = "Partner", EntityId = partner.Id.ToString(), OperatorId = operatorId, At = clock.UtcNow, Details = $"partneri={partner.Name.Replace(';', ',')};shablloni={(name ?? "kryesori").Replace(';', ',')}" });
        await db.SaveChangesAsync(ct);
        return true;
    }

    private async Task MakeDefaultAsync(DocumentTemplate t, CancellationToken ct)
    {
        // Rows are loaded tracked. Nothing is saved here; the caller's SaveChangesAsync commits
        // the cleared flags together with the new default.
        foreach (DocumentTemplate other in await db.Set<DocumentTemplate>().Where(x => x.Kind == t.Kind && x.IsDefault && x.Id != t.Id).ToListAsync(ct))
            other.IsDefault = false;
        t.IsDefault = true;
    }

    private async Task EnsureUniqueAsync(string kind, string name, Guid? self, CancellationToken ct)
    {
        // Names are compared in memory because the culture-aware, case-insensitive comparison is
        // done in C#. A null self, as in creation, checks against all active names of the kind.
        List<string> names = await db.Set<DocumentTemplate>().AsNoTracking()
            .Where(t => t.Kind == kind && !t.IsArchived && (self == null || t.Id != self)).Select(t => t.Name).ToListAsync(ct);
        if (names.Any(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new ArgumentException("Një shabllon me këtë emër ekziston.");
    }

    private static string Kind(string kind)
    {
        // A null kind becomes an empty string, which fails the membership check and throws.
        string k = kind?.Trim() ?? "";
        if (!DocumentKinds.All.Contains(k)) throw new ArgumentException("Lloji i dokumentit nuk njihet.");
        return k;
    }

    private static string Name(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Jepini shabllonit një emër.");
        // "  Fatura  " becomes "Fatura". A 100-character name is trimmed and then cut to its first
        // 80 characters.
        return name.Trim().Length > 80 ? name.Trim()[..80] : name.Trim();
    }

    /// <summary>
    /// Details records the action, kind, name, default flag and full layout JSON, with semicolons
    /// escaped as commas to keep the field separators intact.
    /// </summary>
    private AuditLog Audit(DocumentTemplate t, string what, Guid? operatorId)
        => new()
        {
            Action = AuditAction, EntityType = "DocumentTemplate", EntityId = t.Id.ToString(), OperatorId = operatorId, At = clock.UtcNow,
            Details = $"{what};lloji={t.Kind};emri={t.Name.Replace(';', ',')};kryesor={t.IsDefault};pamja={t.LayoutJson.Replace(';', ',')}",
        };

    /// <summary>
    /// The layout JSON is parsed again on each call, so every DTO carries a DocumentLayout object,
    /// not the raw string.
    /// </summary>
    private static DocumentTemplateDto Dto(DocumentTemplate t)
        => new(t.Id, t.Kind, t.Name, t.IsDefault, DocumentLayout.FromJson(t.LayoutJson), t.UpdatedAt);
}
