namespace TelvoBex.Features.Modules;

/// <summary>
/// The optional-module switchboard.
///
/// A key here is a capability the vendor sells separately (Ofek §4). The set is
/// CLOSED and hard-coded on purpose: a licence token grants a valid subset of
/// these names, nothing else is mintable, and an unknown key is treated as OFF.
/// A module adds its own UI and H2 routes; it never appears in `api/v1/*`, so
/// the Feature Gate and the TELRADOR v13 tests are untouched by it.
/// </summary>
public static class ModuleKeys
{
    /// <summary>ספקים/לקוחות מורחב — מדפיס, תאריך אוריגינלי, צ׳קים.</summary>
    public const string Partners = "partners";

    /// <summary>תעודות ורכישה מספקים — PDF/Excel, OCR, פערי מחיר, קליטת מלאי.</summary>
    public const string Purchases = "purchases";

    /// <summary>מלאי ליקוי.</summary>
    public const string Stock = "stock";

    /// <summary>מכירה מרוכזת במעטפת מע״מ.</summary>
    public const string SalesInvoices = "sales-invoices";

    /// <summary>ספר ספרים / עמלות שליח / פיצול חשבוניות / קו אשראי.</summary>
    public const string Books = "books";

    /// <summary>חתימות / ניהול שולחנות ומסעדות.</summary>
    public const string Tables = "tables";

    /// <summary>OCR ענן.</summary>
    public const string Ocr = "ocr";

    /// <summary>פארם — ירושה קריטית, תאריך תפוגה, מחיר רשמי.</summary>
    public const string Pharmacy = "pharmacy";

    /// <summary>שוק — משקל/סקנר/סמ״ק.</summary>
    public const string Market = "market";

    /// <summary>מתכנן מסמכים.</summary>
    public const string InvoiceDesigner = "invoice-designer";

    /// <summary>ניהול חובות/אשראי — מעקב חובות קבוע מהקופה, תזכורות, אבחנה, סימון\גבייה.</summary>
    public const string Debts = "debts";

    /// <summary>מזון מהיר — מסך הזמנות ניידות, מפת שולחנות, שליחים, מנהל מבצע/מנות, דו״חות.</summary>
    public const string FastFood = "fastfood";
}

/// <summary>
/// Where a module's grant came from. An override deliberately has a low floor:
/// a cashier who starts typing in The Store's field is not a support channel.
/// </summary>
public static class ModuleSources
{
    /// <summary>כברירת מחדל</summary>
    public const string Default = "default";

    /// <summary>licence token</summary>
    public const string Licence = "licence";

    /// <summary>profile pack</summary>
    public const string Profile = "profile";
}
