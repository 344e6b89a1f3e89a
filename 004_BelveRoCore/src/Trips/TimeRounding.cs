/*
 * Snaps times to multiples of a step counted from tick zero, and marks the results UTC without
 * converting them, so a local input keeps its clock reading.
 */
namespace BelveRo.Core.Trips;

/// <summary>
/// Rounds a time up (toward later) or down (toward earlier) onto a step, as a UTC time;
/// <see cref="Quarter"/> is the quarter-hour step.
/// </summary>
public static class TimeRounding
{
    public static readonly TimeSpan Quarter = TimeSpan.FromMinutes(15);

    public static DateTime Up(DateTime t, TimeSpan step)
    {
        var rem = t.Ticks % step.Ticks;
        return new DateTime(rem == 0 ? t.Ticks : t.Ticks - rem + step.Ticks, DateTimeKind.Utc);
    }

    public static DateTime Down(DateTime t, TimeSpan step) =>
        new(t.Ticks - t.Ticks % step.Ticks, DateTimeKind.Utc);
}
