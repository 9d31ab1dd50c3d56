using TelvoBex.Domain.Entities;
using TelvoBex.Domain.Enums;

namespace TelvoBex.Application.Setup;

/// <summary>
/// Privilege rules for an out-of-context caller. <c>null</c> = in-process, exempt.
/// Anyone else cannot promote themselves or the system users: an Operator must not be
/// able to read or alter an account above it.
/// </summary>
public static class OperatorGuards
{
    public static UnauthorizedAccessException Forbidden(string message) => new(message);

    /// <summary>May an actor holding <paramref name="actorRole"/> create or re-assign a
    /// login to <paramref name="targetRole"/>? Only the Administrator raises anyone to
    /// Admin, and the system roles can never be reassigned by hand at all.</summary>
    public static void EnsureMayAssignRole(string? actorRole, string targetRole)
    {
        // A null role means an in-process caller, which skips every check.
        if (actorRole is null)
        {
            return;
        }

        var target = OperatorRoles.Normalize(targetRole);
        // System roles are refused to every out-of-context caller, the Administrator included.
        if (OperatorRoles.IsSystem(target))
        {
            throw Forbidden("Rolet Administrator dhe ATK krijohen vetëm në aktivizim.");
        }

        // The target is compared after Normalize, so differently spelled forms of Admin are caught
        // too.
        if (target == "Admin" && !OperatorRoles.IsAdministrator(actorRole))
        {
            throw Forbidden("Vetëm DalroNix (Administratori) mund të krijojë ose caktojë rolin Admin.");
        }
    }

    /// <summary>May an actor holding <paramref name="actorRole"/> read or edit
    /// <paramref name="target"/>? System accounts are never touched, and only the
    /// Administrator touches an Admin.</summary>
    public static void EnsureMayTouch(string? actorRole, Operator target)
    {
        if (actorRole is null)
        {
            return;
        }

        // IsSystem gets the raw role here, while the Admin test below normalizes it first.
        if (OperatorRoles.IsSystem(target.Role))
        {
            throw Forbidden("Llogaritë e DalroNix dhe të ATK-së nuk ndryshohen nga arka.");
        }

        if (OperatorRoles.Normalize(target.Role) == "Admin"
            && !OperatorRoles.IsAdministrator(actorRole))
        {
            throw Forbidden("Vetëm DalroNix (Administratori) mund të ndryshojë një Admin.");
        }
    }
}
