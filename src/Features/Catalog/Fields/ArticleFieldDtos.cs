using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TelvoBex.Features.Catalog.Fields;

/// <summary>
/// One field of an article type's dynamic schema, as exposed to the catalog inventory and the manufacturer
/// article-create form.
/// </summary>
public sealed record ArticleFieldDto(
    string Key,
    string Label,
    string LabelSr,
    string LabelEn,
    string Type,
    string? Unit,
    IReadOnlyList<string> Options,
    bool Required,
    bool Searchable);

/// <summary>
/// The full field schema of an article type plus the attribute allow-list a value may use, and the timestamp
/// of the last successful registry pull (null while no sync has run yet, so callers can tell "empty" from
/// "not synced").
/// </summary>
public sealed record ArticleFieldsDto(
    IReadOnlyList<ArticleFieldDto> Fields,
    IReadOnlyList<string> Attributes,
    DateTimeOffset? SyncedAt);

/// <summary>
/// The submitted map of field values for an article.
/// </summary>
public sealed record SetArticleFieldValuesRequest(Dictionary<string, JsonElement> Values);
