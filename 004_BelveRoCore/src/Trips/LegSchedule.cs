/*
 * Builds one display row per itinerary leg, pairing each leg's own window with the timing computed
 * for the whole trip. The loop walks the legs in order, measures the ground stop before the next
 * leg, decides whether that stop counts as the aircraft waiting, and picks which clock the leg
 * shows. Only the first leg takes its ready and latest times from TripTimings.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.Trips;

/// <summary>One leg's show times — the strip, pushed out by the aircraft's
/// own waiting. A flexible trip tells a leg you could leave anywhere up
/// until the deadline; saying that to a row of five legs reads as five
/// furious clocks. This knows the whole chain.</summary>
public sealed record LegTimesRow(
    int Number, string FromIcao, string ToIcao, string Kind,
    DateTime ReadyUtc, DateTime LeavesUtc, DateTime LatestUtc,
    DateTime ArriveByUtc, double BlockHours,
    double? StopHours, bool AircraftWaits, bool FollowsFirst = false);

/// <summary>The strip the player reads under an itinerary — which clock
/// each leg is really showing. A flexible trip's clock shows the first
/// departure quoted on every leg; run down a chain of them and you get
/// five clocks that all insist on the deadline, which is two truths on
/// the screen at once. The gauge runs, so the clocks do too; only the
/// plain ETA can stay put — so every leg says what its clock means.</summary>
public static class LegSchedule
{
    // What the ETA means, on each leg.
    public const string Until = "until"; // a flexible first leg: leave any time before
    /// <summary>
    /// Used for a fixed first leg and for every later leg of a trip with no deadline.
    /// </summary>
    public const string Leaves = "leaves"; // its show time
    /// <summary>
    /// A deadline job labels every leg with this, not only the first.
    /// </summary>
    public const string Due = "due"; // a deadline job's arrival

    /// <summary>Every leg's times for this trip, at timing's price. The
    /// bar decides what counts as waiting.</summary>
    public static IReadOnlyList<LegTimesRow> Rows(
        Trip job, DateTime nowUtc, PenaltyOptions penalties,
        double maxWaitHours)
    {
        var itin = Itinerary.Of(job);
        var timing = TripTimings.Of(job, nowUtc, penalties);
        var rows = new List<LegTimesRow>(itin.Count);
        for (var i = 0; i < itin.Count; i++)
        {
            var leg = itin[i];
            // One-based, and passed to Itinerary.ArriveByUtc as such.
            var n = i + 1;
            // The gap from this leg's landing to the next leg's start. A leg starting 10:00 with
            // 1.5 block hours, followed by one starting 13:00, gives 1.5. The last leg gets null.
            var stop = i + 1 < itin.Count
                ? (itin[i + 1].WindowStartUtc
                   - leg.WindowStartUtc.AddHours(leg.BlockHours)).TotalHours
                : (double?)null;
            // A bar of zero or below accepts any stop. With a 2-hour bar, a 1.5-hour stop waits
            // and a 3-hour stop does not. The last leg never waits.
            var waits = stop is { } s
                        && (maxWaitHours <= 0 || s <= maxWaitHours);
            var by = Itinerary.ArriveByUtc(job, n);
            // On a deadline job, the first leg leaves at TripRules.DepartsUtc. On other trips, a
            // flexible first leg shows its latest start rather than its window end.
            rows.Add(job.IsDeadlineJob
                ? new LegTimesRow(n, leg.FromIcao, leg.ToIcao, Due,
                    n == 1 ? timing.ReadyUtc : leg.WindowStartUtc,
                    n == 1 ? TripRules.DepartsUtc(job) : leg.WindowStartUtc,
                    n == 1 ? timing.LatestStartUtc : leg.WindowEndUtc,
                    by, leg.BlockHours, stop, waits)
                : n == 1
                    ? new LegTimesRow(n, leg.FromIcao, leg.ToIcao,
                        timing.Kind == TimingKind.Flexible ? Until : Leaves,
                        timing.ReadyUtc, leg.WindowStartUtc,
                        timing.Kind == TimingKind.Flexible
                            ? timing.LatestStartUtc : leg.WindowEndUtc,
                        by,
                        leg.BlockHours, stop, waits)
                    // A later leg of a flexible trip that is no return
                    // follows the first leg's clock.
                    : new LegTimesRow(n, leg.FromIcao, leg.ToIcao, Leaves,
                        leg.WindowStartUtc, leg.WindowStartUtc, leg.WindowEndUtc,
                        by, leg.BlockHours, stop, waits,
                        timing.Kind == TimingKind.Flexible
                            && !job.ReturnOfTripId.HasValue));
        }

        // Rows follow itinerary order, and an empty itinerary yields an empty list.
        return rows;
    }
}
