/*
 * Brings the first Business row, one of its Branch rows and a PosDevice row in line with the
 * taxpayer data from the signing key's metadata and from the configured options. ApplyAsync
 * prefers the metadata for the NUI and business name. It uses the option values only when their
 * NUI is zero or equals the resolved one. It creates missing rows only when metadata exists, and
 * it overwrites only fields that IsPlaceholder treats as empty. The other Apply methods change the
 * name, the unit name or the contact fields on request, and each returns whether anything was
 * saved.
 */
using Microsoft.EntityFrameworkCore;
using TelvoBex.Domain.Entities;
using TelvoBex.Hosting;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Persistence;

/// <summary>
/// Πτυχίο φορολογουμένου ↔ DB: βάζει πραγματικά NUI/επωνυμία/διεύθυνση στην
/// πρώτη επιχείρηση, στη μονάδα και στο POS, κι ενημερώνει placeholder
/// (π.χ. επώνυμο = "n/a"). Όταν το πτυχίο φορτώνει, διορθώνει το DB.
/// </summary>
public static class CouponHeaderAligner
{
    public static async Task ApplyAsync(
        TelradorDbContext db,
        IFiscalKeyStore keys,
        TaxpayerHeaderOptions options,
        CancellationToken ct = default)
    {
        // Metadata is read only when a certificate is present, so without one every later
        // metadata-dependent step is skipped.
        var meta = keys.HasCertificate ? keys.ReadMetadata() : null;
        // A positive metadata NUI wins; with metadata NUI 0 or no metadata, options.Nui is used
        // instead.
        var nui = meta?.Nui is > 0 ? meta.Nui : options.Nui;
        // With no NUI from either source, the database is not touched at all.
        if (nui == 0)
        {
            return;
        }

        // The options name is considered only when the options NUI equals the resolved NUI.
        // FirstReal then returns the first value that is not a placeholder.
        string? profileName = FirstReal(meta?.BusinessName, options.Nui == nui ? options.Name : null);
        // City, address and phone come from the options only when the options NUI is zero or
        // matches the resolved NUI; otherwise they stay null and are not applied.
        string? profileCity = options.Nui == 0 || options.Nui == nui
            ? TrimOrNull(options.City)
            : null;
        string? profileAddress = options.Nui == 0 || options.Nui == nui
            ? (TrimOrNull(options.Address) ?? profileCity)
            : null;
        string? profilePhone = options.Nui == 0 || options.Nui == nui
            ? TrimOrNull(options.Phone)
            : null;

        // "First business" means the one with the lowest Id; every method in this class uses the
        // same rule.
        var business = await db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (business is null)
        {
            // A new business is created only from metadata with a real name, never from the
            // options alone.
            if (meta is null || string.IsNullOrWhiteSpace(profileName))
            {
                return;
            }

            business = new Business
            {
                Nui = nui,
                Name = profileName,
                Address = profileAddress ?? profileCity ?? "",
                City = profileCity ?? "",
                Phone = profilePhone
            };
            db.Businesses.Add(business);
            // Saving here lets the new business's Id be used in the branch lookup and as the new
            // branch's BusinessId.
            await db.SaveChangesAsync(ct);
        }
        else
        {
            // Only metadata can change the stored NUI; an options-only NUI never overwrites it.
            if (meta is not null && business.Nui != nui)
            {
                business.Nui = nui;
            }

            // Each field is replaced only while its stored value is a placeholder, so real data
            // already in the database is kept.
            if (IsPlaceholder(business.Name) && !string.IsNullOrWhiteSpace(profileName))
            {
                business.Name = profileName;
            }

            if (IsPlaceholder(business.City) && profileCity is not null)
            {
                business.City = profileCity;
            }

            if (IsPlaceholder(business.Address) && profileAddress is not null)
            {
                business.Address = profileAddress;
            }

            if (IsPlaceholder(business.Phone) && profilePhone is not null)
            {
                business.Phone = profilePhone;
            }
        }

        ulong branchId = meta?.BranchId ?? 0;
        Branch? branch;
        // With a metadata branch id, the lookup matches AtkBranchId; otherwise it takes any branch
        // of the business, in no defined order.
        if (branchId > 0)
        {
            branch = await db.Branches
                .FirstOrDefaultAsync(x => x.BusinessId == business.Id && x.AtkBranchId == branchId, ct);
        }
        else
        {
            branch = await db.Branches
                .FirstOrDefaultAsync(x => x.BusinessId == business.Id, ct);
        }

        if (branch is null)
        {
            // The new branch copies the business fields, which have already been aligned above.
            if (meta is not null)
            {
                branch = new Branch
                {
                    BusinessId = business.Id,
                    AtkBranchId = meta.BranchId,
                    Name = business.Name,
                    Address = business.Address,
                    City = business.City,
                    Phone = business.Phone
                };
                db.Branches.Add(branch);
                // Saved so that branch.Id exists for the POS lookup and the new POS row.
                await db.SaveChangesAsync(ct);
            }
        }
        else
        {
            // For example, a unit named "Branch 3", "n/a" or just "3" for branch 3 is renamed to
            // the business name.
            if (IsDummyUnitName(branch.Name, branch.AtkBranchId))
            {
                branch.Name = business.Name;
            }

            if (IsPlaceholder(branch.Address))
            {
                branch.Address = business.Address;
            }

            if (IsPlaceholder(branch.City))
            {
                branch.City = business.City;
            }

            if (IsPlaceholder(branch.Phone))
            {
                branch.Phone = business.Phone;
            }
        }

        // POS rows are handled only when metadata and a branch both exist.
        if (branch is not null && meta is not null)
        {
            var pos = await db.PosDevices
                .FirstOrDefaultAsync(
                    x => x.BranchId == branch.Id && x.AtkPosId == meta.PosId,
                    ct);
            // For example, BranchId 3, Nui 810 and PosId 2 give "3-810-2".
            var identifier = $"{meta.BranchId}-{meta.Nui}-{meta.PosId}";
            if (pos is null)
            {
                db.PosDevices.Add(new PosDevice
                {
                    BranchId = branch.Id,
                    AtkPosId = meta.PosId,
                    ApplicationId = meta.ApplicationId,
                    Label = $"POS-{meta.PosId}",
                    TelradorIdentifier = identifier
                });
            }
            else
            {
                // An existing POS gets its ApplicationId and identifier refreshed on every call,
                // while its Label is left as it is.
                pos.ApplicationId = meta.ApplicationId;
                pos.TelradorIdentifier = identifier;
            }
        }

        // Persists the tracked field changes and any new POS in one save.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Επωνυμία κεντρικής επιχείρησης.</summary>
    public static async Task<bool> ApplyNameAsync(
        TelradorDbContext db,
        string name,
        CancellationToken ct = default)
    {
        name = TrimOrNull(name);
        // Blank input or more than 200 characters is rejected; the method also returns false when
        // there is no business or the name is already equal.
        if (name is null || name.Length > 200)
        {
            return false;
        }

        var business = await db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (business is null || string.Equals(business.Name, name, StringComparison.Ordinal))
        {
            return false;
        }

        business.Name = name;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Καθαρή επωνυμία μονάδας.</summary>
    public static async Task<bool> ApplyUnitNameAsync(
        TelradorDbContext db,
        ulong atkBranchId,
        string unitName,
        CancellationToken ct = default)
    {
        unitName = TrimOrNull(unitName);
        if (unitName is null || unitName.Length > 200)
        {
            return false;
        }

        var branches = await db.Branches.ToListAsync(ct);
        // A positive atkBranchId selects the branch with that id; otherwise the lone branch is
        // used when exactly one exists. With several branches and no match, nothing changes.
        var branch = branches.FirstOrDefault(x => atkBranchId > 0 && x.AtkBranchId == atkBranchId)
                     ?? (branches.Count == 1 ? branches[0] : null);
        if (branch is null || string.Equals(branch.Name, unitName, StringComparison.Ordinal))
        {
            return false;
        }

        branch.Name = unitName;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Στοιχεία επικοινωνίας επιχείρησης + μονάδων.</summary>
    public static async Task<bool> ApplyContactAsync(
        TelradorDbContext db,
        string? address,
        string? city,
        string? phone,
        CancellationToken ct = default)
    {
        // Placeholder inputs count as not given; if all three are missing, the method returns
        // false without a query.
        address = IsPlaceholder(address) ? null : TrimOrNull(address);
        city = IsPlaceholder(city) ? null : TrimOrNull(city);
        phone = IsPlaceholder(phone) ? null : TrimOrNull(phone);
        if (address is null && city is null && phone is null)
        {
            return false;
        }

        var business = await db.Businesses.OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
        if (business is null)
        {
            return false;
        }

        var branches = await db.Branches
            .Where(x => x.BusinessId == business.Id)
            .ToListAsync(ct);

        var changed = false;
        // Assigns only non-null values that differ ordinally from the current one, and records
        // that something changed.
        void set(string? current, string? value, Action<string> assign)
        {
            if (value is null || string.Equals(current, value, StringComparison.Ordinal))
            {
                return;
            }

            assign(value);
            changed = true;
        }

        // An explicit address always wins. Without one, the city is written into the address only
        // when the current address is a placeholder: address null, city "X" and current "n/a" give
        // "X".
        void setAddress(string? current, Action<string> assign)
        {
            if (address is not null)
            {
                set(current, address, assign);
            }
            else if (city is not null && IsPlaceholder(current))
            {
                set(current, city, assign);
            }
        }

        setAddress(business.Address, v => business.Address = v);
        set(business.City, city, v => business.City = v);
        set(business.Phone, phone, v => business.Phone = v);

        // Each branch of the first business receives the same values, changing only the fields
        // that differ.
        foreach (var branch in branches)
        {
            setAddress(branch.Address, v => branch.Address = v);
            set(branch.City, city, v => branch.City = v);
            set(branch.Phone, phone, v => branch.Phone = v);
        }

        // The database is written only when at least one field changed.
        if (changed)
        {
            await db.SaveChangesAsync(ct);
        }

        return changed;
    }

    public static bool IsPlaceholder(string? value)
    {
        var v = (value ?? "").Trim();
        // The comparison is exact after trimming, so "n/a" and "N/A" match but "N/a" or "na" do
        // not; null and whitespace also count as placeholders.
        return v.Length == 0 || v is "n/a" or "N/A" or "test" or "TEST" or "Test" or "-" or ".";
    }

    /// <summary>Επωνυμία μονάδας που είναι placeholder, "Branch …" ή σκέτος ο αριθμός της μονάδας.</summary>
    public static bool IsDummyUnitName(string? name, ulong branchId)
    {
        var v = (name ?? "").Trim();
        if (IsPlaceholder(v))
        {
            return true;
        }

        // The prefix check ignores case and requires the space, so "Branchwood" does not match.
        if (v.StartsWith("Branch ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A bare number matches only for a positive branch id.
        return branchId > 0 && v == branchId.ToString();
    }

    /// <summary>
    /// Returns the first value that is not a placeholder, trimmed, or null when every value is a
    /// placeholder.
    /// </summary>
    private static string? FirstReal(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!IsPlaceholder(v))
            {
                return v!.Trim();
            }
        }

        return null;
    }

    private static string? TrimOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
