namespace TelvoBex.Hosting;

/// <summary>
/// Public coupon QR landing page. Set <c>BaseUrl</c> to this computer's
/// reachable address (e.g. <c>http://192.168.1.10:5080</c>).
/// </summary>
public sealed class PublicCouponOptions
{
    public const string SectionName = "PublicCoupon";

    public string BaseUrl { get; set; } = "http://127.0.0.1:5080";

    /// <summary>Landing-page URL embedded in a coupon's QR code.</summary>
    public string CouponUrl(string nuikfOrId)
    {
        // A blank or whitespace BaseUrl falls back to loopback. Trailing slashes are removed so
        // the path never has "//".
        var baseUrl = (BaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = "http://127.0.0.1:5080";
        // The id is trimmed and escaped, so a value containing '/' or spaces stays in one path
        // segment.
        return $"{baseUrl}/coupon/{Uri.EscapeDataString(nuikfOrId.Trim())}";
    }
}
