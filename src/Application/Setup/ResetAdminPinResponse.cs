/*
 * Carries an operator's id, code, name and PIN-change flag as immutable data.
 */
using System.ComponentModel.DataAnnotations;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Two instances are equal when all four values match.
/// </summary>
public sealed record ResetAdminPinResponse(Guid OperatorId, string Code, string Name, bool MustChangePin);
