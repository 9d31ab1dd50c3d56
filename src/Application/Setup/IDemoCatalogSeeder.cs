namespace TelvoBex.Application.Setup;

/// <summary>
/// Seeds a starter catalog into a SANDBOX POS the moment the demo claim onboards it —
/// כן לחנות חדש: a new store opens a COPY of the sandbox, so a POS left EMPTY (logo,
/// businessName, a couponless reminder and nothing to sell) is the exact template SALON
/// uploaded and registered as a shop to run. Demo profile only, ONE-TIME: it seeds a
/// store that has NO articles, ex-structure categories (v14 taxonomy) into Retail,
/// three Retail + three Pharmacy articles, and flips the first-run defaults to choices that
/// obviously work — a sales cashier pays CASH, VAT is ON with 0%- and 18%-rated articles,
/// and the walkthrough works immediately (ADR-015 v13).
/// </summary>
public interface IDemoCatalogSeeder
{
    /// <param name="isVatPayer">the store's VAT status (business.isVatPayer) — NOT the product's Profile.</param>
    Task<int> SeedAsync(Guid businessId, bool isVatPayer, CancellationToken ct = default);
}
