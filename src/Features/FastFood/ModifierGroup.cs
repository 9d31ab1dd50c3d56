using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.FastFood;

/// <summary>
/// Grup modifikuesish — çfarë i shërbehet dikujt që kërkoi produktin.
/// </summary>
public sealed class ModifierGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>P.sh. «Pjekja e mishit» — atë që e shikon kasieri mbi opsionet.</summary>
    public string Name { get; set; } = "";
    /// <summary>Sa opsione duhen zgjedhur së paku.</summary>
    public int MinChoices { get; set; }
    /// <summary>
    /// Defaults to one choice, with MinChoices 0 making the group optional.
    /// </summary>
    public int MaxChoices { get; set; } = 1;
    /// <summary>Rendi kur ka më shumë se një grup lidhur me artikullin.</summary>
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Has no default; whoever saves the group sets it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Opsion brenda një grupi. Teksti i lirë **ose** një produkt ekzistues.
/// </summary>
public sealed class ModifierOption
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Plain Guid with no navigation; the configuration adds only an index, no foreign key.
    /// </summary>
    public Guid GroupId { get; set; }
    /// <summary>«Extra djathë», «Pa salcë», «Sanduiç i madh»…</summary>
    public string Name { get; set; } = "";
    /// <summary>Produkt i vërtetë — shitet me çmim të vet. Pa të, vetëm teksti.</summary>
    public Guid? ArticleId { get; set; }
    /// <summary>I përfshirë — nuk shtohet veçmas.</summary>
    public bool Included { get; set; }
    /// <summary>
    /// Orders options inside their group.
    /// </summary>
    public int SortOrder { get; set; }
}

/// <summary>
/// Cili grup i shërbehet cilit artikull — pa kolonë navigacioni te artikulli.
/// </summary>
public sealed class ArticleModifierGroup
{
    /// <summary>
    /// ArticleId and GroupId form the composite key, so an article can be linked to a given group
    /// only once.
    /// </summary>
    public Guid ArticleId { get; set; }
    public Guid GroupId { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// Tabelat, gjatësitë e emrave dhe indekset e modifikuesve.
/// </summary>
public sealed class ModifierConfiguration :
    IEntityTypeConfiguration<ModifierGroup>,
    IEntityTypeConfiguration<ModifierOption>,
    IEntityTypeConfiguration<ArticleModifierGroup>
{
    public void Configure(EntityTypeBuilder<ModifierGroup> e)
    {
        e.ToTable("ModifierGroups");
        e.Property(x => x.Name).HasMaxLength(60);
    }

    public void Configure(EntityTypeBuilder<ModifierOption> e)
    {
        e.ToTable("ModifierOptions");
        e.Property(x => x.Name).HasMaxLength(60);
        // Options are read per group, hence the index on GroupId.
        e.HasIndex(x => x.GroupId);
    }

    public void Configure(EntityTypeBuilder<ArticleModifierGroup> e)
    {
        e.ToTable("ArticleModifierGroups");
        e.HasKey(x => new { x.ArticleId, x.GroupId });
        // The composite key starts with ArticleId, so lookups by group alone need this separate
        // index.
        e.HasIndex(x => x.GroupId);
    }
}
