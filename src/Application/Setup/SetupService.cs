/*
 * Manages the point-of-sale setup data: the single business record, its branches, POS devices and
 * operators, plus VAT registration changes, the business logo and emergency recovery of an Admin
 * PIN. Every write stages audit rows in the same `TelradorDbContext` and commits them with
 * `SaveChangesAsync`, so an audit row is stored only when its change is. Each POS device carries a
 * derived identifier built from its branch's `AtkBranchId`, the business `Nui` and its own
 * `AtkPosId`; changes to the business or a branch rebuild it on every device. Operator writes go
 * through role guards and a role check against the till's role list. PIN recovery is throttled
 * through `AttemptLimiter` under the key "recovery" and ends the target's sessions.
 */
using TelvoBex.Application.Catalog;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;
using TelvoBex.Features.Branding;
using TelvoBex.Infrastructure.Security;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Application.Setup;

public sealed class SetupService : ISetupService
{
    /// <summary>
    /// Scoped unit of work shared by every method here; audit rows added through `WriteAuditAsync`
    /// stay pending until the next `SaveChangesAsync` on this context.
    /// </summary>
    private readonly TelradorDbContext _db;
    private readonly IRecoveryKeyStore _recoveryKeys;
    /// <summary>
    /// In-memory session store; operator ids are removed from it whenever an operator is deleted,
    /// deactivated or given a recovered PIN, so their open logins stop working.
    /// </summary>
    private readonly Auth.IAuthSessionStore _sessions;
    private readonly ITillSettingsService _till;
    private readonly IBusinessLogoStore _businessLogos;
    private readonly BusinessIconStore _businessIcons;
    private readonly ITelradorClock _clock;
    private readonly ILogger<SetupService> _logger;
    /// <summary>
    /// Throttles PIN recovery. Only the "recovery" key is used here: checked before the key is
    /// verified, given a failure on a bad key and a success on a good one.
    /// </summary>
    private readonly AttemptLimiter _limiter;

    public SetupService(
        TelradorDbContext db,
        IRecoveryKeyStore recoveryKeys,
        Auth.IAuthSessionStore sessions,
        ITillSettingsService till,
        IBusinessLogoStore logos,
        BusinessIconStore icons,
        ITelradorClock clock,
        ILogger<SetupService> logger,
        AttemptLimiter limiter)
    {
        _db = db;
        _recoveryKeys = recoveryKeys;
        _sessions = sessions;
        _till = till;
        _businessLogos = logos;
        _businessIcons = icons;
        _clock = clock;
        _logger = logger;
        _limiter = limiter;
    }

    /// <summary>
    /// Setup counts as complete only when a business exists and there is at least one branch, one
    /// POS device and one operator. Example: business present, 1 branch, 0 devices and 2 operators
    /// gives complete = false.
    /// </summary>
    public async Task<SetupSummaryDto> GetSummaryAsync(CancellationToken ct = default)
    {
        // Ordering by Id makes the "first" business a fixed row when more than one exists; the
        // same pick is used by every business lookup in this class.
        var business = await _db.Businesses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        var branches = await _db.Branches.CountAsync(ct);
        var pos = await _db.PosDevices.CountAsync(ct);
        var ops = await _db.Operators.CountAsync(ct);
        var complete = business is not null && branches > 0 && pos > 0 && ops > 0;
        return new SetupSummaryDto(
            business is null ? null : ToDto(business),
            branches,
            pos,
            ops,
            complete);
    }

    /// <summary>
    /// Returns the single configured <see cref="Business"/>. Null when the
    /// business hasn't been bootstrapped yet.
    /// </summary>
    public async Task<BusinessDto?> GetBusinessAsync(CancellationToken ct = default)
    {
        var entity = await _db.Businesses.AsNoTracking().OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        return entity is null ? null : ToDto(entity);
    }

    /// <summary>
    /// Creates the business on first call and updates it afterwards. It then saves three times in
    /// order: the business, then branch header fields copied from it, then all POS identifiers
    /// rebuilt from the new `Nui`.
    /// </summary>
    public async Task<BusinessDto> UpsertBusinessAsync(UpsertBusinessRequest request, CancellationToken ct = default)
    {
        ValidateBusiness(request);
        // Tracked query, not `AsNoTracking`, so the field assignments below are saved by
        // `SaveChangesAsync`.
        var entity = await _db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (entity is null)
        {
            entity = new Business();
            _db.Businesses.Add(entity);
            // The entity id is not stored on the create audit row, so it carries null.
            await WriteAuditAsync(null, "Business.Create", "Business", null, ct);
        }
        else
        {
            await WriteAuditAsync(null, "Business.Update", "Business", entity.Id.ToString(), ct);
        }

        entity.Nui = request.Nui;
        entity.Name = request.Name.Trim();
        // May throw before anything is saved: turning VAT on with no VAT number, or turning it off
        // while an article's letter is not "C". Turning it on can also write article flags to the
        // database straight away.
        await ApplyVatRegistrationAsync(entity, request.IsVatPayer, request.VatNumber, ct);
        entity.Address = request.Address.Trim();
        entity.City = request.City.Trim();
        entity.Phone = TrimOrNull(request.Phone);

        // The business must be saved before the branch sync, which copies its trimmed address,
        // city and phone onto every branch.
        await _db.SaveChangesAsync(ct);
        // A blank `UnitName` becomes null, which leaves branch names alone unless they match
        // `CouponHeaderAligner.IsDummyUnitName`.
        await SyncCouponHeaderBranchesAsync(entity, TrimOrNull(request.UnitName), ct);
        // Runs on every upsert, whether or not `Nui` changed, so all device identifiers follow the
        // current business number.
        await RefreshTelradorIdentifiersAsync(ct);
        return ToDto(entity);
    }

    /// <summary>
    /// Flips VAT status without re-stamping the whole business card. Going from non-VAT to VAT
    /// also flags every article of the business for VAT letter review. Turning VAT off again is
    /// blocked while any article's letter is not "C".
    /// </summary>
    public async Task<BusinessDto> SetVatRegistrationAsync(
        bool isVatPayer,
        string? vatNumber,
        CancellationToken ct = default)
    {
        // Unlike the upsert, this never creates a business; it throws when none exists.
        var entity = await _db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("Biznesi mungon pas PKI.");

        await ApplyVatRegistrationAsync(entity, isVatPayer, vatNumber, ct);
        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    /// <summary>Sets (or replaces) the per-business logo from a base64 data URL.</summary>
    public async Task<BusinessDto> SetLogoAsync(string imageBase64, CancellationToken ct = default)
    {
        // Throws when no business has been saved yet; the logo itself lives in the logo store, not
        // on the business row.
        var entity = await RequireBusinessAsync(ct);
        var png = BusinessLogoImage.FromBase64(imageBase64);
        // The image is written to the store before the audit row is committed, so a failed save
        // leaves the new file in place.
        await _businessLogos.SavePngAsync(png, ct);
        await WriteAuditAsync(null, "Business.Logo.Update", "Business", entity.Id.ToString(), ct);
        // Only the audit row is pending here; the business entity is unchanged, and the DTO reads
        // logo existence and URL from the store.
        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    /// <summary>Removes the business logo.</summary>
    public async Task<BusinessDto> DeleteLogoAsync(CancellationToken ct = default)
    {
        var entity = await RequireBusinessAsync(ct);
        // Store deletion happens at once and is not undone if the following save fails.
        _businessLogos.Delete();
        await WriteAuditAsync(null, "Business.Logo.Delete", "Business", entity.Id.ToString(), ct);
        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    public async Task<IReadOnlyList<BranchDto>> ListBranchesAsync(CancellationToken ct = default)
    {
        var list = await _db.Branches.AsNoTracking().ToListAsync(ct);
        // Sorting happens in memory after loading, by `AtkBranchId` ascending.
        return list.OrderBy(x => x.AtkBranchId).Select(ToDto).ToList();
    }

    public async Task<BranchDto> CreateBranchAsync(UpsertBranchRequest request, CancellationToken ct = default)
    {
        ValidateBranch(request);
        await EnsureBusinessExistsAsync(request.BusinessId, ct);

        // `AtkBranchId` must be unique within a business; the same number may exist under another
        // business.
        if (await _db.Branches.AnyAsync(x => x.BusinessId == request.BusinessId && x.AtkBranchId == request.AtkBranchId, ct))
            throw new InvalidOperationException($"Branch with AtkBranchId {request.AtkBranchId} already exists.");

        var entity = new Branch
        {
            BusinessId = request.BusinessId,
            AtkBranchId = request.AtkBranchId,
            Name = request.Name.Trim(),
            Address = request.Address?.Trim() ?? string.Empty,
            City = request.City?.Trim() ?? string.Empty,
            Phone = TrimOrNull(request.Phone),
            IsActive = request.IsActive
        };
        _db.Branches.Add(entity);
        // The new branch's id is not stored on the audit row, so it carries null.
        await WriteAuditAsync(null, "Branch.Create", "Branch", null, ct);

        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    public async Task<BranchDto?> UpdateBranchAsync(Guid id, UpsertBranchRequest request, CancellationToken ct = default)
    {
        ValidateBranch(request);
        // `BusinessId` and `AtkBranchId` in the request are validated but never applied; an
        // existing branch keeps both.
        var entity = await _db.Branches.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
            return null;

        entity.Name = request.Name.Trim();
        entity.Address = request.Address?.Trim() ?? string.Empty;
        entity.City = request.City?.Trim() ?? string.Empty;
        entity.Phone = TrimOrNull(request.Phone);
        entity.IsActive = request.IsActive;
        await WriteAuditAsync(null, "Branch.Update", "Branch", id.ToString(), ct);

        await _db.SaveChangesAsync(ct);
        // A branch update does not change `AtkBranchId`, yet identifiers on all devices are
        // rebuilt after the save.
        await RefreshTelradorIdentifiersAsync(ct);
        return ToDto(entity);
    }

    public async Task<IReadOnlyList<PosDeviceDto>> ListPosDevicesAsync(CancellationToken ct = default)
    {
        var list = await _db.PosDevices.AsNoTracking().ToListAsync(ct);
        // Sorted in memory by `AtkPosId` once loaded, mirroring the branch list.
        return list.OrderBy(x => x.AtkPosId).Select(ToDto).ToList();
    }

    public async Task<PosDeviceDto> CreatePosDeviceAsync(UpsertPosDeviceRequest request, CancellationToken ct = default)
    {
        ValidatePos(request);
        // The business is included because its `Nui` is part of the new device's identifier.
        var branch = await _db.Branches.Include(x => x.Business).FirstOrDefaultAsync(x => x.Id == request.BranchId, ct)
            ?? throw new InvalidOperationException("Branch not found.");

        // `AtkPosId` must be unique per branch, not globally; two branches may each have POS 1.
        if (await _db.PosDevices.AnyAsync(x => x.BranchId == request.BranchId && x.AtkPosId == request.AtkPosId, ct))
            throw new InvalidOperationException($"POS with AtkPosId {request.AtkPosId} already exists on this branch.");

        var atkBranchId = branch.AtkBranchId;
        var nui = branch.Business.Nui;
        // A blank label becomes "POS-1". The identifier is formatted as branch-NUI-POS, e.g.
        // branch 3, NUI 810123456, POS 2 gives "3-810123456-2".
        var entity = new PosDevice
        {
            BranchId = request.BranchId,
            AtkPosId = request.AtkPosId,
            ApplicationId = request.ApplicationId,
            Label = string.IsNullOrWhiteSpace(request.Label) ? "POS-1" : request.Label.Trim(),
            IsActive = request.IsActive,
            TelradorIdentifier = BuildTelradorIdentifier(atkBranchId, nui, request.AtkPosId)
        };
        _db.PosDevices.Add(entity);
        await WriteAuditAsync(null, "PosDevice.Create", "PosDevice", null, ct);

        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    public async Task<PosDeviceDto?> UpdatePosDeviceAsync(Guid id, UpsertPosDeviceRequest request, CancellationToken ct = default)
    {
        ValidatePos(request);
        var entity = await _db.PosDevices
            .Include(x => x.Branch)
            .ThenInclude(x => x!.Business)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
            return null;

        entity.ApplicationId = request.ApplicationId;
        // A blank label on update keeps the current label instead of falling back to "POS-1".
        entity.Label = string.IsNullOrWhiteSpace(request.Label) ? entity.Label : request.Label.Trim();
        entity.IsActive = request.IsActive;
        // `AtkPosId` and `BranchId` are not taken from the request on update, so the identifier is
        // rebuilt from the stored values and only changes if the branch or business data changed.
        entity.TelradorIdentifier = BuildTelradorIdentifier(entity.Branch.AtkBranchId, entity.Branch.Business.Nui, entity.AtkPosId);
        await WriteAuditAsync(null, "PosDevice.Update", "PosDevice", id.ToString(), ct);

        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    public async Task<IReadOnlyList<OperatorDto>> ListOperatorsAsync(CancellationToken ct = default)
    {
        // Sorted in the database by `Code`, unlike branches and devices.
        var list = await _db.Operators.AsNoTracking().OrderBy(x => x.Code).ToListAsync(ct);
        return list.Select(ToDto).ToList();
    }

    public async Task<OperatorDto> CreateOperatorAsync(UpsertOperatorRequest request, string? actorRole = null, CancellationToken ct = default)
    {
        ValidateOperator(request);
        // The role check runs before the database lookups, so a caller without rights fails
        // without further queries.
        OperatorGuards.EnsureMayAssignRole(actorRole, request.Role);
        await EnsureKnownRoleAsync(request.Role, ct);
        await EnsureBusinessExistsAsync(request.BusinessId, ct);
        var code = request.Code.Trim();
        // The duplicate check uses the trimmed code, scoped to the business.
        if (await _db.Operators.AnyAsync(x => x.BusinessId == request.BusinessId && x.Code == code, ct))
            throw new InvalidOperationException($"Kodi i operatorit '{code}' ekziston tashmë.");

        // `Pin!` is safe here because `ValidateOperator` with its default `requirePin` rejects a
        // blank PIN. New operators must change their PIN unless the request sets `MustChangePin`
        // to false.
        var entity = new Operator
        {
            BusinessId = request.BusinessId,
            Code = code,
            Name = request.Name.Trim(),
            PinHash = PinHasher.Hash(request.Pin!),
            Role = OperatorRoles.Normalize(request.Role),
            IsActive = request.IsActive,
            MustChangePin = request.MustChangePin ?? true,
            DisplayName = TrimOrNull(request.DisplayName),
        };
        _db.Operators.Add(entity);
        await WriteAuditAsync(null, "Operator.Create", "Operator", null, ct);

        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    public async Task<OperatorDto?> UpdateOperatorAsync(Guid id, UpsertOperatorRequest request, string? actorRole = null, CancellationToken ct = default)
    {
        ValidateOperator(request, requirePin: false);
        // `Code` and `BusinessId` are never changed on update even though they are validated.
        var entity = await _db.Operators.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
            return null;

        // The target's current role decides whether the caller may edit it; the requested role decides
        // whether the admin is allowed to assign a role above their own.
        OperatorGuards.EnsureMayTouch(actorRole, entity);
        OperatorGuards.EnsureMayAssignRole(actorRole, request.Role);
        await EnsureKnownRoleAsync(request.Role, ct);

        entity.Name = request.Name.Trim();
        // A null `DisplayName` leaves the current value; an empty or whitespace one clears it to
        // null.
        if (request.DisplayName is not null)
            entity.DisplayName = TrimOrNull(request.DisplayName);
        entity.Role = OperatorRoles.Normalize(request.Role);
        entity.IsActive = request.IsActive;

        // A new PIN resets `MustChangePin` to true unless the request says otherwise; without a
        // PIN, the flag changes only when the request supplies it.
        if (!string.IsNullOrWhiteSpace(request.Pin))
        {
            entity.PinHash = PinHasher.Hash(request.Pin);
            entity.MustChangePin = request.MustChangePin ?? true;
        }
        else if (request.MustChangePin.HasValue)
        {
            entity.MustChangePin = request.MustChangePin.Value;
        }

        await WriteAuditAsync(null, "Operator.Update", "Operator", id.ToString(), ct);

        await _db.SaveChangesAsync(ct);
        return ToDto(entity);
    }

    /// <summary>Removes an operator when safe (not used on coupons); otherwise deactivates.</summary>
    public async Task<OperatorDeleteResult?> DeleteOperatorAsync(Guid id, string? actorRole = null, CancellationToken ct = default)
    {
        // Returns null for an unknown id so callers can report "not found" without an exception.
        var entity = await _db.Operators.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null)
            return null;

        // System roles are refused before the caller's rights are checked, so even a caller
        // allowed to touch the target cannot remove them.
        if (OperatorRoles.IsSystem(entity.Role))
            throw new InvalidOperationException("Llogaritë e DalroNix dhe të ATK-së nuk fshihen nga arka.");

        OperatorGuards.EnsureMayTouch(actorRole, entity);

        // Deleting an Admin needs at least one other active operator whose stored role is exactly
        // "Admin". Example: two active admins, deleting one counts 1 and is allowed; deleting the
        // last one counts 0 and throws.
        if (OperatorRoles.Normalize(entity.Role) is "Admin")
        {
            var activeAdmins = await _db.Operators.CountAsync(
                x => x.Id != id && x.IsActive && x.Role == "Admin", ct);
            if (activeAdmins == 0)
                throw new InvalidOperationException("Nuk mund të fshihet administratori i vetëm aktiv.");
        }

        // An operator referenced by any coupon is only deactivated, keeping the coupon's link to
        // it; otherwise the row is removed.
        var usedOnCoupons = await _db.Coupons.AnyAsync(x => x.OperatorId == id, ct);
        if (usedOnCoupons)
        {
            entity.IsActive = false;
            await WriteAuditAsync(null, "Operator.Deactivate", "Operator", id.ToString(), ct);
            await _db.SaveChangesAsync(ct);
            // Sessions are dropped only after the save succeeds, so a failed save leaves the
            // operator's logins open.
            _sessions.RemoveByOperator(id);
            return new OperatorDeleteResult(Deleted: false, Deactivated: true);
        }

        _db.Operators.Remove(entity);
        await WriteAuditAsync(null, "Operator.Delete", "Operator", id.ToString(), ct);
        await _db.SaveChangesAsync(ct);
        _sessions.RemoveByOperator(id);
        return new OperatorDeleteResult(Deleted: true, Deactivated: false);
    }

    /// <summary>Recovery: sets a new PIN on the (single) Admin operator using the one-time recovery key.</summary>
    public async Task<ResetAdminPinResponse> ResetAdminPinAsync(ResetAdminPinRequest request, CancellationToken ct = default)
    {
        var recoveryKey = request.RecoveryKey ?? string.Empty;
        // A locked limiter throws before the key is checked, so guesses during the lockout are
        // neither verified nor counted.
        if (_limiter.LockedFor("recovery") is { } wait)
            throw new AttemptsLockedException(wait);

        if (!_recoveryKeys.Verify(recoveryKey))
        {
            _limiter.Failure("recovery");
            _logger.LogWarning("Admin PIN recovery rejected (invalid recovery key).");
            throw new UnauthorizedAccessException("Invalid recovery key.");
        }

        // A valid key resets the failure count even if the PIN checks or admin lookup below then
        // fail.
        _limiter.Success("recovery");

        // The PIN length is checked only after the key is accepted.
        if (string.IsNullOrWhiteSpace(request.NewPin) || request.NewPin.Length < 4)
            throw new ArgumentException("NewPin must be at least 4 characters.");

        // Only active operators whose stored role is exactly "Admin" can be recovered.
        var admins = await _db.Operators
            .Where(x => x.Role == "Admin" && x.IsActive)
            .ToListAsync(ct);
        if (admins.Count == 0)
            throw new InvalidOperationException("No active Admin operator found. Create one via Setup first.");

        Operator target;
        // With an `AdminCode`, the match is trimmed and case-insensitive; without one, recovery
        // works only when exactly one active Admin exists.
        if (!string.IsNullOrWhiteSpace(request.AdminCode))
        {
            var code = request.AdminCode.Trim();
            target = admins.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase))
                     ?? throw new InvalidOperationException($"Admin operator '{code}' not found.");
        }
        else if (admins.Count == 1)
        {
            target = admins[0];
        }
        else
        {
            throw new InvalidOperationException("Multiple Admin operators exist — provide AdminCode.");
        }

        // The `Operator` was loaded with tracking, so this assignment is saved by the
        // `SaveChangesAsync` below.
        target.PinHash = PinHasher.Hash(request.NewPin);
        // A recovered Admin must set their own PIN at next login, like any other reset.
        target.MustChangePin = true;
        // Sessions are removed from memory before the save, so they are gone even if the save
        // fails.
        _sessions.RemoveByOperator(target.Id);

        // Audit trail so recovery is never invisible.
        _db.AuditLogs.Add(new AuditLog
        {
            OperatorId = target.Id,
            Action = "Auth.AdminPinRecovery",
            EntityType = "Operator",
            EntityId = target.Id.ToString(),
            Details = target.Code,
            At = _clock.UtcNow,
        });

        // Unlike `WriteAuditAsync`, this audit row records the target as operator, its code as
        // details and a timestamp from the clock.
        await _db.SaveChangesAsync(ct);
        return new ResetAdminPinResponse(target.Id, target.Code, target.Name, target.MustChangePin);
    }

    // TELRADOR identity = {branchId}-{businessNui}-{posId}.

    private async Task RefreshTelradorIdentifiersAsync(CancellationToken ct)
    {
        // Loads every device with its branch and business, across all branches, so any business or
        // branch edit keeps all identifiers consistent.
        var devices = await _db.PosDevices.Include(x => x.Branch).ThenInclude(x => x!.Business).ToListAsync(ct);
        foreach (var pos in devices)
            pos.TelradorIdentifier = BuildTelradorIdentifier(pos.Branch.AtkBranchId, pos.Branch.Business.Nui, pos.AtkPosId);
        // Skips the save when there are no devices.
        if (devices.Count > 0)
            await _db.SaveChangesAsync(ct);
    }

    /// <summary>Keeps the branch card aligned with the business so coupon headers don't drift.</summary>
    private async Task SyncCouponHeaderBranchesAsync(Business business, string? unitName, CancellationToken ct)
    {
        // Tracked load so the assignments below are saved; only branches of this business are
        // touched.
        var branches = await _db.Branches.Where(x => x.BusinessId == business.Id).ToListAsync(ct);
        foreach (var branch in branches)
        {
            branch.Address = business.Address;
            branch.City = business.City;
            branch.Phone = business.Phone;
            // An explicit unit name always wins; otherwise only names that
            // `CouponHeaderAligner.IsDummyUnitName` flags are replaced by the business name, and
            // custom names are kept.
            if (unitName is not null)
                branch.Name = unitName;
            else if (CouponHeaderAligner.IsDummyUnitName(branch.Name, branch.AtkBranchId))
                branch.Name = business.Name;
        }

        if (branches.Count > 0)
            await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Checks by id only, unlike `RequireBusinessAsync`, which takes the first business.
    /// </summary>
    private async Task EnsureBusinessExistsAsync(Guid businessId, CancellationToken ct)
    {
        var exists = await _db.Businesses.AnyAsync(x => x.Id == businessId, ct);
        if (!exists)
            throw new InvalidOperationException("Business not found.");
    }

    /// <summary>
    /// Only stages the row in the change tracker; it is stored by the caller's next
    /// `SaveChangesAsync` and discarded if that save never happens. It awaits nothing and finishes
    /// synchronously.
    /// </summary>
    private async Task WriteAuditAsync(Guid? operatorId, string action, string entityType, string? entityId, CancellationToken ct)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            OperatorId = operatorId,
            Action = action,
            EntityType = entityType,
            EntityId = entityId
        });
        await Task.CompletedTask;
    }

    /// <summary>VAT turn-on flags every existing article for VAT letter review;
    /// turn-off is blocked while any article's letter is not "C".</summary>
    private async Task ApplyVatRegistrationAsync(
        Business entity,
        bool isVatPayer,
        string? vatNumber,
        CancellationToken ct)
    {
        // Turning VAT on requires a non-blank VAT number; a business that already pays VAT only
        // has its number replaced, with no article changes.
        if (isVatPayer)
        {
            var number = TrimOrNull(vatNumber)
                ?? throw new ArgumentException(VatLetterRules.VatNumberRequiredMessage());
            // Taken before `IsVatPayer` is overwritten, so only a real non-VAT to VAT switch flags
            // articles.
            var wasNonVatPayer = !entity.IsVatPayer;
            entity.IsVatPayer = true;
            entity.VatNumber = number;

            if (wasNonVatPayer)
            {
                // `AuditArticlesAsync` is handed a filter on articles not yet pending and a change
                // that sets `VatLetterPending`, with the action name "Article.VatRegistration" and
                // the current clock time.
                await VatRegistrationService.AuditArticlesAsync(
                    _db,
                    entity.Id,
                    a => !a.VatLetterPending,
                    s => s with { VatLetterPending = true },
                    "Article.VatRegistration",
                    null,
                    _clock.UtcNow,
                    ct);
                // `ExecuteUpdateAsync` runs as a single database statement right away, outside the
                // change tracker, so the flags are written before the caller saves the business.
                // The count covers every article of the business, including ones already pending.
                var flaggedCount = await _db.Articles
                    .Where(a => a.BusinessId == entity.Id)
                    .ExecuteUpdateAsync(s =>
                        s.SetProperty(a => a.VatLetterPending, true), ct);
                // The summary row is staged only when at least one article was updated. Example:
                // 12 articles gives Details ending "articles=12|source=local".
                if (flaggedCount > 0)
                {
                    _db.AuditLogs.Add(new AuditLog
                    {
                        Action = "Business.VatRegistrationChanged",
                        EntityType = "Business",
                        EntityId = entity.Id.ToString(),
                        Details =
                            $"isVatPayer=False|after=isVatPayer=True|vatNumber={number}|articles={flaggedCount}|source=local",
                        At = _clock.UtcNow,
                    });
                }
            }

            return;
        }

        // Turning VAT off is refused while any article of the business has a letter other than
        // "C"; a business with no articles can switch freely.
        var usesVatLetters = await _db.Articles.AnyAsync(x => x.BusinessId == entity.Id && x.VatLetter != "C", ct);
        if (usesVatLetters)
            throw new InvalidOperationException(VatLetterRules.SwitchBlockedMessage());

        // The VAT number is cleared together with the flag, so a later switch back on needs a
        // number again.
        entity.IsVatPayer = false;
        entity.VatNumber = null;
    }

    // POS business identifier: {AtkBranchID}-{NUI}-{POSid}
    private static string BuildTelradorIdentifier(ulong branchId, ulong nui, ulong posId) => $"{branchId}-{nui}-{posId}";

    /// <summary>
    /// Collapses null, empty and whitespace-only input to null; other values are trimmed.
    /// </summary>
    private static string? TrimOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void ValidateBusiness(UpsertBusinessRequest request)
    {
        // A `Nui` of 0 counts as missing; `Phone` and `UnitName` are optional.
        if (request.Nui == 0)
            throw new ArgumentException("Nui is required.");
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Name is required.");
        if (string.IsNullOrWhiteSpace(request.Address))
            throw new ArgumentException("Address is required.");
        if (string.IsNullOrWhiteSpace(request.City))
            throw new ArgumentException("City is required.");
    }

    private static void ValidateBranch(UpsertBranchRequest request)
    {
        // Branch address, city and phone are optional and stored as empty strings when absent.
        if (request.BusinessId == Guid.Empty)
            throw new ArgumentException("BusinessId is required.");
        if (request.AtkBranchId == 0)
            throw new ArgumentException("AtkBranchId is required.");
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Name is required.");
    }

    private static void ValidatePos(UpsertPosDeviceRequest request)
    {
        // `ApplicationId` and `Label` are not validated; a blank label is handled by the create
        // and update methods.
        if (request.BranchId == Guid.Empty)
            throw new ArgumentException("BranchId is required.");
        if (request.AtkPosId == 0)
            throw new ArgumentException("AtkPosId is required.");
    }

    /// <summary>
    /// Admin and system roles are always accepted without a lookup; any other role must match,
    /// case-insensitively, an id in the till's role access settings.
    /// </summary>
    private async Task EnsureKnownRoleAsync(string role, CancellationToken ct)
    {
        var normalized = OperatorRoles.Normalize(role);
        if (OperatorRoles.IsAdmin(normalized) || OperatorRoles.IsSystem(normalized))
            return;
        var access = await _till.GetRoleAccessAsync(ct);
        if (!access.Roles.Any(r => string.Equals(r.Id, normalized, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Role is invalid.");
    }

    /// <summary>
    /// `requirePin` is false for updates, where a blank PIN means "keep the current PIN"; any PIN
    /// given must still have at least 4 characters.
    /// </summary>
    private static void ValidateOperator(UpsertOperatorRequest request, bool requirePin = true)
    {
        if (request.BusinessId == Guid.Empty)
            throw new ArgumentException("BusinessId is required.");
        if (string.IsNullOrWhiteSpace(request.Code))
            throw new ArgumentException("Code is required.");
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Name is required.");
        // The 60-character limit is measured after trimming; a null display name passes.
        if (request.DisplayName?.Trim().Length > 60)
            throw new ArgumentException("Emri në sistem është shumë i gjatë (më së shumti 60 shkronja).");
        if (requirePin && string.IsNullOrWhiteSpace(request.Pin))
            throw new ArgumentException("Pin is required.");
        if (!string.IsNullOrWhiteSpace(request.Pin) && request.Pin!.Length < 4)
            throw new ArgumentException("Pin must be at least 4 characters.");
    }

    /// <summary>
    /// Used by the logo methods, which need an existing business before a logo can be attached.
    /// </summary>
    private async Task<Business> RequireBusinessAsync(CancellationToken ct)
        => await _db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct)
           ?? throw new InvalidOperationException("Ruaj të dhënat e biznesit para logos.");

    /// <summary>
    /// Logo existence and both public URLs come from the stores, not from the business row, so they
    /// reflect the files at the moment of the call.
    /// </summary>
    private BusinessDto ToDto(Business x)
        => new(x.Id, x.Nui, x.Name, x.VatNumber, x.IsVatPayer, x.Address, x.City, x.Phone, x.CreatedAt,
               _businessLogos.Exists, _businessLogos.PublicUrl, _businessIcons.PublicUrl);

    private static BranchDto ToDto(Branch x)
        => new(x.Id, x.BusinessId, x.AtkBranchId, x.Name, x.Address, x.City, x.Phone, x.IsActive);

    private static PosDeviceDto ToDto(PosDevice x)
        => new(x.Id, x.BranchId, x.AtkPosId, x.ApplicationId, x.Label, x.TelradorIdentifier, x.IsActive);

    private static OperatorDto ToDto(Operator x)
        => new(x.Id, x.BusinessId, x.Code, x.Name, x.Role, x.IsActive, x.MustChangePin, x.CreatedAt, x.DisplayName);
}
