namespace TelvoBex.Atk;

/// <summary>
/// Outcome of one ATK call. StatusCode is the HTTP status, or 0 when no reply arrived (transport
/// failure); Error is a readable message and RawBody the reply text, when there was one.
/// </summary>
public sealed record AtkApiResult<T>(bool Ok, int StatusCode, T? Data, string? Error, string? RawBody);
