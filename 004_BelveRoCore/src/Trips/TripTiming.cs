/*
 * Reduces a Trip to a start window and a duration, then decides whether two trips clash by testing
 * both orders. Of picks the rule through Kind and works out ready, planned and latest start for
 * that rule. It packs these, with the no-show limit and the deadline, into a TripTiming. Clash
 * builds both timings from the same clock and penalties and asks Fits each way round.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.Trips;

/// <summary>One trip, reduced to the numbers that decide everything about it. Nothing clever; it is
/// arithmetic on time, which is exactly what makes it safe to share.</summary>
public sealed record TripTiming(
    TimingKind Kind,
    DateTime ReadyUtc,
    DateTime PlannedUtc,
    TimeSpan Duration,
    DateTime LatestStartUtc,
    DateTime MissedUtc,
    DateTime? DueByUtc)
{
    /// <summary>When it would end if it ran to plan.</summary>
    public DateTime PlannedEndUtc => PlannedUtc + Duration;
}

/// <summary>Turns a trip into the numbers that decide everything about it.</summary>
public static class TripTimings
{
    /// <summary>
    /// A trip already off the ground is pinned to its block-out; otherwise it may start any time from
    /// <c>ReadyUtc</c> up to and including <c>LatestStartUtc</c>.
    /// </summary>
    public static TripTiming Of(Trip job, DateTime nowUtc, PenaltyOptions penalties)
    {
        // Deadline jobs take their estimated block hours, never less than half an hour, so 0.2
        // becomes 0.5; other trips run from departure to itinerary end.
        var duration = job.IsDeadlineJob
            ? TimeSpan.FromHours(Math.Max(0.5, job.EstimatedBlockHours))
            : Itinerary.EndsUtc(job) - TripRules.DepartsUtc(job);
        // An itinerary that ends before its departure would give a negative span, so that span is
        // clamped to zero.
        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
        var missed = TripRules.NoShowLimitUtc(job, penalties);

        if (job.FirstBlockOutUtc is { } out0)
        {
            // Already running: its stops are fixed, so all that is left is how long it lasts.
            var out1 = out0;
            // The end is the latest of the itinerary end, now, and block-out plus duration, so a
            // trip still flying past its plan keeps stretching: out 10:00 with 2h planned and now
            // 12:30 gives 2.5h.
            var ends = Later(Itinerary.EndsUtc(job), Later(nowUtc, out1 + duration));
            // Ready, planned and latest start all equal the block-out, so Fits can only start it
            // then.
            return new(Kind(job), out1, out1, ends - out1, out1, missed, job.DeadlineUtc);
        }

        var kind = Kind(job);
        var ready = kind switch
        {
            TimingKind.DueBy     => Later(nowUtc, job.EarliestDepartureUtc ?? nowUtc),
            TimingKind.Flexible  => nowUtc,
            _                    => Later(nowUtc, job.EarliestDepartureUtc ?? job.DepartureWindowStartUtc),
        };
        var planned   = kind == TimingKind.DueBy ? ready : Later(ready, job.DepartureWindowStartUtc);
        // For other trips latest is never before planned, so a window that has already closed
        // still leaves one start instant.
        var latest    = kind == TimingKind.DueBy ? TripRules.DepartsUtc(job) : Later(job.DepartureWindowEndUtc, planned);
        // The two can cross when the deadline leaves no room to start; planned then stays at the later
        // of ready and latest.
        if (kind == TimingKind.DueBy && planned > latest)
        {
            planned = Later(ready, latest);
        }

        return new(kind, ready, planned, duration, latest, missed, job.DeadlineUtc);
    }

    /// <summary>Which rule applies.</summary>
    public static TimingKind Kind(Trip job) => job switch
    {
        { IsDeadlineJob: true }                                        => TimingKind.DueBy,
        { IsFlexible: true, ReturnOfTripId: null, IsContract: false }  => TimingKind.Flexible,
        { ReturnOfTripId: {} }                                         => TimingKind.LeaveAt,
        { IsContract: true }                                           => TimingKind.LeaveAt,
        _                                                              => TimingKind.LeaveAt,
    };

    /// <summary>True when the two trips cannot both be sold as promised: neither can be run and
    /// completed in time for the other.</summary>
    public static bool Clash(TripTiming a, TripTiming b)
        => !Fits(a, b) && !Fits(b, a);

    /// <inheritdoc cref="Clash(TripTiming,TripTiming)"/>
    public static bool Clash(Trip a, Trip b, DateTime nowUtc, PenaltyOptions penalties)
        => Clash(Of(a, nowUtc, penalties), Of(b, nowUtc, penalties));

    /// <summary>True when <paramref name="first"/> can be run and left complete in time for
    /// <paramref name="second"/>.</summary>
    private static bool Fits(TripTiming first, TripTiming second)
    {
        // Only the earliest start is tried, and second then begins at the later of its own ready
        // time and first's end. Example: first ready 09:00 for 1h and second ready 10:00 with
        // latest 11:00 fits; if first lasts 3h it does not.
        var start = first.ReadyUtc;
        if (start > first.LatestStartUtc) return false;
        return Later(second.ReadyUtc, start + first.Duration) <= second.LatestStartUtc;
    }

    private static DateTime Later(DateTime a, DateTime b) => a > b ? a : b;
}
