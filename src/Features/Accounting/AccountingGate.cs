using System.Text.RegularExpressions;

namespace TelvoBex.Features.Accounting;

/// <summary>
/// A refusal that must not be removed. A client that gets this answer knows the
/// endpoint does not exist in the running build, which "not implemented" cannot tell it.
/// </summary>
public static class AccountingGate
{
    /// <summary>
    /// The same code appears in the 404 body and on FiscalDisabledException, so clients can
    /// recognise both with one check.
    /// </summary>
    public const string RefusedCode = "profile_accounting";

    /// <summary>
    /// Read-only methods; OPTIONS is included so preflight requests to read-only routes are not
    /// refused.
    /// </summary>
    private static readonly string[] GetOnly = ["GET", "HEAD", "OPTIONS"];

    /// <summary>
    /// Everything the LAN needs on a Profile_Accounting build: the browser,
    /// authentication, the document read services and the rule files. What is not
    /// here is invisible.
    /// </summary>
    private static readonly Rule[] Allowed =
    [
        R("/health", GetOnly),
        R("/api/status", GetOnly),
        R("/api/auth/.*"),
        R("/api/accounting/.*"),
        R("/api/modules", GetOnly),

        // partner AR/AP, documents, stock, templates and OCR live in the program
        // alone and behave the same here
        R("/api/partners(/.*)?"),
        R("/api/purchases(/.*)?"),
        R("/api/stock(/.*)?"),
        R("/api/sales-invoices(/.*)?"),
        R("/api/sales-book(/.*)?"),
        R("/api/purchase-book(/.*)?"),
        R("/api/bank-accounts(/.*)?"),
        R("/api/document-templates(/.*)?"),
        R("/api/ocr(/.*)?"),
        R("/api/report-builder(/.*)?"),

        // Read-only lookups and the setup routes the accounting program uses.
        R("/api/reports(/.*)?", GetOnly),
        R("/api/catalog(/.*)?", GetOnly),
        R("/api/coupons/recent", GetOnly),
        R("/api/coupons/[0-9a-fA-F-]{36}", GetOnly),
        R("/api/setup/summary", GetOnly),
        R("/api/setup/business", GetOnly),
        R("/api/setup/business/(logo|icon)", ["GET", "HEAD", "PUT", "DELETE"]),
        R("/api/setup/operators", ["GET", "HEAD", "POST"]),
        R("/api/setup/operators/[0-9a-fA-F-]{36}", ["PUT", "DELETE"]),
        R("/api/setup/ui-language", ["GET", "HEAD", "PUT"]),
        R("/api/setup/role-access", ["GET", "HEAD", "PUT"]),
        R("/api/setup/permissions", GetOnly),
        R("/api/setup/permissions/roles", ["PUT"]),
        R("/api/setup/permissions/operators/[0-9a-fA-F-]{36}", ["PUT"])
    ];

    /// <summary>
    /// Null Methods means every HTTP method is allowed on the path.
    /// </summary>
    private sealed record Rule(Regex Path, string[]? Methods);

    private const string Guid = "[0-9a-fA-F-]{36}";

    /// <summary>
    /// Anchored with ^ and $, so a pattern must match the whole path; "/api/stock(/.*)?" matches
    /// "/api/stock" and "/api/stock/5" but not "/api/stockx".
    /// </summary>
    private static Rule R(string pattern, string[]? methods = null) =>
        // a match that takes longer than 50 ms counts as not allowed
        new(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)), methods);

    /// <summary>True when METHOD PATH is part of the accounting program or its read services.</summary>
    public static bool IsAllowed(string method, string path)
    {
        // Trailing slashes are trimmed, so "/api/modules/" matches like "/api/modules"; the root
        // "/" is left as it is so it never becomes empty.
        var p = path.Length > 1 ? path.TrimEnd('/') : path;
        foreach (var rule in Allowed)
        {
            // Rules are tried in order and the first match allows the request; a path that matches
            // no rule is refused.
            try
            {
                if (rule.Path.IsMatch(p) && (rule.Methods is null || rule.Methods.Contains(method, StringComparer.OrdinalIgnoreCase)))
                    return true;
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout refuses the request outright without trying the remaining rules.
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// What answers for a route this build does not have. 404, because that is what the
    /// route amounts to here; the body and the code say why, which a bare 404 never can.
    /// </summary>
    public static IApplicationBuilder UseAccountingGate(this IApplicationBuilder app, bool development)
    {
        // Must be placed before routing and endpoints, otherwise requests reach the fiscal routes
        // before they are refused.
        return app.Use(async (ctx, next) =>
        {
            // A missing path is treated as the root, which no rule allows.
            var path = ctx.Request.Path.Value ?? "/";
            // OpenAPI and Scalar are the development surface, not a fiscal route
            if (IsAllowed(ctx.Request.Method, path)
                || (development
                    && (path.StartsWith("/openapi", StringComparison.OrdinalIgnoreCase)
                        || path.StartsWith("/scalar", StringComparison.OrdinalIgnoreCase))))
            {
                await next();
                return;
            }
            // Refused requests never call next, so nothing further in the pipeline runs for them.
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            await ctx.Response.WriteAsJsonAsync(new { message = "Ky funksion nuk ekziston në DalroNix Accounting. Ai bëhet vetëm në DalroNix TELRADOR.", code = RefusedCode, profile = "accounting" });
        });
    }
}
