namespace TelvoBex.Features.Pharmacy;

/// <summary>Pharmacy flags of a fiscal article; one row per article (table PharmacyArticles).</summary>
public sealed class PharmacyArticle
{
    public Guid ArticleId { get; set; }
    public bool RequiresPrescription { get; set; }
    public bool Controlled { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A prescription recorded against one sales coupon (table Prescriptions).</summary>
public sealed class Prescription
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CouponId { get; set; }
    public ulong CouponNumber { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public string? Number { get; set; }
    public string? Doctor { get; set; }
    public Guid OperatorId { get; set; }
    public bool HasControlled { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public List<PrescriptionLine> Lines { get; set; } = [];
}

/// <summary>One prescribed drug of a prescription (table PrescriptionLines).</summary>
public sealed class PrescriptionLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PrescriptionId { get; set; }
    public Guid? ArticleId { get; set; }
    public string Name { get; set; } = "";
    public long QuantityMilli { get; set; }
    public string UnitCode { get; set; } = "";
    public bool Controlled { get; set; }
}
