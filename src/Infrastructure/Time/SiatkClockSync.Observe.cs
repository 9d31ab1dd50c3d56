namespace TelvoBex.Infrastructure.Time;

public sealed partial class SiatkClockSync
{
    /// <summary>
    /// The sampling path: takes the ATK time of a reply (its <c>Date</c> header) and rebases the
    /// fiscal clock on it, <c>offset = atkUtc - osUtcNow</c>.
    /// </summary>
    public void Observe(DateTimeOffset atkUtc)
    {
        Persisted? toSave = null;
        lock (_gate)
        {
            var os = _src.OsUtcNow;
            var mono = _src.MonotonicMs;

            // A fresh sample replaces any compensation for earlier OS jumps: the new offset already
            // measures the OS clock as it stands now.
            _offset = atkUtc - os;
            _osCompensation = TimeSpan.Zero;
            _sampledAtOs = os;
            _sampledAtMono = mono;
            _osSkewSeconds = (os - atkUtc).TotalSeconds;
            _fromDisk = false;
            _lastOs = os;
            _lastMono = mono;

            // ATK reading earlier than a receipt already issued means the receipts ran ahead or the
            // clock was set back; a few seconds of noise are not a backdating.
            var lag = _highWaterUnix - atkUtc.ToUnixTimeSeconds();
            if (_highWaterUnix > 0 && lag > OnlineGrace.TotalSeconds)
                _events.Add(new ClockEvent(
                    "Clock.SiatkBehindLastIssued",
                    $"deltaSeconds={-lag}|lastSeenUnix={_highWaterUnix}|siatkNow={atkUtc.ToUniversalTime():u}"));

            if (PersistDueUnlocked(mono))
            {
                _persistedAtMono = mono;
                toSave = SnapshotForDiskUnlocked();
            }
        }
        if (toSave is not null)
            Save(toSave);
    }

    /// <summary>
    /// Called each monitor period: checks the OS clock against monotonic time, then returns and
    /// clears the events gathered since the last call.
    /// </summary>
    public IReadOnlyList<ClockEvent> Tick()
    {
        lock (_gate)
        {
            var os = _src.OsUtcNow;
            var mono = _src.MonotonicMs;
            // How far the OS clock moved beyond the real time that passed, e.g. +3600 when someone
            // put it an hour ahead between two ticks.
            var jump = (os - _lastOs).TotalSeconds - (mono - _lastMono) / 1000.0;
            if (Math.Abs(jump) >= ChangeThresholdSeconds)
            {
                // With a sample the fiscal instant stays continuous: the jump is taken back out,
                // the OS clock now stands that much further from ATK, and the sample's OS time
                // moves with it so its age stays real elapsed time.
                if (_sampledAtOs is { } sampled)
                {
                    _osCompensation -= TimeSpan.FromSeconds(jump);
                    _osSkewSeconds += jump;
                    _sampledAtOs = sampled + TimeSpan.FromSeconds(jump);
                }
                var fiscal = ApplyUnlocked(os);
                _osChangedSeconds = jump;
                _osChangedAt = fiscal;
                _events.Add(new ClockEvent(
                    "Clock.OsTimeChanged",
                    $"deltaSeconds={jump:0}|osNow={os:u}|fiscalNow={fiscal:u}|hasSample={(_sampledAtOs is null ? 0 : 1)}"));
            }

            // Smaller moves (NTP slewing, scheduler noise) only refresh the baseline.
            _lastOs = os;
            _lastMono = mono;

            if (_events.Count == 0) return Array.Empty<ClockEvent>();
            var result = _events.ToArray();
            _events.Clear();
            return result;
        }
    }

    /// <summary>The current sync state for the clock, the dashboard and issuance.</summary>
    public ClockSyncSnapshot Snapshot()
    {
        lock (_gate)
        {
            var os = _src.OsUtcNow;
            return new ClockSyncSnapshot(
                HasSample: _sampledAtOs is not null,
                Fresh: FreshUnlocked(os),
                OsSkewSeconds: _osSkewSeconds,
                SampledAt: _sampledAtOs,
                MaxSkewSeconds: _options.Value.MaxSkewSeconds,
                FromDisk: _fromDisk,
                OsChangedSeconds: _osChangedSeconds,
                OsChangedAt: _osChangedAt);
        }
    }
}
