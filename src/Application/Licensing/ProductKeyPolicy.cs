using Microsoft.Extensions.Configuration;
using TelvoBex.Cloud;
using TelvoBex.Infrastructure.Signing;

namespace TelvoBex.Application.Licensing;

/// <summary>
/// The product-key rule stated as a boolean.
/// </summary>
public sealed class ProductKeyPolicy(bool required) : IProductKeyPolicy
{
    /// <summary>
    /// When false, Evaluate reports NotEnforced and allows every receipt.
    /// </summary>
    public bool Required { get; } = required;

    /// <summary>
    /// The one place the product-key requirement is decided. It is always
    /// required; the configuration is not consulted.
    /// </summary>
    public static ProductKeyPolicy FromConfiguration(IConfiguration configuration)
    {
        // Always on: OptiFisk is invite-only (backlog.md "Product key gate").
        return new ProductKeyPolicy(true);
    }
}

/// <summary>
/// Carries the Albanian line the operator reads when a product key is needed.
/// </summary>
public sealed class ProductKeyRequiredException()
    : InvalidOperationException("Nevojitet çelësi i produktit për këtë arkë. Shkruajeni te Aktivizimi para se të vazhdoni.")
{
    /// <summary>
    /// Machine-readable identifier that accompanies the fixed Albanian operator message.
    /// </summary>
    public const string Code = "product_key_required";
}
