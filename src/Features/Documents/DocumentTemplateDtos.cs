using System.Text.Json.Serialization;

namespace TelvoBex.Features.Documents;

/// <summary>A stored document template — a DB row wrapping one
/// <see cref="DocumentLayout"/>.</summary>
public sealed record DocumentTemplateDto(
    Guid Id,
    string Kind,
    string Name,
    bool IsDefault,
    DocumentLayout Layout,
    DateTimeOffset UpdatedAt);

/// <summary>Create or replace a template of the given <see cref="Kind"/>.</summary>
public sealed record SaveDocumentTemplateRequest(
    string Name,
    string Kind,
    DocumentLayout Layout,
    bool? IsDefault);

/// <summary>Render a layout (possibly unsaved) against an invoice in the given
/// language and output <see cref="Format"/>.</summary>
public sealed record PreviewDocumentRequest(
    DocumentLayout Layout,
    Guid? InvoiceId,
    string Language,
    string? Format = null);
