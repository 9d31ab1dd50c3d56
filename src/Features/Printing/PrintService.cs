/*
 * Manages printer destinations, the category-to-printer routing rules and a stored log of print
 * jobs, and sends kitchen and fast-food order tickets. Destination create and update both go
 * through ApplyAsync, which checks the whole request first and only then writes the fields,
 * clearing those that don't belong to the chosen kind. Ticket dispatch loads the kitchen routes
 * and the active destinations, groups the order lines by their resolved printer, and for each
 * group builds a TicketDocument, stores it as a job with NewJobAsync, then sends it with RunAsync.
 * RunAsync picks a rendering by destination kind and records Printed or Failed on the job, so a
 * retry resends the same stored document.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Features.Tables;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Printing;

/// <summary>
/// Routing (kategoria→printer), job-log dhe dërgimi i task-eve të printimit me porosi.
/// Rrëzimet e printerit/rrjetit/SMTP-së kapen: job-i bie në <c>Failed</c> me gabimin
/// në <c>LastError</c>.
/// </summary>
public sealed partial class PrintService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the same options serialize the
    /// document in NewJobAsync and read it back in RunAsync, so both ends must keep using this
    /// field.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly TelradorDbContext db;
    private readonly ITelradorClock clock;
    private readonly IPrintTransport transport;

    public PrintService(TelradorDbContext db, ITelradorClock clock, IPrintTransport transport)
    {
        this.db = db;
        this.clock = clock;
        this.transport = transport;
    }

    // ------------------------------------------------------------ destinacione

    public async Task<IReadOnlyList<PrintDestinationDto>> DestinationsAsync(CancellationToken ct = default) =>
        (await db.Set<PrintDestination>().AsNoTracking().ToListAsync(ct))
            .OrderBy(d => d.Name).Select(ToDto).ToList();

    public async Task<PrintDestinationDto> CreateAsync(UpsertPrintDestinationRequest request, CancellationToken ct = default)
    {
        // ApplyAsync runs before Add, so a request that fails validation throws before anything is
        // tracked or saved; ApplyAsync also sets UpdatedAt, so a new row gets both timestamps.
        var d = new PrintDestination { CreatedAt = clock.UtcNow };
        await ApplyAsync(d, request, ct);
        db.Add(d);
        await db.SaveChangesAsync(ct);
        return ToDto(d);
    }

    public async Task<PrintDestinationDto?> UpdateAsync(Guid id, UpsertPrintDestinationRequest request, CancellationToken ct = default)
    {
        // The entity is tracked so ApplyAsync's assignments are saved. Because ApplyAsync throws
        // before assigning anything, a rejected update leaves the row unchanged.
        var d = await db.Set<PrintDestination>().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (d is null)
            return null;
        await ApplyAsync(d, request, ct);
        await db.SaveChangesAsync(ct);
        return ToDto(d);
    }

    /// <summary>"Provë printimi" — një kupon testi i dërguar direkt te printeri, pa porosi.</summary>
    public async Task<PrintJobDto?> TestAsync(Guid id, Guid? operatorId, CancellationToken ct = default)
    {
        // Returns null for an unknown id. Otherwise it builds a fixed sample ticket with the local
        // time and sends it through the normal job path, so the test also shows up in the job log.
        var d = await db.Set<PrintDestination>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (d is null)
            return null;
        var doc = new TicketDocument(
            d.Name.ToUpperInvariant(),
            new[] { "Provë printimi", clock.LocalNow.ToString("dd.MM.yyyy HH:mm") },
            new[] { new TicketLine("1", "Çaj me limon", "pa sheqer", false) },
            "POROSI — JO KUPON FISKAL");
        var job = await NewJobAsync(d, "kitchen", $"{d.Name} · provë", doc, operatorId, ct);
        return await RunAsync(job, ct);
    }

    // ------------------------------------------------------------ routing

    public async Task<IReadOnlyList<PrintRouteDto>> RoutesAsync(string purpose, CancellationToken ct = default) =>
        (await db.Set<PrintRoute>().AsNoTracking()
            .Where(r => r.Purpose == purpose).ToListAsync(ct))
            .OrderBy(r => r.CategoryCode ?? "")
            .Select(r => new PrintRouteDto(r.Purpose, r.CategoryCode, r.DestinationId)).ToList();

    /// <summary>
    /// Zëvendëson rregullat e plota të një qëllimi: kategoria bosh = "të gjitha të tjerat",
    /// mbetjet shkojnë te default-i.
    /// </summary>
    public async Task<IReadOnlyList<PrintRouteDto>> SetRoutesAsync(string purpose,
        SetPrintRoutesRequest request, CancellationToken ct = default)
    {
        // Validation runs before any route is removed, so a bad request leaves the existing rules
        // in place.
        if (!PrintPurposes.All.Contains(purpose))
            throw new ArgumentException("Qëllimi i printimit nuk njihet.");
        var routes = request.Routes ?? Array.Empty<PrintRouteDto>();
        // Distinct matters for the count check: two routes to the same printer give one id, and
        // the database count of matching destinations must equal that number. Example: routes to
        // A, A and B give 2 ids, and a count of 2 passes. An empty list gives 0 ids, passes, and
        // ends up deleting every route for the purpose.
        var ids = routes.Select(r => r.DestinationId).Distinct().ToList();
        if (await db.Set<PrintDestination>().CountAsync(d => ids.Contains(d.Id), ct) != ids.Count)
            throw new ArgumentException("Një printer nuk u gjet.");
        // Blank codes become null, which is the default route, and the rest are trimmed and
        // upper-cased, e.g. " drinks " becomes "DRINKS". Duplicate codes are not merged; the
        // lookup then takes whichever matching route the query returns first.
        var categories = routes.Select(r => string.IsNullOrWhiteSpace(r.CategoryCode)
            ? null : r.CategoryCode.Trim().ToUpperInvariant()).ToList();

        // The old rules are removed and the new ones added in a single SaveChanges, so readers see
        // either the old set or the new set. The result is re-read, and RoutesAsync sorts the null
        // (default) category first.
        var current = await db.Set<PrintRoute>().Where(r => r.Purpose == purpose).ToListAsync(ct);
        db.RemoveRange(current);
        for (var i = 0; i < routes.Count; i++)
            db.Add(new PrintRoute { Purpose = purpose, CategoryCode = categories[i], DestinationId = routes[i].DestinationId });
        await db.SaveChangesAsync(ct);
        return await RoutesAsync(purpose, ct);
    }

    // ------------------------------------------------------------ job-log

    public async Task<IReadOnlyList<PrintJobDto>> JobsAsync(int take = 100, CancellationToken ct = default)
    {
        // Every job row is loaded and then sorted in memory by UtcTicks, newest first. The take is
        // clamped to 1–500: 0 gives 1 and 1000 gives 500.
        var jobs = (await db.Set<PrintJob>().AsNoTracking().ToListAsync(ct))
            .OrderByDescending(j => j.CreatedAt.UtcTicks).Take(Math.Clamp(take, 1, 500)).ToList();
        var names = await db.Set<PrintDestination>().AsNoTracking().ToDictionaryAsync(d => d.Id, d => d.Name, ct);
        // Jobs whose destination was deleted show "?" as the printer name.
        return jobs.Select(j => ToDto(j, names.GetValueOrDefault(j.DestinationId, "?"))).ToList();
    }

    public async Task<PrintJobDto?> RetryAsync(Guid jobId, CancellationToken ct = default)
    {
        // A retry reuses the same job row, and RunAsync increments its Attempts. If the printer
        // has since been deleted, the job is marked Failed rather than throwing.
        var job = await db.Set<PrintJob>().FirstOrDefaultAsync(j => j.Id == jobId, ct);
        return job is null ? null : await RunAsync(job, ct);
    }

    // ------------------------------------------------------------ dispatch

    /// <summary>
    /// Printim i porosisë së kuzhinës: një task per printer sipas routing-ut
    /// (kategoria → default). Kategoritë pa routë dhe pa default nuk printohen.
    /// Items të anulluara vijnë me <paramref name="voided"/> (ripushim).
    /// </summary>
    public async Task<IReadOnlyList<PrintJobDto>> OrderTicketsAsync(TableOrderDto order,
        IReadOnlyList<TableOrderLineDto> lines, bool voided, Guid? operatorId, CancellationToken ct = default)
    {
        if (lines.Count == 0)
            return [];
        var routes = await db.Set<PrintRoute>().AsNoTracking()
            .Where(r => r.Purpose == "kitchen").ToListAsync(ct);
        var destinations = await db.Set<PrintDestination>().AsNoTracking()
            .Where(d => d.IsActive).ToDictionaryAsync(d => d.Id, ct);
        // Kitchen tickets route by the category code trimmed and upper-cased, matching how stored
        // routes are upper-cased when saved.
        Guid? Route(string category) =>
            routes.FirstOrDefault(r => r.CategoryCode == (category ?? "").Trim().ToUpperInvariant())?.DestinationId
            ?? routes.FirstOrDefault(r => r.CategoryCode is null)?.DestinationId;

        var jobs = new List<PrintJobDto>();
        // Lines are grouped by the printer id they resolve to. Groups with no route and no default
        // (null key), or whose printer is inactive or missing from the active set, are dropped. A
        // category route to an inactive printer does not fall back to the default, because the
        // fallback happens inside Route before the active check.
        foreach (var g in lines.GroupBy(l => Route(l.CategoryCode)).Where(g => g.Key is not null && destinations.ContainsKey(g.Key.Value)))
        {
            var d = destinations[g.Key!.Value];
            var header = new List<string>
            {
                $"Tavolina {order.TableName} · Porosia {order.Number}",
                $"{order.WaiterName ?? "—"} · {clock.ToLocal(clock.UtcNow):HH:mm}"
            };
            // A void ticket uses "ANULUAR" as its heading and moves the printer name into the
            // header, and each line carries the void reason in place of the note.
            var doc = new TicketDocument(
                voided ? "ANULUAR" : d.Name.ToUpperInvariant(),
                voided ? header.Prepend(d.Name).ToList() : header,
                g.Select(l => new TicketLine(Qty(l.Quantity), l.Name, voided ? l.VoidReason : l.Note, voided)).ToList(),
                "POROSI — JO KUPON FISKAL");
            var title = $"{d.Name} · Tavolina {order.TableName} · Porosia {order.Number}{(voided ? " · anuluar" : "")}";
            // Each printer's job is saved and sent one after another. A failing printer is
            // recorded as Failed in its own job and does not stop the next group.
            jobs.Add(await RunAsync(await NewJobAsync(d, "kitchen", title, doc, operatorId, ct), ct));
        }
        return jobs;
    }

    /// <summary>
    /// Printim i porosisë "shko": një task per printer
    /// sipas routing-ut — kategoria → default, pa role/tavolinë (porosi pa tavolinë).
    /// </summary>
    public async Task<IReadOnlyList<PrintJobDto>> FastFoodTicketsAsync(int number, string typeLabel,
        IReadOnlyList<(string Name, decimal Qty, string? Category, string? Note)> lines,
        Guid? operatorId, CancellationToken ct = default)
    {
        if (lines.Count == 0)
            return [];
        var routes = await db.Set<PrintRoute>().AsNoTracking()
            .Where(r => r.Purpose == "kitchen").ToListAsync(ct);
        // Returns early with no routes at all, which the table-order path leaves to its group
        // filter.
        if (routes.Count == 0)
            return [];
        var destinations = await db.Set<PrintDestination>().AsNoTracking()
            .Where(d => d.IsActive).ToDictionaryAsync(d => d.Id, ct);
        // Like the table-order path, this lookup trims and upper-cases the category, matching
        // how SetRoutesAsync stores codes. A null or blank category becomes "", which matches no
        // stored route because blank codes are saved as null, so it goes to the default.
        Guid? Route(string? category) =>
            routes.FirstOrDefault(r => r.CategoryCode == (category ?? "").Trim().ToUpperInvariant())?.DestinationId
            ?? routes.FirstOrDefault(r => r.CategoryCode is null)?.DestinationId;

        var jobs = new List<PrintJobDto>();
        foreach (var g in lines.GroupBy(l => Route(l.Category)).Where(g => g.Key is not null && destinations.ContainsKey(g.Key.Value)))
        {
            var d = destinations[g.Key!.Value];
            // The heading is the order number rather than the printer name, since these orders
            // have no table or waiter.
            var doc = new TicketDocument(
                $"POROSIA {number}",
                new[] { d.Name, $"{typeLabel} · {clock.ToLocal(clock.UtcNow):HH:mm}" },
                g.Select(l => new TicketLine(Qty(l.Qty), l.Name, l.Note, false)).ToList(),
                "POROSI — JO KUPON FISKAL");
            jobs.Add(await RunAsync(
                await NewJobAsync(d, "kitchen", $"{d.Name} · Porosia {number} · {typeLabel}", doc, operatorId, ct), ct));
        }
        return jobs;
    }

    // ------------------------------------------------------------ dërgim/log (të brendshme)

    private async Task<PrintJob> NewJobAsync(PrintDestination d, string purpose, string title,
        TicketDocument doc, Guid? operatorId, CancellationToken ct)
    {
        // The job is saved before any sending, so a row exists even if RunAsync fails. Titles are
        // cut to 200 characters.
        var job = new PrintJob
        {
            DestinationId = d.Id, Purpose = purpose,
            Title = title.Length > 200 ? title[..200] : title,
            Document = JsonSerializer.Serialize(doc, Json), CreatedAt = clock.UtcNow, OperatorId = operatorId
        };
        db.Add(job);
        await db.SaveChangesAsync(ct);
        return job;
    }

    /// <summary>
    /// Dërgon një job te printeri e regjistron rezultatin. Rrëzimet (rrjet/SMTP/timeout)
    /// kapen: job-i bëhet <c>Failed</c> me gabimin në rresht.
    /// </summary>
    private async Task<PrintJobDto> RunAsync(PrintJob job, CancellationToken ct)
    {
        var d = await db.Set<PrintDestination>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == job.DestinationId, ct);
        // Incremented before the try so that failed attempts are counted too; the new value is
        // saved together with the outcome.
        job.Attempts++;
        try
        {
            if (d is null)
                throw new InvalidOperationException("Printeri është fshirë.");
            var doc = JsonSerializer.Deserialize<TicketDocument>(job.Document, Json)!;
            switch (d.Kind)
            {
                // Missing label settings fall back to 58×40 mm, ZPL and 203 dpi, the same defaults
                // ApplyAsync applies.
                case "label":
                    await transport.SendRawAsync(d, TicketRendering.Label(doc,
                        d.LabelLanguage ?? "zpl", d.LabelWidthMm ?? 58, d.LabelHeightMm ?? 40,
                        d.Dpi ?? 203, d.Copies), ct);
                    break;
                case "document":
                    await transport.SendDocumentAsync(d, TicketRendering.Pdf(doc), TicketRendering.Text(doc), ct);
                    break;
                case "email":
                    // The attachment name comes from the job's creation time in the
                    // yyyyMMdd-HHmmss format, so retries of one job send the same file name.
                    await transport.EmailAsync(d, job.Title, TicketRendering.Text(doc),
                        $"porosia-{job.CreatedAt:yyyyMMdd-HHmmss}.pdf", TicketRendering.Pdf(doc), ct);
                    break;
                default: // network + system + till
                    await transport.SendRawAsync(d, TicketRendering.EscPos(doc, d.PaperWidthMm, d.Copies), ct);
                    break;
            }
            job.Status = "Printed";
            job.PrintedAt = clock.UtcNow;
            // Clearing the previous error means a successful retry no longer shows the earlier
            // failure.
            job.LastError = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            job.Status = "Failed";
            // Cancellation is excluded from the catch and rethrown before SaveChanges, so a
            // cancelled send does not record a Failed status. Any other error message is stored,
            // cut to 500 characters.
            job.LastError = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
        }
        await db.SaveChangesAsync(ct);
        return ToDto(job, d?.Name ?? "?");
    }

    // ------------------------------------------------------------ validim

    private async Task ApplyAsync(PrintDestination d, UpsertPrintDestinationRequest r, CancellationToken ct)
    {
        var name = (r.Name ?? "").Trim();
        // The name is checked after trimming: an empty name or one over 60 characters is rejected.
        // The uniqueness check leaves out the row being edited, so saving an unchanged name works.
        if (name.Length is > 60 or 0)
            throw new ArgumentException("Emri: 1–60 shenja (p.sh. Kuzhina, Bari).");
        if (await db.Set<PrintDestination>().AnyAsync(x => x.Id != d.Id && x.Name == name, ct))
            throw new ArgumentException("Ky emër ekziston.");

        var kind = (r.Kind ?? "").Trim().ToLowerInvariant();
        if (!PrintKinds.All.Contains(kind))
            throw new ArgumentException("Lloji i printerit nuk njihet.");

        var host = string.IsNullOrWhiteSpace(r.Host) ? null : r.Host.Trim();
        var printerName = string.IsNullOrWhiteSpace(r.PrinterName) ? null : r.PrinterName.Trim();
        // A blank host becomes null and skips the pattern check. A null Port also passes the range
        // test, because the relational pattern is false for null.
        if (host is not null && !HostPattern().IsMatch(host))
            throw new ArgumentException("Adresa e printerit: IP ose emër (p.sh. 192.168.1.50).");
        if (r.Port is < 1 or > 65535)
            throw new ArgumentException("Porta: 1–65535 (zakonisht 9100).");
        if (printerName is not null && printerName.Length > 200)
            throw new ArgumentException("Emri i printerit është shumë i gjatë.");
        var copies = r.Copies ?? 1;
        if (copies is < 1 or > 5)
            throw new ArgumentException("Kopje: 1–5.");

        // Fushat specifike të llojit — të tjerat pastrohen.
        string? language = null, emailTo = null;
        int? labelWidth = null, labelHeight = null, dpi = null;
        // The order of the case labels matters: each guarded case such as "network when host is
        // null" must come before its unguarded one, or the missing value would be accepted. Kinds
        // not listed here keep both host and printerName as given.
        switch (kind)
        {
            case "till":
                printerName = null;
                host = null;
                break;
            case "network" when host is null:
                throw new ArgumentException("Shkruani IP-në e printerit.");
            case "network":
                printerName = null;
                break;
            case "system" or "document" when printerName is null:
                throw new ArgumentException("Zgjidhni printerin e këtij kompjuteri.");
            case "system" or "document":
                host = null;
                break;
            // A label printer needs exactly one of host or printerName. The test is true when both
            // are null or both are set, and it rejects either case.
            case "label" when (host is null) == (printerName is null):
                throw new ArgumentException("Printeri i etiketave: ose IP-ja ose printeri i këtij kompjuteri.");
            case "label":
                language = (r.LabelLanguage ?? "").Trim().ToLowerInvariant();
                if (!LabelLanguages.All.Contains(language))
                    throw new ArgumentException("Gjuha e etiketës: ZPL (Zebra) ose TSPL (TSC, Xprinter).");
                labelWidth = r.LabelWidthMm ?? 58;
                labelHeight = r.LabelHeightMm ?? 40;
                dpi = r.Dpi ?? 203;
                if (labelWidth is < 20 or > 120 || labelHeight is < 15 or > 200)
                    throw new ArgumentException("Madhësia e etiketës: gjerësia 20–120 mm, lartësia 15–200 mm.");
                if (dpi is not (203 or 300))
                    throw new ArgumentException("Rezolucioni: 203 ose 300 dpi.");
                break;
            case "email":
                var recipients = Addresses(r.EmailTo);
                // The address count is taken after duplicates are removed. Each address must parse
                // as a mailbox and contain '@'; the list is then stored joined with ", ".
                if (recipients.Count is > 5 or 0 || recipients.Any(a => !MimeKit.MailboxAddress.TryParse(a, out _) || !a.Contains('@')))
                    throw new ArgumentException("Shkruani 1–5 adresa emaili, të ndara me presje.");
                emailTo = string.Join(", ", recipients);
                printerName = null;
                host = null;
                break;
        }

        d.Name = name;
        d.Kind = kind;
        d.Host = host;
        // The port is kept only when there is a host, defaulting to 9100; for a kind that cleared
        // the host, any submitted port is dropped.
        d.Port = host is null ? null : r.Port ?? 9100;
        d.PrinterName = printerName;
        // Any value other than exactly 58 becomes 80, e.g. 76 → 80 and null → 80.
        d.PaperWidthMm = r.PaperWidthMm == 58 ? 58 : 80;
        d.LabelLanguage = language;
        d.LabelWidthMm = labelWidth;
        d.LabelHeightMm = labelHeight;
        d.Dpi = dpi;
        d.EmailTo = emailTo;
        d.Copies = copies;
        d.IsActive = r.IsActive;
        d.UpdatedAt = clock.UtcNow;
    }

    /// <summary>Adresat e ndara me presje/pikëpresje/hapësirë, të shkurtuara dhe pa dublikata.</summary>
    public static IReadOnlyList<string> Addresses(string? raw) =>
        (raw ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct().ToList();

    /// <summary>
    /// Prints up to three decimals with trailing zeros dropped and the sq-AL decimal separator,
    /// e.g. 2.000 → "2" and 0.3333 → "0" + separator + "333".
    /// </summary>
    private static string Qty(decimal q) =>
        q.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("sq-AL"));

    private static PrintDestinationDto ToDto(PrintDestination d) => new(
        d.Id, d.Name, d.Kind, d.Host, d.Port, d.PrinterName, d.PaperWidthMm,
        d.LabelLanguage, d.LabelWidthMm, d.LabelHeightMm, d.Dpi,
        d.EmailTo, d.Copies, d.IsActive);

    private static PrintJobDto ToDto(PrintJob j, string destination) => new(
        j.Id, j.DestinationId, destination, j.Purpose, j.Title,
        j.Status, j.Attempts, j.LastError, j.CreatedAt, j.PrintedAt);

    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9.\-]{0,251}[A-Za-z0-9])?$")]
    private static partial System.Text.RegularExpressions.Regex HostPattern();
}
