/*
 * Request records for operator PIN login, for changing the operator's name and for changing the
 * PIN.
 */
namespace TelvoBex.Application.Auth;

/// <summary>Operator PIN login.</summary>
public sealed record LoginRequest(string Code, string Pin, Guid? BusinessId = null);

public sealed record ChangeNameRequest(string Name, string? DisplayName = null);

public sealed record ChangePinRequest(string CurrentPin, string NewPin);
