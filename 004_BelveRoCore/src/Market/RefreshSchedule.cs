/*
 * Decides whether daily, hourly-feed and storm refreshes are due by comparing the last successful
 * run's UTC stamp with the latest boundary at or before now; a null stamp is always due. LastTurn
 * and LastStormTurn floor the elapsed time into fixed steps from an anchor, and the Due predicates
 * only ask whether the last run falls before that boundary. UntilNextCheck gives the wait to the
 * next wake just past the hour, so each wake runs the same predicates again. No state is held;
 * every method depends only on its arguments.
 */
namespace BelveRo.Core.Market;

/// <summary>
/// When a background refresh is due. All times compare as UTC.
///
/// Two schedules: the fuel and fare feeds turn hourly; storms turn four times a day,
/// in step with the advisory feed, an hour behind its UTC turn times. The start-up check
/// and every tick call the same predicates, so the first pass never fires twice and
/// nothing fires early after a restart.
/// </summary>
public static class RefreshSchedule
{
    /// <summary>The slack past the top of the hour at which the worker wakes.</summary>
    public static readonly TimeSpan PastTheHour = TimeSpan.FromSeconds(5);

    /// <summary>The first storm advisory turn of the day.</summary>
    public const int StormAdvisoryFirstHourUtc = 3;

    /// <summary>Storm advisories recur every six hours from the first.</summary>
    public const int StormAdvisoryEveryHours = 6;

    /// <summary>The pull's slack past the feed's turn.</summary>
    public const int StormAdvisoryMarginHours = 1;

    /// <summary>Midnight UTC on <paramref name="utc"/>'s day.</summary>
    public static DateTime DayStart(DateTime utc) =>
        new(utc.Year, utc.Month, utc.Day, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>The top of the hour for <paramref name="utc"/>.</summary>
    public static DateTime HourStart(DateTime utc) =>
        new(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, DateTimeKind.Utc);

    /// <summary>True when the last successful daily refresh predates today's midnight UTC.</summary>
    public static bool DailyDue(DateTime? lastSuccessUtc, DateTime nowUtc) =>
        lastSuccessUtc is null || lastSuccessUtc.Value < DayStart(nowUtc);

    /// <summary>
    /// The feed-turn boundary at or before <paramref name="utc"/>: turns fall every
    /// <paramref name="everyMinutes"/> minutes (60 when outside 1..60), offset by
    /// <paramref name="minutePastHour"/>. A fetch stamped before it is behind the feed.
    /// </summary>
    public static DateTime LastTurn(DateTime utc, int minutePastHour, int everyMinutes)
    {
        // Any value outside 1..60 falls back to 60, so a step never spans more than an hour; 0 and
        // 90 both become hourly.
        int step = everyMinutes is > 0 and <= 60 ? everyMinutes : 60;
        DateTime hour = HourStart(utc);
        // The modulo keeps the offset inside one step: minutePastHour 50 with step 15 becomes 5,
        // giving turns at :05, :20, :35 and :50.
        int offset = minutePastHour % step;
        // Math.Floor is needed here because integer truncation would round a negative value toward
        // zero. At 10:03 with offset 5 and step 15, (3 - 5) / 15 floors to -1, so the turn is
        // 09:50 in the previous hour rather than 10:05 in the future.
        int turns = (int)Math.Floor(((utc - hour).TotalMinutes - offset) / step);
        // At 10:22 with offset 5 and step 15, (22 - 5) / 15 floors to 1, so the turn is 10:00 + 5
        // + 15 = 10:20.
        return hour.AddMinutes(offset + turns * step);
    }

    /// <summary>True when the last successful fetch predates the latest turn.</summary>
    public static bool TurnDue(DateTime? lastFetchUtc, DateTime nowUtc,
                               int minutePastHour, int everyMinutes) =>
        lastFetchUtc is null || lastFetchUtc.Value < LastTurn(nowUtc, minutePastHour, everyMinutes);

    /// <summary>True when the last successful fetch predates this hour's feed turn.
    /// <paramref name="minutePastHour"/> is the minute the feed turns on (default 0).</summary>
    public static bool HourlyDue(DateTime? lastFetchUtc, DateTime nowUtc, int minutePastHour = 0)
        => TurnDue(lastFetchUtc, nowUtc, minutePastHour, 60);

    /// <summary>
    /// The latest storm pull time at or before <paramref name="utc"/>: the advisory turns
    /// plus the margin, i.e. 04, 10, 16 and 22 UTC, always landing exactly on the hour
    /// (floor arithmetic).
    /// </summary>
    public static DateTime LastStormTurn(DateTime utc)
    {
        DateTime dayStart = DayStart(utc);
        // The first pull is 3 + 1 = 4 UTC.
        int firstHour = StormAdvisoryFirstHourUtc + StormAdvisoryMarginHours;
        // Before 04:00 the floor goes negative. At 02:30, (2.5 - 4) / 6 floors to -1, which gives
        // 22:00 of the previous day. At 17:45, (17.75 - 4) / 6 floors to 2, which gives 16:00.
        double turns = Math.Floor(
            ((utc - dayStart).TotalHours - firstHour) / StormAdvisoryEveryHours);
        return dayStart.AddHours(firstHour + turns * StormAdvisoryEveryHours);
    }

    /// <summary>True when the last successful storm pull predates the latest storm turn.</summary>
    public static bool StormsDue(DateTime? lastSuccessUtc, DateTime nowUtc) =>
        lastSuccessUtc is null || lastSuccessUtc.Value < LastStormTurn(nowUtc);

    /// <summary>The worker's polling interval: wake just past the next top of the hour.
    /// Anchored on the hour rather than a fixed delay from <paramref name="nowUtc"/>, so
    /// rounding never accumulates from tick to tick.</summary>
    public static TimeSpan UntilNextCheck(DateTime nowUtc)
        => HourStart(nowUtc).AddHours(1) + PastTheHour - nowUtc;
}
