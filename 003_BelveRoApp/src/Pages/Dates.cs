/*
 * Gives every view one UTC timestamp spelling. Day and Short print the year only when it differs
 * from the year of now, or of AppClock.UtcNow when now is omitted. The two timed variants add a
 * 24-hour clock and a Z.
 */
using System.Globalization;

namespace BelveRo.App.Pages;

/// <summary>
/// The timestamps every view prints, one spelling for the lot: short day, 24-hour
/// clock, a Z on it.
/// </summary>
public static class Dates
{
    // Invariant culture so day and month names never follow the machine's locale.
    private static readonly CultureInfo En = CultureInfo.InvariantCulture;

    /// <summary>
    /// The day a UTC instant falls on, weekday and all. The year goes on only when it
    /// is not the current one.
    /// </summary>
    public static string Day(DateTime utc, DateTime? now = null) =>
        utc.ToString(utc.Year == (now ?? AppClock.UtcNow).Year ? "ddd d MMM" : "ddd d MMM yyyy", En);

    /// <summary>
    /// The time is printed as given with no zone conversion, so callers must pass a UTC value.
    /// </summary>
    public static string DayTime(DateTime utc, DateTime? now = null) =>
        Day(utc, now) + " " + utc.ToString("HH:mm", En) + "Z";

    /// <summary>
    /// Short is Day without the weekday and uses the same rule for the year.
    /// </summary>
    public static string Short(DateTime utc, DateTime? now = null) =>
        utc.ToString(utc.Year == (now ?? AppClock.UtcNow).Year ? "d MMM" : "d MMM yyyy", En);

    /// <summary>
    /// The time part matches DayTime.
    /// </summary>
    public static string ShortTime(DateTime utc, DateTime? now = null) =>
        Short(utc, now) + " " + utc.ToString("HH:mm", En) + "Z";
}
