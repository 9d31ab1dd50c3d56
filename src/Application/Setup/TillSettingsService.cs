using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Persistence;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Till settings over the single <see cref="TillSettings"/> row: payment methods, role access,
/// UI language, printer queue and paper, and the ATK audit password. Like the permission
/// document, the row with the lowest Id is read and written; it is created on the first write.
/// </summary>
public sealed class TillSettingsService(TelradorDbContext db, AttemptLimiter limiter) : ITillSettingsService
{
    private const string AuditLimitKey = "atk-audit";
    private const int RoleAccessMaxLength = 8000;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static readonly PaymentMethod[] DefaultPayments = [PaymentMethod.Cash, PaymentMethod.CreditCard, PaymentMethod.Voucher];

    private static readonly IReadOnlyDictionary<PaymentMethod, string> PaymentLabels = new Dictionary<PaymentMethod, string>
    {
        [PaymentMethod.Cash] = "Para në dorë",
        [PaymentMethod.CreditCard] = "Kartelë",
        [PaymentMethod.Voucher] = "Kupon dhuratë",
        [PaymentMethod.Cheque] = "Çek",
        [PaymentMethod.CryptoCurrency] = "Kripto",
        [PaymentMethod.Other] = "Tjetër",
    };

    private static readonly PosRoleDto[] DefaultRoles =
    [
        new(OperatorRoles.Cashier, "Arkëtar"),
        new(OperatorRoles.Manager, "Menaxher"),
        new(OperatorRoles.Waiter, "Kamarier"),
        new(OperatorRoles.Accountant, "Kontabilist"),
    ];

    private static readonly Dictionary<string, string[]> DefaultAccess = new(StringComparer.OrdinalIgnoreCase)
    {
        [OperatorRoles.Cashier] = ["till", "kuponet"],
        [OperatorRoles.Manager] = ["till", "kuponet", "articles", "partners", "purchases", "stock", "invoices", "books", "reports", "tables", "blloku"],
        [OperatorRoles.Waiter] = ["till", "tables"],
        [OperatorRoles.Accountant] = ["partners", "purchases", "invoices", "books", "reports"],
    };

    /// <summary>
    /// Document and UI language code: "sr" or "en" when the value names one of them (case and a
    /// region suffix such as "en-US" are ignored), otherwise Albanian "sq".
    /// </summary>
    public static string NormalizeLanguage(string? language)
    {
        var code = (language ?? "").Trim().ToLowerInvariant();
        var cut = code.IndexOfAny(['-', '_']);
        if (cut >= 0) code = code[..cut];
        return code is "sr" or "en" ? code : "sq";
    }

    public async Task<PaymentSettingsDto> GetPaymentsAsync(CancellationToken ct = default)
        => ToPaymentsDto(await GetEnabledMethodsAsync(ct));

    public async Task<PaymentSettingsDto> UpsertPaymentsAsync(UpsertPaymentSettingsRequest request, CancellationToken ct = default)
    {
        var enabled = new HashSet<PaymentMethod>();
        foreach (var id in request.Enabled ?? [])
        {
            // Only names are accepted; a number would parse as an enum value too.
            var name = (id ?? "").Trim();
            if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-'
                || !Enum.TryParse<PaymentMethod>(name, ignoreCase: true, out var method)
                || !Enum.IsDefined(method))
                throw new ArgumentException($"Mënyrë pagese e panjohur: {id}.");
            enabled.Add(method);
        }
        if (enabled.Count == 0)
            throw new ArgumentException("Zgjidhni të paktën një mënyrë pagese.");

        var row = await RowForWriteAsync(ct);
        row.EnabledPaymentMethods = string.Join(',', Enum.GetValues<PaymentMethod>().Where(enabled.Contains));
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return ToPaymentsDto(enabled);
    }

    public async Task<IReadOnlySet<PaymentMethod>> GetEnabledMethodsAsync(CancellationToken ct = default)
    {
        var csv = await db.TillSettings.AsNoTracking().OrderBy(x => x.Id)
            .Select(x => x.EnabledPaymentMethods).FirstOrDefaultAsync(ct);
        var enabled = new HashSet<PaymentMethod>();
        foreach (var part in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Enum.TryParse<PaymentMethod>(part, ignoreCase: true, out var method) && Enum.IsDefined(method))
                enabled.Add(method);
        }
        // No row, or nothing usable stored: the seed defaults.
        return enabled.Count == 0 ? new HashSet<PaymentMethod>(DefaultPayments) : enabled;
    }

    public async Task<RoleAccessDto> GetRoleAccessAsync(CancellationToken ct = default)
    {
        var json = await db.TillSettings.AsNoTracking().OrderBy(x => x.Id)
            .Select(x => x.RoleAccessJson).FirstOrDefaultAsync(ct);
        StoredRoleAccess? stored = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try { stored = JsonSerializer.Deserialize<StoredRoleAccess>(json, JsonOptions); }
            catch (JsonException) { stored = null; }
        }
        if (stored?.Roles is not { Count: > 0 })
            return ToRoleAccessDto(DefaultRoles, DefaultAccess.ToDictionary(x => x.Key, x => (IEnumerable<string>)x.Value));
        return ToRoleAccessDto(stored.Roles,
            (stored.Access ?? []).ToDictionary(x => x.Key, x => (IEnumerable<string>)(x.Value ?? [])));
    }

    public async Task<RoleAccessDto> UpsertRoleAccessAsync(UpsertRoleAccessRequest request, CancellationToken ct = default)
    {
        var roles = new List<PosRoleDto>();
        foreach (var role in request.Roles ?? [])
        {
            if (string.IsNullOrWhiteSpace(role?.Id))
                throw new ArgumentException("Roli duhet të ketë një identifikues.");
            var id = OperatorRoles.Normalize(role.Id);
            // Admin and the system roles pass every screen check, so they are not listed here.
            if (OperatorRoles.IsAdmin(id) || OperatorRoles.IsSystem(id))
                throw new ArgumentException($"Roli {id} nuk mund të kufizohet.");
            if (roles.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"Roli {id} është shënuar dy herë.");
            var label = string.IsNullOrWhiteSpace(role.Label) ? id : role.Label.Trim();
            roles.Add(new PosRoleDto(id, label));
        }
        if (roles.Count == 0)
            throw new ArgumentException("Shënoni të paktën një rol.");

        var access = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, screens) in request.Access ?? new Dictionary<string, IReadOnlyList<string>>())
        {
            var id = OperatorRoles.Normalize(key);
            var role = roles.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Roli {key} nuk është në listën e roleve.");
            if (!access.TryGetValue(role.Id, out var list)) access[role.Id] = list = [];
            foreach (var screen in screens ?? [])
            {
                var s = (screen ?? "").Trim().ToLowerInvariant();
                if (s.Length > 0 && !list.Contains(s)) list.Add(s);
            }
        }

        var json = JsonSerializer.Serialize(new StoredRoleAccess(roles, access), JsonOptions);
        if (json.Length > RoleAccessMaxLength)
            throw new ArgumentException("Lista e roleve është shumë e gjatë.");

        var row = await RowForWriteAsync(ct);
        row.RoleAccessJson = json;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return ToRoleAccessDto(roles, access.ToDictionary(x => x.Key, x => (IEnumerable<string>)x.Value));
    }

    public async Task<UiLanguageDto> GetUiLanguageAsync(CancellationToken ct = default)
        => new(NormalizeLanguage(await db.TillSettings.AsNoTracking().OrderBy(x => x.Id)
            .Select(x => x.UiLanguage).FirstOrDefaultAsync(ct)));

    public async Task<UiLanguageDto> UpsertUiLanguageAsync(UpsertUiLanguageRequest request, CancellationToken ct = default)
    {
        var row = await RowForWriteAsync(ct);
        row.UiLanguage = NormalizeLanguage(request.Language);
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return new UiLanguageDto(row.UiLanguage);
    }

    public async Task<string> GetPrinterQueueAsync(CancellationToken ct = default)
        => (await db.TillSettings.AsNoTracking().OrderBy(x => x.Id)
            .Select(x => x.PrinterQueue).FirstOrDefaultAsync(ct) ?? "").Trim();

    public async Task<string> UpsertPrinterQueueAsync(string queue, CancellationToken ct = default)
    {
        var value = (queue ?? "").Trim();
        var row = await RowForWriteAsync(ct);
        // An empty queue means "automatic" and is stored as no value.
        row.PrinterQueue = value.Length == 0 ? null : value;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return value;
    }

    public async Task<int> UpsertPrinterPaperAsync(int paperMm, CancellationToken ct = default)
    {
        // Every width is stored as 80 mm until a narrow-roll printed sample is accepted; the
        // stored value is returned so the caller applies what was kept.
        const int stored = 80;
        var row = await RowForWriteAsync(ct);
        row.PrinterPaperMm = stored;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        return stored;
    }

    public async Task<AtkAuditStatusDto> GetAtkAuditAsync(CancellationToken ct = default)
        => new(!string.IsNullOrWhiteSpace(await AuditHashAsync(ct)));

    public async Task<bool> ApplyAtkAuditPasswordFromCloudAsync(string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(password)) return false;
        var row = await RowForWriteAsync(ct);
        // The same password already on file is not rewritten.
        if (!string.IsNullOrWhiteSpace(row.AtkAuditPasswordHash) && Matches(password, row.AtkAuditPasswordHash))
            return false;
        row.AtkAuditPasswordHash = PinHasher.Hash(password);
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
        // A new password starts a fresh failure count.
        limiter.Success(AuditLimitKey);
        return true;
    }

    public async Task<AtkAuditVerifyResult> VerifyAtkAuditPasswordAsync(string password, CancellationToken ct = default)
    {
        if (limiter.LockedFor(AuditLimitKey) is { } wait)
            return new AtkAuditVerifyResult(false, AttemptLimiter.Message(wait), Locked: true);

        var hash = await AuditHashAsync(ct);
        if (string.IsNullOrWhiteSpace(hash))
            return new AtkAuditVerifyResult(false, "Fjalëkalimi i auditimit ATK nuk është konfiguruar.");
        if (string.IsNullOrWhiteSpace(password))
            return new AtkAuditVerifyResult(false, "Mungon fjalëkalimi i auditimit ATK.");

        if (!Matches(password, hash))
        {
            limiter.Failure(AuditLimitKey);
            return limiter.LockedFor(AuditLimitKey) is { } locked
                ? new AtkAuditVerifyResult(false, AttemptLimiter.Message(locked), Locked: true)
                : new AtkAuditVerifyResult(false, "Fjalëkalimi i auditimit ATK është i gabuar.");
        }

        limiter.Success(AuditLimitKey);
        return new AtkAuditVerifyResult(true, "");
    }

    private Task<string?> AuditHashAsync(CancellationToken ct)
        => db.TillSettings.AsNoTracking().OrderBy(x => x.Id)
            .Select(x => x.AtkAuditPasswordHash).FirstOrDefaultAsync(ct);

    /// <summary>A malformed stored hash counts as a mismatch rather than an error.</summary>
    private static bool Matches(string password, string hash)
    {
        try { return PinHasher.Verify(password, hash); }
        catch (FormatException) { return false; }
    }

    private async Task<TillSettings> RowForWriteAsync(CancellationToken ct)
    {
        var row = await db.TillSettings.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (row is null)
        {
            row = new TillSettings { Id = Guid.NewGuid() };
            db.TillSettings.Add(row);
        }
        return row;
    }

    private static PaymentSettingsDto ToPaymentsDto(IReadOnlySet<PaymentMethod> enabled)
        => new(Enum.GetValues<PaymentMethod>()
            .Select(m => new PaymentMethodOptionDto(m.ToString(), PaymentLabels[m], enabled.Contains(m)))
            .ToList());

    private static RoleAccessDto ToRoleAccessDto(
        IEnumerable<PosRoleDto> roles, IReadOnlyDictionary<string, IEnumerable<string>> access)
    {
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (role, screens) in access)
            map[OperatorRoles.Normalize(role)] = screens.ToList();
        return new RoleAccessDto(roles.ToList(), map);
    }

    private sealed record StoredRoleAccess(List<PosRoleDto> Roles, Dictionary<string, List<string>> Access);
}
