namespace TelvoBex.Atk;

/// <summary>
/// Process-wide ATK switches. ForceOffline makes coupon issuing skip ATK and queue offline, as if
/// ATK were unreachable.
/// </summary>
public sealed class AtkRuntimeState
{
    private volatile bool _forceOffline;

    public bool ForceOffline
    {
        get => _forceOffline;
        set => _forceOffline = value;
    }
}
