using System.Collections.Generic;

namespace TelvoBex.Cloud;

/// <summary>
/// A single custom field definition: key, labels (default, Serbian, English),
/// value type, unit, options and required / searchable flags.
/// </summary>
public sealed record CloudArticleField(
    string Key,
    string Label,
    string LabelSr,
    string LabelEn,
    string Type,
    string Unit,
    IReadOnlyList<string> Options,
    bool Required,
    bool Searchable);

/// <summary>
/// Dictionary of custom fields plus the list of standard attributes, tagged with a
/// <see cref="Version"/> value.
/// </summary>
public sealed record CloudArticleFields(
    string Version,
    IReadOnlyList<CloudArticleField> Fields,
    IReadOnlyList<string> Attributes);
