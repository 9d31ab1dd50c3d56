/*
 * Builds CSV and PDF exports of three record sets: coupons whose transmit status is not Sent, the
 * audit log, and the technical outage log, each optionally limited to an ExportPeriod. Each public
 * export loads its rows through a private loader, writes one audit row about itself through
 * AuditAsync, renders either a BOM-prefixed CSV through Csv or an A4 landscape QuestPDF table
 * through Cell, and wraps the bytes with NamedFile, which stamps the name with local time. Audit
 * exports first run the chain verification and print it next to the coupon integrity result held
 * in the shared FiscalIntegrityState. Count methods use the same filters as the loaders, so they
 * report how many rows an export would hold.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Application.Coupons;
using TelvoBex.Application.Integrity;
using TelvoBex.Infrastructure.Export;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Export;

/// <summary>
/// Eksportimi në CSV dhe PDF i kuponëve të pa-transmetuar, i audit log-ut dhe i ditarit
/// të ndërprerjeve teknike. Filtri i periudhës për kuponët aplikohet në
/// <see cref="Coupon.IssuedAtUnix"/>. Çdo eksport shënohet vetë si rresht në audit log.
/// </summary>
public sealed class FiscalExportService : IFiscalExportService
{
    /// <summary>Kolonat e eksportit të audit log-ut.</summary>
    private static readonly string[] AuditHeaders =
    [
        "Nr", "DataOra", "OperatorKodi", "OperatorEmri",
        "Veprimi", "Entiteti", "EntitetId", "Payload",
        "HashiMeparshem", "HashiAktual", "Integriteti",
    ];

    /// <summary>
    /// Shared by every loader and by AuditAsync, so each export's own audit row is saved through
    /// the same context that read the data.
    /// </summary>
    private readonly TelradorDbContext _db;
    private readonly ITelradorClock _clock;
    private readonly IAuditChainService _auditChain;
    /// <summary>
    /// Only its Coupons result is read here, to print the coupon integrity summary; nothing in this
    /// class sets it.
    /// </summary>
    private readonly FiscalIntegrityState _integrity;

    public FiscalExportService(
        TelradorDbContext db,
        ITelradorClock clock,
        IAuditChainService auditChain,
        FiscalIntegrityState integrity)
    {
        _db = db;
        _clock = clock;
        _auditChain = auditChain;
        _integrity = integrity;
    }

    /// <summary>
    /// Runs once before the type is first used, so the QuestPDF setting is in place before any
    /// GeneratePdf call below.
    /// </summary>
    static FiscalExportService()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <summary>
    /// Uses the same Unsent and InPeriod filters as LoadUnsentAsync, so the count matches the rows
    /// an unsent export would contain when the data has not changed in between.
    /// </summary>
    public Task<int> CountUnsentAsync(ExportPeriod? period = null, CancellationToken ct = default) =>
        InPeriod(Unsent(_db.Coupons), period).CountAsync(ct);

    public async Task<ExportFile> ExportUnsentCsvAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        // Rows are loaded before the audit row is written, so the count stored in that audit entry
        // is the number of exported coupons.
        var rows = await LoadUnsentAsync(period, ct);
        await AuditAsync("Export.UnsentCsv", rows.Count, ct);

        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM: Excel e hap skedarin si UTF-8
        // The 22 header names must stay in the same order as the 22 values appended per coupon
        // below; the CSV has no other column mapping.
        sb.AppendLine(string.Join(",", "NrKupon", "NrDitor", "NUIKF", "Lloji", "DataOra", "TotalEUR",
            "TvshEUR", "PaTvshEUR", "Offline", "Status", "Gabimi", "NUI", "Dega",
            "PosId", "TelradorId", "Operator", "Pagesa", "Artikuj", "ReferenceNo", "ArsyeAnulimi",
            "KodiBllokut", "NrBllokut"));
        foreach (var c in rows)
        {
            // Every value passes through Csv, so names, errors and the joined payment and line
            // lists that contain commas, quotes or line breaks are quoted rather than splitting
            // the row.
            sb.AppendLine(string.Join(",",
                Csv(c.CouponNumber.ToString(CultureInfo.InvariantCulture)),
                Csv(c.DailyNumber.ToString(CultureInfo.InvariantCulture)),
                Csv(c.Nuikf),
                Csv(c.Type.ToString()),
                Csv(_clock.FormatLocal(c.IssuedAt)),
                Csv(FiscalMoney.FormatTotal(c.TotalMinor)),
                Csv(FiscalMoney.FormatTotal(c.TotalTaxMinor)),
                Csv(FiscalMoney.FormatTotal(c.TotalNoTaxMinor)),
                Csv(c.IsOffline ? "1" : "0"),
                Csv(c.TransmitStatus.ToString()),
                Csv(c.LastTransmitError),
                Csv(c.Business.Nui.ToString(CultureInfo.InvariantCulture)),
                Csv(c.Branch.AtkBranchId.ToString(CultureInfo.InvariantCulture)),
                Csv(c.PosDevice.AtkPosId.ToString(CultureInfo.InvariantCulture)),
                Csv(TelradorIdOf(c)),
                Csv(c.Operator.Name),
                Csv(PaymentsOf(c)),
                Csv(LinesOf(c)),
                Csv(c.ReferenceCouponNumber?.ToString(CultureInfo.InvariantCulture)),
                Csv(c.CancelReason),
                Csv(c.TaxBlockCode),
                Csv(c.TaxBlockCouponNo?.ToString("D2", CultureInfo.InvariantCulture))));
        }

        // A null period adds nothing to the stem, because concatenating a null string yields the
        // stem alone.
        return NamedFile("atk-unsent" + period?.Suffix, "csv", "text/csv; charset=utf-8",
            Encoding.UTF8.GetBytes(sb.ToString()));
    }

    public async Task<ExportFile> ExportUnsentPdfAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        var rows = await LoadUnsentAsync(period, ct);
        await AuditAsync("Export.UnsentPdf", rows.Count, ct);

        // Taken once before rendering, so every page header shows the same generation time.
        var generated = _clock.FormatLocal(_clock.UtcNow);
        var bytes = Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Black));

                page.Header().Column(col =>
                {
                    col.Item().Text("Eksport kuponësh të pa-transmetuar te SIATK")
                        .FontSize(14).SemiBold();
                    col.Item().Text($"Gjeneruar: {generated}. Numri: {rows.Count}.")
                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    // QuestPDF fills table cells left to right and wraps after the defined column
                    // count, so these 10 columns, the 10 header labels and the 10 Cell calls per
                    // coupon must stay equal or rows shift.
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(42);  // Nr
                        c.ConstantColumn(38);  // Ditor
                        c.RelativeColumn(1.4f); // NUIKF
                        c.ConstantColumn(42);  // Lloji
                        c.RelativeColumn(1.3f); // Data/ora
                        c.ConstantColumn(48);  // Total €
                        c.ConstantColumn(48);  // Statusi
                        c.ConstantColumn(52);  // Offline
                        c.RelativeColumn(1.6f); // TELRADOR ID
                        c.RelativeColumn(2.2f); // Gabimi
                    });

                    table.Header(h =>
                    {
                        foreach (var label in new[]
                        {
                            "Nr", "Ditor", "NUIKF", "Lloji", "Data/ora", "Total €",
                            "Status", "Offline", "TELRADOR ID", "Gabimi",
                        })
                        {
                            h.Cell().BorderBottom(1).Padding(3).Text(label).SemiBold();
                        }
                    });

                    // With no rows, a single cell spanning all 10 columns shows the message and
                    // the lambda returns before the row loop.
                    if (rows.Count == 0)
                    {
                        table.Cell().ColumnSpan(10).Padding(8)
                            .Text("Nuk ka kuponë të pa-transmetuar.");
                        return;
                    }

                    foreach (var c in rows)
                    {
                        Cell(table, c.CouponNumber.ToString(CultureInfo.InvariantCulture));
                        Cell(table, c.DailyNumber.ToString(CultureInfo.InvariantCulture));
                        Cell(table, c.Nuikf);
                        // Unlike the CSV, which writes the raw type, the PDF shows the type with
                        // its tax block code and number when one is set.
                        Cell(table, TypeOf(c));
                        Cell(table, _clock.FormatLocal(c.IssuedAt));
                        // The amount is formatted first and then passed to NumberGrouping.Group,
                        // which the CSV omits.
                        Cell(table, NumberGrouping.Group(FiscalMoney.FormatTotal(c.TotalMinor)));
                        Cell(table, c.TransmitStatus.ToString());
                        Cell(table, c.IsOffline ? "PO" : "JO");
                        Cell(table, TelradorIdOf(c));
                        // Errors are trimmed and cut to 80 characters so one long message does not
                        // swell a table row.
                        Cell(table, Truncate(c.LastTransmitError, 80));
                    }
                });

                page.Footer().AlignRight().Text(text =>
                {
                    text.Span("Faqe ");
                    text.CurrentPageNumber();
                    text.Span(" / ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf();

        return NamedFile("atk-unsent" + period?.Suffix, "pdf", "application/pdf", bytes);
    }

    public async Task<int> CountAuditAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        // Without a period the database counts rows directly; with one, the whole log is loaded
        // and filtered in memory by LoadAuditAsync, including its operator and coupon lookups.
        if (period is null)
            return await _db.AuditLogs.AsNoTracking().CountAsync(ct);

        // Periudha filtrohet në memorie: ngarkohet regjistri dhe pritet te periudha.
        return (await LoadAuditAsync(period, ct)).Count;
    }

    public async Task<ExportFile> ExportAuditCsvAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        // Verification runs before this export writes its own audit row, so the printed chain
        // result describes the log as it was before the export.
        var check = await _auditChain.VerifyAsync(ct);
        var rows = await LoadAuditAsync(period, ct);
        // Because rows were already loaded, the audit entry written here for this export does not
        // appear in the file it produces.
        await AuditAsync("Export.AuditCsv", rows.Count, ct, "AuditLog"); // pas leximit

        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM: Excel e hap skedarin si UTF-8
        sb.AppendLine(string.Join(",", AuditHeaders.Select(Csv)));
        foreach (var row in rows)
        {
            // The CSV keeps full hashes; the PDF passes fullHash false and prints shortened ones.
            sb.AppendLine(string.Join(",", AuditValues(row, fullHash: true).Select(Csv)));
        }

        // Two trailer rows follow the data, with the label in the Veprimi column and the summary
        // in the Payload column, padded with empty cells to line up with AuditHeaders.
        sb.AppendLine(string.Join(",",
            new[] { "", "", "", "", "IntegrityCheck", "", "", ChainSummary(check) }.Select(Csv)));
        sb.AppendLine(string.Join(",",
            new[] { "", "", "", "", "IntegrityCheck kuponët", "", "", CouponSummary(_integrity.Coupons) }.Select(Csv)));
        return NamedFile("atk-audit" + period?.Suffix, "csv", "text/csv; charset=utf-8",
            Encoding.UTF8.GetBytes(sb.ToString()));
    }

    public async Task<ExportFile> ExportAuditPdfAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        var check = await _auditChain.VerifyAsync(ct);
        var rows = await LoadAuditAsync(period, ct);
        await AuditAsync("Export.AuditPdf", rows.Count, ct, "AuditLog");

        var generated = _clock.FormatLocal(_clock.UtcNow);
        var bytes = Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontSize(7).FontColor(Colors.Black));

                page.Header().Column(col =>
                {
                    col.Item().Text("Eksport audit log").FontSize(14).SemiBold();
                    col.Item().Text($"Gjeneruar: {generated}. Numri: {rows.Count}.")
                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                    col.Item().Text("IntegrityCheck (zinxhiri i regjistrit): " + ChainSummary(check))
                        .FontSize(9).FontColor(check.Ok ? Colors.Green.Darken2 : Colors.Red.Darken2);
                    col.Item().Text("IntegrityCheck (kuponët kundrejt payload-it të nënshkruar): "
                            + CouponSummary(_integrity.Coupons))
                        .FontSize(9).FontColor(_integrity.Coupons?.Ok == false
                            ? Colors.Red.Darken2 : Colors.Green.Darken2);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    // The 11 relative widths must match the 11 AuditHeaders entries and the 11
                    // values from AuditValues.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(0.5f);  // Nr
                        c.RelativeColumn(1.2f);  // DataOra
                        c.RelativeColumn(0.8f);  // OperatorKodi
                        c.RelativeColumn(1f);    // OperatorEmri
                        c.RelativeColumn(1f);    // Veprimi
                        c.RelativeColumn(0.8f);  // Entiteti
                        c.RelativeColumn(1.2f);  // EntitetId
                        c.RelativeColumn(2.6f);  // Payload
                        c.RelativeColumn(1.1f);  // HashiMeparshem
                        c.RelativeColumn(1.1f);  // HashiAktual
                        c.RelativeColumn(0.8f);  // Integriteti
                    });

                    table.Header(h =>
                    {
                        foreach (var label in AuditHeaders)
                            h.Cell().BorderBottom(1).Padding(3).Text(label).SemiBold();
                    });

                    if (rows.Count == 0)
                    {
                        // Spans all 11 columns so the empty-log message sits on one full-width
                        // row.
                        table.Cell().ColumnSpan(11).Padding(8).Text("Nuk ka rreshta në audit log.");
                        return;
                    }

                    foreach (var row in rows)
                    {
                        foreach (var value in AuditValues(row, fullHash: false))
                            Cell(table, value);
                    }
                });

                page.Footer().AlignRight().Text(text =>
                {
                    text.Span("Faqe ");
                    text.CurrentPageNumber();
                    text.Span(" / ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf();

        return NamedFile("atk-audit" + period?.Suffix, "pdf", "application/pdf", bytes);
    }

    public async Task<int> CountOutagesAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        // Same pattern as CountAuditAsync: direct count without a period, in-memory filtering
        // through LoadOutagesAsync with one.
        if (period is null)
            return await _db.TechnicalOutages.AsNoTracking().CountAsync(ct);
        return (await LoadOutagesAsync(period, ct)).Count;
    }

    public async Task<ExportFile> ExportOutagesCsvAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        // Loading also fills CouponsIssuedDuring for open outages; the rows are untracked, so the
        // SaveChangesAsync inside AuditAsync does not write that value back.
        var rows = await LoadOutagesAsync(period, ct);
        await AuditAsync("Export.OutageCsv", rows.Count, ct, "TechnicalOutage");

        var sb = new StringBuilder();
        // Same byte order mark as the other CSV exports.
        sb.Append('\uFEFF');
        sb.AppendLine(string.Join(",",
            "Fillimi", "Mbarimi", "Hapur", "Lloji", "Arsyeja",
            "NumeratorPara", "NumeratorPas", "KuponaGjate", "KohezgjatjaSekonda"));

        foreach (var row in rows)
        {
            // An open outage gets an empty end time, 1 in the open flag, an empty end counter and
            // a duration measured up to the current time.
            sb.AppendLine(string.Join(",",
                Csv(_clock.FormatLocal(row.StartedAt)),
                Csv(row.EndedAt is { } ended ? _clock.FormatLocal(ended) : ""),
                Csv(row.EndedAtUnix is null ? "1" : "0"),
                Csv(row.Kind),
                Csv(row.Reason),
                Csv(row.CouponNumberAtStart.ToString(CultureInfo.InvariantCulture)),
                Csv(row.CouponNumberAtEnd?.ToString(CultureInfo.InvariantCulture) ?? ""),
                Csv(row.CouponsIssuedDuring.ToString(CultureInfo.InvariantCulture)),
                Csv(DurationSeconds(row).ToString(CultureInfo.InvariantCulture))));
        }

        return NamedFile("atk-nderprerje" + period?.Suffix, "csv", "text/csv; charset=utf-8",
            Encoding.UTF8.GetBytes(sb.ToString()));
    }

    public async Task<ExportFile> ExportOutagesPdfAsync(ExportPeriod? period = null, CancellationToken ct = default)
    {
        var rows = await LoadOutagesAsync(period, ct);
        await AuditAsync("Export.OutagePdf", rows.Count, ct, "TechnicalOutage");

        var generated = _clock.FormatLocal(_clock.UtcNow);
        var bytes = Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Black));

                page.Header().Column(col =>
                {
                    col.Item().Text("Ditar i ndërprerjes teknike").FontSize(14).SemiBold();
                    col.Item().Text("Fillimi dhe mbarimi i ndërprerjeve të komunikimit me SIATK. "
                            + $"Gjeneruar: {generated}. Numri: {rows.Count}.")
                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(1.4f);  // Fillimi
                        c.RelativeColumn(1.4f);  // Mbarimi
                        c.RelativeColumn(0.7f);  // Lloji
                        c.RelativeColumn(0.9f);  // Gjendja
                        c.RelativeColumn(2.2f);  // Arsyeja
                        c.RelativeColumn(0.8f);  // Numeratori para
                        c.RelativeColumn(0.8f);  // Numeratori pas
                        c.RelativeColumn(0.7f);  // Kuponë
                    });

                    table.Header(h =>
                    {
                        foreach (var label in new[]
                        {
                            "Fillimi", "Mbarimi", "Lloji", "Gjendja", "Arsyeja",
                            "Nr para", "Nr pas", "Kuponë",
                        })
                        {
                            h.Cell().BorderBottom(1).Padding(3).Text(label).SemiBold();
                        }
                    });

                    if (rows.Count == 0)
                    {
                        // Spans the 8 defined columns, matching the 8 header labels and the 8 Cell
                        // calls per outage.
                        table.Cell().ColumnSpan(8).Padding(8).Text("Nuk ka ndërprerje të regjistruara.");
                        return;
                    }

                    foreach (var row in rows)
                    {
                        Cell(table, _clock.FormatLocal(row.StartedAt));
                        Cell(table, row.EndedAt is { } end ? _clock.FormatLocal(end) : "në vazhdim");
                        Cell(table, row.Kind);
                        // Open rows, detected by a null EndedAtUnix, show the open label; closed
                        // ones show the duration formatted by FormatDuration.
                        Cell(table, row.EndedAtUnix is null ? "Hapur" : FormatDuration(DurationSeconds(row)));
                        Cell(table, Truncate(row.Reason, 80));
                        Cell(table, row.CouponNumberAtStart.ToString(CultureInfo.InvariantCulture));
                        Cell(table, row.CouponNumberAtEnd?.ToString(CultureInfo.InvariantCulture) ?? "");
                        Cell(table, row.CouponsIssuedDuring.ToString(CultureInfo.InvariantCulture));
                    }
                });

                page.Footer().AlignRight().Text(text =>
                {
                    text.Span("Faqe ");
                    text.CurrentPageNumber();
                    text.Span(" / ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf();

        return NamedFile("atk-nderprerje" + period?.Suffix, "pdf", "application/pdf", bytes);
    }

    /// <summary>
    /// Null values become empty text; every data cell shares this thin grey bottom border and
    /// padding.
    /// </summary>
    private static void Cell(TableDescriptor table, string? value) =>
        table.Cell().BorderBottom(0.4f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(value ?? "");

    /// <summary>
    /// The bounds form a half-open range on the Unix issue time: with from 1000 and to 2000, a
    /// coupon at 1000 is included and one at 2000 is not. Either bound may be null and is then left
    /// open.
    /// </summary>
    private IQueryable<Coupon> InPeriod(IQueryable<Coupon> source, ExportPeriod? period)
    {
        if (period is null) return source;
        var (from, to) = period.Unix(_clock);
        if (from is { } f) source = source.Where(x => x.IssuedAtUnix >= f);
        if (to is { } until) source = source.Where(x => x.IssuedAtUnix < until);
        return source;
    }

    /// <summary>
    /// Every status other than Sent counts as unsent, so any status added later falls into this
    /// export unless it is excluded here.
    /// </summary>
    private IQueryable<Coupon> Unsent(IQueryable<Coupon> source) =>
        source.Where(x => x.TransmitStatus != TransmitStatus.Sent);

    private async Task<List<Coupon>> LoadUnsentAsync(ExportPeriod? period, CancellationToken ct)
    {
        // The Includes supply Business, Branch, PosDevice, Operator, Lines and Payments, which the
        // CSV and PDF dereference directly for every row.
        var rows = await InPeriod(Unsent(_db.Coupons), period)
            .AsNoTracking()
            .Include(x => x.Lines)
            .Include(x => x.Payments)
            .Include(x => x.Business)
            .Include(x => x.Branch)
            .Include(x => x.PosDevice)
            .Include(x => x.Operator)
            .ToListAsync(ct);
        // Sorted in memory after loading, by issue time and then by coupon number for coupons
        // issued in the same second.
        return rows.OrderBy(x => x.IssuedAtUnix).ThenBy(x => x.CouponNumber).ToList();
    }

    /// <summary>
    /// Rreshtat e audit log-ut, të filtruar sipas periudhës dhe të renditur sipas numrit,
    /// me kodin dhe emrin e operatorit dhe payload-in e rindërtuar për rreshtat e kuponëve.
    /// </summary>
    private async Task<List<AuditRow>> LoadAuditAsync(ExportPeriod? period, CancellationToken ct)
    {
        // The full log is read and the period applied in memory using Instants, the DateTime
        // bounds, rather than the Unix bounds used for coupons; the range is again half-open.
        var logs = await _db.AuditLogs.AsNoTracking().ToListAsync(ct);
        if (period is not null)
        {
            var (start, end) = period.Instants(_clock);
            logs = logs
                .Where(x => (start is null || x.At >= start) && (end is null || x.At < end))
                .ToList();
        }

        // Rows with an equal Seq are ordered by time; AuditValues prints an empty number for a Seq
        // of zero or less.
        logs = logs.OrderBy(x => x.Seq).ThenBy(x => x.At).ToList();

        var ids = logs
            .Where(x => x.OperatorId.HasValue)
            .Select(x => x.OperatorId!.Value)
            .Distinct()
            .ToList();
        // When no row carries an operator id the query is skipped and an empty dictionary is used.
        Dictionary<Guid, Operator> operators;
        if (ids.Count == 0)
        {
            operators = new Dictionary<Guid, Operator>();
        }
        else
        {
            operators = await _db.Operators.AsNoTracking()
                .Where(x => ids.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, ct);
        }

        // Only coupon rows whose EntityId parses as a Guid are looked up; TryParse guards the
        // Parse that follows.
        var couponIds = logs
            .Where(x => RefersToCoupon(x) && Guid.TryParse(x.EntityId, out _))
            .Select(x => Guid.Parse(x.EntityId!))
            .Distinct()
            .ToList();
        Dictionary<Guid, Coupon> coupons;
        if (couponIds.Count == 0)
        {
            coupons = new Dictionary<Guid, Coupon>();
        }
        else
        {
            // These Includes supply everything AuditCouponPayload.From reads to rebuild the
            // payload, including the business reached through the branch.
            coupons = await _db.Coupons.AsNoTracking()
                .Include(x => x.Lines)
                .Include(x => x.Payments)
                .Include(x => x.TaxGroups)
                .Include(x => x.Operator)
                .Include(x => x.PosDevice)
                .Include(x => x.Branch).ThenInclude(x => x.Business)
                .Where(x => couponIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, ct);
        }

        return logs.Select(log =>
        {
            // When the lookup misses, op stays null, so the operator code and name are null and
            // print as empty cells.
            operators.TryGetValue(log.OperatorId ?? Guid.Empty, out var op);
            return new AuditRow(log, op?.Code, op?.Name, PayloadOf(log, coupons));
        }).ToList();
    }

    /// <summary>Rreshti i eksportit të audit log-ut, me kodin dhe emrin e operatorit.</summary>
    private sealed record AuditRow(
        AuditLog Log,
        string? OperatorCode,
        string? OperatorName,
        string? Payload);

    /// <summary>
    /// Both entity type spellings are accepted, ignoring case, so rows written under either name
    /// are treated as coupon rows.
    /// </summary>
    private static bool RefersToCoupon(AuditLog log) =>
        string.Equals(log.EntityType, "Coupon", StringComparison.OrdinalIgnoreCase)
        || string.Equals(log.EntityType, "coupons", StringComparison.OrdinalIgnoreCase);

    /// <summary>Payload-i i rreshtit: për rreshtat e kuponëve rindërtohet nga kuponi, me arsyen
    /// offline ose detajet shtesë; përndryshe mbeten detajet e ruajtura.</summary>
    private string PayloadOf(AuditLog log, IReadOnlyDictionary<Guid, Coupon> coupons)
    {
        // Stored details are the fallback for non-coupon rows, unparsable ids and coupons that
        // could not be loaded.
        var details = log.Details ?? "";
        if (!RefersToCoupon(log)
            || !Guid.TryParse(log.EntityId, out var couponId)
            || !coupons.TryGetValue(couponId, out var coupon))
        {
            return details;
        }

        var couponPayload = AuditCouponPayload.From(coupon, _clock);
        // For offline queue rows the stored details carry the offline reason; with details
        // containing offlineArsye=timeout, the result is the rebuilt payload followed by
        // |offlineArsye=timeout.
        if (string.Equals(log.Action, "Coupon.OfflineQueued", StringComparison.Ordinal))
        {
            var reason = OfflineReason(details);
            return string.IsNullOrWhiteSpace(reason) ? couponPayload : $"{couponPayload}|offlineArsye={reason}";
        }

        // For other coupon rows, leftover details are appended after a pipe; details of "  note  "
        // give payload|note.
        var extra = ExtraDetails(details);
        return extra is null ? couponPayload : $"{couponPayload}|{extra}";
    }

    private static string? ExtraDetails(string details)
    {
        var trimmed = details.Trim();
        // Empty details, details containing lloji= and details starting with n= are dropped,
        // leaving the rebuilt payload alone.
        if (trimmed.Length == 0 || trimmed.Contains("lloji=", StringComparison.Ordinal)
            || trimmed.StartsWith("n=", StringComparison.Ordinal)) return null;
        return trimmed;
    }

    /// <summary>Arsyeja offline nga detajet e rreshtit: teksti pas <c>offlineArsye=</c>, ose
    /// detajet e plota kur nuk përmbajnë <c>lloji=</c>.</summary>
    private static string? OfflineReason(string details)
    {
        if (string.IsNullOrWhiteSpace(details)) return null;
        const string Tag = "offlineArsye=";
        var cut = details.IndexOf(Tag, StringComparison.Ordinal);
        // Everything after the tag is returned, so details of lloji=X;offlineArsye=timeout give
        // timeout.
        if (cut >= 0) return details[(cut + Tag.Length)..];
        // Without the tag, details containing lloji= give null, and any other text is returned
        // whole as the reason.
        return details.Contains("lloji=", StringComparison.Ordinal) ? null : details;
    }

    private async Task<List<TechnicalOutage>> LoadOutagesAsync(ExportPeriod? period, CancellationToken ct)
    {
        var rows = await _db.TechnicalOutages.AsNoTracking().ToListAsync(ct);
        if (period is not null)
        {
            // Outages are kept when they overlap the half-open period: with bounds 1000 and 2000,
            // an outage from 900 to 1100 or an open one from 1500 is kept, while one ending at 999
            // or starting at 2000 is dropped.
            var (start, end) = period.Unix(_clock);
            rows = rows
                .Where(x => (end is null || x.StartedAtUnix < end) &&
                    (start is null || x.EndedAtUnix is null || x.EndedAtUnix >= start))
                .ToList();
        }

        // Id breaks ties between outages that started in the same second, keeping the export order
        // stable.
        rows = rows.OrderBy(x => x.StartedAtUnix).ThenBy(x => x.Id).ToList();

        // Each open outage gets one count query over all coupons issued from its start up to this
        // moment, inclusive at both ends.
        var nowUnix = _clock.ToUnixSeconds(_clock.UtcNow);
        foreach (var row in rows.Where(x => x.EndedAtUnix is null))
        {
            row.CouponsIssuedDuring = await _db.Coupons.CountAsync(
                x => x.IssuedAtUnix >= row.StartedAtUnix && x.IssuedAtUnix <= nowUnix,
                ct);
        }

        return rows;
    }

    private int DurationSeconds(TechnicalOutage row)
    {
        // An open outage is measured up to the current time, so its duration grows on each export.
        var end = row.EndedAt ?? _clock.UtcNow;
        // Negative spans clamp to 0 and the cast drops fractions, so 59.9 seconds becomes 59.
        return (int)Math.Max(0, (end - row.StartedAt).TotalSeconds);
    }

    private static string FormatDuration(int seconds)
    {
        // 3725 seconds gives 1h 02m and 125 seconds gives 2m 05s; spans of a day or more keep
        // counting hours, so 90000 seconds gives 25h 00m.
        var t = TimeSpan.FromSeconds(seconds);
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        return $"{t.Minutes}m {t.Seconds:00}s";
    }

    private static string CouponSummary(CouponIntegrity.Result? r)
    {
        // A null result means no coupon check has been stored yet.
        if (r is null) return "nuk është kontrolluar ende";
        if (!r.Ok) return $"I PRISHUR te kuponi {r.BadCouponNumber}: {r.Reason}";
        // The legacy key and unsigned counts are added only when greater than zero.
        return $"OK, {r.Checked} kuponë përputhen me payload-in dhe nënshkrimin"
            + (r.LegacyKey > 0 ? $", {r.LegacyKey} me çelës të mëparshëm" : "")
            + (r.Unsigned > 0 ? $", {r.Unsigned} pa payload" : "");
    }

    private static string ChainSummary(AuditChain.Result r)
    {
        // A broken chain reports the sequence number and reason; otherwise the chained count is
        // followed by optional legacy and anchor notes.
        if (!r.Ok) return $"I PRISHUR te rreshti {r.BrokenAtSeq}: {r.Reason}";
        return $"OK, {r.Chained} rreshta të lidhur"
            + (r.Legacy > 0 ? $", {r.Legacy} para zinxhirit" : "")
            + (r.AnchorChecked ? ", fundi përputhet me regjistrin fiskal" : "");
    }

    /// <summary>Vlerat e një rreshti të audit log-ut, në rendin e <see cref="AuditHeaders"/>.</summary>
    private string[] AuditValues(AuditRow row, bool fullHash)
    {
        var log = row.Log;
        // Eleven values in AuditHeaders order; both the CSV and the PDF table depend on that count
        // and order.
        return
        [
            log.Seq > 0 ? log.Seq.ToString(CultureInfo.InvariantCulture) : "",
            _clock.FormatLocal(log.At),
            row.OperatorCode ?? "",
            row.OperatorName ?? "",
            log.Action ?? "",
            log.EntityType ?? "",
            log.EntityId ?? "",
            row.Payload ?? "",
            Hash(log.PreviousHash, fullHash),
            Hash(log.CurrentHash, fullHash),
            AuditIntegrity.Display(log),
        ];
    }

    /// <summary>Hashi i plotë, ose i shkurtuar në 16 shenja kur nuk kërkohet i plotë.</summary>
    private static string Hash(string? value, bool full)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // A hash of 16 characters or fewer stays whole even when shortening is requested; a longer
        // one keeps its first 16 characters plus an ellipsis.
        return full || value.Length <= 16 ? value : value[..16] + "…";
    }

    private async Task AuditAsync(string action, int count, CancellationToken ct, string entityType = "Coupon")
    {
        // Each export records its action, entity type and row count, such as rows=12, with the
        // current UTC time.
        _db.AuditLogs.Add(new AuditLog
        {
            Action = action,
            EntityType = entityType,
            Details = $"rows={count}",
            At = _clock.UtcNow,
        });
        // SaveChangesAsync commits every pending change in the shared context, not only this row,
        // and it runs before the file is built, so a failed render still leaves the audit entry.
        await _db.SaveChangesAsync(ct);
    }

    private ExportFile NamedFile(string stem, string ext, string contentType, byte[] content)
    {
        // The local time stamp makes names such as atk-audit-yyyyMMdd-HHmmss.pdf, with the period
        // suffix between stem and stamp when a period is given.
        var stamp = _clock.ToLocal(_clock.UtcNow).ToString("yyyyMMdd-HHmmss");
        return new ExportFile($"{stem}-{stamp}.{ext}", contentType, content);
    }

    private static string TypeOf(Coupon c)
    {
        if (string.IsNullOrWhiteSpace(c.TaxBlockCode))
            return c.Type.ToString();
        // A tax block number of 3 prints as 03, and a missing one prints as 00.
        return $"{c.Type} (bllok {c.TaxBlockCode} nr. {c.TaxBlockCouponNo ?? 0:D2})";
    }

    /// <summary>
    /// When the device has no TELRADOR identifier, the branch, NUI and POS ids joined with "-" are shown
    /// instead.
    /// </summary>
    private static string TelradorIdOf(Coupon c) => string.IsNullOrWhiteSpace(c.PosDevice.TelradorIdentifier)
        ? $"{c.Branch.AtkBranchId}-{c.Business.Nui}-{c.PosDevice.AtkPosId}"
        : c.PosDevice.TelradorIdentifier;

    /// <summary>
    /// Payments are joined with a bare semicolon in stored order; lines below use a semicolon plus
    /// space and are sorted by LineNo.
    /// </summary>
    private static string PaymentsOf(Coupon c) =>
        string.Join(";", c.Payments.Select(p => $"{p.Method}:{FiscalMoney.FormatTotal(p.AmountMinor)}"));

    private static string LinesOf(Coupon c) =>
        string.Join("; ", c.Lines.OrderBy(l => l.LineNo)
            .Select(l => $"{l.Name} x{FiscalMoney.FormatQuantity(l.Quantity)}={FiscalMoney.FormatTotal(l.LineTotalMinor)}{l.VatLetter}"));

    /// <summary>
    /// A value is quoted only when it contains a quote, comma, CR or LF, and inner quotes are
    /// doubled: a"b becomes "a""b". Null becomes an empty field.
    /// </summary>
    private static string Csv(string? value)
    {
        var v = value ?? "";
        if (v.Contains('"') || v.Contains(',') || v.Contains('\n') || v.Contains('\r'))
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        return v;
    }

    private static string Truncate(string? value, int max)
    {
        // Null or whitespace-only text becomes empty; other text is trimmed, then cut to max
        // characters with no marker added.
        if (string.IsNullOrWhiteSpace(value)) return "";
        var v = value.Trim();
        return v.Length <= max ? v : v[..max];
    }
}
