/*
 * Lists, creates and switches local profiles kept in LocalProfileStore, allowed only when the
 * configured ATK environment is Test. List reports a disallowed state instead of throwing, while
 * create and switch throw outside Test. A create, or a switch to a different profile, asks
 * LocalProfileHost for a restart and then stops the host, so the newly active profile takes effect
 * on the next start.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TelvoBex.Atk;
using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Application.Setup;

public sealed record LocalProfileDto(
    string Id,
    string Label,
    bool IsActive,
    bool IsDefault,
    DateTimeOffset CreatedAtUtc,
    ulong? Nui = null,
    ulong? PosId = null,
    string? BusinessName = null);

public sealed record LocalProfileListDto(bool Allowed, string ActiveId, IReadOnlyList<LocalProfileDto> Profiles);

public sealed record CreateLocalProfileRequest(string? Label = null);

public sealed class LocalProfileService : ILocalProfileService
{
    private readonly LocalProfileStore store;
    private readonly IOptions<AtkOptions> atk;
    private readonly IHostApplicationLifetime lifetime;

    public LocalProfileService(
        LocalProfileStore store,
        IOptions<AtkOptions> atk,
        IHostApplicationLifetime lifetime)
    {
        this.store = store;
        this.atk = atk;
        this.lifetime = lifetime;
    }

    public LocalProfileListDto List()
    {
        // Outside Test the active id is still returned, but with an empty profile list.
        if (!Allowed)
        {
            return new LocalProfileListDto(false, store.ActiveId, Array.Empty<LocalProfileDto>());
        }

        return new LocalProfileListDto(true, store.ActiveId, store.List().Select(ToDto).ToList());
    }

    public LocalProfileDto CreateAndSwitch(string? label)
    {
        EnsureAllowed();
        var created = store.Create(label);
        // The restart request is made before StopApplication, and the created profile's DTO is
        // returned while shutdown proceeds.
        LocalProfileHost.RequestRestart();
        lifetime.StopApplication();
        return ToDto(created);
    }

    public LocalProfileDto SwitchTo(string id)
    {
        EnsureAllowed();
        // The id match ignores case. Choosing the already active profile skips the restart and
        // returns the stored profile flagged IsActive; First throws if no profile carries that
        // flag.
        if (string.Equals(id, store.ActiveId, StringComparison.OrdinalIgnoreCase))
        {
            return ToDto(store.List().First(p => p.IsActive));
        }

        var activated = store.Activate(id);
        LocalProfileHost.RequestRestart();
        lifetime.StopApplication();
        return ToDto(activated);
    }

    /// <summary>
    /// Multiple profiles are permitted only in the ATK Test environment.
    /// </summary>
    private bool Allowed => atk.Value.Environment == AtkEnvironment.Test;

    private void EnsureAllowed()
    {
        if (!Allowed)
        {
            throw new InvalidOperationException("Profile të shumëfishta lejohen vetëm në ATK TEST.");
        }
    }

    private static LocalProfileDto ToDto(LocalProfileInfo info) =>
        new(
            info.Id,
            info.Label,
            info.IsActive,
            info.IsDefault,
            info.CreatedAtUtc,
            info.Nui,
            info.PosId,
            info.BusinessName);
}
