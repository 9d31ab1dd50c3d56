using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Accounting.TelradorLink;

/// <summary>
/// The provenance ledger of a pull. It records which local row an object of the other
/// instance landed in, which version of that object was stored, and when.
/// </summary>
public sealed class TelradorImport
{
    public const string KindCoupon = "coupon";
    public const string KindArticle = "article";

    public string Kind { get; set; } = "";

    /// <summary>The other instance's id for the object.</summary>
    public string TelradorKey { get; set; } = "";

    /// <summary>
    /// Indexed so the ledger row for a local record can be found from the local side.
    /// </summary>
    public Guid LocalId { get; set; }

    /// <summary>
    /// When the object was first imported; UpdatedAt moves on later versions.
    /// </summary>
    public DateTimeOffset ImportedAt { get; set; }

    /// <summary>When this row last moved.</summary>
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Fingerprint of the object as last stored.</summary>
    public string Hash { get; set; } = "";
}
