/*
 * Lays trips out as lane legs and chains one aircraft's legs in time. LegsOf pairs each stop of a
 * trip's itinerary with its show-times row. Chain walks the legs from where the aircraft stands,
 * adding the positioning hop a leg needs from the last place, and flags a leg that overlaps the
 * one before, runs into a hold or cannot be reached in time.
 * MinAbove widens blocks too short to see on a sheet.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>The planner's lane arithmetic: legs of a trip, and one aircraft's chain of them.</summary>
public static class LanePlan
{
    /// <summary>
    /// Each itinerary stop of the trip as a lane leg, with its show-times row (null when the
    /// schedule has none for it). A stop whose occupied trip leg is flown is marked flown.
    /// </summary>
    public static IReadOnlyList<(LaneLeg Leg, LegTimesRow? Row)> LegsOf(Trip trip, DateTime now,
        PenaltyOptions penalties, double maxWaitHours)
    {
        var rows = LegSchedule.Rows(trip, now, penalties, maxWaitHours);
        return Itinerary.Of(trip).Select((p, i) =>
        {
            var row = i < rows.Count ? rows[i] : null;
            var flown = trip.Legs.Any(l => l.Stop == i + 1 && l.Status == LegStatus.Flown);
            return (new LaneLeg(trip.Id, i + 1, p.FromIcao, p.ToIcao, p.WindowStartUtc,
                p.WindowStartUtc.AddHours(p.BlockHours), row?.Kind ?? LegSchedule.Leaves,
                row?.ReadyUtc ?? p.WindowStartUtc, row?.LatestUtc ?? p.WindowEndUtc, flown,
                row?.FollowsFirst ?? false, row?.AircraftWaits ?? false), row);
        }).ToList();
    }

    /// <summary>
    /// The legs in time order from <paramref name="start"/>: a positioning hop before each leg that
    /// leaves from elsewhere (priced by <paramref name="hop"/>, late when it cannot be flown after
    /// the aircraft is free), and a conflict for each leg that overlaps the one before, meets a
    /// hold or has no priced hop.
    /// </summary>
    public static LaneChain Chain(string? start, DateTime now, IReadOnlyList<LaneLeg> legs, IEnumerable<LaneSpan> spans,
        Func<string, string, (double distanceNm, double hours)?> hop)
    {
        var ordered = legs.OrderBy(l => l.StartUtc).ToList();
        var holds = spans.ToList();
        var hops = new List<LaneHop>();
        var conflicts = new List<LaneConflict>();
        var place = start;
        var free = now;
        LaneLeg? prev = null;
        foreach (var leg in ordered)
        {
            // Flown legs only move the aircraft.
            if (!leg.Flown && leg.EndUtc > now)
            {
                string? clash = null, kind = null;
                if (place is not null && place != leg.FromIcao)
                {
                    if (hop(place, leg.FromIcao) is { } h)
                    {
                        var from = leg.StartUtc.AddHours(-h.hours);
                        var late = from < free;
                        if (late) from = free;
                        hops.Add(new LaneHop(leg.TripId, leg.Stop, place, leg.FromIcao, h.distanceNm, h.hours,
                            from, from.AddHours(h.hours), late));
                        if (late) (kind, clash) = ("late", $"Positioning from {place} can't reach {leg.FromIcao} in time");
                    }
                    else (kind, clash) = ("route", $"No positioning priced from {place} to {leg.FromIcao}");
                }
                else if (prev is not null && leg.StartUtc < free)
                    (kind, clash) = ("overlap", $"Overlaps {prev.FromIcao} → {prev.ToIcao}");
                if (clash is null && holds.FirstOrDefault(s => s.FromUtc < leg.EndUtc && s.ToUtc > leg.StartUtc) is { } hold)
                    (kind, clash) = ("hold", $"The aircraft is held for {hold.Kind} then");
                if (clash is not null)
                    conflicts.Add(new LaneConflict(leg.TripId, leg.Stop, kind == "overlap" ? prev?.TripId : null, kind!, clash));
            }
            place = leg.ToIcao;
            if (leg.EndUtc > free) free = leg.EndUtc;
            prev = leg;
        }
        return new LaneChain(ordered, hops, conflicts);
    }

    /// <summary>The blocks, each at least <paramref name="minutes"/> long so a sheet can show it.</summary>
    public static IReadOnlyList<PlanBlock> MinAbove(IReadOnlyList<PlanBlock> blocks, int minutes) =>
        blocks.Select(b => b.ToUtc - b.FromUtc < TimeSpan.FromMinutes(minutes)
            ? b with { ToUtc = b.FromUtc.AddMinutes(minutes) } : b).ToList();
}
