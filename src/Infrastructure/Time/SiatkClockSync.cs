using System.IO;
using System.Text.Json;

using Microsoft.Extensions.Options;

using TelvoBex.Infrastructure.Security;

namespace TelvoBex.Infrastructure.Time;

/// <summary>A point-in-time view of the ATK clock sync state for the dashboard.</summary>
public sealed record ClockSyncSnapshot(
    bool HasSample,
    bool Fresh,
    double OsSkewSeconds,
    DateTimeOffset? SampledAt,
    int MaxSkewSeconds,
    bool FromDisk = false,
    double? OsChangedSeconds = null,
    DateTimeOffset? OsChangedAt = null);

/// <summary>One record emitted by the time guard, returned by <c>/api/v1/clock</c> so the
/// server connector flushes the same events to the fiscal journal.</summary>
public sealed record ClockEvent(string Action, string Details);

/// <summary>
/// The fiscal clock now lives with the Tax Administration (ATK issues "Koha ATK"), so the
/// receipt <c>IssueDateTime</c> always comes from ATK and never from the operating system.
///
/// ATK's wall clock can differ from real UTC by a fixed offset, so timestamps must be
/// rebased: <c>issued = osUtcNow + offset</c>, where
/// <c>offset = atkUtcFromResponse - osUtcNow</c>.
///
/// <para>The offset is also stored on disk (protected at rest, like the signing key). Two
/// cases must not lose it:</para>
/// <list type="bullet">
/// <item>ATK unreachable at startup - without a stored offset every receipt would carry raw
/// OS time.</item>
/// <item>A power loss between two sales. The in-memory copy dies with the process.</item>
/// </list>
/// <para>On a restore the stored sample is usable the moment it loads; the OS-vs-ATK skew
/// computed then says nothing about the OS clock and must not be read as tampering.</para>
/// <para>Even without ATK, the last receipt issued is kept as a high-water mark: a fiscal
/// instant that reads earlier than a receipt already issued means the clock was set back.
/// The check on startup uses the SAVED mark.</para>
/// </summary>
public sealed partial class SiatkClockSync
    {
        /// <summary>
        /// Sets how often the sampling path, not shown here, may write the offset; high-water
        /// raises skip this and are written at once.
        /// </summary>
        private static readonly TimeSpan PersistEvery = TimeSpan.FromSeconds(60);

        // A few seconds of scheduler and clock noise must neither forge a backdating nor be
        // read as a real change.
        private static readonly TimeSpan OnlineGrace = TimeSpan.FromSeconds(45);

        private readonly IOptions<TelradorTimeOptions> _options;
        private readonly IOsTimeSource _src;
        private readonly string? _path;
        private readonly IDataAtRestProtector? _protector;
        private readonly Microsoft.Extensions.Logging.ILogger<SiatkClockSync>? _logger;
        private readonly object _gate = new();
        private readonly object _fileGate = new();

        private DateTimeOffset? _sampledAtOs;
        /// <summary>
        /// A monotonic reading is taken together with the OS reading, so a later sample can tell
        /// real elapsed time from a jump of the OS clock.
        /// </summary>
        private long? _sampledAtMono;
        private double _osSkewSeconds;
        private bool _fromDisk;
        /// <summary>
        /// Null means nothing has been written this run, so the first persist check is always due.
        /// </summary>
        private long? _persistedAtMono;

        // Both clocks at the moment of the last good reading, to detect the OS one moving.
        private DateTimeOffset _lastOs;
        private long _lastMono;
        private double? _osChangedSeconds;
        private DateTimeOffset? _osChangedAt;

        // The newest instant ever put on a receipt (fiscal-now). A fiscal reading behind that
        // high-water mark means someone has turned the clock back, and the cash register must stop.
        //
        // It lives in the protected store with the offset, and is the SAVED one that counts: a
        // raise that has not reached disk would die on a power cut.
        private long _highWaterUnix;
        /// <summary>
        /// Only this copy is written to disk. On the next start the set-back check reads the saved
        /// mark, so a raise that never reached disk cannot raise a false alarm later.
        /// </summary>
        private long _highWaterSavedUnix;

        private TimeSpan _offset = TimeSpan.Zero;

        // Added on top of `osUtcNow + offset` once a sample exists.
        private TimeSpan _osCompensation = TimeSpan.Zero;

        // Actions traced since the last snapshot the connector pulled. `/api/v1/clock` hands
        // these out and clears them, so every record reaches the fiscal journal exactly once.
        private readonly List<ClockEvent> _events = new();

        public SiatkClockSync(IOptions<TelradorTimeOptions> options, LocalDataDirectory? paths = null,
            IDataAtRestProtector? protector = null,
            Microsoft.Extensions.Logging.ILogger<SiatkClockSync>? logger = null,
            IOsTimeSource? timeSource = null)
        {
            _options = options;
            _protector = protector;
            _logger = logger;

            // One seam for every reading of "now". The real OS clock is the default.
            _src = timeSource ?? SystemOsTimeSource.Instance;
            // Without a data directory or a protector the offset lives only in memory: Load and
            // Save both return at once.
            _path = paths is null ? null : Path.Combine(paths.DataDirectory, "clock-sync.bin");
            _lastOs = _src.OsUtcNow;
            _lastMono = _src.MonotonicMs;

            // Load runs last because it reads _src, and needs _lastOs and _lastMono already set.
            Load();
        }

        // Never below 5 s, so ordinary slewing of the OS clock is not read as a change.
        private int ChangeThresholdSeconds => Math.Max(5, _options.Value.OsChangeThresholdSeconds);

        // Turns an OS reading into the fiscal instant: the OS time rebased by the ATK offset
        // once a sample exists, the OS time unchanged before that.
        public DateTimeOffset Apply(DateTimeOffset osUtc)
        {
            lock (_gate)
            {
                return ApplyUnlocked(osUtc);
            }
        }

        /// <summary>
        /// Callers must hold _gate. Load calls this from inside the lock, and the lock is not taken
        /// a second time here.
        /// </summary>
        private DateTimeOffset ApplyUnlocked(DateTimeOffset osUtc) =>
            _sampledAtOs is not null
                ? osUtc + _offset + _osCompensation
                : osUtc;

        /// <summary>
        /// Records the newest instant ever put on a receipt, so that a clock turned backwards
        /// later is detected even by a receipt written before the first ATK sample ever arrives.
        /// Called for every issuance, whether or not ATK was reachable.
        /// </summary>
        public void NoteIssued(DateTimeOffset issuedAt)
        {
            Persisted? toSave = null;
            lock (_gate)
            {
                // A detected set-back leaves the high-water mark alone: the receipt carries no
                // information about the set-back clock.
                if (_osChangedSeconds is not null)
                    return;

                // Every raise of the mark goes to disk at once, so a power loss cannot lose it.
                if (RaiseHighWaterUnlocked(issuedAt.ToUnixTimeSeconds()))
                    toSave = SnapshotForDiskUnlocked();
            }
            if (toSave is not null)
                Save(toSave);
        }

        private bool FreshUnlocked(DateTimeOffset os)
        {
            var o = _options.Value;
            // The freshness window is never shorter than 15 s, whatever the option says.
            var fresh = TimeSpan.FromSeconds(Math.Max(15, o.SampleFreshSeconds));

            // A restored sample is never fresh. Its skew came from the stored offset, not from the
            // OS clock, so it must not count as skew.
            if (_sampledAtOs is null || _fromDisk) return false;
            var age = os - _sampledAtOs.Value;
            // A negative age means the OS clock now reads earlier than the sample. That counts as
            // stale, not fresh.
            return age >= TimeSpan.Zero && age < fresh;
        }

        /// <summary>
        /// Whether a fresh sample shows the OS clock out of step with ATK by more than the
        /// allowed skew, in either direction. Stale is not out of step: a minute without ATK is
        /// routine network weather. A sample restored from disk is never fresh, so it never
        /// counts here.
        /// </summary>
        public bool IsSkewedNow()
        {
            var s = Snapshot();
            return s.Fresh && Math.Abs(s.OsSkewSeconds) > s.MaxSkewSeconds;
        }

        /// <summary>
        /// Due on the first call, then only once more than 60 s of monotonic time has passed. A
        /// change to the OS clock cannot speed this up or hold it back.
        /// </summary>
        private bool PersistDueUnlocked(long mono) =>
            _persistedAtMono is not { } p || mono - p > PersistEvery.TotalMilliseconds;

        /// <summary>
        /// Raises the mark in memory; False when the issue was not later than what the mark
        /// already holds. A raised mark is NOT yet protected - the caller persists via
        /// <see cref="SnapshotForDiskUnlocked"/>.
        /// </summary>
        private bool RaiseHighWaterUnlocked(long unix)
        {
            // Ties and earlier instants leave the mark alone, so when several receipts land in the
            // same second only the first causes a write.
            if (unix <= _highWaterUnix) return false;
            _highWaterUnix = unix;
            return true;
        }

        /// <summary>
        /// The protected document for the CURRENT state; marks the high-water mark as saved.
        /// </summary>
        private Persisted SnapshotForDiskUnlocked()
        {
            // The mark counts as saved once the snapshot is taken, before Save runs. If the write
            // then fails, the two copies still agree in memory.
            _highWaterSavedUnix = _highWaterUnix;
            return new Persisted(
                OffsetSeconds: _sampledAtOs is null ? 0 : _offset.TotalSeconds,
                SampledAtUnix: _sampledAtOs?.ToUnixTimeSeconds() ?? 0,
                HighWaterUnix: _highWaterUnix);
        }

        private void Load()
        {
            if (_path is null || _protector is null || !File.Exists(_path)) return;

            try
            {
                var bytes = _protector.Unprotect(File.ReadAllBytes(_path));
                var saved = JsonSerializer.Deserialize<Persisted>(bytes);
                // A document that deserialises to JSON null leaves every field at its default and
                // raises no alarm.
                if (saved is null) return;

                // Fix the instant ONCE and derive everything from it, so the fiscal instant and
                // the set-back check work from the same reading.
                var now = _src.OsUtcNow;

                lock (_gate)
                {
                    // Zero means no sample was ever stored. In that case the offset stays zero and
                    // Apply returns raw OS time.
                    if (saved.SampledAtUnix > 0)
                    {
                        _offset = TimeSpan.FromSeconds(saved.OffsetSeconds);
                        _sampledAtOs = DateTimeOffset.FromUnixTimeSeconds(saved.SampledAtUnix);

                        // True by definition: the OS clock was never consulted here.
                        _osSkewSeconds = -saved.OffsetSeconds;
                        _fromDisk = true;
                    }

                    // The load runs once, from the constructor - nothing else can have
                    // raised or saved the mark meanwhile, so the two agree.
                    _highWaterUnix = saved.HighWaterUnix;
                    _highWaterSavedUnix = saved.HighWaterUnix;

                    // Against the FISCAL clock, not the raw OS reading: the restored offset
                    // applies to the same instant that is compared with the mark.
                    var fiscal = ApplyUnlocked(now);
                    // Example: mark 1000, fiscal now 990, so lag is 10. With a threshold of 5 or
                    // more than 10 this does not trigger; with 10 or less it records a change of
                    // -10 s.
                    var lag = _highWaterUnix - fiscal.ToUnixTimeSeconds();
                    // A mark of zero means no receipt was ever issued, so a clock that reads
                    // earlier is not treated as a set-back.
                    if (_highWaterUnix > 0 && lag >= ChangeThresholdSeconds)
                    {
                        // Once this is set, NoteIssued stops raising the mark for the rest of the
                        // process.
                        _osChangedSeconds = -lag;
                        _osChangedAt = fiscal;
                        _events.Add(new ClockEvent(
                            "Clock.OsSetBackWhileStopped",
                            $"deltaSeconds={-lag}|lastSeenUnix={_highWaterUnix}|fiscalNow={fiscal:u}"));
                    }
                }

                _logger?.LogInformation(
                    "SIATK clock offset restored from disk: {Offset}s (sampled {SampledAt:u}, last seen {HighWater}).",
                    saved.OffsetSeconds, _sampledAtOs, saved.HighWaterUnix);
            }
            catch (Exception ex)
            {
                // A copy that cannot be read costs nothing worse than ATK itself being gone.
                _logger?.LogWarning(ex,
                    "Stored SIATK clock offset could not be read; using the OS clock until ATK answers.");
            }
        }

        private void Save(Persisted p)
        {
            if (_path is null || _protector is null) return;

            try
            {
                // Serialising happens outside _fileGate. The lock only orders the file writes, so
                // two saves can never share one .tmp file.
                var plain = JsonSerializer.SerializeToUtf8Bytes(p);
                lock (_fileGate)
                {
                    // Writing to .tmp first and then moving it into place means a power loss
                    // leaves either the old document or the new one, never half of one.
                    var tmp = _path + ".tmp";
                    File.WriteAllBytes(tmp, _protector.Protect(plain));
                    File.Move(tmp, _path, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "SIATK clock offset could not be stored.");
            }
        }

        private sealed record Persisted(double OffsetSeconds, long SampledAtUnix, long HighWaterUnix = 0);
    }

/// <summary>
/// Sets the Windows system date.
///
/// The write itself is kernel32 <c>SetSystemTime</c> (UTC); every caller passes a UTC instant.
///
/// Needs <c>SeSystemtimePrivilege</c>. A LocalSystem service's token carries the privilege but
/// ships it DISABLED, so the set fails until it is enabled - this enables it explicitly; the set
/// is still refused with <c>ERROR_PRIVILEGE_NOT_HELD</c> when the token does not carry it.
/// </summary>
public static class WindowsSystemClock
{
    const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    const uint TOKEN_QUERY = 0x8;
    const uint SE_PRIVILEGE_ENABLED = 0x2;

    // AdjustTokenPrivileges "succeeds" while assigning nothing when the privilege is not held.
    const int ERROR_NOT_ALL_ASSIGNED = 1300;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetSystemTime(ref SYSTEMTIME st);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern nint GetCurrentProcess();

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool LookupPrivilegeValue(string? system, string name, out LUID luid);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(nint token, bool disableAll,
        ref TOKEN_PRIVILEGES newState, uint bufferLength, nint previous, nint returnLength);

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public LUID Luid;
        public uint Attributes;
    }

    /// <summary>Whether the host OS can set its own clock this way - only Windows.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Sets the system clock to <paramref name="utc"/>. Returns false with a reason when the
    /// platform refuses or the privilege is not held.
    /// </summary>
    public static bool TrySet(DateTimeOffset utc, out string? error)
    {
        if (!OperatingSystem.IsWindows())
        {
            error = "Ndryshimi i orës së sistemit mbështetet vetëm në Windows.";
            return false;
        }
        // Normalised to UTC because SetSystemTime takes UTC fields.
        return TrySetWindows(utc.ToUniversalTime(), out error);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static bool TrySetWindows(DateTimeOffset utc, out string? error)
    {
        try
        {
            EnablePrivilege("SeSystemtimePrivilege");

            var dt = utc.UtcDateTime;
            var st = new SYSTEMTIME
            {
                wYear = (ushort)dt.Year, wMonth = (ushort)dt.Month,
                wDayOfWeek = (ushort)dt.DayOfWeek, wDay = (ushort)dt.Day,
                wHour = (ushort)dt.Hour, wMinute = (ushort)dt.Minute,
                wSecond = (ushort)dt.Second, wMilliseconds = (ushort)dt.Millisecond,
            };

            if (!SetSystemTime(ref st))
                throw new System.ComponentModel.Win32Exception(
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error());

            error = null;
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // 1314: ERROR_PRIVILEGE_NOT_HELD - said without the jargon, since a cashier reads this.
            error = ex.NativeErrorCode == 1314
                ? "Shërbimi nuk ka të drejtën 'Ndrysho orën e sistemit'. Riinstaloni DalroNix (instaluesi e jep këtë të drejtë)."
                : $"Windows refuzoi ndryshimin e orës: {ex.Message}";
            return false;
        }
    }

    /// <summary>Enables a privilege the process already holds in its token but has left off -
    /// the default state of the service's LocalSystem token.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static void EnablePrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(),
                TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            throw new System.ComponentModel.Win32Exception(
                System.Runtime.InteropServices.Marshal.GetLastWin32Error());

        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid))
                throw new System.ComponentModel.Win32Exception(
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error());

            var tp = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = SE_PRIVILEGE_ENABLED,
            };

            if (!AdjustTokenPrivileges(token, false, ref tp, 0,
                    System.IntPtr.Zero, System.IntPtr.Zero))
                throw new System.ComponentModel.Win32Exception(
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error());

            // A call that returns true can still have assigned nothing. The last error tells these
            // cases apart, which is why it is read straight after the call.
            if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                throw new System.ComponentModel.Win32Exception(1314); // not held at all
        }
        finally
        {
            // The token handle is closed on every path, including when LookupPrivilegeValue or
            // AdjustTokenPrivileges throws.
            CloseHandle(token);
        }
    }
}
