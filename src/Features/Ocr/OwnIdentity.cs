namespace TelvoBex.Features.Ocr;

/// <summary>
/// Identidade do titular: o identificador <see cref="Nui"/> e o nome.
/// </summary>
public sealed record OwnIdentity(string Nui, string Name);
