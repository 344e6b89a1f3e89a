/*
 * Reads and writes a trip's legs, either from the trip's flat origin and destination fields or
 * from a JSON leg list that is cached per trip instance. Every other method gets the legs through
 * Of. Leg prices are kept summing to the trip price less its standby amount: Of builds a single
 * leg that way, Balance pushes rounding drift onto the last leg, and Split gives both halves
 * figures that subtract back to the original. The timing helpers take a leg's earliest landing as
 * window start plus block, and its latest landing as window end plus block.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>
/// The route of a trip. A single-leg trip carries no <see cref="Trip.ItineraryJson"/> and is read
/// off Origin → Destination, so none of the code that predates multi-stop trips notices the
/// difference. A trip that carries a leg list also keeps its first leg's airports flat on the
/// trip, so searches and filters that read only those still see where trip begins.
/// </summary>
public static class Itinerary
{
    /// <summary>
    /// Compact output keeps the stored string short. The cache in Of compares this exact string, so
    /// any re-serialization that changes it forces a fresh parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    // Read over and over, but editing one is rare and it is the same parse every time, so keep it.
    // Keyed off the serialized form, so an in-place edit invalidates the entry; the stored legs are
    // read-only, so sharing one list is safe.
    private static readonly ConditionalWeakTable<Trip, ParsedLegs> Parsed = new();

    /// <summary>
    /// Returns the legs from the flat fields or from the leg list, and every other method here
    /// reads legs only through this.
    /// </summary>
    public static IReadOnlyList<ItineraryLeg> Of(Trip trip)
    {
        // The single synthesized leg is priced at the trip price less standby. That is the same
        // total the leg list is kept to, so callers summing leg prices get one answer for either
        // shape.
        if (!IsMultiLeg(trip))
            return [new ItineraryLeg(trip.OriginIcao, trip.DestinationIcao,
                trip.DepartureWindowStartUtc, trip.DepartureWindowEndUtc, trip.DistanceNm,
                trip.EstimatedBlockHours, trip.Price - trip.StandbyAmount)];

        var json = trip.ItineraryJson!;
        // A cached entry counts only if its string matches the trip's current one exactly. After
        // Set writes new legs, the old entry is ignored and reparsed.
        if (Parsed.TryGetValue(trip, out var hit) && string.Equals(hit.Json, json, StringComparison.Ordinal))
            return hit.Legs;

        var legs = JsonSerializer.Deserialize<List<ItineraryLeg>>(json, Json)!.AsReadOnly();
        // Replaces any stale entry for this trip instance instead of adding a second one.
        Parsed.AddOrUpdate(trip, new ParsedLegs(json, legs));
        return legs;
    }

    /// <summary>The serialized form a stored trip caches its legs against.</summary>
    private sealed record ParsedLegs(string Json, IReadOnlyList<ItineraryLeg> Legs);

    /// <summary>True when the trip carries a leg list — two or more legs.</summary>
    public static bool IsMultiLeg(Trip trip) => !string.IsNullOrEmpty(trip.ItineraryJson);

    /// <summary>Set the trip's legs. One leg is not an itinerary; the trip stays a single sector.</summary>
    public static void Set(Trip trip, IReadOnlyList<ItineraryLeg> legs) =>
        trip.ItineraryJson = legs.Count > 1 ? JsonSerializer.Serialize(legs, Json) : null;

    /// <summary>
    /// Keep an itinerary's legs adding up to its price, whatever a set of one-leg bonuses to them did on
    /// the way to it. The base is broken down in round dollars, so a multi-leg quote can carry a penny
    /// or two over to-the-leg; letting that through would leave a booking's legs summing to a price that
    /// doesn't tie out. The last leg absorbs it — nobody reads a figure showing cents.
    /// </summary>
    public static void Balance(Trip trip)
    {
        // A single-leg trip has no stored leg prices to drift, since Of derives its one leg from
        // the price.
        if (!IsMultiLeg(trip)) return;
        var legs = Of(trip).ToList();
        // Drift can be positive or negative. For example, price 10000, standby 1000 and legs 4500
        // and 4499 give a drift of 1, so the last leg becomes 4500.
        var drift = trip.Price - trip.StandbyAmount - legs.Sum(l => l.Price);
        if (drift == 0) return;
        legs[^1] = legs[^1] with { Price = legs[^1].Price + drift };
        Set(trip, legs);
    }

    /// <summary>The stops along a trip's route, joined for display.</summary>
    public static string Route(Trip trip, string separator = " → ") =>
        string.Join(separator, Of(trip).Select(l => l.FromIcao).Append(trip.DestinationIcao));

    /// <summary>What a trip is, for a quoting line: "round trip", "3-leg tour", "quick-stop day, 2 legs".</summary>
    public static string Kind(Trip trip)
    {
        // Fewer than two legs gives an empty string. A quick-stop trip is named that way before
        // the round-trip test is tried. A round trip here means exactly two legs with the second
        // ending where the first began, compared case-sensitively.
        var legs = Of(trip);
        return legs.Count < 2
            ? ""
            : trip.QuickStops
                ? $"quick-stop day, {legs.Count} legs"
                : legs.Count == 2 && legs[1].ToIcao == legs[0].FromIcao
                    ? "round trip"
                    : $"{legs.Count}-leg tour";
    }

    /// <summary>A multi-leg trip with planned fuel stops — leg 2 flies the outbound sector's recorded
    /// stops in reverse rather than stops of its own.</summary>
    public static bool StopsEachWay(Trip trip) => trip.PlannedFuelStopCount > 0 && IsMultiLeg(trip);

    /// <summary>
    /// The whole flown route as its landing points in order — where each leg begins and ends, with the stops
    /// between marked — for the quote's tier-2 line. The recorded stops are flown on the first leg, and on
    /// the second leg in reverse when the trip stops each way.
    /// </summary>
    public static IReadOnlyList<(string Icao, bool IsStop)> FlownRoute(Trip trip)
    {
        // Uses leg origins plus the trip destination rather than each leg's ToIcao, so the final
        // point is the trip's own destination.
        var legs = Of(trip);
        var stops = FuelStops(trip);
        // Capacity covers every leg start, the end point, and the stops flown out and back.
        var route = new List<(string, bool)>(legs.Count + 1 + stops.Count * 2);
        for (var i = 0; i < legs.Count; i++)
        {
            route.Add((legs[i].FromIcao, false));
            // Only the first leg carries stops, plus the second when the trip stops each way. For
            // KAAA→KBBB→KAAA with stops X;Y, the route is KAAA, X, Y, KBBB, Y, X, KAAA, and the
            // stops are flagged.
            IReadOnlyList<string> onLeg = i == 0 ? stops
                : i == 1 && StopsEachWay(trip) ? [.. Enumerable.Reverse(stops.AsEnumerable())]
                : [];
            foreach (var icao in onLeg) route.Add((icao, true));
        }
        route.Add((trip.DestinationIcao, false));
        return route;
    }

    /// <summary>A trip's planned fuel stops, in the order they are stored.</summary>
    public static IReadOnlyList<string> FuelStops(Trip trip) =>
        string.IsNullOrWhiteSpace(trip.PlannedFuelStops) ? [] :
        trip.PlannedFuelStops.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>When the trip ends — the deadline, or the final leg's window end plus its block.</summary>
    public static DateTime EndsUtc(Trip trip) => ArriveByUtc(trip, Of(trip).Count);

    /// <summary>
    /// When the run from <paramref name="stop"/> (1-based, 1 = leg 1's start) would have to land:
    /// the trip's deadline when it has one, otherwise that leg's window end plus its block.
    /// </summary>
    public static DateTime ArriveByUtc(Trip trip, int stop)
    {
        // A deadline answers for every stop, so the stop number is not even checked in that case.
        if (trip.DeadlineUtc is { } deadline) return deadline;
        var legs = Of(trip);
        // The clamp maps 0 or negatives to leg 1 and anything past the end to the last leg, so
        // EndsUtc can pass the leg count. An empty leg list would still fail here.
        var leg = legs[Math.Clamp(stop, 1, legs.Count) - 1];
        return leg.WindowEndUtc.AddHours(leg.BlockHours);
    }

    /// <summary>
    /// The standby between a landing and the next departure, in whole days, never negative.
    /// </summary>
    public static int StandbyDays(DateTime landsUtc, DateTime nextDepartsUtc) =>
        Math.Max(0, (int)Math.Round((nextDepartsUtc - landsUtc).TotalHours / 24, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Standby days capped at the wait the contract contemplates — a wait past
    /// <paramref name="maxWaitHours"/> is no wait at all, so no standby is counted for it.
    /// </summary>
    public static int WaitedDays(DateTime landsUtc, DateTime nextDepartsUtc, double maxWaitHours)
    {
        // A maxWaitHours of zero or less means no cap. For example, with a cap of 48, a 60-hour
        // gap counts 0 days while a 40-hour gap rounds 1.67 up to 2.
        var waited = nextDepartsUtc - landsUtc;
        return maxWaitHours > 0 && waited.TotalHours > maxWaitHours
            ? 0
            : StandbyDays(landsUtc, nextDepartsUtc);
    }

    /// <summary>The first leg that departs longer than the allowed wait after the previous leg lands,
    /// or <c>null</c>. Not for deadline jobs.</summary>
    public static int? LongStop(Trip trip, double maxWaitHours)
    {
        // Zero or negative allowed waits, deadline jobs and single-sector trips never report a
        // long stop.
        if (maxWaitHours <= 0 || trip.IsDeadlineJob || !IsMultiLeg(trip)) return null;
        var legs = Of(trip);
        for (var i = 1; i < legs.Count; i++)
            if ((legs[i].WindowStartUtc - Lands(legs[i - 1])).TotalHours > maxWaitHours) return i;
        return null;
    }

    /// <summary>
    /// Split a trip at a stop of its route: the kept legs stay on this trip, the rest become a
    /// new trip booked back with the client, and the money splits in proportion to the legs' prices.
    /// </summary>
    public static Trip Split(Trip trip, int kept)
    {
        // Any kept count outside 1 to legs − 1 throws, so a single-sector trip can never be split.
        var legs = Of(trip);
        if (kept < 1 || kept >= legs.Count)
            throw new ArgumentOutOfRangeException(nameof(kept), kept, $"The trip has {legs.Count} legs.");

        var keptLegs = legs.Take(kept).ToList();
        var tail = legs.Skip(kept).ToList();
        var totalBase = legs.Sum(l => l.Price);
        // The remainder's share is its legs' part of the total leg price, for example 4000 of
        // 10000 gives 0.4. When all legs are priced zero, the share falls back to leg count, for
        // example 1 of 3.
        var ratio = totalBase > 0 ? tail.Sum(l => l.Price) / totalBase : (decimal)tail.Count / legs.Count;
        // Counts standby only between consecutive remainder legs. Skip(1) pairs each leg with the
        // one before it in tail, so the gap between the last kept leg and the first remainder leg
        // is not counted.
        var standby = tail.Skip(1).Select((l, i) => StandbyDays(Lands(tail[i]), l.WindowStartUtc)).Sum();
        // Standby money follows days, capped at the trip's own days. For example, 3000 over 3 days
        // with 1 day in the remainder gives 1000, and a trip with no standby days moves none.
        var tailStandby = trip.StandbyDays > 0
            ? Money(trip.StandbyAmount * Math.Min(standby, trip.StandbyDays) / trip.StandbyDays)
            : 0m;
        // Unless the trip comes back to where it began, the long-range surcharge goes whole with the
        // remainder when its flying covers it twice over; otherwise it splits in proportion.
        // The flat charges are taken out first, so it is weighed against the flying alone.
        var returning = !string.Equals(legs[^1].ToIcao, legs[0].FromIcao, StringComparison.OrdinalIgnoreCase);
        // Example: remainder legs 4000, fees 500 at ratio 0.4 give 200, so the flying is 3800. A
        // 1500 surcharge is at most 1900, so it moves whole. Otherwise 600 moves.
        var flying = tail.Sum(l => l.Price) - Money(trip.Fees * ratio) - Money(trip.PeakSurcharge * ratio);
        var longRange = returning && trip.LongRangeSurcharge <= Money(flying / 2)
            ? trip.LongRangeSurcharge : Money(trip.LongRangeSurcharge * ratio);

        // The destination is copied from the trip before the trip is narrowed further down. The
        // remainder's price is its legs plus its standby, so it satisfies the same leg-sum rule as
        // Of.
        var remainder = new Trip
        {
            Type = trip.Type,
            OriginIcao = tail[0].FromIcao,
            DestinationIcao = trip.DestinationIcao,
            Pax = trip.Pax,
            DepartureWindowStartUtc = tail[0].WindowStartUtc,
            DepartureWindowEndUtc = tail[0].WindowEndUtc,
            MinClass = trip.MinClass,
            DistanceNm = tail.Max(l => l.DistanceNm),
            EstimatedBlockHours = Math.Round(tail.Sum(l => l.BlockHours), 1),
            HourlyRate = trip.HourlyRate,
            Fees = Money(trip.Fees * ratio),
            PeakSurcharge = Money(trip.PeakSurcharge * ratio),
            LongRangeSurcharge = longRange,
            StandbyDays = Math.Min(standby, trip.StandbyDays),
            StandbyAmount = tailStandby,
            Price = tail.Sum(l => l.Price) + tailStandby,
            MarketPrice = Money(trip.MarketPrice * ratio),
            PriceAgreed = trip.PriceAgreed,
            UpgradeBonusPercentPerClass = trip.UpgradeBonusPercentPerClass,
            PayoutPercent = trip.PayoutPercent,
            ClientPayoutPercent = trip.ClientPayoutPercent,
            DemandPercent = trip.DemandPercent,
            MarketPercent = trip.MarketPercent,
            IsPremium = trip.IsPremium,
            TenderKind = trip.TenderKind,
            RegionId = trip.RegionId,
            ClientId = trip.ClientId,
            ClientName = trip.ClientName,
            ClientCompany = trip.ClientCompany,
            ClientGroup = trip.ClientGroup,
            SoftRequirements = trip.SoftRequirements,
            IsWorkingFlight = trip.IsWorkingFlight,
            WifiCoveredPercent = trip.WifiCoveredPercent,
            EventId = trip.EventId,
            EventName = trip.EventName,
            EventTier = trip.EventTier,
            DatedBy = trip.DatedBy,
            IsFreelance = trip.IsFreelance,
            OperatorId = trip.OperatorId,
            OperatorName = trip.OperatorName,
            OperatorAircraftId = trip.OperatorAircraftId,
            OperatorAircraftType = trip.OperatorAircraftType,
            OperatorAircraftRegistration = trip.OperatorAircraftRegistration,
            PilotSharePercent = trip.PilotSharePercent,
            DestinationRunwayFt = trip.DestinationRunwayFt,
            ReturnOfTripId = trip.Id,
            AgreementId = trip.AgreementId,
            RoadshowId = trip.RoadshowId,
            AboardNames = trip.AboardNames,
            // A two-leg round trip splits the augmented crew charge in half.
            AugmentedCrewAmount = Money(trip.AugmentedCrewAmount *
                (legs.Count == 2 && string.Equals(legs[1].ToIcao, legs[0].FromIcao, StringComparison.OrdinalIgnoreCase)
                    ? 0.5m : ratio)),
            TimeCreditAmount = Money(trip.TimeCreditAmount * ratio),
            ChangeFeeAmount = Money(trip.ChangeFeeAmount * ratio),
        };
        // The remainder carries the peak name only when some peak charge came over with it. The
        // trip's own name is left as it was.
        remainder.PeakName = remainder.PeakSurcharge > 0 ? trip.PeakName : null;
        // The base is whatever is left after the itemized charges, so the remainder's parts always
        // add up to its price.
        remainder.BaseAmount = remainder.Price - remainder.Fees - remainder.PeakSurcharge
            - remainder.LongRangeSurcharge - remainder.StandbyAmount;
        // A trip that stops each way, split after its first leg, flies its recorded stops back in
        // reverse, and the fuel-stop charge splits between the two.
        if (StopsEachWay(trip) && kept == 1)
        {
            // Splits with None rather than through FuelStops, so empty and untrimmed entries keep
            // their positions when the order is reversed.
            remainder.PlannedFuelStops = string.Join(';',
                Enumerable.Reverse(trip.PlannedFuelStops!.Split(';', StringSplitOptions.None)));
            if (trip.SuggestedFuelStops is not null)
                remainder.SuggestedFuelStops = string.Join(';',
                    Enumerable.Reverse(trip.SuggestedFuelStops.Split(';', StringSplitOptions.None)));
            remainder.RestStops = trip.RestStops;
            // The remainder takes the half rounded away from zero and the trip keeps the rest. For
            // example, 1001 gives 501 to the remainder and 500 to the trip, so the two still sum
            // to the original.
            remainder.FuelStopAmount = Money(trip.FuelStopAmount / 2);
            trip.FuelStopAmount -= remainder.FuelStopAmount;
        }
        // Set runs after the flat fields are filled. A one-leg remainder gets no leg list and is
        // read back from those fields, with its price less standby equal to that leg's price.
        Set(remainder, tail);

        // This must follow building the remainder, which read the trip's original destination.
        trip.DestinationIcao = keptLegs[^1].ToIcao;
        trip.DistanceNm = keptLegs.Max(l => l.DistanceNm);
        trip.EstimatedBlockHours = Math.Round(keptLegs.Sum(l => l.BlockHours), 1);
        // Each figure is reduced by exactly what the remainder took rather than being prorated
        // again, so the two trips sum to the original to the dollar.
        trip.Price -= remainder.Price;
        trip.BaseAmount -= remainder.BaseAmount;
        trip.Fees -= remainder.Fees;
        trip.PeakSurcharge -= remainder.PeakSurcharge;
        trip.LongRangeSurcharge -= remainder.LongRangeSurcharge;
        trip.StandbyDays -= remainder.StandbyDays;
        trip.StandbyAmount -= remainder.StandbyAmount;
        trip.MarketPrice -= remainder.MarketPrice;
        trip.TimeCreditAmount -= remainder.TimeCreditAmount;
        trip.AugmentedCrewAmount -= remainder.AugmentedCrewAmount;
        trip.ChangeFeeAmount -= remainder.ChangeFeeAmount;
        // Keeping one leg clears the leg list. The trip then reads as a single sector from its
        // flat fields, with its first-leg origin and window left unchanged.
        Set(trip, keptLegs);
        return remainder;
    }

    /// <summary>
    /// This is the earliest landing, window start plus block, unlike ArriveByUtc's latest landing
    /// at window end plus block.
    /// </summary>
    private static DateTime Lands(ItineraryLeg leg) => leg.WindowStartUtc.AddHours(leg.BlockHours);

    // One place the book rounds a figure to a whole dollar — the timetable, the bill and the
    // settlement all read the stored trip, so they end up agreeing on what a leg costs.
    private static decimal Money(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    /// <summary>Whether every hop of the trip's route satisfies the given test.</summary>
    public static bool AllStops(Trip trip, Func<string, string, bool> legTest) =>
        Of(trip).All(l => legTest(l.FromIcao, l.ToIcao));
}
