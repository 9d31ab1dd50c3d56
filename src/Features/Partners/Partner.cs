using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Partners;

/// <summary>
/// A customer, supplier, or both.
/// </summary>
public class Partner
{
    /// <summary>
    /// A new id is generated on construction, so a row built in code already has its key before it
    /// is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;
    public string? LegalName { get; set; }

    public bool IsCustomer { get; set; }
    public bool IsSupplier { get; set; }

    /// <summary>ARBK unique registration number — 9 digits.</summary>
    public string? Nui { get; set; }

    /// <summary>
    /// ATK fiscal number — 9 digits.
    /// </summary>
    public string? FiscalNumber { get; set; }

    /// <summary>
    /// Personal number — 10 digits.
    /// </summary>
    public string? PersonalNumber { get; set; }

    public bool IsVatPayer { get; set; }
    public string? VatNumber { get; set; }

    /// <summary>
    /// Foreign-only. Country of the partner (e.g. <c>RS</c>, <c>DE</c>, <c>MK</c>).
    /// </summary>
    public string? Country { get; set; }

    /// <summary>Foreign tax id or trade number.</summary>
    public string? ForeignTaxId { get; set; }

    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? ContactPerson { get; set; }

    public int? PaymentTermsDays { get; set; }

    public string? Iban { get; set; }

    /// <summary>Internal note.</summary>
    public string? Notes { get; set; }

    /// <summary>
    /// The partner kind that owns this row. The value must
    /// be one of <see cref="PartnerKinds.All"/>.
    /// </summary>
    public string Kind { get; set; } = PartnerKinds.Arbk;

    public bool IsActive { get; set; } = true;

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Where this row comes from; defaults to <c>DalroNix</c>.
    /// </summary>
    public string Origin { get; set; } = "DalroNix";

    // ─── ARBK enrichment ─────────────────────

    /// <summary>
    /// Opaque ARBK identifier.
    /// </summary>
    public string? OriginId { get; set; }

    /// <summary>
    /// ARBK business type, 120-char cap.
    /// </summary>
    public string? BusinessType { get; set; }

    /// <summary>
    /// Registered activity.
    /// </summary>
    public string? Activity { get; set; }

    /// <summary>
    /// Company website (200 cap).
    /// </summary>
    public string? Website { get; set; }

    /// <summary>
    /// ARBK status.
    /// </summary>
    public string? ArbkStatus { get; set; }

    /// <summary>
    /// Last ARBK sync stamp.
    /// </summary>
    public DateTimeOffset? ArbkCheckedAt { get; set; }

    /// <summary>
    /// Optional per-partner invoice template override; null means the default
    /// template.
    /// </summary>
    public Guid? InvoiceTemplateId { get; set; }
}

/// <summary>
/// All supported partner kinds.
/// </summary>
public static class PartnerKinds
{
    /// <summary>
    /// These strings are stored as they are in the Kind column and used in the composite indexes,
    /// so renaming one breaks matching against existing rows.
    /// </summary>
    public const string Arbk = "Arbk";
    public const string Atk = "Atk";
    public const string Person = "Person";
    public const string Foreign = "Foreign";

    public static readonly IReadOnlyList<string> All = new[]
    {
        Arbk,
        Atk,
        Person,
        Foreign,
    };
}

public sealed class PartnerConfiguration : IEntityTypeConfiguration<Partner>
{
    public void Configure(EntityTypeBuilder<Partner> e)
    {
        e.ToTable("Partners");
        e.Property(x => x.Name).HasMaxLength(200);
        e.Property(x => x.LegalName).HasMaxLength(200);
        e.Property(x => x.Kind).HasMaxLength(16);
        // The 9/9/10 caps match the digit counts documented on the properties; longer values
        // exceed the column limits.
        e.Property(x => x.Nui).HasMaxLength(9);
        e.Property(x => x.FiscalNumber).HasMaxLength(9);
        e.Property(x => x.PersonalNumber).HasMaxLength(10);
        e.Property(x => x.VatNumber).HasMaxLength(32);
        e.Property(x => x.Country).HasMaxLength(64);
        e.Property(x => x.ForeignTaxId).HasMaxLength(64);
        e.Property(x => x.Address).HasMaxLength(200);
        e.Property(x => x.City).HasMaxLength(100);
        e.Property(x => x.Phone).HasMaxLength(32);
        e.Property(x => x.Email).HasMaxLength(200);
        e.Property(x => x.ContactPerson).HasMaxLength(200);
        // 34 is the maximum IBAN length under ISO 13616.
        e.Property(x => x.Iban).HasMaxLength(34);
        e.Property(x => x.Notes).HasMaxLength(1000);
        e.Property(x => x.Origin).HasMaxLength(16);

        e.Property(x => x.OriginId).HasMaxLength(64);
        e.Property(x => x.BusinessType).HasMaxLength(120);
        e.Property(x => x.Activity).HasMaxLength(200);
        e.Property(x => x.Website).HasMaxLength(200);
        e.Property(x => x.ArbkStatus).HasMaxLength(40);

        // Name is indexed for searching and sorting; it is also not unique, so two partners may
        // share a name.
        e.HasIndex(x => x.Name);
        // Identifier indexes lead with Kind, so lookups should filter by Kind and the number
        // together. They are not unique, so duplicate numbers are not rejected by the database.
        e.HasIndex(x => new { x.Kind, x.Nui });
        e.HasIndex(x => new { x.Kind, x.FiscalNumber });
        e.HasIndex(x => new { x.Kind, x.PersonalNumber });
    }
}
