using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Reports;

/// <summary>One saved report, as the interface deals with it.</summary>
public sealed record SavedReportDto(
    Guid Id,
    string Name,
    ReportDefinition Definition,
    DateTimeOffset UpdatedAt,
    string? UpdatedByName);

/// <summary>What the operator types when saving — the report as it stands on the page.</summary>
public sealed record SaveReportRequest(string Name, ReportDefinition Definition);

/// <summary>
/// Saves and gets back reports. Only the <em>definition</em> is kept: running a saved report builds it
/// afresh from the catalogue, so what it shows is what the books say today, not what they said when it
/// was saved — a match entered since then turns up the next time it is run, not silently never.
/// </summary>
public sealed class SavedReportService(TelradorDbContext db, ITelradorClock clock)
{
    /// <summary>
    /// Cap on stored reports, counted across everyone, and enforced on create only; updating an
    /// existing report never trips it.
    /// </summary>
    public const int MaxSaved = 200;

    /// <summary>Saved reports, by name.</summary>
    public async Task<IReadOnlyList<SavedReportDto>> ListAsync(CancellationToken ct = default)
    {
        var rows = await db.Set<SavedReport>().AsNoTracking().ToListAsync(ct);
        // All operators are loaded once and looked up per row, avoiding a query per report.
        var who = await db.Operators.AsNoTracking().ToDictionaryAsync(o => o.Id, o => o.Name, ct);
        return rows
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(r => Dto(r, who))
            .ToList();
    }

    /// <summary>Saves a new report. Throws <see cref="ArgumentException"/> if the name is taken or the definition doesn't check out.</summary>
    public async Task<SavedReportDto> CreateAsync(
        SaveReportRequest request, Guid operatorId, bool seesCosts, CancellationToken ct = default)
    {
        var name = Check(request, seesCosts);
        // The count and the uniqueness check run before the insert without a transaction, so two
        // saves at once can both pass.
        if (await db.Set<SavedReport>().CountAsync(ct) >= MaxSaved)
            throw new ArgumentException($"Deri në {MaxSaved} raporte të ruajtura.");
        await EnsureUniqueAsync(name, except: null, ct);

        var now = clock.UtcNow;
        var row = new SavedReport
        {
            Name = name,
            Definition = ReportJson.Write(request.Definition),
            CreatedAt = now,
            CreatedBy = operatorId,
            UpdatedAt = now,
            UpdatedBy = operatorId,
        };
        db.Add(row);
        await db.SaveChangesAsync(ct);
        // The operator map is re-read after saving, only to name who made the change.
        return Dto(row, await WhoAsync(ct));
    }

    /// <summary>
    /// Renames a saved report and replaces what it points at. That and nothing else: enough to fix a
    /// wrong filter or choose again without losing track of which report this was. Null when nothing has it.
    /// </summary>
    public async Task<SavedReportDto?> UpdateAsync(
        Guid id, SaveReportRequest request, Guid operatorId, bool seesCosts, CancellationToken ct = default)
    {
        var row = await db.Set<SavedReport>().FirstOrDefaultAsync(r => r.Id == id, ct);
        if (row is null)
            return null;
        // The row is looked up first, so a missing id returns null even when the request itself is
        // invalid.
        var name = Check(request, seesCosts);
        await EnsureUniqueAsync(name, except: id, ct);

        row.Name = name;
        row.Definition = ReportJson.Write(request.Definition);
        row.UpdatedAt = clock.UtcNow;
        row.UpdatedBy = operatorId;
        await db.SaveChangesAsync(ct);
        return Dto(row, await WhoAsync(ct));
    }

    /// <summary>Removes one. False when there wasn't one — a double click isn't an error.</summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var row = await db.Set<SavedReport>().FirstOrDefaultAsync(r => r.Id == id, ct);
        if (row is null)
            return false;
        db.Remove(row);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Checks the name and that the definition is one the catalogue accepts and whose period can be
    /// resolved. Returns the trimmed name; throws <see cref="ArgumentException"/> otherwise.
    /// </summary>
    private static string Check(SaveReportRequest request, bool seesCosts)
    {
        // A null name is treated as empty, and surrounding spaces are dropped before both the
        // length check and the uniqueness check, so " A " and "A" collide.
        var name = (request.Name ?? "").Trim();
        if (name.Length == 0)
            throw new ArgumentException("Jepini raportit një emër.");
        // Matches the 100 limit on the column and the MaxLength attribute; the length is measured
        // after trimming.
        if (name.Length > 100)
            throw new ArgumentException("Emri mund të ketë deri në 100 shkronja.");
        if (request.Definition is null)
            throw new ArgumentException("Raporti është bosh.");

        ReportCatalog.Validate(request.Definition, seesCosts); // the report, as it will be run
        // The fixed date only serves as a reference so the period's own shape can be resolved; the
        // result is discarded, and what matters is that Resolve throws for a period that can't be
        // read.
        ReportPeriods.Resolve(request.Definition.Filters, new DateOnly(2026, 1, 1)); // the period, as it will be read
        return name;
    }

    private async Task EnsureUniqueAsync(string name, Guid? except, CancellationToken ct)
    {
        // Excluding the report's own id lets an update keep its name or change only its case; for
        // create, except is null.
        var taken = await db.Set<SavedReport>().AsNoTracking()
            .Where(r => r.Id != except)
            .Select(r => r.Name)
            .ToListAsync(ct);
        // Compared in memory with the current culture ignoring case, the same comparison the list
        // sorts by, so "Shitjet" and "shitjet" count as one name.
        if (taken.Any(n => string.Equals(n, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new ArgumentException("Një raport me këtë emër ekziston.");
    }

    private Task<Dictionary<Guid, string>> WhoAsync(CancellationToken ct) =>
        db.Operators.AsNoTracking().ToDictionaryAsync(o => o.Id, o => o.Name, ct);

    private static SavedReportDto Dto(SavedReport r, IReadOnlyDictionary<Guid, string> who) =>
        new(r.Id, r.Name, ReportJson.Read(r.Definition), r.UpdatedAt,
            r.UpdatedBy is { } id ? who.GetValueOrDefault(id) : null);
}
