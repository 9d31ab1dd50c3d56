using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace TelvoBex.Features.Catalog.Fields;

/// <summary>One field of the article-field catalogue pulled from the cloud (table <c>ArticleFieldDefinitions</c>).</summary>
public sealed class ArticleFieldDefinition
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string? LabelSr { get; set; }
    public string? LabelEn { get; set; }

    /// <summary>text, number, date, bool or choice.</summary>
    public string Type { get; set; } = "text";
    public string? Unit { get; set; }

    /// <summary>The choices of a "choice" field, separated by '\n'.</summary>
    public string? Options { get; set; }
    public bool Required { get; set; }
    public bool Searchable { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>An attribute key the cloud allows on articles.</summary>
public sealed class ArticleAttributeSwitch
{
    public string Key { get; set; } = "";
}

/// <summary>The field values of one article, as a JSON object keyed by field key.</summary>
public sealed class ArticleFieldValues
{
    public Guid ArticleId { get; set; }
    public string ValuesJson { get; set; } = "{}";
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>The single row recording which catalogue version was pulled, and when.</summary>
public sealed class ArticleFieldSyncState
{
    public int Id { get; set; }
    public string? Version { get; set; }
    public DateTimeOffset? SyncedAt { get; set; }
}

/// <summary>Table names and keys as in <see cref="ArticleFieldsSchema"/>.</summary>
public sealed class ArticleFieldConfiguration :
    IEntityTypeConfiguration<ArticleFieldDefinition>,
    IEntityTypeConfiguration<ArticleAttributeSwitch>,
    IEntityTypeConfiguration<ArticleFieldValues>,
    IEntityTypeConfiguration<ArticleFieldSyncState>
{
    public void Configure(EntityTypeBuilder<ArticleFieldDefinition> e)
    {
        e.ToTable("ArticleFieldDefinitions");
        e.HasKey(x => x.Key);
    }

    public void Configure(EntityTypeBuilder<ArticleAttributeSwitch> e)
    {
        e.ToTable("ArticleAttributeSwitches");
        e.HasKey(x => x.Key);
    }

    public void Configure(EntityTypeBuilder<ArticleFieldValues> e)
    {
        e.ToTable("ArticleFieldValues");
        e.HasKey(x => x.ArticleId);
        e.Property(x => x.ArticleId).ValueGeneratedNever();
    }

    public void Configure(EntityTypeBuilder<ArticleFieldSyncState> e)
    {
        e.ToTable("ArticleFieldSyncState");
        e.HasKey(x => x.Id);
    }
}
