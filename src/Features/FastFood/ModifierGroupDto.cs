/*
 * Immutable record describing a modifier group, its choice limits and nested options.
 */
namespace TelvoBex.Features.FastFood;

public sealed record ModifierGroupDto(
    Guid Id, string Name, int MinChoices, int MaxChoices, bool IsActive,
    IReadOnlyList<ModifierOptionDto> Options);
