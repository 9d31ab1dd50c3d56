/*
 * Builds a period's purchase book from posted purchase invoices dated in the period plus manual
 * book entries. The book's kind, "vat" or "small", is read from the business record with the
 * lowest Id. Each row's amounts are sorted into boxes through PurchaseBookLayout, and the rows are
 * numbered and checked against the seller code. A generate call rebuilds the book, refuses it if
 * any error is found, and saves a run snapshot with its rows, totals and a SHA-256 of the rows.
 * Later builds compare against that hash to flag a stale run, and exports are built from the
 * snapshot. Manual entries are validated in ApplyAsync, and every create, update, delete and
 * generate writes an audit record in the same save.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Features.Partners;
using TelvoBex.Features.Purchases;
using TelvoBex.Features.SalesBook;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.PurchaseBook;

/// <summary>
/// "Libri i blerjes (TVSH)" dhe "Libri i blerjes (pa TVSH)". Gjenerohen vetëm nga Blerjet
/// e postuara + rreshtat me dorë; gabimet hetohen para gjenerimit.
/// </summary>
public sealed class PurchaseBookService(TelradorDbContext db, ITelradorClock clock)
{
    public const string GenerateAction = "PURCHASE_BOOK_GENERATE";
    public const string EntryAction = "PURCHASE_BOOK_ENTRY";
    /// <summary>
    /// The limit is in minor units: 100,000,000,000 cents is 1,000,000,000.00 €. ApplyAsync rejects
    /// any entry amount whose absolute value is above it.
    /// </summary>
    const long MaxAmountMinor = 1_00000000000; // 1 000 000 000,00 €

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads. The same options serialize and
    /// deserialize the stored amounts, rows and totals, so the stored JSON round-trips.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Periudha dhe intervali i saj, sipas orës lokale.</summary>
    public (string Period, DateOnly From, DateOnly To) PeriodOf(string? raw)
        => BookCommon.PeriodOf(raw, DateOnly.FromDateTime(clock.LocalNow.DateTime));

    /// <summary>Subjekti vepron si TVSH (libri me TVSH) apo si i vogël (libri pa TVSH).</summary>
    public async Task<string> KindAsync(CancellationToken ct = default)
    {
        // With no business row, the null-conditional comparison is false, so the book falls back
        // to "small".
        var business = await db.Businesses.AsNoTracking().OrderBy(row => row.Id).FirstOrDefaultAsync(ct);
        return business?.IsVatPayer == true ? "vat" : "small";
    }

    public async Task<SalesBookDto> BuildAsync(string? period, CancellationToken ct = default)
    {
        var (name, from, to) = PeriodOf(period);
        var kind = await KindAsync(ct);
        var issues = new List<SalesBookIssueDto>();
        var rows = new List<(string SortDate, int SortKind, SalesBookRowDto Dto)>();

        var fromIso = BookCommon.Iso(from);
        var toIso = BookCommon.Iso(to);

        // Dates are stored as yyyy-MM-dd strings, so comparing the strings gives the calendar
        // order, and both period bounds are included.
        var invoices = await db.Set<PurchaseInvoice>().AsNoTracking().Include(x => x.Lines)
            .Where(x => x.Status == "Posted")
            .Where(x => string.Compare(x.Date, fromIso) >= 0
                        && string.Compare(x.Date, toIso) <= 0)
            .ToListAsync(ct);

        // All sellers are loaded in one query. An invoice whose partner is missing keeps a null
        // seller, which gives an empty name and an empty code.
        var partnerIds = invoices.Select(x => x.PartnerId).Distinct().ToList();
        var partners = await db.Set<Partner>().AsNoTracking().Where(p => partnerIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        foreach (var invoice in invoices)
        {
            partners.TryGetValue(invoice.PartnerId, out var seller);
            // Lines that map to the same box are summed. For example, two lines of 1000 and 250 in
            // one box give 1250.
            var amounts = new Dictionary<string, long>();
            foreach (var line in invoice.Lines)
            {
                var (box, value) = PurchaseBookLayout.BoxOf(kind, invoice.Kind, line);
                amounts[box] = amounts.GetValueOrDefault(box) + value;
            }
            var code = CodeOf(invoice.Kind, seller);
            // The seller's VAT number is shown only in the VAT book, and only for a seller marked
            // as a VAT payer.
            var csv = kind == "vat" && seller is { IsVatPayer: true } ? seller.VatNumber : null;
            // Sort kind 0 puts invoices before manual entries that fall on the same date.
            rows.Add((invoice.Date, 0, Row(kind, BookCommon.ParseIso(invoice.Date), invoice.Number,
                seller?.LegalName ?? seller?.Name ?? "", code, csv, amounts, "invoice", invoice.Id, null)));
        }

        var entries = await db.Set<PurchaseBookEntry>().AsNoTracking()
            .Where(e => string.Compare(e.Date, fromIso) >= 0
                        && string.Compare(e.Date, toIso) <= 0)
            .ToListAsync(ct);
        foreach (var entry in entries)
        {
            // An entry stores the book kind that was current when it was written. If the kind
            // differs now, the entry only raises a warning and is left out of the book.
            if (entry.Kind != kind)
            {
                issues.Add(new SalesBookIssueDto("warning", null,
                    $"Rreshti me dorë {entry.Number} ({BookCommon.Ddmm(BookCommon.ParseIso(entry.Date))}) është " +
                    $"shkruar për librin {(entry.Kind == "vat" ? "me TVSH" : "pa TVSH")} " +
                    $"dhe nuk hyn në këtë libër."));
                continue;
            }
            // A null JSON value becomes an empty amounts map.
            var amounts = JsonSerializer.Deserialize<Dictionary<string, long>>(entry.AmountsJson, Json) ?? new();
            rows.Add((entry.Date, 1, Row(kind, BookCommon.ParseIso(entry.Date), entry.Number, entry.SellerName,
                entry.SellerCode, entry.SellerVatNumber, amounts, "entry", entry.Id, entry.Note)));
        }

        // Rows are sorted by date, then invoices before entries, then by number, all with ordinal
        // comparison. For example, numbers "10" and "9" on the same date sort "10" first. No is
        // then assigned from 1 in that order.
        var ordered = rows.OrderBy(r => r.SortDate, StringComparer.Ordinal).ThenBy(r => r.SortKind)
            .ThenBy(r => r.Dto.Number, StringComparer.Ordinal)
            .Select((r, i) => r.Dto with { No = i + 1 }).ToList();
        // A period with no rows still produces one zero row, dated on the last day of the period,
        // with code "0" and source "zero".
        if (ordered.Count == 0)
        {
            ordered.Add(Row(kind, to, "0", "Pa transaksione", "0", null, new(), "zero", null,
                "Libri me zero: s’ka blerje në këtë periudhë.") with { No = 1 });
        }

        // The check runs after numbering so that each issue can point at a row No.
        Check(kind, ordered, issues);

        var columns = PurchaseBookLayout.ColumnsOf(kind);
        // The latest run for this period name is chosen by GeneratedAt, whatever its kind.
        var runs = await db.Set<PurchaseBookRun>().AsNoTracking().Where(r => r.Period == name).ToListAsync(ct);
        var last = runs.MaxBy(r => r.GeneratedAt);

        // Issues are sorted by row, and those without a row count as 0, so they come first. The
        // final flag is true when a saved run exists and its rows hash no longer matches the
        // current rows.
        return new SalesBookDto(kind, name, fromIso, toIso, columns, PurchaseBookLayout.CodesOf(kind), ordered,
            BookCommon.Totals(columns, ordered), issues.OrderBy(i => i.RowNo ?? 0).ToList(),
            last is null ? null : await RunDtoAsync(last, ct),
            last is not null && last.RowsSha256 != BookCommon.Sha(ordered), "day");
    }

    /// <summary>NUI furnitori (81…), fiskal (6…) ose personal (1… / 2…), "8" për të huaj.</summary>
    static string CodeOf(string invoiceKind, Partner? seller)
    {
        // Imports, services from abroad and foreign sellers always get code "8", whatever
        // identifiers the partner has.
        if (invoiceKind == "Import" || invoiceKind == "ServiceAbroad" ||
            seller?.Kind == "Foreign")
        {
            return "8";
        }
        // The identifier is first chosen by the partner's kind. If that is null, the first
        // non-null of Nui, FiscalNumber and PersonalNumber is used, and a missing seller ends as
        // "".
        var code = seller?.Kind switch
        {
            "Arbk" => seller.Nui,
            "Atk" => seller.FiscalNumber,
            "Person" => seller.PersonalNumber,
            _ => null,
        } ?? seller?.Nui ?? seller?.FiscalNumber ?? seller?.PersonalNumber;
        return (code ?? "").Trim();
    }

    /// <summary>
    /// No starts at 0 and is set by BuildAsync after sorting. A blank VAT number is stored as null,
    /// and the calculated columns come from the entered amounts.
    /// </summary>
    static SalesBookRowDto Row(string kind, DateOnly date, string number, string seller, string code,
        string? vatNumber, Dictionary<string, long> amounts, string source, Guid? sourceId, string? detail)
        => new(0, BookCommon.Ddmm(date), number, seller, code,
            string.IsNullOrWhiteSpace(vatNumber) ? null : vatNumber.Trim(),
            amounts, PurchaseBookLayout.Calculate(kind, amounts), source, sourceId, detail);

    /// <summary>Çdo kuti duhet të pranojë kodin e furnitorit; një numër faturë jepet një herë për furnitor.</summary>
    static void Check(string kind, List<SalesBookRowDto> rows, List<SalesBookIssueDto> issues)
    {
        var columns = PurchaseBookLayout.ColumnsOf(kind).ToDictionary(c => c.Key);
        foreach (var row in rows)
        {
            // A null result means the code is not recognised. In that case the box checks are
            // skipped and one error is reported instead, worded differently when the code is
            // empty.
            var allowed = PurchaseBookLayout.AllowedFor(kind, row.BuyerCode);
            if (allowed is null)
            {
                issues.Add(new SalesBookIssueDto("error", row.No, row.BuyerCode.Length == 0
                    ? $"{row.Number}: furnitori s’ka NUI, numër fiskal ose numër personal. Plotësojeni te Partnerët."
                    : $"{row.Number}: “{row.BuyerCode}” nuk është NUI (81…), numër fiskal (6…), numër personal (1… / 2…) ose kod i ATK-së."));
                continue;
            }
            foreach (var (box, value) in row.Amounts)
            {
                // Zero amounts never raise a box error, even in a box the code does not allow.
                if (value != 0 && !Enumerable.Contains(allowed, box))
                {
                    issues.Add(new SalesBookIssueDto("error", row.No,
                        $"{row.Number}: kodi {row.BuyerCode} nuk lejon kutinë {columns.GetValueOrDefault(box)?.Box ?? box}." +
                        Hint(box, row.BuyerCode)));
                }
            }
            if (row.BuyerVatNumber is { } vat && !SalesBookLayout.IsVatNumber(vat))
            {
                issues.Add(new SalesBookIssueDto("error", row.No,
                    $"{row.Number}: numri i TVSH-së së furnitorit “{vat}” duhet të ketë 9 shifra dhe të fillojë me 3."));
            }
            // A code "0" row is valid only as the single row of an empty book.
            if (row.BuyerCode == "0" && rows.Count > 1)
            {
                issues.Add(new SalesBookIssueDto("error", row.No, "Libri me zero (kodi 0) vetëm kur s’ka asnjë rresht tjetër."));
            }
        }
        // The zero row is excluded. A repeated number and code pair is reported once, on the No of
        // its first row.
        foreach (var group in rows.Where(r => r.Source != "zero").GroupBy(r => (r.Number, r.BuyerCode)).Where(g => g.Count() > 1))
        {
            issues.Add(new SalesBookIssueDto("error", group.First().No,
                $"Fatura {group.Key.Number} e të njëjtit furnitor shfaqet {group.Count()} herë."));
        }
    }

    /// <summary>
    /// Adds an explanation only for a personal number, or for a NUI in box 51. Any other case adds
    /// nothing.
    /// </summary>
    static string Hint(string box, string code) => PurchaseBookLayout.NumberKind(code) switch
    {
        "np" => " Një person fizik nuk lëshon faturë me TVSH të zbritshme.",
        "nui" when box == "51" => " Blerjet nga fermerët (norma e sheshtë) janë vetëm nga fermerë me numër fiskal ose personal.",
        _ => "",
    };

    public async Task<SalesBookRunDto> GenerateAsync(string? period, Guid? operatorId, CancellationToken ct = default)
    {
        // The book is rebuilt here rather than taken from the caller, so the saved snapshot
        // matches the current data. Warnings do not block generation; only errors do.
        var book = await BuildAsync(period, ct);
        var errors = book.Issues.Where(i => i.Severity == "error").ToList();
        if (errors.Count > 0)
        {
            throw new SalesBookInvalidException(errors);
        }
        var now = clock.UtcNow;
        var run = new PurchaseBookRun
        {
            Kind = book.Kind,
            Period = book.Period, From = book.From, To = book.To,
            RowCount = book.Rows.Count,
            RowsJson = JsonSerializer.Serialize(book.Rows, Json),
            TotalsJson = JsonSerializer.Serialize(book.Totals, Json),
            RowsSha256 = BookCommon.Sha(book.Rows),
            GeneratedAt = now, OperatorId = operatorId,
        };
        db.Add(run);
        // The audit record is saved in the same SaveChanges as the run.
        db.AuditLogs.Add(new AuditLog
        {
            Action = GenerateAction, EntityType = nameof(PurchaseBookRun), EntityId = run.Id.ToString(),
            Details = $"periudha={run.Period};libri={run.Kind};rreshta={run.RowCount};sha256={run.RowsSha256}",
            OperatorId = operatorId, At = now,
        });
        await db.SaveChangesAsync(ct);
        return await RunDtoAsync(run, ct);
    }

    public async Task<IReadOnlyList<SalesBookRunDto>> RunsAsync(int take = 50, CancellationToken ct = default)
    {
        // All runs are loaded and then sorted in memory. The count is clamped, so take 0 returns 1
        // run and take 500 returns 200.
        var runs = (await db.Set<PurchaseBookRun>().AsNoTracking().ToListAsync(ct))
            .OrderByDescending(r => r.GeneratedAt).Take(Math.Clamp(take, 1, 200)).ToList();
        var names = await OperatorNamesAsync(runs.Select(r => r.OperatorId), ct);
        return runs.Select(r => ToDto(r, names)).ToList();
    }

    public async Task<(string FileName, byte[] Bytes)?> FileAsync(Guid runId, CancellationToken ct = default)
    {
        // Returns null for an unknown run. Otherwise the file is built from the run's stored rows,
        // not from current data.
        var run = await db.Set<PurchaseBookRun>().AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId, ct);
        if (run is null)
        {
            return null;
        }
        var rows = JsonSerializer.Deserialize<List<SalesBookRowDto>>(run.RowsJson, Json) ?? new();
        var kind = run.Kind == "vat" ? "TVSH" : "pa_TVSH";
        return ($"Libri_i_blerjes_{kind}_{run.Period}.xlsx", Xlsx(run.Kind, rows));
    }

    public static byte[] Xlsx(string kind, IReadOnlyList<SalesBookRowDto> rows)
        => BookCommon.Xlsx(kind == "vat" ? "LibriBlerjes_TVSH" : "LibriBlerjes_SM",
            PurchaseBookLayout.ColumnsOf(kind), kind == "vat", 4, rows);

    /// <summary>
    /// Lists entries of both book kinds in the period, in date order and then number order.
    /// </summary>
    public async Task<IReadOnlyList<SalesBookEntryDto>> EntriesAsync(string? period, CancellationToken ct = default)
    {
        var (_, from, to) = PeriodOf(period);
        var fromIso = BookCommon.Iso(from);
        var toIso = BookCommon.Iso(to);
        return (await db.Set<PurchaseBookEntry>().AsNoTracking()
                .Where(e => string.Compare(e.Date, fromIso) >= 0
                            && string.Compare(e.Date, toIso) <= 0)
                .OrderBy(e => e.Date).ThenBy(e => e.Number).ToListAsync(ct))
            .Select(ToDto).ToList();
    }

    public async Task<SalesBookEntryDto> CreateEntryAsync(UpsertSalesBookEntryRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        var now = clock.UtcNow;
        var entry = new PurchaseBookEntry { CreatedAt = now, OperatorId = operatorId };
        // ApplyAsync throws ArgumentException on invalid input before the entry is added, so a
        // failed request stores nothing.
        await ApplyAsync(entry, request, now, ct);
        db.Add(entry);
        db.AuditLogs.Add(EntryAudit(entry, "shtuar", operatorId, now));
        await db.SaveChangesAsync(ct);
        return ToDto(entry);
    }

    public async Task<SalesBookEntryDto?> UpdateEntryAsync(Guid id, UpsertSalesBookEntryRequest request, Guid? operatorId, CancellationToken ct = default)
    {
        // The entry is loaded with tracking so the field changes made by ApplyAsync are saved. Its
        // kind is reset to the current book kind.
        var entry = await db.Set<PurchaseBookEntry>().FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entry is null)
        {
            return null;
        }
        var now = clock.UtcNow;
        await ApplyAsync(entry, request, now, ct);
        db.AuditLogs.Add(EntryAudit(entry, "ndryshuar", operatorId, now));
        await db.SaveChangesAsync(ct);
        return ToDto(entry);
    }

    public async Task<bool> DeleteEntryAsync(Guid id, Guid? operatorId, CancellationToken ct = default)
    {
        var entry = await db.Set<PurchaseBookEntry>().FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entry is null)
        {
            return false;
        }
        db.Remove(entry);
        // The audit details are read from the entry's fields after Remove marks it, before the
        // save.
        db.AuditLogs.Add(EntryAudit(entry, "fshirë", operatorId, clock.UtcNow));
        await db.SaveChangesAsync(ct);
        return true;
    }

    async Task ApplyAsync(PurchaseBookEntry e, UpsertSalesBookEntryRequest r, DateTimeOffset now, CancellationToken ct)
    {
        var kind = await KindAsync(ct);
        // Only the exact yyyy-MM-dd format is accepted, after trimming; a null date is treated as
        // empty.
        if (!DateOnly.TryParseExact((r.Date ?? "").Trim(), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var date))
        {
            throw new ArgumentException("Data: yyyy-MM-dd.");
        }
        var number = (r.Number ?? "").Trim();
        // The length is taken after trimming, so a number made only of spaces fails as empty.
        if (number.Length is > 64 or 0)
        {
            throw new ArgumentException("Numri i faturës: 1–64 shenja.");
        }
        var buyer = (r.BuyerName ?? "").Trim();
        if (buyer.Length is > 200 or 0)
        {
            throw new ArgumentException("Emri i shitësit: 1–200 shenja.");
        }
        var code = (r.BuyerCode ?? "").Trim();
        var allowed = PurchaseBookLayout.AllowedFor(kind, code);
        // Code "0" is refused even if the layout allows it, because it is kept for the zero row
        // that BuildAsync adds to an empty book.
        if (allowed is null || code == "0")
        {
            throw new ArgumentException(
                "NUI / NF / NP: NUI (81…), numër fiskal (6…), numër personal (1… / 2…) ose kodi i ATK-së (" +
                string.Join(", ", PurchaseBookLayout.CodesOf(kind).Where(c => c != "0")) + ").");
        }
        var vatNumber = string.IsNullOrWhiteSpace(r.BuyerVatNumber) ? null : r.BuyerVatNumber.Trim();
        // A seller VAT number is accepted only in the VAT book and only if it passes IsVatNumber.
        if (vatNumber is not null && (kind != "vat" || !SalesBookLayout.IsVatNumber(vatNumber)))
        {
            throw new ArgumentException("Numri i TVSH-së së shitësit: 9 shifra që fillojnë me 3.");
        }
        // Zero amounts are dropped before checking, so a request with only zeros fails as having
        // no amounts.
        var amounts = (r.Amounts ?? new Dictionary<string, long>()).Where(a => a.Value != 0).ToDictionary(a => a.Key, a => a.Value);
        if (amounts.Count == 0)
        {
            throw new ArgumentException("Shkruani të paktën një shumë.");
        }
        var columns = PurchaseBookLayout.ColumnsOf(kind).ToDictionary(c => c.Key);
        foreach (var (box, value) in amounts)
        {
            // Each box must be a column of this book that is entered by hand, not a calculated
            // one, and it must be allowed for the code.
            if (!columns.TryGetValue(box, out var column) || column.Calculated)
            {
                throw new ArgumentException($"Kutia {box} nuk shkruhet në këtë libër.");
            }
            if (!Enumerable.Contains(allowed, box))
            {
                throw new ArgumentException($"Kodi {code} nuk lejon kutinë {column.Box}.");
            }
            if (Math.Abs(value) > MaxAmountMinor)
            {
                throw new ArgumentException("Shuma është shumë e madhe.");
            }
        }
        var note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim();
        if (note is { Length: > 300 })
        {
            throw new ArgumentException("Shënimi ka deri në 300 shenja.");
        }

        // Fields are assigned only after every check passes, so a rejected update leaves the
        // tracked entry unchanged.
        e.Kind = kind;
        e.Date = BookCommon.Iso(date);
        e.Number = number;
        e.SellerName = buyer;
        e.SellerCode = code;
        e.SellerVatNumber = vatNumber;
        e.AmountsJson = JsonSerializer.Serialize(amounts, Json);
        e.Note = note;
        e.UpdatedAt = now;
    }

    static SalesBookEntryDto ToDto(PurchaseBookEntry e) => new(e.Id, e.Kind, e.Date, e.Number, e.SellerName,
        e.SellerCode, e.SellerVatNumber,
        JsonSerializer.Deserialize<Dictionary<string, long>>(e.AmountsJson, Json) ?? new(), e.Note);

    async Task<SalesBookRunDto> RunDtoAsync(PurchaseBookRun r, CancellationToken ct)
        => ToDto(r, await OperatorNamesAsync(new[] { r.OperatorId }, ct));

    /// <summary>
    /// The operator name is null when the run has no operator or the operator is not found.
    /// </summary>
    static SalesBookRunDto ToDto(PurchaseBookRun r, IReadOnlyDictionary<Guid, string> names)
        => new(r.Id, r.Kind, r.Period, r.From, r.To, r.RowCount,
            JsonSerializer.Deserialize<Dictionary<string, long>>(r.TotalsJson, Json) ?? new(),
            r.GeneratedAt, r.OperatorId is { } id ? names.GetValueOrDefault(id) : null, "day");

    async Task<IReadOnlyDictionary<Guid, string>> OperatorNamesAsync(IEnumerable<Guid?> ids, CancellationToken ct)
    {
        // Null ids are dropped and duplicates removed before the single lookup query.
        var wanted = ids.Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
        return await db.Operators.AsNoTracking().Where(o => wanted.Contains(o.Id)).ToDictionaryAsync(o => o.Id, o => o.Name, ct);
    }

    static AuditLog EntryAudit(PurchaseBookEntry e, string what, Guid? operatorId, DateTimeOffset at) => new()
    {
        Action = EntryAction, EntityType = nameof(PurchaseBookEntry), EntityId = e.Id.ToString(),
        Details = $"{what};data={e.Date};nr={e.Number.Replace(';', ',')};kodi={e.SellerCode};shumat={e.AmountsJson}",
        OperatorId = operatorId, At = at,
    };
}
