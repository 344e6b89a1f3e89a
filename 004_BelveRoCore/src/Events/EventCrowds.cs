/*
 * Turns the real events charted at a field into the crowd a flight there meets, then prices and
 * schedules around that crowd. At scans the events for one at the field whose widened Span covers
 * the given time and whose tier has rules in ByTier. It keeps the match with the largest fee
 * multiplier. Fee and OverflowFee price a hop against that crowd, and EndUtc, WaveDue and WaveJobs
 * decide when the departure wave is posted and how many jobs it holds. All of them count an
 * event's length the same way: its local end date minus its local start date, floored at zero.
 */
namespace BelveRo.Core.Events;


/// <summary>
///     What the real events in the world do to a flight where one is happening: which event's crowd is at a field,
///     what it does to the fee, and when and how large its departure wave is.
/// </summary>
public static class EventCrowds
{
    /// <summary>The event found at <paramref name="icao" />, if any of them is happening there at <paramref name="atUtc" />.</summary>
    public static EventCrowd? At(string icao, DateTime atUtc, IEnumerable<RealEvent> events, EventOptions eventOptions, EventCrowdOptions o)
    {
        // Stays null unless some event passes every test below, so a field with no qualifying
        // event gets no crowd.
        EventCrowd? crowd = null;
        foreach (RealEvent e in events)
        {
            if (!string.Equals(e.AirportIcao, icao, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            (DateTime start, DateTime end) = Span(e, o);
            // Both ends of the window are inclusive, so a time exactly at the start or end still
            // counts.
            if (atUtc < start || atUtc > end)
            {
                continue;
            }

            // A null tier, or a tier name missing from ByTier, skips the event.
            EventTier? tier = EventRules.Tier(e, eventOptions);
            // Only a strictly larger multiplier replaces the crowd already found, so among equal
            // multipliers the first event enumerated wins.
            if (tier is not null && o.ByTier.TryGetValue(tier.Name, out EventCrowdTier? rules)
                && (crowd is null || rules.FeeMultiplier > crowd.Rules.FeeMultiplier))
            {
                crowd = new EventCrowd(e, tier.Name, rules);
            }
        }

        return crowd;
    }

    /// <summary>When the event reaches the field and when it is over, from what is charted of it, widened by the option's margins.</summary>
    public static (DateTime, DateTime) Span(RealEvent e, EventCrowdOptions o)
    {
        // Whole calendar days between the local start and end dates; a missing end date, or one
        // before the start, gives 0. A show running from the 10th to the 12th gives 2.
        int days = e.EndLocalDate.HasValue ? Math.Max(0, e.EndLocalDate.Value.DayNumber - e.LocalDate.DayNumber) : 0;

        // With DaysBefore 1 and DaysAfter 0.5, that show is in window from one day before StartUtc
        // until 2.5 days after it.
        return (e.StartUtc.AddDays(-o.DaysBefore), e.StartUtc.AddDays(days + o.DaysAfter));
    }

    /// <summary>
    ///     When the event's boarding flights have left: its start, moved on by the days it runs, plus
    ///     <see cref="EventCrowdOptions.WaveEndsAfterStartHours" />.
    /// </summary>
    public static DateTime EndUtc(RealEvent e, EventCrowdOptions o)
    {
        int days = e.EndLocalDate.HasValue ? Math.Max(0, e.EndLocalDate.Value.DayNumber - e.LocalDate.DayNumber) : 0;

        // Uses the same day count as Span, so with WaveEndsAfterStartHours 4 the 10th–12th show's
        // wave ends two days after StartUtc plus 4 hours.
        return e.StartUtc.AddDays(days).AddHours(o.WaveEndsAfterStartHours);
    }

    /// <summary>How big the departure wave is: the event's importance times the per-point count, at least 1; zero when the mechanism is off.</summary>
    public static int WaveJobs(RealEvent e, EventCrowdOptions o)
    {
        // Importance 2.5 at 1 job per point rounds away from zero to 3. Importance 0.2 rounds to 0
        // and is lifted to 1. A per-point count of zero or less always yields 0.
        return o.WaveJobsPerImportancePoint <= 0
            ? 0
            : Math.Max(1, (int)Math.Round(e.Importance * o.WaveJobsPerImportancePoint, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    ///     Whether the event's wave is posted now: from its wave end until <see cref="EventCrowdOptions.WavePostingHours" />
    ///     after it.
    /// </summary>
    public static bool WaveDue(RealEvent e, DateTime nowUtc, EventCrowdOptions o)
    {
        DateTime end = EndUtc(e, o);
        // The window is half-open: the wave is due from its end until just before WavePostingHours
        // later, and a zero or negative setting means it is never due.
        return nowUtc >= end && nowUtc < end.AddHours(o.WavePostingHours);
    }

    /// <summary>Why a boarding flight is being flown.</summary>
    public static string WaveCause(RealEvent e) => e.Name + " departures";

    /// <summary>
    ///     What an overflow flight at this event's crowd charges: the crowd's fee times
    ///     <see cref="EventCrowdOptions.OverflowFeeMultiplier" />, rounded to a whole amount.
    /// </summary>
    public static decimal OverflowFee(decimal usualFee, EventCrowd? crowd, EventCrowdOptions o)
    {
        // The crowd fee is rounded before the overflow multiplier applies and rounded again after
        // it. A 1502 crowd fee at 1.25 is 1877.5, which becomes 1878.
        return Math.Round(Fee(usualFee, crowd) * o.OverflowFeeMultiplier, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    ///     What a flight at <paramref name="crowd" />'s event charges where the usual fee would service it: the
    ///     usual fee times the tier's multiplier, rounded to a whole amount; the usual fee when there is no crowd.
    /// </summary>
    public static decimal Fee(decimal usualFee, EventCrowd? crowd)
    {
        // Midpoints round away from zero, so 1001 × 1.5 = 1501.5 becomes 1502.
        return crowd is null ? usualFee : Math.Round(usualFee * crowd.Rules.FeeMultiplier, 0, MidpointRounding.AwayFromZero);
    }
}

/// <summary>What the real events in the world do to a flight where one is happening; see <see cref="EventCrowds" />.</summary>
public sealed class EventCrowdOptions
{
    /// <summary>The scale tiers a crowd is found as. An event whose tier is not listed here brings no crowd.</summary>
    public Dictionary<string, EventCrowdTier> ByTier { get; set; } = new();

    /// <summary>How many days ahead an event counts as having arrived at its field; in window from then until its last day
    /// plus <see cref="DaysAfter" />.</summary>
    public double DaysBefore { get; set; }

    /// <summary>See <see cref="DaysBefore" />.</summary>
    public double DaysAfter { get; set; }

    /// <summary>Hours after an event's start (on its last day) by which its boarding flights have left.</summary>
    public double WaveEndsAfterStartHours { get; set; }

    /// <summary>An event's wave, in jobs, as multiples of its importance; at least 1 for an event present at all. Zero
    /// switches the whole mechanism off.</summary>
    public double WaveJobsPerImportancePoint { get; set; }

    /// <summary>What an overflow flight comes to, as a multiple of the crowd's fee for the same hop.</summary>
    public decimal OverflowFeeMultiplier { get; set; }

    /// <summary>The hours at which the wave's flights depart.</summary>
    public double[] WaveDepartHours { get; set; } = Array.Empty<double>();

    /// <summary>The passenger counts of the wave's flights.</summary>
    public int[] WavePax { get; set; } = Array.Empty<int>();

    /// <summary>The percent of the usual pay a wave flight pays.</summary>
    public decimal WavePayoutPercent { get; set; } = 100m;

    /// <summary>Hours after an event's wave end during which its wave is posted.</summary>
    public double WavePostingHours { get; set; } = 2;

    /// <summary>Slots per day, by airport tier ("Large"/"Medium"/"Small").</summary>
    public Dictionary<string, int> SlotsPerDayByAirportTier { get; set; } = new();

    /// <summary>The spread, in percent, around the non-player fill.</summary>
    public double NpcFillSpreadPercent { get; set; }
}
