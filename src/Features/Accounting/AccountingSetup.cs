/*
 * Handles first-run setup and later edits of the single business record used for accounting. The
 * status check looks at the lowest-Id business and whether any active Admin operator exists. Setup
 * runs only while either is missing. It validates the input, then inside one transaction fills the
 * business row, records VAT registration, ensures the accounting anchors and creates the Admin
 * operator with the fixed code. Stock start-up runs after commit, and both setup and update
 * re-read the business without tracking to return what was stored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using TelvoBex.Application.Setup;
using TelvoBex.Domain;
using TelvoBex.Domain.Entities;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Accounting;

/// <summary>
/// Business is null when no business row exists, but NeedsSetup can also be true with Business
/// filled in, when no active Admin operator exists.
/// </summary>
public sealed record AccountingSetupStatusDto(bool NeedsSetup, AccountingBusinessDto? Business);
public sealed record AccountingBusinessDto(string Name, ulong Nui, string? Address, string? City, bool IsVatPayer, string? VatNumber);

public sealed record AccountingSetupRequest(
    string BusinessName,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] ulong Nui,
    string? Address,
    string? City,
    bool IsVatPayer,
    string? VatNumber,
    string AdminName,
    string AdminPin);

/// <summary>
/// AdminCode returns the fixed operator code so the caller knows which code the new Admin signs in
/// with.
/// </summary>
public sealed record AccountingSetupResult(bool Ok, AccountingBusinessDto Business, string AdminCode);

/// <summary>
/// Carries no Nui, so an update leaves the stored Nui unchanged.
/// </summary>
public sealed record UpdateAccountingBusinessRequest(
    string BusinessName,
    string? Address,
    string? City,
    string? Phone,
    bool IsVatPayer,
    string? VatNumber);

public sealed class AccountingSetupService
{
    private readonly TelradorDbContext _db;
    private readonly ISetupService _setup;
    /// <summary>
    /// Every setup creates its Admin operator under this code.
    /// </summary>
    public const string AdminCode = "01";

    public AccountingSetupService(TelradorDbContext db, ISetupService setup)
    {
        _db = db;
        _setup = setup;
    }

    public async Task<AccountingSetupStatusDto> StatusAsync(CancellationToken ct = default)
    {
        // The row with the lowest Id is treated as the business everywhere in this class.
        var business = await _db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstOrDefaultAsync(ct);
        var adminMissing = !await _db.Operators.AnyAsync(o => o.Role == "Admin" && o.IsActive, ct);
        return new AccountingSetupStatusDto(
            NeedsSetup: business == null || adminMissing,
            Business: business == null ? null : ToDto(business));
    }

    public async Task<AccountingSetupResult> SetupAsync(AccountingSetupRequest r, CancellationToken ct = default)
    {
        // Once a business and an active Admin both exist, setup is refused with
        // SetupDoneException.
        if (!(await StatusAsync(ct)).NeedsSetup)
            throw new SetupDoneException();

        var name = (r.BusinessName ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Shkruani emrin e biznesit.");
        if (r.Nui == 0) throw new ArgumentException("Shkruani NUI-n e biznesit.");
        var adminName = (r.AdminName ?? "").Trim();
        if (adminName.Length == 0) throw new ArgumentException("Shkruani emrin e Adminit.");
        // Length is checked after trimming, so " 12 " fails while "1234" passes.
        if (string.IsNullOrWhiteSpace(r.AdminPin) || r.AdminPin.Trim().Length < 4)
            throw new ArgumentException("PIN-i i Adminit duhet të ketë të paktën 4 shenja.");
        if (r.IsVatPayer && string.IsNullOrWhiteSpace(r.VatNumber))
            throw new ArgumentException(VatLetterRules.VatNumberRequiredMessage());

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Reuses an existing row when only the Admin was missing, so the create audit entry is
        // written only for a new business.
        var business = await _db.Businesses.OrderBy(b => b.Id).FirstOrDefaultAsync(ct);
        if (business == null)
        {
            business = new Business();
            _db.Businesses.Add(business);
            _db.AuditLogs.Add(new AuditLog { Action = "Business.Create", EntityType = nameof(Business), Details = "accounting-setup" });
        }

        business.Nui = r.Nui;
        business.Name = name;
        business.Address = (r.Address ?? "").Trim();
        business.City = (r.City ?? "").Trim();
        // Saving here assigns business.Id before the operator request below needs it.
        await _db.SaveChangesAsync(ct);

        await _setup.SetVatRegistrationAsync(r.IsVatPayer, r.VatNumber, ct);
        await AccountingBootstrap.EnsureAnchorsAsync(_db, ct);
        await _setup.CreateOperatorAsync(new UpsertOperatorRequest(
            business.Id, AdminCode, adminName, r.AdminPin.Trim(), "Admin", true, false, null), null, ct);

        await tx.CommitAsync(ct);

        // Runs after commit, so it is not rolled back if it fails.
        await AccountingBootstrap.EnsureStockStartedAsync(_db, ct);

        // A fresh untracked read returns the VAT fields as written by the setup service rather
        // than stale tracked values.
        var committed = await _db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstAsync(ct);
        return new AccountingSetupResult(true, ToDto(committed), AdminCode);
    }

    public async Task<AccountingBusinessDto> UpdateBusinessAsync(UpdateAccountingBusinessRequest r, CancellationToken ct = default)
    {
        var business = await _db.Businesses.OrderBy(b => b.Id).FirstOrDefaultAsync(ct)
                       ?? throw new InvalidOperationException("Biznesi nuk është regjistruar ende.");

        var name = (r.BusinessName ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Shkruani emrin e biznesit.");

        business.Name = name;
        business.Address = (r.Address ?? "").Trim();
        business.City = (r.City ?? "").Trim();
        // A blank phone is stored as null, while a blank address or city is stored as an empty
        // string.
        business.Phone = string.IsNullOrWhiteSpace(r.Phone) ? null : r.Phone.Trim();
        _db.AuditLogs.Add(new AuditLog { Action = "Business.Update", EntityType = nameof(Business), EntityId = business.Id.ToString() });
        await _db.SaveChangesAsync(ct);

        // The VAT change runs after the business save and outside any transaction, so the two can
        // be applied separately.
        await _setup.SetVatRegistrationAsync(r.IsVatPayer, r.VatNumber, ct);

        var updated = await _db.Businesses.AsNoTracking().OrderBy(b => b.Id).FirstAsync(ct);
        return ToDto(updated);
    }

    private static AccountingBusinessDto ToDto(Business b) =>
        new(b.Name, b.Nui, b.Address, b.City, b.IsVatPayer, b.VatNumber);
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it.
/// </summary>
public sealed class SetupDoneException : InvalidOperationException
{
    public SetupDoneException() : base("DalroNix Accounting është konfiguruar tashmë. Hyni me një operator.") { }
}
