namespace TelvoBex.Application.Setup;

/// <summary>
/// Local sandbox profiles: each is a ZIP of the data kernel (scratch\*.db). Switching yanks the
/// kernel aside (so a half-copied db is never served) and splices the target's back in one move.
/// </summary>
public interface ILocalProfileService
{
    /// <summary>
    /// Lists the parked local profiles.
    /// </summary>
    LocalProfileListDto List();

    /// <summary>Park the current data and start fresh. Returns the parked profile.</summary>
    LocalProfileDto CreateAndSwitch(string label);

    /// <summary>Swap in a parked profile by id; the current data is parked first.</summary>
    LocalProfileDto SwitchTo(string id);
}
