/*
 * Keeps the business's bank accounts: it lists them, creates them and updates them, and adds an
 * audit log entry that is saved in the same SaveChangesAsync as the account. Create and update
 * both pass through ApplyAsync, which normalizes and checks every field before copying it onto the
 * tracked row. ApplyAsync also rejects an account number that is already used and clears the
 * default flag on other accounts. Listing loads the rows first and then sorts them in memory.
 */
using System.Numerics;
using System.Text.RegularExpressions;

using Microsoft.EntityFrameworkCore;

using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.BankAccounts;

/// <summary>
/// Llogaritë bankare të biznesit.
/// </summary>
public sealed partial class BankAccountService
{
    public const string SaveAction = "BankAccount.Save";
    /// <summary>
    /// The cap counts every row, inactive ones included.
    /// </summary>
    public const int MaxAccounts = 20;

    private readonly TelradorDbContext db;
    private readonly ITelradorClock clock;

    public BankAccountService(TelradorDbContext db, ITelradorClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<BankAccountDto>> ListAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        List<BankAccount> rows = await db.Set<BankAccount>().AsNoTracking()
            .Where(x => !activeOnly || x.IsActive)
            .ToListAsync(ct);

        // Active accounts come first, then the default one, then by SortOrder, with creation time
        // breaking ties.
        return rows
            .OrderByDescending(x => x.IsActive)
            .ThenByDescending(x => x.IsDefault)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.CreatedAt.UtcTicks)
            .Select(ToDto)
            .ToList();
    }

    public async Task<BankAccountDto> CreateAsync(
        UpsertBankAccountRequest request,
        Guid? operatorId,
        CancellationToken ct = default)
    {
        // With 20 rows already stored, creating another throws, even if some of them are inactive.
        int count = await db.Set<BankAccount>().CountAsync(ct);
        if (count >= MaxAccounts)
            throw new ArgumentException($"Deri në {MaxAccounts} llogari bankare.");

        DateTimeOffset now = clock.UtcNow;
        // SortOrder is the row count at creation, so the first account gets 0 and the third gets
        // 2. New accounts therefore sort after the existing ones.
        BankAccount row = new()
        {
            CreatedAt = now,
            SortOrder = await db.Set<BankAccount>().CountAsync(ct),
        };

        // Validation runs before db.Add, so a rejected request leaves nothing new tracked.
        await ApplyAsync(row, request, now, ct);

        db.Add(row);
        // The audit entry reads the row's Id and values after ApplyAsync has filled them in.
        db.AuditLogs.Add(Audit(row, "shtuar", operatorId, now));
        await db.SaveChangesAsync(ct);
        return ToDto(row);
    }

    public async Task<BankAccountDto?> UpdateAsync(
        Guid id,
        UpsertBankAccountRequest request,
        Guid? operatorId,
        CancellationToken ct = default)
    {
        BankAccount? row = await db.Set<BankAccount>()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        // An unknown id returns null and writes no audit entry.
        if (row is null) return null;

        DateTimeOffset now = clock.UtcNow;
        await ApplyAsync(row, request, now, ct);
        db.AuditLogs.Add(Audit(row, "ndryshuar", operatorId, now));
        await db.SaveChangesAsync(ct);
        return ToDto(row);
    }

    private async Task ApplyAsync(
        BankAccount row,
        UpsertBankAccountRequest r,
        DateTimeOffset now,
        CancellationToken ct)
    {
        string bank = (r.BankName ?? "").Trim();
        // After trimming, an empty name or one longer than 100 characters is rejected.
        if (bank.Length is > 100 or 0)
            throw new ArgumentException("Shkruani emrin e bankës (deri në 100 shenja).");

        // Spaces and dashes are removed before validation, so "xk05 1212-..." is checked, stored
        // and compared for duplicates in its compact upper-case form.
        string iban = NormalizeIban(r.Iban);
        if (!IsValidAccount(iban))
            throw new ArgumentException(
                "Shkruani IBAN-in (p.sh. XK05 1212 0123 4567 8906) ose numrin e llogarisë si e jep banka (p.sh. 1501 0010 0000 0000).");

        // A blank SWIFT becomes null rather than an error.
        string? swift = string.IsNullOrWhiteSpace(r.Swift)
            ? null
            : r.Swift.Replace(" ", "").Trim().ToUpperInvariant();
        if (swift is not null && !SwiftPattern().IsMatch(swift))
            throw new ArgumentException("SWIFT/BIC ka 8 ose 11 shenja (p.sh. RBKOXKPR).");

        string? holder = string.IsNullOrWhiteSpace(r.AccountHolder)
            ? null
            : r.AccountHolder.Trim();
        if (holder is not null && holder.Length > 200)
            throw new ArgumentException("Mbajtësi i llogarisë ka deri në 200 shenja.");

        // A blank currency defaults to EUR. Upper-casing first means "eur" passes the pattern.
        string currency = string.IsNullOrWhiteSpace(r.Currency)
            ? "EUR"
            : r.Currency.Trim().ToUpperInvariant();
        if (!CurrencyPattern().IsMatch(currency))
            throw new ArgumentException("Monedha: tri shkronja (EUR, USD, CHF).");

        // The row's own Id is excluded, so re-saving an account with an unchanged number does not
        // count as a duplicate.
        bool duplicate = await db.Set<BankAccount>()
            .AnyAsync(x => x.Id != row.Id && x.Iban == iban, ct);
        if (duplicate)
            throw new ArgumentException("Kjo llogari është shtuar tashmë.");

        row.BankName = bank;
        row.Iban = iban;
        row.Swift = swift;
        row.AccountHolder = holder;
        row.Currency = currency;
        row.IsActive = r.IsActive;
        // An inactive account is never default, even if the request asks for it.
        row.IsDefault = r.IsDefault && r.IsActive;
        row.UpdatedAt = now;

        // The other rows are only changed in the change tracker. They are persisted by the
        // caller's SaveChangesAsync together with this row.
        if (row.IsDefault)
        {
            // Vetëm një llogari mund të jetë kryesore.
            List<BankAccount> others = await db.Set<BankAccount>()
                .Where(x => x.Id != row.Id && x.IsDefault)
                .ToListAsync(ct);
            foreach (BankAccount o in others)
                o.IsDefault = false;
        }
    }

    /// <summary>Hiq hapësirat/vizat dhe kthe shkronjat në shkronja të mëdha.</summary>
    public static string NormalizeIban(string? raw)
        => Regex.Replace(raw ?? "", @"[\s-]", "").ToUpperInvariant();

    /// <summary>
    /// IBAN (p.sh. Kosovë: <c>XK05...</c>) ose numër llogarie lokal 8–20 shifra,
    /// ashtu si e jep banka (p.sh. <c>1501 0010 0000 0000</c>).
    /// Kontrolli mod-97 zbatohet vetëm për IBAN.
    /// </summary>
    public static bool IsValidAccount(string account)
        => IsLocalAccount(account) || IsValidIban(account);

    /// <summary>
    /// This is checked first, so a plain 8–20 digit number skips the mod-97 test.
    /// </summary>
    public static bool IsLocalAccount(string account) => LocalAccountPattern().IsMatch(account);

    /// <summary>Validim IBAN standard: mod-97 = 1 pasi zhvendosen 4 shenjat e para.</summary>
    public static bool IsValidIban(string iban)
    {
        // The pattern allows 15 to 34 characters: two letters, two digits, then 11 to 30 letters
        // or digits.
        if (!IbanPattern().IsMatch(iban))
            return false;

        // The country code and check digits move to the end: "XK05ABC..." becomes "ABC...XK05".
        string moved = iban[4..] + iban[..4];
        // Each letter becomes its two-digit value, A=10 through Z=35, so "XK" becomes "3320".
        // Input is already upper-case because of the pattern.
        string digits = string.Concat(moved.Select(c =>
            char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
        // BigInteger is used because the digit string can run past 60 digits, which is far beyond
        // the range of long.
        return BigInteger.Parse(digits) % 97 == 1;
    }

    public static BankAccountDto ToDto(BankAccount x) => new(
        x.Id,
        x.BankName,
        x.Iban,
        x.Swift,
        x.AccountHolder,
        x.Currency,
        x.IsDefault,
        x.IsActive);

    /// <summary>
    /// Details holds semicolon-separated key=value pairs. Semicolons in the bank name are turned
    /// into commas so they cannot create extra fields.
    /// </summary>
    private static AuditLog Audit(BankAccount x, string what, Guid? operatorId, DateTimeOffset at) => new()
    {
        Action = SaveAction,
        EntityType = "BankAccount",
        EntityId = x.Id.ToString(),
        Details = $"{what};banka={x.BankName.Replace(';', ',')};iban={x.Iban};swift={x.Swift};monedha={x.Currency};kryesore={x.IsDefault};aktive={x.IsActive}",
        OperatorId = operatorId,
        At = at,
    };

    [GeneratedRegex(@"^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$")]
    private static partial Regex IbanPattern();

    /// <summary>Numër llogarie lokal (8–20 shifra).</summary>
    [GeneratedRegex(@"^[0-9]{8,20}$")]
    private static partial Regex LocalAccountPattern();

    /// <summary>
    /// The code is 6 letters plus 2 alphanumerics, with an optional 3 more, so 8 or 11 characters.
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$")]
    private static partial Regex SwiftPattern();

    [GeneratedRegex(@"^[A-Z]{3}$")]
    private static partial Regex CurrencyPattern();
}
