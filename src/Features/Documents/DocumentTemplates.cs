using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Documents;

/// <summary>
/// A document's shape as the buyer's office wants it: which boards it has,
/// which of them sit side by side, the line table's columns, the theme and
/// the paper. The boards' content, and what they do to the figures, does not
/// come from here: the language draws the sections, the template only says
/// whether it draws them.
/// </summary>
public sealed class DocumentTemplate
{
    /// <summary>
    /// A fresh Guid is assigned on construction, so a new template has its key before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>What the document is, such as `sales-invoice`.</summary>
    public string Kind { get; set; } = "sales-invoice";

    public string Name { get; set; } = "";

    public bool IsDefault { get; set; }

    public bool IsArchived { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary><see cref="DocumentLayout"/> as JSON.</summary>
    public string LayoutJson { get; set; } = "{}";
}

public sealed class DocumentTemplateConfiguration : IEntityTypeConfiguration<DocumentTemplate>
{
    public void Configure(EntityTypeBuilder<DocumentTemplate> e)
    {
        e.ToTable("DocumentTemplates");

        // Kind and Name are length-limited in the schema; longer values are not cut by the shown
        // code.
        e.Property(x => x.Kind).HasMaxLength(32);
        e.Property(x => x.Name).HasMaxLength(80);
        // Templates are looked up by kind; the index is not unique, so several templates, and
        // possibly several marked IsDefault, can share a kind.
        e.HasIndex(x => x.Kind);
    }
}
