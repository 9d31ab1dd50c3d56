/*
 * Binds the "Auth" configuration section; sessions last 12 hours unless configured otherwise.
 */
namespace TelvoBex.Application.Auth;

public sealed class AuthOptions
{
    public const string SectionName = "Auth";

    public int SessionHours { get; set; } = 12;
}
