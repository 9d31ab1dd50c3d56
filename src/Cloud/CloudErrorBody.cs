/*
 * Immutable record pairing an error message with an optional code, null by default.
 */
namespace TelvoBex.Cloud;

public sealed record CloudErrorBody(string Error, string? Code = null);
