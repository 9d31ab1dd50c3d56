/*
 * Stores customers and suppliers in the database: it lists them with filters and a text search,
 * reads one, and creates or updates one from a request. Create and update follow the same path.
 * Apply checks the request and copies it onto the row, EnsureUniqueAsync rejects a number already
 * held by another partner of the same kind, and an audit entry is added so that one
 * SaveChangesAsync saves the row and its audit entry together. Bad input surfaces as
 * ArgumentException or DuplicatePartnerException, carrying a message for the user.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Infrastructure.Time;
using TelvoBex.Persistence;

namespace TelvoBex.Features.Partners;

/// <summary>
/// Regjistri i partnerëve: klientët dhe furnitorët, me kërkim, krijim dhe ndryshim. Numrat
/// identifikues kontrollohen sipas llojit dhe një numër i njëjtë te i njëjti lloj refuzohet.
/// </summary>
public sealed class PartnerService(TelradorDbContext db, ITelradorClock clock)
{
    /// <summary>
    /// Action names written into the audit entry by CreateAsync and UpdateAsync.
    /// </summary>
    public const string CreateAction = "Partner.Create";
    public const string UpdateAction = "Partner.Update";

    /// <param name="role"><c>customer</c> or <c>supplier</c>; anything else lists both.</param>
    public async Task<IReadOnlyList<PartnerDto>> ListAsync(string? q, string? role, string? kind, bool activeOnly, CancellationToken ct = default)
    {
        var query = db.Partners.AsNoTracking();
        if (activeOnly) query = query.Where(p => p.IsActive);
        // The role is trimmed and matched ignoring case, so " Supplier " filters to suppliers.
        // Null, empty or any other value falls through the switch and keeps both roles.
        switch ((role ?? "").Trim().ToLowerInvariant())
        {
            case "customer": query = query.Where(p => p.IsCustomer); break;
            case "supplier": query = query.Where(p => p.IsSupplier); break;
        }
        // The kind is only trimmed; this code does no case folding, unlike for role.
        if (!string.IsNullOrWhiteSpace(kind))
        {
            var k = kind.Trim();
            query = query.Where(p => p.Kind == k);
        }

        // Every row that passes the database filters is loaded first. The text search below then
        // runs in memory, where culture-aware comparisons are available.
        var rows = await query.ToListAsync(ct);
        // A null or whitespace-only q trims to empty and keeps every row. Names, legal name and
        // city match anywhere, ignoring case. NUI, fiscal and personal numbers match only as a
        // prefix, so "12" finds 123456789 but not 991234567. VAT matches anywhere ignoring case,
        // and phone matches anywhere exactly.
        var needle = q?.Trim();
        return rows
            .Where(p => string.IsNullOrEmpty(needle)
                || p.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                || (p.LegalName ?? "").Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                || (p.Nui ?? "").StartsWith(needle, StringComparison.Ordinal)
                || (p.FiscalNumber ?? "").StartsWith(needle, StringComparison.Ordinal)
                || (p.PersonalNumber ?? "").StartsWith(needle, StringComparison.Ordinal)
                || (p.VatNumber ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase)
                || (p.Phone ?? "").Contains(needle, StringComparison.Ordinal)
                || (p.City ?? "").Contains(needle, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(ToDto)
            .ToList();
    }

    /// <summary>
    /// Null when no row has this id; the row is read without tracking.
    /// </summary>
    public async Task<PartnerDto?> GetAsync(Guid id, CancellationToken ct = default)
        => await db.Partners.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct) is { } p ? ToDto(p) : null;

    /// <summary>
    /// Apply runs before EnsureUniqueAsync because the check needs the trimmed kind and numbers. If
    /// either throws, nothing has been added to the context.
    /// </summary>
    public async Task<PartnerDto> CreateAsync(UpsertPartnerRequest r, Guid operatorId, CancellationToken ct = default)
    {
        var now = clock.UtcNow;
        // CreatedAt is set only here, and Apply sets UpdatedAt from the same now, so a new row
        // starts with equal timestamps.
        var p = new Partner { CreatedAt = now };
        Apply(p, r, now);
        await EnsureUniqueAsync(p, ct);
        db.Partners.Add(p);
        db.AuditLogs.Add(Audit(CreateAction, p, operatorId, now));
        await db.SaveChangesAsync(ct);
        return ToDto(p);
    }

    /// <returns><c>null</c> when the partner does not exist.</returns>
    public async Task<PartnerDto?> UpdateAsync(Guid id, UpsertPartnerRequest r, Guid operatorId, CancellationToken ct = default)
    {
        // The row is loaded tracked, so SaveChangesAsync writes the values Apply assigns without
        // an explicit update call.
        var p = await db.Partners.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return null;
        var now = clock.UtcNow;
        Apply(p, r, now);
        // If this throws, the tracked row already holds the new values, but SaveChangesAsync is
        // never reached.
        await EnsureUniqueAsync(p, ct);
        db.AuditLogs.Add(Audit(UpdateAction, p, operatorId, now));
        await db.SaveChangesAsync(ct);
        return ToDto(p);
    }

    /// <summary>Validates the request and copies it onto the row; throws ArgumentException with the reason.</summary>
    static void Apply(Partner p, UpsertPartnerRequest r, DateTimeOffset now)
    {
        // Text turns null, empty or whitespace into null, which makes the name mandatory.
        var name = Text(r.Name, 200, "Emri") ?? throw new ArgumentException("Shkruani emrin e partnerit.");
        // The kind is matched ignoring case after trimming, and the PartnerKinds.All entry's own
        // spelling is stored rather than the request's.
        var kind = PartnerKinds.All.FirstOrDefault(k => string.Equals(k, (r.Kind ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Lloji i partnerit nuk njihet.");
        // A partner must have at least one role; both are allowed.
        if (!r.IsCustomer && !r.IsSupplier) throw new ArgumentException("Shënoni nëse partneri është klient, furnitor ose të dyja.");

        // Each number is optional, but if present it must be exactly that many ASCII digits after
        // trimming. " 123456789 " becomes "123456789", while 8 digits or a letter throws.
        var nui = Digits(r.Nui, 9, "NUI ka 9 shifra.");
        var fiscal = Digits(r.FiscalNumber, 9, "Numri fiskal ka 9 shifra.");
        var personal = Digits(r.PersonalNumber, 10, "Numri personal ka 10 shifra.");
        // Kind-specific requirements: the Arbk kind needs a NUI, Atk needs a fiscal number and
        // Foreign needs a country.
        if (kind == PartnerKinds.Arbk && nui is null) throw new ArgumentException("Shkruani NUI-në e biznesit.");
        if (kind == PartnerKinds.Atk && fiscal is null) throw new ArgumentException("Shkruani numrin fiskal.");
        var country = Text(r.Country, 64, "Shteti");
        if (kind == PartnerKinds.Foreign && country is null) throw new ArgumentException("Shkruani shtetin e partnerit të huaj.");

        var email = Text(r.Email, 200, "Email-i");
        // The email check is loose: it only needs an '@' and no space.
        if (email is not null && (!email.Contains('@') || email.Contains(' '))) throw new ArgumentException("Email-i nuk është i saktë.");
        // Spaces are removed before the 34-character limit is checked, so an IBAN written in
        // groups is counted without its spaces; the result is upper-cased.
        var iban = Text(r.Iban?.Replace(" ", ""), 34, "IBAN-i")?.ToUpperInvariant();
        // A null payment term passes, because the range pattern does not match null.
        if (r.PaymentTermsDays is < 0 or > 365) throw new ArgumentException("Afati i pagesës: nga 0 deri në 365 ditë.");

        p.Name = name;
        p.LegalName = Text(r.LegalName, 200, "Emri ligjor");
        p.Kind = kind;
        p.IsCustomer = r.IsCustomer;
        p.IsSupplier = r.IsSupplier;
        p.Nui = nui;
        p.FiscalNumber = fiscal;
        p.PersonalNumber = personal;
        p.IsVatPayer = r.IsVatPayer;
        p.VatNumber = Text(r.VatNumber, 32, "Numri i TVSH-së");
        p.Country = country;
        p.ForeignTaxId = Text(r.ForeignTaxId, 64, "Numri tatimor i huaj");
        p.Address = Text(r.Address, 200, "Adresa");
        p.City = Text(r.City, 100, "Qyteti");
        p.Phone = Text(r.Phone, 32, "Telefoni");
        p.Email = email;
        p.ContactPerson = Text(r.ContactPerson, 200, "Personi kontaktues");
        p.PaymentTermsDays = r.PaymentTermsDays;
        p.Iban = iban;
        p.Notes = Text(r.Notes, 1000, "Shënimi");
        p.IsActive = r.IsActive;
        p.BusinessType = Text(r.BusinessType, 120, "Lloji i biznesit");
        p.Activity = Text(r.Activity, 200, "Veprimtaria");
        p.Website = Text(r.Website, 200, "Faqja");
        var arbkStatus = Text(r.ArbkStatus, 40, "Statusi ARBK");
        // The ARBK stamp moves only when the request brings a (new) ARBK status.
        if (arbkStatus is not null && arbkStatus != p.ArbkStatus) p.ArbkCheckedAt = now;
        p.ArbkStatus = arbkStatus;
        p.UpdatedAt = now;
    }

    /// <summary>The same NUI, fiscal or personal number may appear once per partner kind.</summary>
    async Task EnsureUniqueAsync(Partner p, CancellationToken ct)
    {
        // The search is scoped to the same kind. Each null guard stops two missing numbers from
        // matching each other, and excluding p.Id stops an update from clashing with its own row.
        // The first clash's id and name go into the exception.
        var same = await db.Partners.AsNoTracking()
            .Where(x => x.Id != p.Id && x.Kind == p.Kind
                && ((p.Nui != null && x.Nui == p.Nui)
                    || (p.FiscalNumber != null && x.FiscalNumber == p.FiscalNumber)
                    || (p.PersonalNumber != null && x.PersonalNumber == p.PersonalNumber)))
            .Select(x => new { x.Id, x.Name })
            .FirstOrDefaultAsync(ct);
        if (same is not null)
            throw new DuplicatePartnerException(same.Id, $"«{same.Name}» është regjistruar tashmë me këtë numër.");
    }

    /// <summary>
    /// Length is measured after trimming, so surrounding spaces never count toward max. The label
    /// names the field in the error message.
    /// </summary>
    static string? Text(string? value, int max, string label)
    {
        var t = value?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        if (t.Length > max) throw new ArgumentException($"{label}: deri në {max} shenja.");
        return t;
    }

    static string? Digits(string? value, int length, string error)
    {
        var t = value?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        // char.IsAsciiDigit rejects digits from other scripts that char.IsDigit would accept.
        if (t.Length != length || !t.All(char.IsAsciiDigit)) throw new ArgumentException(error);
        return t;
    }

    /// <summary>
    /// Details is a list of key=value pairs separated by semicolons, so any semicolon in the name
    /// becomes a comma to keep the pairs apart. The active flag is written as 1 or 0.
    /// </summary>
    static AuditLog Audit(string action, Partner p, Guid operatorId, DateTimeOffset now) => new()
    {
        Action = action,
        EntityType = nameof(Partner),
        EntityId = p.Id.ToString(),
        Details = $"emri={p.Name.Replace(';', ',')};lloji={p.Kind};aktiv={(p.IsActive ? 1 : 0)}",
        OperatorId = operatorId,
        At = now,
    };

    /// <summary>
    /// Arguments are positional, so their order must follow the PartnerDto constructor parameter by
    /// parameter.
    /// </summary>
    static PartnerDto ToDto(Partner p) => new(
        p.Id, p.Name, p.LegalName, p.IsCustomer, p.IsSupplier, p.Kind, p.Nui, p.FiscalNumber, p.PersonalNumber,
        p.IsVatPayer, p.VatNumber, p.Country, p.ForeignTaxId, p.Address, p.City, p.Phone, p.Email, p.ContactPerson,
        p.PaymentTermsDays, p.Iban, p.Notes, p.IsActive, p.CreatedAt, p.UpdatedAt, p.Origin,
        p.BusinessType, p.Activity, p.Website, p.ArbkStatus, p.ArbkCheckedAt, p.InvoiceTemplateId);
}
