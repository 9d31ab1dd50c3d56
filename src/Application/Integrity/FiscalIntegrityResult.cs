/*
 * Outcome of an integrity check: Ok with no code or message, or a fault carrying both.
 */
namespace TelvoBex.Application.Integrity;

public sealed record FiscalIntegrityResult(bool Ok, string? Code, string? Message)
{
    public static FiscalIntegrityResult Healthy() => new(true, null, null);

    public static FiscalIntegrityResult Fault(string code, string message) => new(false, code, message);
}
