namespace TelvoBex.Application.Licensing;

/// <summary>
/// Thrown when the license does not allow issuing receipts; carries the
/// <see cref="LicenseStatus"/> that blocked it.
/// </summary>
public sealed class LicenseBlockedException : InvalidOperationException
{
    /// <summary>
    /// Machine-readable identifier for this block, distinct from the product-key code.
    /// </summary>
    public const string Code = "license_blocked";

    public LicenseBlockedException(LicenseStatus status) : base(status.Message) => Status = status;

    public LicenseStatus Status { get; }
}
