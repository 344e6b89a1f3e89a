/*
 * Walks a lane chain's legs in order and lazily yields one planning block per leg. Positioning
 * legs yield nothing, and crew legs are matched to a crew trip and handed to Crew. Every other leg
 * is paired with its own row and conflict by trip and stop, then gets a timing suffix, hint times,
 * a note, and wait and agreement flags.
 */
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class PlannerService : IPlannerService
{
    private static IEnumerable<PlanBlock> Blocks(
        LaneChain chain, IReadOnlyList<(Guid? TripId, LaneLeg Leg, string Window, string Reason, LegTimesRow? Times)> mine,
        IReadOnlyList<(CrewTripView Trip, LaneLeg Leg)> theirs,
        IReadOnlySet<(Guid, int)> agreed)
    {
        for (var i = 0; i < chain.Legs.Count; i++)
        {
            var leg = chain.Legs[i];
            if (leg.Kind == "positioning") continue;
            if (leg.Kind == "crew")
            {
                // A crew leg must have a match in theirs, by reference or by trip and start time;
                // otherwise First throws.
                var theirsRow = theirs.First(c => c.Leg == leg
                    || (c.Leg.TripId == leg.TripId && c.Leg.StartUtc == leg.StartUtc));
                yield return Crew(theirsRow.Trip, leg);
                continue;
            }

            var a = mine.FirstOrDefault(x => x.Leg.TripId == leg.TripId && x.Leg.Stop == leg.Stop);
            var conflict = chain.Conflicts.FirstOrDefault(c => c.TripId == leg.TripId && c.Stop == leg.Stop);
            var next = i + 1 < chain.Legs.Count ? chain.Legs[i + 1] : null;
            var t = a.Times;
            // Flown legs or legs without times get no suffix.
            var suffix = t != null && !leg.Flown
                ? t.Kind switch
                {
                    "due" => $" · due by {Day(t.ArriveByUtc)}",
                    "until" => $" · any time until {Day(leg.LatestUtc)}",
                    _ => $" · leaves {Day(leg.StartUtc)}",
                }
                : "";
            // The reason takes precedence over conflict text. The aircraft-wait flag needs the
            // next leg to be the same trip's next stop, such as stop 2 followed by stop 3.
            yield return new PlanBlock(
                "mine", leg.StartUtc, leg.EndUtc, $"{leg.FromIcao} → {leg.ToIcao}",
                a.Window + suffix, leg.TripId, leg.Stop,
                leg.Flown ? null : leg.Kind,
                leg.Flown ? null : leg.EarliestUtc, leg.Flown ? null : leg.LatestUtc,
                leg.Flown || t?.Kind != "due" ? null : t.ArriveByUtc,
                leg.Flown || t?.Kind != "leaves" ? null : t.LeavesUtc,
                (a.Reason ?? conflict?.Text) != null,
                a.Reason ?? conflict?.Text,
                t != null && t.AircraftWaits && next != null && next.TripId == leg.TripId
                    && next.Stop == leg.Stop + 1,
                leg.TripId is Guid tripId && agreed.Contains((tripId, leg.Stop)),
                null);
        }
    }
}
