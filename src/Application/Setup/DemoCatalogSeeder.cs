using System.Data;
using TelvoBex.Domain.Entities;
using TelvoBex.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Idempotently seeds the demo catalog: one <see cref="Article"/> row per
/// <see cref="DemoCatalog.Items"/> entry per business, keyed by (BusinessId, Sku);
/// reruns reconcile existing rows to the catalog (name/price/VAT/unit/category reset,
/// re-activated if previously deactivated). Active rows outside the catalog are deactivated.
/// </summary>
public sealed class DemoCatalogSeeder : IDemoCatalogSeeder
{
    readonly TelradorDbContext db;
    readonly ILogger<DemoCatalogSeeder> logger;

    public DemoCatalogSeeder(TelradorDbContext db, ILogger<DemoCatalogSeeder> logger)
    {
        this.db = db;
        this.logger = logger;
    }

    /// <summary>
    /// Returns how many rows were added, changed or deactivated, and returns 0 when nothing
    /// differs. Loaded rows are tracked, so changing their properties is enough for
    /// SaveChangesAsync.
    /// </summary>
    public async Task<int> SeedAsync(Guid businessId, bool isVatPayer, CancellationToken ct = default)
    {
        // This is a mutable working copy. Matched SKUs are removed from it, so whatever is left at
        // the end are the articles still to be inserted. SKUs are compared ordinally, so they are
        // case-sensitive.
        Dictionary<string, DemoCatalog.Item> catalog =
            DemoCatalog.Items.ToDictionary(x => x.Sku, StringComparer.Ordinal);

        // All rows of the business are loaded, inactive ones too. Without this, a deactivated
        // catalog row would not be found and would be inserted a second time.
        List<Article> existing = await db.Articles
            .Where(x => x.BusinessId == businessId)
            .ToListAsync(ct);

        int touched = 0;
        foreach (Article row in existing)
        {
            if (!catalog.TryGetValue(row.Sku, out var item))
            {
                // Outside the demo catalog: leave the row, just deactivate stale
                // leftovers once (idempotent via the IsActive guard).
                if (row.IsActive) { row.IsActive = false; touched++; }
                continue;
            }

            // String/decimal comparisons use the normal CLR semantics here — SQL's
            // trailing-blank-padding is not in play against the already-loaded entity.
            string vat = DemoCatalog.VatFor(item, isVatPayer);
            long price = DemoCatalog.PriceMinor(item.Euros);
            // Removed before the equality check, so unchanged rows are also kept out of the insert
            // loop.
            catalog.Remove(row.Sku);
            if (row.Name == item.Name && row.UnitPriceMinor == price
                && row.VatLetter == vat && row.UnitCode == item.UnitCode
                && row.CategoryCode == item.CategoryCode && row.IsActive)
                continue;

            row.Name = item.Name;
            row.UnitPriceMinor = price;
            row.VatLetter = vat;
            row.UnitCode = item.UnitCode;
            row.CategoryCode = item.CategoryCode;
            row.IsActive = true;
            touched++;
        }

        // Only SKUs that have no row for this business reach this point. On an empty table, every
        // catalog item is added.
        foreach (var item in catalog.Values)
        {
            db.Articles.Add(new Article
            {
                BusinessId = businessId,
                Sku = item.Sku,
                Name = item.Name,
                UnitPriceMinor = DemoCatalog.PriceMinor(item.Euros),
                VatLetter = DemoCatalog.VatFor(item, isVatPayer),
                UnitCode = item.UnitCode,
                CategoryCode = item.CategoryCode,
                IsActive = true
            });
            touched++;
        }

        // Skips the save when nothing changed, so a rerun on an up-to-date catalog writes nothing.
        if (touched == 0) return 0;
        await db.SaveChangesAsync(ct);
        logger.LogInformation(
            "Demo catalog: synced {Count} articles for business {BusinessId}.", touched, businessId);
        return touched;
    }
}
