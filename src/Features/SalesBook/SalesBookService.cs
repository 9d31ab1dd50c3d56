/*
 * Builds a sales book for one period, either the small-taxpayer book or the VAT book, as the first
 * business record decides, and stores generated snapshots of it. BuildAsync gathers rows from
 * three sources: device coupons, invoices not covered by a coupon, and manual entries. It then
 * renumbers the rows, validates them and totals them. Nothing is saved there. GenerateAsync reruns
 * BuildAsync, refuses to save if any error issue exists, and stores the rows, totals and a hash as
 * a run with an audit record. Later reads compare that hash to the current rows to flag a stale
 * run. Manual entries are validated by ApplyAsync before every create or update.
 */
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Features.SalesInvoices;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;
using CouponTaxGroup = TelvoBex.Domain.Entities.CouponTaxGroup;

namespace TelvoBex.Features.SalesBook;

/// <summary>
/// Libri i shitjes pa TVSH (tatimpaguesi i vogël) dhe libri i shitjes me TVSH (tatimpaguesi i TVSH-së).
///
/// Grupimi: "Ditor" (një rresht për ditë, numër PD-data), "Blerës" (një rresht për çdo blerës brenda
/// periudhës) ose "Shitje" (një rresht për çdo kupon/faturë, me numrin e dokumentit).
///
/// Rreshtat rridhen nga tre burime:
///  - kuponët e pajisjes → rresht "Pazari ditor";
///  - SalesInvoice: faturat që nuk janë mbuluar nga një kupon;
///  - regjistrat manualë (<see cref="SalesBookEntry"/>).
/// </summary>
public sealed class SalesBookService
{
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;

    /// <summary>
    /// Written as the Action of the audit record each generated run produces; EntryAction below
    /// plays the same role for manual-entry changes.
    /// </summary>
    public const string GenerateAction = "SALES_BOOK_GENERATE";
    public const string EntryAction = "SALES_BOOK_ENTRY";
    /// <summary>
    /// Prefixes the number of aggregated coupon rows: the ISO date under day grouping, the period
    /// name under client grouping.
    /// </summary>
    public const string DailyNumberPrefix = "PD-";

    /// <summary>Tavani i një shume.</summary>
    private const long MaxAmountMinor = 100_000_000_000L;

    public SalesBookService(TelradorDbContext db, ITelradorClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// The raw period string is resolved against today's local date from the clock, so the same
    /// input can map to different ranges on different days.
    /// </summary>
    public (string Name, DateOnly From, DateOnly To) PeriodOf(string raw) =>
        BookCommon.PeriodOf(raw, DateOnly.FromDateTime(_clock.LocalNow.DateTime));

    /// <summary>Lloji i librit nëse jeni subjekt i TVSH-së.</summary>
    public async Task<string> KindAsync(CancellationToken ct = default)
    {
        // Only the business with the lowest Id is consulted; with no business row at all the book
        // falls back to "small".
        var business = await _db.Businesses.AsNoTracking().OrderBy(row => row.Id).FirstOrDefaultAsync(ct);
        return business?.IsVatPayer == true ? "vat" : "small";
    }

    /// <summary>Ndërton rreshtat e gjenerueshëm të periudhës. Nuk ruhet asgjë.</summary>
    public async Task<SalesBookDto> BuildAsync(string period, CancellationToken ct = default, string? grouping = null)
    {
        // Rows are collected with a sort key of ISO date plus a source order (0 coupons, 1
        // invoices, 2 entries), so that same-day rows keep a fixed source order once merged.
        var group = SalesBookGroupings.Normalize(grouping);
        var (name, from, to) = PeriodOf(period);
        var kind = await KindAsync(ct);
        var issues = new List<SalesBookIssueDto>();
        var rows = new List<(string DateIso, int Order, SalesBookRowDto Row)>();

        await DailyRowsAsync(kind, name, from, to, group, rows, issues, ct);
        await InvoiceRowsAsync(kind, from, to, group, rows, issues, ct);
        await EntryRowsAsync(kind, from, to, rows, issues, ct);

        // ISO dates sort correctly as ordinal strings. Within a date, coupon rows precede
        // invoices, which precede manual rows, and then the document number breaks ties. The Row
        // builders leave No as 0, and it is assigned here as 1..n in final order.
        var ordered = rows.OrderBy(r => r.DateIso, StringComparer.Ordinal).ThenBy(r => r.Order)
            .ThenBy(r => r.Row.Number, StringComparer.Ordinal)
            .Select((r, i) => r.Row with { No = i + 1 }).ToList();

        // An empty period still yields one row with buyer code "0" and no amounts, so the book can
        // be filed as a zero book. Check rejects code "0" whenever any other row exists.
        if (ordered.Count == 0)
            ordered.Add(Row(kind, 1, to, "0", "Pa transaksione", "0", null,
                new Dictionary<string, long>(), "zero", null, "Libri me zero: s’ka shitje në këtë periudhë."));

        // Check runs after numbering so its issues can cite final row numbers. Source-level issues
        // carry a null row number and sort first under RowNo ?? 0.
        Check(kind, ordered, issues);
        var totals = BookCommon.Totals(SalesBookLayout.ColumnsOf(kind), ordered);
        var runs = await _db.Set<SalesBookRun>().AsNoTracking().Where(r => r.Period == name).ToListAsync(ct);
        // The stale flag compares the newest run's stored hash with a hash of the rows just built.
        // Any change in coupons, invoices or entries since that run makes it true.
        var last = runs.MaxBy(r => r.GeneratedAt);
        return new SalesBookDto(kind, name, Iso(from), Iso(to), SalesBookLayout.ColumnsOf(kind),
            SalesBookLayout.CodesOf(kind), ordered, totals,
            issues.OrderBy(i => i.RowNo ?? 0).ToList(),
            last is null ? null : await RunDtoAsync(last, ct), last is not null && last.RowsSha256 != Sha(ordered), group);
    }

    // ----- burimet -----

    private async Task DailyRowsAsync(string kind, string period, DateOnly from, DateOnly to, string group,
        List<(string DateIso, int Order, SalesBookRowDto Row)> rows, List<SalesBookIssueDto> issues, CancellationToken ct)
    {
        // The UTC window is widened by one day before and two after the period. This makes sure
        // every coupon whose local date falls inside is fetched; the exact cut by local date
        // happens just below.
        var fromUnix = new DateTimeOffset(from.AddDays(-1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeSeconds();
        var toUnix = new DateTimeOffset(to.AddDays(2).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeSeconds();
        var coupons = await _db.Coupons.AsNoTracking().Include(c => c.TaxGroups)
            .Where(c => c.IssuedAtUnix >= fromUnix && c.IssuedAtUnix < toUnix)
            .ToListAsync(ct);
        var inScope = coupons.Select(c => (Date: DateOnly.FromDateTime(_clock.ToLocal(c.IssuedAt).DateTime), C: c))
            .Where(x => x.Date >= from && x.Date <= to).ToList();
        // Only "sale" and "client" are matched here. Any other grouping value gets one row per
        // local day.
        var groups = group switch
        {
            // Shitje: një rresht/kupon, me numrin e kuponit.
            "sale" => inScope.GroupBy(x => (x.C.Id.ToString(), x.Date))
                .Select(g => (g.Key.Item1, g.Key.Item2, g.ToList())),
            // Blerës: një rresht i vetëm për gjithë periudhën, pa grupim sipas datës.
            "client" when inScope.Count != 0 => new[] { (period, inScope.Max(x => x.Date), inScope) },
            "client" => Array.Empty<(string, DateOnly, List<(DateOnly Date, Coupon C)>)>(),
            _ => inScope.GroupBy(x => x.Date).Select(g => (Iso(g.Key), g.Key, g.ToList())),
        };
        // Groups are emitted by date, then by their smallest coupon number. For sale grouping this
        // lists same-day coupons in number order.
        foreach (var (dateIso, day, dayCoupons) in groups.OrderBy(g => g.Item2).ThenBy(g => g.Item3.Min(x => x.C.CouponNumber)))
        {
            var amounts = new Dictionary<string, long>();
            void Add(string box, long v) => amounts[box] = amounts.GetValueOrDefault(box) + v;
            foreach (var (_, coupon) in dayCoupons)
            {
                // Every coupon type other than Sale is subtracted. A day with a 500 sale and a 500
                // return nets to 0 in box "a".
                var sign = coupon.Type == FiscalCouponType.Sale ? 1 : -1;
                // The small book takes each coupon's whole total into box "a". The VAT book splits
                // the total by tax group, mapping each VAT letter to a box.
                if (kind == "small")
                    Add("a", sign * coupon.TotalMinor);
                else
                    foreach (var g in coupon.TaxGroups)
                    {
                        // Shkronja e panjohur raportohet si gabim dhe nuk hyn në asnjë kuti.
                        var box = SalesBookLayout.VatBoxOfLetter(g.VatLetter);
                        if (box is null)
                        {
                            issues.Add(new SalesBookIssueDto("error", null,
                                $"Kuponi {coupon.CouponNumber} ({Ddmm(day)}) ka shkronjën e TVSH-së {g.VatLetter}, që libri nuk e njeh."));
                            continue;
                        }
                        Add(box, sign * g.TotalForTaxMinor);
                    }
            }
            // Boxes that net to zero are dropped. If nothing remains, as in the 500 − 500 day
            // above, no row is written for that group.
            foreach (var key in amounts.Where(a => a.Value == 0).Select(a => a.Key).ToList()) amounts.Remove(key);
            if (amounts.Count == 0) continue;
            var couponNumbers = dayCoupons.Select(x => x.C.CouponNumber).OrderBy(n => n).ToList();
            // With coupons 12, 15 and 13, the sorted list gives "Kuponët 12–15 (3)". The range
            // shows the first and last numbers, not whether every number between them exists.
            var detail = couponNumbers.Count == 1 ? $"Kuponi {couponNumbers[0]}" : $"Kuponët {couponNumbers[0]}–{couponNumbers[^1]} ({couponNumbers.Count})";
            string num;
            switch (group)
            {
                case "sale":
                    num = $"K-{couponNumbers[0]}"; break;
                case "client":
                    num = DailyNumberPrefix + period; break;
                default:
                    num = DailyNumberPrefix + Iso(day); break;
            }
            // Coupon rows always carry buyer code "1" and source "daily". Check exempts source
            // "daily" from its duplicate-number warning.
            rows.Add((Iso(day), 0, Row(kind, 0, day, num, "Pazari ditor", "1", null, amounts, "daily", null, detail)));
        }
    }

    private async Task InvoiceRowsAsync(string kind, DateOnly from, DateOnly to, string group,
        List<(string DateIso, int Order, SalesBookRowDto Row)> rows, List<SalesBookIssueDto> issues, CancellationToken ct)
    {
        var f = Iso(from);
        var t = Iso(to);
        // Invoices covered by a coupon are left out, because that coupon already counts them. The
        // ISO date strings are compared as text, which orders yyyy-MM-dd values correctly.
        List<SalesInvoice> invoices = await _db.Set<SalesInvoice>().AsNoTracking()
            .Include(x => x.Lines)
            .Where(x => x.Status != "Cancelled" && x.CoveredByCouponId == null)
            .Where(x => string.Compare(x.Date, f) >= 0 && string.Compare(x.Date, t) <= 0)
            .ToListAsync(ct);
        var shaped = new List<(SalesInvoice Invoice, DateOnly Date, string Env, string? Vat, Dictionary<string, long> Amounts)>();
        foreach (var inv in invoices)
        {
            var amounts = new Dictionary<string, long>();
            string env;
            // Export and service-abroad invoices get fixed buyer codes "3" and "2" and put their
            // gross amount into a single box, which depends on the book kind.
            if (inv.Kind == "Export") { env = "3"; amounts[kind == "vat" ? "11" : "c"] = inv.GrossMinor; }
            else if (inv.Kind == "ServiceAbroad") { env = "2"; amounts[kind == "vat" ? "10a" : "b"] = inv.GrossMinor; }
            else
            {
                // A domestic buyer is coded by NUI, or else by fiscal number. If both are missing
                // the code is empty, and Check reports that as an error.
                env = (inv.BuyerNui ?? inv.BuyerFiscalNumber ?? "").Trim();
                if (kind == "small") amounts["a"] = inv.GrossMinor;
                else
                    foreach (var g in SalesInvoices.SalesInvoiceService.VatGroupsOf(inv.Lines))
                    {
                        var box = SalesBookLayout.VatBoxOfLetter(g.VatLetter);
                        if (box is null)
                        {
                            issues.Add(new SalesBookIssueDto("error", null,
                                $"Fatura {inv.Number} ka shkronjën e TVSH-së {g.VatLetter}, që libri nuk e njeh."));
                            continue;
                        }
                        amounts[box] = amounts.GetValueOrDefault(box) + g.NetMinor;
                    }
            }
            // Throws if a stored invoice date is not exactly yyyy-MM-dd.
            var date = DateOnly.ParseExact(inv.Date, "yyyy-MM-dd", Inv);
            var vat = kind == "vat" ? inv.BuyerVatNumber : null;
            shaped.Add((inv, date, env, vat, amounts));
        }
        // Sale and day groupings write one row per invoice. Every other grouping merges invoices
        // into buyer rows.
        if (group is "sale" or "day")
            foreach (var e in shaped)
                rows.Add((e.Invoice.Date, 1, Row(kind, 0, e.Date, e.Invoice.Number, e.Invoice.BuyerName, e.Env, e.Vat, e.Amounts,
                    "invoice", e.Invoice.Id, null)));
        else
            foreach (var g in shaped.GroupBy(x => (x.Env,
                                                    x.Env.Length > 0 && x.Env != "3" && x.Env != "2" ? "" : x.Invoice.BuyerName.Trim().ToUpperInvariant(),
                                                    group == "client-day" ? x.Date : DateOnly.MinValue)))
            {
                var parts = g.OrderBy(x => x.Invoice.Date, StringComparer.Ordinal).ThenBy(x => x.Invoice.Number, StringComparer.Ordinal).ToList();
                // The latest invoice gives the merged row its date, buyer name and code. Box
                // amounts are summed across all parts.
                var last = parts[^1];
                var merged = new Dictionary<string, long>();
                foreach (var e in parts) foreach (var (box, v) in e.Amounts) merged[box] = merged.GetValueOrDefault(box) + v;
                var numbers = parts.Count == 1 ? last.Invoice.Number : parts[0].Invoice.Number + " – " + last.Invoice.Number;
                var detail = parts.Count != 1 ? $"{parts.Count} fatura: " + string.Join(", ", parts.Select(x => x.Invoice.Number)) : null;
                rows.Add((last.Invoice.Date, 1, Row(kind, 0, last.Date, numbers, last.Invoice.BuyerName, last.Env,
                    parts.Select(x => x.Vat).LastOrDefault(v => v is not null), merged, "invoice",
                    parts.Count == 1 ? (Guid?)last.Invoice.Id : null, detail)));
            }
    }

    private async Task EntryRowsAsync(string kind, DateOnly from, DateOnly to,
        List<(string DateIso, int Order, SalesBookRowDto Row)> rows, List<SalesBookIssueDto> issues, CancellationToken ct)
    {
        var f = Iso(from);
        var t = Iso(to);
        foreach (var e in await _db.Set<SalesBookEntry>().AsNoTracking()
                     .Where(e => string.Compare(e.Date, f) >= 0 && string.Compare(e.Date, t) <= 0)
                     .ToListAsync(ct))
        {
            // An entry written while the business had the other book kind stays stored but is left
            // out, with a warning instead of an error.
            if (e.Kind != kind)
            {
                issues.Add(new SalesBookIssueDto("warning", null,
                    $"Rreshti me dorë {e.Number} ({Ddmm(Parse(e.Date))}) është shkruar për librin {(e.Kind == "vat" ? "me TVSH" : "pa TVSH")} dhe nuk hyn në këtë libër."));
                continue;
            }
            // Stored amounts are read back as given. A null JSON result becomes an empty map
            // rather than failing.
            var amounts = JsonSerializer.Deserialize<Dictionary<string, long>>(e.AmountsJson, Json) ?? new();
            rows.Add((e.Date, 2, Row(kind, 0, Parse(e.Date), e.Number, e.BuyerName, e.BuyerCode, e.BuyerVatNumber, amounts, "entry", e.Id, e.Note)));
        }
    }

    /// <summary>
    /// No is passed as 0 by every source and replaced during renumbering in BuildAsync. Calculated
    /// columns are derived from the written amounts by the layout for this kind.
    /// </summary>
    private static SalesBookRowDto Row(string kind, int no, DateOnly date, string number, string buyer, string code,
        string? vatNumber, Dictionary<string, long> amounts, string source, Guid? sourceId, string detail) => new(
        No: no, Date: Ddmm(date), Number: number, BuyerName: buyer, BuyerCode: code,
        BuyerVatNumber: string.IsNullOrWhiteSpace(vatNumber) ? null : vatNumber.Trim(),
        Amounts: amounts, Calculated: SalesBookLayout.Calculate(kind, amounts),
        Source: source, SourceId: sourceId, Detail: detail);

    // ----- verifikimet -----

    private static void Check(string kind, List<SalesBookRowDto> rows, List<SalesBookIssueDto> issues)
    {
        // Gabimet kryesore: NUI/NF i zbrazët, kod i panjohur, ose
        // kod që s’e lejon kutinë ku u shkrua vlera.
        var columns = SalesBookLayout.ColumnsOf(kind).ToDictionary(c => c.Key);
        foreach (var r in rows)
        {
            // A null allowed set means the buyer code is empty or unknown for this book kind. The
            // row's amounts are then not checked box by box.
            var allowed = SalesBookLayout.AllowedFor(kind, r.BuyerCode);
            if (allowed is null)
            {
                issues.Add(new SalesBookIssueDto("error", r.No, r.BuyerCode.Length == 0
                    ? $"{r.Number}: blerësi s’ka NUI ose numër fiskal. ATK e kërkon për çdo faturë brenda vendit; pyetni kontabilistin si ta shënoni."
                    : $"{r.Number}: “{r.BuyerCode}” nuk është NUI (81…), numër fiskal (6…) ose kod i ATK-së."));
                continue;
            }
            foreach (var (code, v) in r.Amounts)
            {
                // Zero amounts are skipped, so a zero in a disallowed box raises no error.
                if (v == 0) continue;
                if (!allowed.Contains(code))
                    issues.Add(new SalesBookIssueDto("error", r.No,
                        $"{r.Number}: kodi {r.BuyerCode} nuk lejon kutinë {columns.GetValueOrDefault(code)?.Box ?? code}."));
                else if (v < 0 && r.Source is "daily" or "invoice")
                    issues.Add(new SalesBookIssueDto("warning", r.No,
                        $"{r.Number}: shuma është negative ({Euro(v)} €): kthimet e ditës kalojnë shitjet."));
            }
            if (r.BuyerVatNumber is { } vat && !SalesBookLayout.IsVatNumber(vat))
                issues.Add(new SalesBookIssueDto("error", r.No,
                    $"{r.Number}: numri i TVSH-së së blerësit “{vat}” duhet të ketë 9 shifra dhe të fillojë me 3."));
            if (r is { BuyerCode: "0" } && rows.Count > 1)
                issues.Add(new SalesBookIssueDto("error", r.No, "Libri me zero (kodi 0) vetëm kur s’ka asnjë rresht tjetër."));
        }
        // Coupon rows are excluded, since several can share a number such as a period-level PD
        // number. The warning points to the first row of each repeated number-and-code pair.
        foreach (var dup in rows.Where(r => r.Source != "daily").GroupBy(r => (r.Number, r.BuyerCode)).Where(g => g.Count() > 1))
            issues.Add(new SalesBookIssueDto("warning", dup.First().No, $"Numri {dup.Key.Number} shfaqet {dup.Count()} herë për të njëjtin blerës."));
    }

    // ----- gjenerimi -----

    public async Task<SalesBookRunDto> GenerateAsync(string period, Guid? operatorId, CancellationToken ct = default, string? grouping = null)
    {
        // The book is rebuilt at generate time rather than taken from the caller, so the stored
        // rows match the data at the moment of saving.
        var dto = await BuildAsync(period, ct, grouping);
        var errors = dto.Issues.Where(i => i.Severity == "error").ToList();
        // Warnings do not block generation; one error issue does, and the thrown exception carries
        // every error.
        if (errors.Count > 0)
            throw new SalesBookInvalidException(errors);
        var now = _clock.UtcNow;
        var run = new SalesBookRun
        {
            Kind = dto.Kind,
            Period = dto.Period,
            From = dto.From,
            To = dto.To,
            RowCount = dto.Rows.Count,
            RowsJson = JsonSerializer.Serialize(dto.Rows, Json),
            TotalsJson = JsonSerializer.Serialize(dto.Totals, Json),
            RowsSha256 = Sha(dto.Rows),
            GeneratedAt = now,
            OperatorId = operatorId,
            Grouping = dto.Grouping,
        };
        _db.Add(run);
        _db.AuditLogs.Add(new AuditLog
        {
            Action = GenerateAction,
            EntityType = "SalesBookRun",
            EntityId = run.Id.ToString(),
            Details = $"periudha={run.Period};libri={run.Kind};grupimi={run.Grouping};rreshta={run.RowCount};sha256={run.RowsSha256}",
            OperatorId = operatorId,
            At = now,
        });
        // The run and its audit record go in one SaveChanges call, so they are committed together.
        await _db.SaveChangesAsync(ct);
        return await RunDtoAsync(run, ct);
    }

    public async Task<IReadOnlyList<SalesBookRunDto>> RunsAsync(int take = 50, CancellationToken ct = default)
    {
        // Every run is loaded and then sorted in memory. The count is clamped, so take 0 returns
        // one run and take 500 returns 200.
        var runs = (await _db.Set<SalesBookRun>().AsNoTracking().ToListAsync(ct))
            .OrderByDescending(r => r.GeneratedAt).Take(Math.Clamp(take, 1, 200)).ToList();
        var names = await OperatorNamesAsync(runs.Select(r => r.OperatorId), ct);
        return runs.Select(r => ToDto(r, names)).ToList();
    }

    public async Task<(string FileName, byte[] Content)?> FileAsync(Guid runId, CancellationToken ct = default)
    {
        var run = await _db.Set<SalesBookRun>().AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId, ct);
        if (run is null) return null;
        // The file is built from the rows stored with the run, not from current data, so it
        // reproduces what was generated even after later edits.
        var rows = JsonSerializer.Deserialize<List<SalesBookRowDto>>(run.RowsJson, Json) ?? new();
        var vat = run.Kind == "vat" ? "TVSH" : "pa_TVSH";
        return ($"Libri_i_shitjes_{vat}_{run.Period}.xlsx", Xlsx(run.Kind, rows));
    }

    /// <summary>XLSX i librit të shitjes.</summary>
    public static byte[] Xlsx(string kind, IReadOnlyList<SalesBookRowDto> rows) =>
        BookCommon.Xlsx(kind == "vat" ? "LibriShitjes_TVSH" : "LibriShitjes_SM", SalesBookLayout.ColumnsOf(kind),
            vatNumberColumn: kind == "vat", firstRow: 4, rows: rows);

    // ----- regjistrat manualë -----

    public async Task<IReadOnlyList<SalesBookEntryDto>> EntriesAsync(string period, CancellationToken ct = default)
    {
        var (_, from, to) = PeriodOf(period);
        var f = Iso(from);
        var t = Iso(to);
        return (await _db.Set<SalesBookEntry>().AsNoTracking()
                .Where(e => string.Compare(e.Date, f) >= 0 && string.Compare(e.Date, t) <= 0)
                .OrderBy(e => e.Date).ThenBy(e => e.Number).ToListAsync(ct))
            .Select(ToDto).ToList();
    }

    public async Task<SalesBookEntryDto> CreateEntryAsync(UpsertSalesBookEntryRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        var entry = new SalesBookEntry { CreatedAt = now, OperatorId = operatorId };
        // Validation happens before the entry is added, so a rejected request leaves nothing
        // pending in the context.
        await ApplyAsync(entry, request, now, ct);
        _db.Add(entry);
        _db.AuditLogs.Add(EntryAudit(entry, "shtuar", operatorId, now));
        await _db.SaveChangesAsync(ct);
        return ToDto(entry);
    }

    public async Task<SalesBookEntryDto?> UpdateEntryAsync(Guid id, UpsertSalesBookEntryRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        var entry = await _db.Set<SalesBookEntry>().FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entry is null) return null;
        var now = _clock.UtcNow;
        // ApplyAsync assigns fields only after every check passes, so a rejected update leaves the
        // tracked entity unchanged.
        await ApplyAsync(entry, request, now, ct);
        _db.AuditLogs.Add(EntryAudit(entry, "ndryshuar", operatorId, now));
        await _db.SaveChangesAsync(ct);
        return ToDto(entry);
    }

    public async Task<bool> DeleteEntryAsync(Guid id, Guid? operatorId, CancellationToken ct = default)
    {
        var entry = await _db.Set<SalesBookEntry>().FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entry is null) return false;
        _db.Remove(entry);
        // The audit details are taken from the entity just removed, so they record its last stored
        // values.
        _db.AuditLogs.Add(EntryAudit(entry, "fshirë", operatorId, _clock.UtcNow));
        await _db.SaveChangesAsync(ct);
        return true;
    }

    private async Task ApplyAsync(SalesBookEntry e, UpsertSalesBookEntryRequest r, DateTimeOffset now, CancellationToken ct)
    {
        // The entry's kind comes from the current business, not from the request. A later change
        // of VAT status makes older entries show up as other-book warnings in BuildAsync.
        var kind = await KindAsync(ct);
        if (!DateOnly.TryParseExact((r.Date ?? "").Trim(), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var date))
            throw new ArgumentException("Data: yyyy-MM-dd.");
        var number = (r.Number ?? "").Trim();
        if (number.Length is 0 or > 60) throw new ArgumentException("Numri i faturës: 1–60 shenja.");
        var name = (r.BuyerName ?? "").Trim();
        if (name.Length is 0 or > 200) throw new ArgumentException("Emri i blerësit: 1–200 shenja.");
        var code = (r.BuyerCode ?? "").Trim();
        var allowed = SalesBookLayout.AllowedFor(kind, code);
        // Code "0" is refused here even if the layout allows it. It is only for the generated
        // zero-book row.
        if (allowed is null || code == "0")
            throw new ArgumentException($"NUI / NF: NUI (81…), numër fiskal (6…) ose kodi i ATK-së ({string.Join(", ", SalesBookLayout.CodesOf(kind).Where(c => c != "0"))}).");
        var vat = string.IsNullOrWhiteSpace(r.BuyerVatNumber) ? null : r.BuyerVatNumber.Trim();
        // A buyer VAT number is accepted only in the VAT book, and only in the shape IsVatNumber
        // checks.
        if (vat is not null && (kind != "vat" || !SalesBookLayout.IsVatNumber(vat)))
            throw new ArgumentException("Numri i TVSH-së së blerësit: 9 shifra që fillojnë me 3.");
        // Zero amounts are discarded before checks, and at least one non-zero amount is required.
        var amounts = (r.Amounts ?? new Dictionary<string, long>()).Where(a => a.Value != 0).ToDictionary(a => a.Key, a => a.Value);
        if (amounts.Count == 0) throw new ArgumentException("Shkruani të paktën një shumë.");
        var columns = SalesBookLayout.ColumnsOf(kind).ToDictionary(c => c.Key);
        foreach (var (code2, value) in amounts)
        {
            // Each box must exist in this book, must not be a calculated column, must be allowed
            // by the buyer code, and must stay within MaxAmountMinor in absolute value.
            if (!columns.TryGetValue(code2, out var column) || column.Calculated) throw new ArgumentException($"Kutia {code2} nuk shkruhet në këtë libër.");
            if (!allowed.Contains(code2)) throw new ArgumentException($"Kodi {code} nuk lejon kutinë {column.Box}.");
            if (Math.Abs(value) > MaxAmountMinor) throw new ArgumentException("Shuma është shumë e madhe.");
        }
        var note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim();
        if (note is { Length: > 300 }) throw new ArgumentException("Shënimi ka deri në 300 shenja.");
        e.Kind = kind;
        e.Date = Iso(date);
        e.Number = number;
        e.BuyerName = name;
        e.BuyerCode = code;
        e.BuyerVatNumber = vat;
        e.AmountsJson = JsonSerializer.Serialize(amounts, Json);
        e.Note = note;
        e.UpdatedAt = now;
    }

    private static SalesBookEntryDto ToDto(SalesBookEntry e) => new(e.Id, e.Kind, e.Date, e.Number, e.BuyerName,
        e.BuyerCode, e.BuyerVatNumber, JsonSerializer.Deserialize<Dictionary<string, long>>(e.AmountsJson, Json) ?? new(), e.Note);

    private async Task<SalesBookRunDto> RunDtoAsync(SalesBookRun r, CancellationToken ct) => ToDto(r, await OperatorNamesAsync([r.OperatorId], ct));

    /// <summary>
    /// Runs stored without a grouping are reported as "day". An operator id with no matching
    /// operator shows a null name.
    /// </summary>
    private static SalesBookRunDto ToDto(SalesBookRun r, IReadOnlyDictionary<Guid, string> names) => new(r.Id, r.Kind, r.Period,
        r.From, r.To, r.RowCount, JsonSerializer.Deserialize<Dictionary<string, long>>(r.TotalsJson, Json) ?? new(), r.GeneratedAt,
        r.OperatorId is { } id ? names.GetValueOrDefault(id) : null, r.Grouping ?? "day");

    private async Task<IReadOnlyDictionary<Guid, string>> OperatorNamesAsync(IEnumerable<Guid?> ids, CancellationToken ct)
    {
        // Null and repeated ids are removed before the single lookup query.
        var wanted = ids.Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
        return await _db.Operators.AsNoTracking().Where(o => wanted.Contains(o.Id)).ToDictionaryAsync(o => o.Id, o => o.Name, ct);
    }

    private static AuditLog EntryAudit(SalesBookEntry e, string what, Guid? operatorId, DateTimeOffset at) => new()
    {
        Action = EntryAction,
        EntityType = "SalesBookEntry",
        EntityId = e.Id.ToString(),
        Details = $"{what};data={e.Date};nr={e.Number.Replace(';', ',')};kodi={e.BuyerCode};shumat={e.AmountsJson}",
        OperatorId = operatorId,
        At = at,
    };

    private static string Iso(DateOnly d) => BookCommon.Iso(d);
    private static string Ddmm(DateOnly d) => BookCommon.Ddmm(d);
    private static DateOnly Parse(string iso) => BookCommon.ParseIso(iso);
    private static string Euro(long minor) => BookCommon.Euro(minor);
    private static string Sha(IEnumerable<SalesBookRowDto> rows) => BookCommon.Sha(rows);

    /// <summary>
    /// Web defaults mean camel-case property names and case-insensitive reading for all stored
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
