/*
 * Judges a leg's plan against the matching itinerary leg, found by departure and arrival ICAO. The
 * flight-plan block is capped by that leg's distance estimate, and the filed en-route time is
 * floored by it. Both return null when the plan value is absent.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.Trips;

/// <summary>What we judge the planned leg to: the flight-plan block, capped by the distance-estimated
/// block time of the matching itinerary leg when that estimate is positive.</summary>
public static class PlannedBlock
{
    /// <summary>
    /// The estimate only caps from above. A 150-minute plan on a 2.0-hour leg is judged at 120
    /// minutes, while a 100-minute plan stays at 100.
    /// </summary>
    public static double? JudgedMinutes(Trip trip, TripLeg leg)
    {
        if (leg.OfpPlannedBlockMinutes is not { } planned) return null;
        var step = Itinerary.Of(trip).FirstOrDefault(l => l.FromIcao == leg.FromIcao && l.ToIcao == leg.ToIcao);
        var distanceTime = step?.BlockHours;
        return distanceTime is > 0 ? Math.Min(planned, distanceTime.Value * 60) : planned;
    }

    /// <summary>The filed en-route minutes, floored at the distance-implied en-route time: distance over
    /// cruise speed times the distance factor when a cruise speed is given, else the itinerary leg's block
    /// less the taxi-and-climb allowance.</summary>
    public static double? JudgedEnrouteMinutes(Trip trip, TripLeg leg, double? ofpEnrouteMinutes, BlockTimeOptions o, double? cruiseKtas = null)
    {
        if (ofpEnrouteMinutes is not { } filed) return null;
        var step = trip == null || leg == null ? null
            : Itinerary.Of(trip).FirstOrDefault(l => l.FromIcao == leg.FromIcao && l.ToIcao == leg.ToIcao);
        if (step == null) return filed;
        // For example, 300 nm at 150 kt with factor 1.1 gives 132 minutes. With no cruise speed, a
        // 2.5-hour leg less a 0.5-hour allowance gives 120. With neither, 0 leaves the filed
        // value.
        var factored = cruiseKtas is > 0 && step.DistanceNm > 0
            ? step.DistanceNm / cruiseKtas.Value * o.DistanceFactor * 60
            : step.BlockHours > 0 ? (step.BlockHours - o.TaxiClimbAllowanceHours) * 60 : 0;
        return Math.Max(filed, factored);
    }
}
