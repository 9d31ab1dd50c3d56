namespace TelvoBex.Application.Catalog;

using TelvoBex.Domain.Entities;

/// <summary>
/// Audit actions and detail formats for changes to articles.
/// </summary>
public static class ArticleAudit
{
    // Literal, not nameof: a renamed action would quietly stop matching the rows that
    // are already on disk, which is worse than not compiling.
    public const string Create = "Article.Create";
    public const string Update = "Article.Update";
    public const string CloudSync = "Article.CloudSync";
    public const string VatRegistration = "Article.VatRegistration";
    public const string VatReview = "Article.VatReview";
    public const string NonVatMigration = "Article.NonVatMigration";
    public const string Barcodes = "Article.Barcodes";
    public const string Fields = "Article.Fields";

    public static readonly IReadOnlyList<string> Actions =
    [
        Create, Update, CloudSync, VatRegistration, VatReview, NonVatMigration, Barcodes, Fields,
    ];

    // Prefix of each custom field key inside the details.
    public const string FieldPrefix = "f.";

    /// <summary>Details of a barcode change: <c>para=barkode=…|pas=barkode=…</c>, barcodes comma-separated.</summary>
    public static string BarcodesDetails(IReadOnlyList<string> before, IReadOnlyList<string> after)
        => $"para=barkode={string.Join(',', before)}" + "|" + $"pas=barkode={string.Join(',', after)}";

    /// <summary>
    /// Details of a custom field change: <c>para=f.key=value;…|pas=f.key=value;…</c>, "-" for no fields,
    /// cut to 4000 characters.
    /// </summary>
    public static string FieldsDetails(IReadOnlyList<(string Key, string Value)> before, IReadOnlyList<(string Key, string Value)> after)
    {
        var s = $"para={Values(before)}" + "|" + $"pas={Values(after)}";
        // The cut happens at 4000 characters and can fall inside a value or key, so the details
        // may end mid-entry.
        return s.Length > 4000 ? s[..4000] : s;
    }

    // Replaces the separators of the details format and line breaks inside a value.
    internal static string Text(string v) => v.Replace('|', '/').Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// For example, [("color","a;b")] becomes "f.color=a,b", and an empty list becomes "-". Keys
    /// are not escaped.
    /// </summary>
    internal static string Values(IReadOnlyList<(string Key, string Value)> values)
        => values.Count == 0 ? "-" : string.Join(";", values.Select(v => $"{FieldPrefix}{v.Key}={Text(v.Value)}"));

    public static AuditLog Entry(string action, Guid articleId, AuditArticlePayload.Snapshot? before, AuditArticlePayload.Snapshot after, Guid? operatorId, DateTimeOffset at)
        => new()
        {
            Action = action,
            EntityType = "Article",
            EntityId = articleId.ToString(),
            Details = AuditArticlePayload.From(before, after),
            OperatorId = operatorId,
            At = at,
        };
}
