/*
 * Builds the live payload for an open flight from the latest SimSample and the FlightTracker.
 * Block and air times come from the tracker's result, and the comfort row comes from
 * EfbPayloads.Comfort, given a filter that holds back reasons newer than a minute. When a
 * turbulence warning covers the sample's time, an announced note is added, followed by the landing
 * preview and the calls left. The caller owns reasonsSeen and this method writes to it. It must
 * persist for the whole flight, or every reason would look new on every call.
 */
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data.Views;

namespace BelveRo.Data.Efb;

/// <summary>The cockpit's payload for an open flight, from what Trip shows: the flight's numbers, its
/// times, the landing preview, its comfort row (its severities through the same reputation knobs the
/// tracked endpoint uses), and the flight's purpose.</summary>
public sealed record EfbLive(
    SimSample Sample,
    FlightPhase Phase,
    bool Suspended,
    FlightOutcome Outcome,
    string? VoidReason,
    IReadOnlyList<string> Warnings,
    FlightTimes Times,
    EfbComfort? Comfort,
    FlightPurpose Purpose,
    EfbLanding? Landing,
    int CallsLeft)
{
    /// <summary>A reason is held back this long after its trouble begins, so the player reads the
    /// warning, does what it asks, and sees the bar recover rather than the cure come with the sickness
    /// (the flight is still recorded; only the words pause).</summary>
    public static readonly TimeSpan ReasonNewFor = TimeSpan.FromMinutes(1);

    /// <param name="reasonsSeen">Each reason's kind and the wall time it first appeared on this
    /// flight, kept by the caller per flight: a reason younger than <see cref="ReasonNewFor"/> is not
    /// shown (the first call records it). The flight is still recorded; only the words pause.</param>
    public static EfbLive Of(
        SimSample sample, FlightTracker tracker, FlightPurpose purpose,
        DateTime? startedUtc, Guid? legId,
        IDictionary<string, DateTime> reasonsSeen,
        TrackingOptions tracking, ReputationOptions reputation)
    {
        // The result is read once and feeds the times, the comfort row, the outcome and the
        // landing preview.
        var result = tracker.Result;
        var times = new FlightTimes(legId, startedUtc, result.BlockOutUtc, result.TakeoffUtc, result.LandingUtc, result.BlockInUtc);
        var live = EfbPayloads.Comfort(
            LiveComfort.Of(result, sample, tracking, reputation),
            reputation.Comfort,
            reason =>
            {
                // Reasons are keyed by EfbPayloads.ReasonKind, so a reason whose wording changes
                // keeps its first-seen time as long as its kind stays the same.
                var kind = EfbPayloads.ReasonKind(reason);
                // The first sighting stores the sample's wall time. Later calls keep that first
                // time, so the age counts from when the trouble began.
                if (!reasonsSeen.TryGetValue(kind, out var first)) reasonsSeen[kind] = first = sample.WallUtc;
                // The filter returns true while the reason is younger than ReasonNewFor. For
                // example, first seen at 12:00:00 and sampled at 12:00:40 gives 40 s, which is
                // true; at 12:01:00 it gives 1 min, which is false.
                return sample.WallUtc - first < ReasonNewFor;
            });
        // The announced note is set only when there is a comfort row and the sample is at or
        // before the warning's end, inclusive. A 14:30 end reads "1430Z".
        if (live is not null && tracker.WarnedUntil is { } warnedUntil && sample.WallUtc <= warnedUntil)
            live = live with { Announced = "Told to expect turbulence until " + warnedUntil.ToString("HHmm", ViewText.Usd) + "Z" };
        return new EfbLive(sample, tracker.Phase, tracker.IsSuspended, result.Outcome, result.VoidReason, tracker.Warnings,
            times, live, purpose, EfbPayloads.LandingOf(result, reputation), tracker.AnnouncementsLeft);
    }
}
