/*
 * The one clock the desktop and the agent read. Time starts as the system clock; the desktop sets
 * it to the host's TimeProvider once the host is built, and the agent reads it as given. No WPF
 * here: the agent compiles this file in too.
 */
namespace BelveRo.App;

/// <summary>The time as the program sees it, for code that isn't handed a TimeProvider.</summary>
public static class AppClock
{
    /// <summary>The clock behind every read here.</summary>
    public static TimeProvider Time { get; set; } = TimeProvider.System;

    /// <summary>Now, in UTC.</summary>
    public static DateTime UtcNow => Time.GetUtcNow().UtcDateTime;

    /// <summary>The time a choice the player makes now is stamped with, in UTC.</summary>
    public static DateTime StampAsEntered => UtcNow;
}
