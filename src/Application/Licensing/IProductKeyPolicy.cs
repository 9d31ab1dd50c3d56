namespace TelvoBex.Application.Licensing;

/// <summary>Optional DI seam: whether POST /setup/complete must carry a 20-char Key (ADR-014).</summary>
public interface IProductKeyPolicy
{
    /// <summary>
    /// When true, POST /setup/complete must carry the product key.
    /// </summary>
    bool Required { get; }
}
