/*
 * Defines the fixed permission keys, a denial message and code, and an ordered catalog that pairs
 * each key with a screen and a label. Build numbers the entries from 1 in the order they are
 * listed, so reordering the arguments changes every Order. IsKnown checks a key against that
 * catalog. The records after the class carry the catalog rows, the denied keys per role and the
 * overrides per operator as one permissions document.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelvoBex.Application.Permissions;

/// <summary>Një lejë e katalogut: çelësi, ekrani, emërtimi dhe renditja (nga 1).</summary>
public sealed record PermissionDef(string Key, string Screen, string Label, int Order);

/// <summary>
/// Katalogu i autorizimit (Dok 0.34 §1). Çelësat janë fiksë.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>
    /// IsKnown compares these strings ordinally, so a caller's key must match their spelling and
    /// case exactly.
    /// </summary>
    public const string SaleDiscountLine = "sale.discount.line";
    public const string SaleDiscountTotal = "sale.discount.total";
    public const string SalePriceChange = "sale.price.change";
    public const string SaleNoStock = "sale.nostock";
    public const string CouponCancel = "coupon.cancel";
    public const string CouponReturn = "coupon.return";
    public const string CouponExchange = "coupon.exchange";
    public const string ArticleCreate = "article.create";
    public const string ArticleEdit = "article.edit";
    public const string ArticlePrice = "article.price";
    public const string ArticleDelete = "article.delete";
    public const string ArticleImport = "article.import";
    public const string StockWaste = "stock.waste";
    public const string StockCount = "stock.count";
    public const string PurchaseCancel = "purchase.cancel";
    public const string InvoiceCancel = "invoice.cancel";
    public const string ReportCosts = "report.costs";
    public const string ReportExport = "report.export";

    /// <summary>
    /// Message text and a code that go together for a refused action.
    /// </summary>
    public const string DeniedMessage = "Nuk keni qasje për këtë funksion.";
    public const string DeniedCode = "permission_denied";

    /// <summary>
    /// A null key returns false before any scan. Otherwise it does a linear, case-sensitive search
    /// of Catalog, so "Sale.NoStock" is reported as unknown.
    /// </summary>
    public static bool IsKnown(string key) =>
        key != null && Catalog.Any(p => string.Equals(p.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// The index from Select starts at zero, hence i + 1: the first tuple gets Order 1 and the
    /// third gets Order 3.
    /// </summary>
    private static IReadOnlyList<PermissionDef> Build(params (string Key, string Screen, string Label)[] items) =>
        items.Select((x, i) => new PermissionDef(x.Key, x.Screen, x.Label, i + 1)).ToList();

    /// <summary>Të gjitha lejet sipas renditjes së shfaqjes.</summary>
    public static readonly IReadOnlyList<PermissionDef> Catalog = Build(
        (PermissionCatalog.SaleDiscountLine, "till", "Ulje / rritje për një rresht"),
        (PermissionCatalog.SaleDiscountTotal, "till", "Ulje / rritje për gjithë shitjen"),
        (PermissionCatalog.SalePriceChange, "till", "Ndryshimi i çmimit në arkë"),
        (PermissionCatalog.SaleNoStock, "till", "Shitja pa stok (kur arka e lejon me arsye)"),
        (PermissionCatalog.CouponCancel, "kuponet", "Anulimi i kuponit"),
        (PermissionCatalog.CouponReturn, "kuponet", "Kthimi i kuponit"),
        (PermissionCatalog.CouponExchange, "kuponet", "Ndërrimi i artikullit"),
        (PermissionCatalog.ArticleCreate, "articles", "Shtimi i artikullit"),
        (PermissionCatalog.ArticleEdit, "articles", "Ndryshimi i artikullit"),
        (PermissionCatalog.ArticlePrice, "articles", "Ndryshimi i çmimit (edhe çmimet në grup)"),
        (PermissionCatalog.ArticleDelete, "articles", "Fshirja / çaktivizimi i artikullit"),
        (PermissionCatalog.ArticleImport, "articles", "Importi i artikujve nga skedari"),
        (PermissionCatalog.StockWaste, "stock", "Humbjet"),
        (PermissionCatalog.StockCount, "stock", "Numërimi / inventari"),
        (PermissionCatalog.PurchaseCancel, "purchases", "Anulimi i faturës së blerjes"),
        (PermissionCatalog.InvoiceCancel, "invoices", "Anulimi i faturës së shitjes"),
        (PermissionCatalog.ReportCosts, "reports", "Të shohë kostot dhe marzhin"),
        (PermissionCatalog.ReportExport, "reports", "Eksportimi i raporteve"));
}

/// <summary>Rreshti i katalogut në dokumentin e lejeve.</summary>
public sealed record PermissionCatalogItemDto(string Key, string Screen, string Label);

/// <summary>Çelësat e mohuar për një rol.</summary>
public sealed record RolePermissionsDto(IReadOnlyList<string> Denied);

/// <summary>
/// Carries the operator's role name alongside a string-to-string Overrides map, so the per-operator
/// settings travel with the role they sit on.
/// </summary>
public sealed record OperatorPermissionsDto(
    Guid OperatorId, string Name, string Role, IReadOnlyDictionary<string, string> Overrides);

/// <summary>
/// Bundles the catalog rows, the role-keyed map of denied keys and the operator list, so the whole
/// permission setup moves as one object.
/// </summary>
public sealed record PermissionsDocumentDto(
    IReadOnlyList<PermissionCatalogItemDto> Catalog,
    IReadOnlyDictionary<string, RolePermissionsDto> Roles,
    IReadOnlyList<OperatorPermissionsDto> Operators);
