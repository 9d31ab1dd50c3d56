/*
 * Supplies OS UTC time plus Environment.TickCount64, a millisecond count unaffected by wall-clock
 * changes.
 */
namespace TelvoBex.Infrastructure.Time;

public sealed class SystemOsTimeSource : IOsTimeSource
{
    public static readonly SystemOsTimeSource Instance = new();

    public DateTimeOffset OsUtcNow => DateTimeOffset.UtcNow;
    public long MonotonicMs => Environment.TickCount64;
}
