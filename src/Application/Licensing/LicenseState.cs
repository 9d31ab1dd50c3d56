/*
 * Licence states, in order. NotEnforced is first, so it is the enum's default (zero) value.
 */
namespace TelvoBex.Application.Licensing;

public enum LicenseState
{
    NotEnforced,
    Unverified,
    Active,
    Suspended,
    Revoked,
    OfflineExpired,
}
