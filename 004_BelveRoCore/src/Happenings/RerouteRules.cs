/*
 * Decides whether a single-leg, not-yet-flown passenger or cargo trip may take a destination
 * change or an extra stop. It then searches the airport list for one the aircraft type can land
 * at, within the configured distances, in the same country and without a fuel stop. Destination
 * and Stop filter the candidates, Pick draws one weighted at random, and Quote prices the new legs
 * from the hourly rate implied by the booked flight. The priced legs are stored through ToJson and
 * read back through Legs when the client accepts. Rewrite then re-steps the windows, rescales
 * surcharges and bonuses, moves the arrival and may append a second leg, all in place, leaving the
 * save to the caller.
 */
using System.Text.Json;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Happenings;

/// <summary>
/// The arithmetic behind reroutes and weather diversions: which flights can take
/// one, which airport is offered, what it costs, and how an accepted offer
/// rewrites the flight.
/// </summary>
public static class RerouteRules
{
    /// <summary>
    /// One options instance serves both ToJson and Legs, so the stored offer is written and read
    /// with the same settings.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// The two client-requested reroute kinds; WeatherChoice is not listed here but still passes
    /// Rewrites.
    /// </summary>
    public static readonly HappeningKind[] Kinds =
        [HappeningKind.DestinationChange, HappeningKind.ExtraStop];

    public static bool IsReroute(HappeningKind kind) =>
        kind is HappeningKind.DestinationChange or HappeningKind.ExtraStop;

    // the kinds that can rewrite the flight when accepted
    public static bool Rewrites(HappeningKind kind) =>
        IsReroute(kind) || kind == HappeningKind.WeatherChoice;

    /// <summary>
    /// Which flights can still take a reroute or a diversion. A flight with a rest
    /// stop booked can't, nor can a flight that's already wheels-up, nor a contract,
    /// tender, working, freelance, ferry, empty-leg or return flight, nor one that
    /// was diverted, nor a multi-leg itinerary.
    /// </summary>
    public static bool Fits(Trip trip, TripLeg leg, bool restBooked) =>
        trip.IsFlexible
        && !Itinerary.IsMultiLeg(trip)
        && !trip.IsContract
        && !trip.IsTender
        && !trip.IsWorkingFlight
        && !trip.IsFreelance
        && !trip.IsFerry
        && trip.EmptyLegOfferId is null
        && trip.ReturnOfTripId is null
        && trip.DivertedAtIcao is null
        && !restBooked
        && trip.FirstBlockOutUtc is null
        && leg.IsOccupied
        && leg.Stop == 1
        && leg.BlockOutUtc is null
        && leg.ToIcao == trip.DestinationIcao
        && trip.Legs.Count(l => l.IsOccupied) == 1;

    /// <summary>
    /// The type's TOUGHEST runway number: whichever of takeoff and landing is the
    /// longer need — one figure an airport's longest hard runway has to beat. 0
    /// when unknown, which is every airport's "yes".
    /// </summary>
    public static double RunwayNeedFt(AircraftType type) => Math.Max(type.TakeoffFt ?? 0, type.LandingFt ?? 0);

    // «usable» = a hard runway of known length the type can plant on. A dirt strip
    // or an unknown length is "maybe it could" — a diversion names an airport, so
    // there it has to be a yes.
    private static bool Usable(DestinationAirport a, AircraftType type)
    {
        // Example: takeoff 4,200 ft and landing 3,100 ft give a need of 4,200, so a 4,000 ft
        // longest hard runway fails and a 5,000 ft one passes. A length of 0 always fails, even
        // when the need is 0.
        var need = RunwayNeedFt(type);
        return a.LongestHardRunwayFt > 0 && a.LongestHardRunwayFt >= need;
    }

    /// <summary>
    /// Nautical-mile distance between two airports' coordinates via GeoMath, used for every band,
    /// leg length and detour below.
    /// </summary>
    private static double Nm(DestinationAirport a, DestinationAirport b) =>
        GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude);

    /// <summary>
    /// Destination change — the client calls and names a different airport, inside the
    /// destination's country and between FromNm and ToNm of the original. Only offered
    /// when the type can plant there and the whole leg needs no fuel stop.
    /// </summary>
    public static RerouteOffer? Destination(Trip trip, DestinationAirport from, DestinationAirport to,
        IEnumerable<DestinationAirport> airports, Func<string, string?> countryOf, AircraftType type,
        double clientCruiseKtas, EconomyOptions economy, FuelStopOptions fuelStops,
        HappeningOptions o, Random roll)
    {
        // d supplies the destination-change weight, the FromNm to ToNm band measured from the
        // current destination, and the minimum leg length from the origin.
        var d = o.DestinationChange;
        // A weight of zero or less switches the kind off, and a non-positive cruise speed or a
        // destination with no known country also ends in no offer.
        if (d.Weight <= 0 || clientCruiseKtas <= 0 || countryOf(to.Icao) is not { Length: > 0 } country)
            return null;

        // Candidates exclude both booked airports and must pass Usable, lie within the band of the
        // current destination, be at least MinLegNm from the origin, need no fuel stop from it and
        // share the destination's country. The ordinal ICAO sort fixes the order, so a given
        // Random sequence draws the same airport whatever order the list arrived in.
        var picks = airports
            .Where(a => a.Icao != to.Icao && a.Icao != from.Icao && Usable(a, type))
            .Select(a => (a, nm: Nm(to, a), nmFromOrigin: Nm(from, a)))
            .Where(x => x.nm >= d.FromNm && x.nm <= d.ToNm
                        && x.nmFromOrigin >= d.MinLegNm
                        && !FuelStops.NeedsStop(x.nmFromOrigin, type, fuelStops)
                        && countryOf(x.a.Icao) == country)
            .OrderBy(x => x.a.Icao, StringComparer.Ordinal)
            .Select(x => x.a).ToList();
        // Pick returns null on an empty list, which becomes no offer.
        var pick = Pick(picks, trip.Type, roll);
        if (pick is null) return null;

        var priced = Quote(trip, [(from.Icao, pick.Icao, Nm(from, pick))], clientCruiseKtas, economy);
        // Quote's leg prices leave out standby, so it is added here to give the total the client
        // is asked to pay.
        var total = priced.Sum(l => l.Price) + trip.StandbyAmount;
        return new(HappeningKind.DestinationChange, pick.Icao, pick.Name, priced, total,
            pick.LongestHardRunwayFt);
    }

    /// <summary>
    /// Extra stop — the client asks for a stop along the route, and the remaining leg
    /// becomes two: origin → stop → destination. Offered only when the detour stays
    /// within MaxDetourPercent and both legs need no fuel stop of their own.
    /// </summary>
    public static RerouteOffer? Stop(Trip trip, DestinationAirport from, DestinationAirport to,
        IEnumerable<DestinationAirport> airports, Func<string, string?> countryOf, AircraftType type,
        double clientCruiseKtas, EconomyOptions economy, FuelStopOptions fuelStops,
        HappeningOptions o, Random roll)
    {
        var s = o.ExtraStop;
        // Unlike Destination, the country every stop must match is the origin's.
        if (s.Weight <= 0 || clientCruiseKtas <= 0 || countryOf(from.Icao) is not { Length: > 0 } country)
            return null;
        var direct = Nm(from, to);
        // Example: direct 300 nm and MaxDetourPercent 20 give most = 360 nm, so a stop 200 nm out
        // and 150 nm short of the destination (350 in all) fits, while 200 plus 170 does not.
        var most = direct * (1 + s.MaxDetourPercent / 100.0);

        // Each half must be at least MinLegNm and flyable without a fuel stop, and the two
        // together within most; the same ordinal sort keeps the draw repeatable.
        var picks = airports
            .Where(a => a.Icao != to.Icao && a.Icao != from.Icao && Usable(a, type))
            .Select(a => (a, first: Nm(from, a), second: Nm(a, to)))
            .Where(x => x.first >= s.MinLegNm && x.second >= s.MinLegNm
                        && x.first + x.second <= most
                        && !FuelStops.NeedsStop(x.first, type, fuelStops)
                        && !FuelStops.NeedsStop(x.second, type, fuelStops)
                        && countryOf(x.a.Icao) == country)
            .OrderBy(x => x.a.Icao, StringComparer.Ordinal)
            .Select(x => x.a).ToList();
        var pick = Pick(picks, trip.Type, roll);
        if (pick is null) return null;

        // The second leg is the one that carries the class fee in Quote, which is how the stop is
        // charged.
        var priced = Quote(trip, [(from.Icao, pick.Icao, Nm(from, pick)), (pick.Icao, to.Icao, Nm(pick, to))],
            clientCruiseKtas, economy);
        var total = priced.Sum(l => l.Price) + trip.StandbyAmount;
        return new(HappeningKind.ExtraStop, pick.Icao, pick.Name, priced, total,
            pick.LongestHardRunwayFt);
    }

    // Weighted pick: airports that list the trip's type count double (a boost, not a
    // gate), curated airports count double, and Weight is floored at 0.1.
    // null when nothing qualifies — the caller then skips the happening.
    private static DestinationAirport? Pick(IReadOnlyList<DestinationAirport> picks, TripType kind, Random roll)
    {
        if (picks.Count == 0) return null;
        // Example: a curated airport of Weight 1 listing the trip type scores 1 × 2 × 2 = 4, while
        // an uncurated one of Weight 0 scores 0.1, so between the two the first is drawn 4 / 4.1
        // of the time.
        double hyp(DestinationAirport a) => Math.Max(0.1, a.Weight) * (a.Curated ? 2 : 1)
                                                                   * (a.TripTypes.Contains(kind) ? 2 : 1);
        // r falls between zero and the total score; subtracting each score in turn lands it in the
        // airport whose slice contains it.
        var r = roll.NextDouble() * picks.Sum(hyp);
        foreach (var a in picks)
        {
            if (r < hyp(a)) return a;
            r -= hyp(a);
        }
        // Reached only when rounding leaves r at or past the end of the last slice.
        return picks[^1];
    }

    /// <summary>
    /// Prices the new ITINERARY: each leg is the booked hourly rate over the time
    /// it now flies (read off where the cruise lands it), and any leg past the
    /// first adds the FEE for the trip's class — which is how an extra stop shows
    /// up in what the client pays. The rate is read off the booked flight (price
    /// less the fees, stop pay and augmented crew, over its billed hours), so a
    /// surcharge on the booked flight comes along on the rerouted flight too.
    /// </summary>
    public static IReadOnlyList<ItineraryLeg> Quote(Trip trip,
        IReadOnlyList<(string From, string To, double Nm)> legs, double clientCruiseKtas,
        EconomyOptions economy)
    {
        // The booked first leg supplies the price, distance, block hours and windows everything
        // here is measured against.
        var booked = Itinerary.Of(trip)[0];
        var stopFees = CharterPricing.StopFees(trip);
        // The stop fees sit inside trip.Fees, which is subtracted on its own below, so only the
        // rest of the fuel-stop amount counts as stop pay; with no planned stop it is zero.
        var stopPay = trip.PlannedFuelStopCount > 0 ? trip.FuelStopAmount - stopFees : 0m;
        // a stopped flight's hours are estimated afresh from its distance
        var booked_block = trip.PlannedFuelStopCount > 0
            ? CharterPricing.EstimateBlockHours(booked.DistanceNm, clientCruiseKtas, economy.BlockTime)
            : booked.BlockHours;
        var bookedHours = AircraftPricing.BilledHours(booked_block, economy.Pricing);
        // Example: booked price 12,000, fees 1,000, no stop pay or augmented crew and 4 billed
        // hours give 11,000 / 4 = 2,750 per hour. With zero billed hours the trip's HourlyRate is
        // used instead of dividing.
        var perHour = bookedHours > 0
            ? (booked.Price - trip.Fees - stopPay - trip.AugmentedCrewAmount) / (decimal)bookedHours
            : trip.HourlyRate;
        return legs.Select((l, i) =>
        {
            var blockHours = CharterPricing.EstimateBlockHours(l.Nm, clientCruiseKtas, economy.BlockTime);
            // The first leg keeps the booked fees without stop fees, plus augmented crew; each
            // later leg gets FeesFor(MinClass). Continuing the example, a later leg billed at 1.5
            // hours costs that fee plus 4,125.
            var price = (i == 0 ? trip.Fees - stopFees + trip.AugmentedCrewAmount : economy.FeesFor(trip.MinClass))
                      + Math.Round(perHour * (decimal)AircraftPricing.BilledHours(blockHours, economy.Pricing),
                          0, MidpointRounding.AwayFromZero);
            // Every leg gets the booked window here; Rewrite re-steps them once the offer is
            // accepted.
            return new ItineraryLeg(l.From, l.To, booked.WindowStartUtc, booked.WindowEndUtc,
                Math.Round(l.Nm), blockHours, price);
        }).ToList();
    }

    /// <summary>The offer as stored.</summary>
    public static string ToJson(IReadOnlyList<ItineraryLeg> legs) => JsonSerializer.Serialize(legs, Json);

    /// <summary>What a stored happening offered</summary>
    public static IReadOnlyList<ItineraryLeg> Legs(TripHappening h) =>
        string.IsNullOrEmpty(h.OfferLegsJson)
            ? []
            : JsonSerializer.Deserialize<List<ItineraryLeg>>(h.OfferLegsJson, Json) ?? [];

    /// <summary>
    /// What accepting the offer adds to the clock: the extra flying, plus the dwell on
    /// each new stop, so the duty cap sees the true elapsed time.
    /// </summary>
    public static TimeSpan Added(Trip trip, IReadOnlyList<ItineraryLeg> legs, HappeningOptions o) =>
        TimeSpan.FromHours(legs.Sum(l => l.BlockHours) - Itinerary.Of(trip)[0].BlockHours)
        + TimeSpan.FromMinutes(Math.Max(0, legs.Count - 1) * o.ExtraStop.GroundMinutes);

    /// <summary>
    /// Rewrites the arrival leg of a flight that accepted a new one. Returns the new
    /// second leg when the offer splits the flight in two, otherwise null (also when
    /// nothing was filed). The caller commits.
    /// </summary>
    public static TripLeg? Rewrite(Trip trip, TripLeg leg, TripHappening h, HappeningOptions o,
        EconomyOptions economy)
    {
        var legs = Legs(h);
        // A kind that does not rewrite, an empty offer or a missing offer price leaves the trip
        // untouched.
        if (!Rewrites(h.Kind) || legs.Count == 0 || h.OfferPrice is not { } newPrice) return null;
        var booked = Itinerary.Of(trip)[0];
        var oldOrigin = trip.OriginIcao;
        var oldDest = trip.DestinationIcao;
        // Taken before Itinerary.Set, while Itinerary.Of still gives the booked block hours that
        // Added subtracts.
        var hoursAdded = Added(trip, legs, o);

        // the new itinerary, windows re-stepped leg by leg from where the client is
        var newItin = new List<ItineraryLeg>();
        // Example: window 10:00 to 12:00, a first leg of 1.5 hours and 30 ground minutes give the
        // second leg 12:00 to 14:00.
        var t = booked.WindowStartUtc;
        var wEnd = booked.WindowEndUtc;
        foreach (var il in legs)
        {
            newItin.Add(il with { WindowStartUtc = t, WindowEndUtc = wEnd });
            var d = TimeSpan.FromHours(il.BlockHours) + TimeSpan.FromMinutes(o.ExtraStop.GroundMinutes);
            t += d;
            wEnd += d;
        }

        // money: the surcharges scale by what the rewrite leaves of the variable part
        // of the price (price less fees and standby). Fees are rebuilt for the new
        // itinerary. What the client pays is what the offer said.
        var oldPrice = trip.Price;
        var oldFees = trip.Fees;
        // The old stop fees come out and one class fee goes in for each leg past the first,
        // matching how Quote priced the offer.
        var newFees = oldFees - CharterPricing.StopFees(trip) + (newItin.Count - 1) * economy.FeesFor(trip.MinClass);
        var oldVariable = oldPrice - oldFees - trip.StandbyAmount;
        // Example: old price 10,000, fees 1,000 and standby 500 leave 8,500; a new price of 12,000
        // with fees 1,400 gives 10,100 / 8,500, so a 1,000 peak surcharge becomes 1,188. With no
        // old variable part the ratio stays 1.
        var ratio = oldVariable > 0 ? (newPrice - newFees - trip.StandbyAmount) / oldVariable : 1m;
        var marketRatio = oldPrice > 0 ? newPrice / oldPrice : 1m;
        trip.PeakSurcharge = Money(trip.PeakSurcharge * ratio);
        trip.LongRangeSurcharge = Money(trip.LongRangeSurcharge * ratio);
        trip.Fees = newFees;
        trip.Price = newPrice;
        // BaseAmount is the remainder, so the rounded surcharges, fees and standby still add up to
        // the new price exactly.
        trip.BaseAmount = newPrice - newFees - trip.PeakSurcharge - trip.LongRangeSurcharge - trip.StandbyAmount;
        // the market rate scales with the price as a whole
        trip.MarketPrice = Money(trip.MarketPrice * marketRatio);

        // the stored plan fell out of the route
        trip.PlannedFuelStops = null;
        trip.SuggestedFuelStops = null;
        trip.RestStops = 0;
        // No fuel stop is planned any more, so its amount is cleared with the stops above.
        trip.FuelStopAmount = 0m;
        // the bonus lines scale with the price too, so the breakdown still sums to
        // what the client owes
        trip.UpgradeBonusAmount = Money(trip.UpgradeBonusAmount * marketRatio);
        trip.ReputationBonusAmount = Money(trip.ReputationBonusAmount * marketRatio);

        trip.DestinationIcao = newItin[^1].ToIcao;
        // Takes the longest leg, not the sum of the legs.
        trip.DistanceNm = newItin.Max(l => l.DistanceNm);
        trip.EstimatedBlockHours = Math.Round(newItin.Sum(l => l.BlockHours), 1, MidpointRounding.AwayFromZero);
        // The deadline moves by the same added flying and ground time that Added computed.
        if (trip.DeadlineUtc is { } dl) trip.DeadlineUtc = dl + hoursAdded;

        if (h.Kind == HappeningKind.DestinationChange)
        {
            trip.ClientToIcao = null;   // it's a destination request again
        }
        else if (h.Kind == HappeningKind.WeatherChoice)
        {
            // the flight now starts from somewhere else than where it was booked from
            if (newItin[0].FromIcao != oldOrigin)
            {
                // ??= keeps an original origin already recorded by an earlier rewrite.
                trip.ClientFromIcao ??= oldOrigin;
                trip.OriginIcao = newItin[0].FromIcao;
                leg.FromIcao = newItin[0].FromIcao;
            }
            else
                trip.ClientToIcao ??= oldDest;   // weather at the destination keeps the original request
        }
        Itinerary.Set(trip, newItin);
        Itinerary.Balance(trip);

        // Reset before the arrival changes, since any flight plan on the leg was drawn for the old
        // route.
        Undispatch(leg);     // the planned legs are the dispatcher's, and unflown
        // The booked arrival FBO belongs to the original destination, so it is saved for the leg
        // that still lands there and cleared from this one.
        var arrivalFbo = leg.ArrivalFboId;
        leg.ToIcao = newItin[0].ToIcao;
        leg.ArrivalFboId = null;

        if (newItin.Count == 1) return null;   // a single-leg rewrite: same leg, new arrival

        // the launch leg lands at the stop; a second leg carries on to the original destination
        foreach (var l in trip.Legs.Where(l => l.Sequence > leg.Sequence)) l.Sequence++;
        // Later legs were moved up one place just above, freeing leg.Sequence + 1; a deadline
        // job's new leg gets no windows.
        var next = new TripLeg
        {
            TripId = trip.Id, CompanyId = leg.CompanyId, Sequence = leg.Sequence + 1,
            FromIcao = newItin[1].FromIcao, ToIcao = newItin[1].ToIcao, IsOccupied = true, Stop = 2,
            AircraftId = leg.AircraftId, Status = LegStatus.Pending,
            ArrivalFboId = arrivalFbo,
            WindowStartUtc = trip.IsDeadlineJob ? null : newItin[1].WindowStartUtc,
            WindowEndUtc = trip.IsDeadlineJob ? null : newItin[1].WindowEndUtc
        };
        // Added to the trip only; the caller saves it.
        trip.Legs.Add(next);
        return next;
    }

    /// <summary>
    /// Back to queued: the dispatcher's work belongs to the leg it was drawn for, and
    /// that leg is about to be a different one.
    /// </summary>
    public static void Undispatch(TripLeg l)
    {
        // Only a dispatched leg is reset; any other status is left as it is.
        if (l.Status != LegStatus.Dispatched) return;
        l.Status = LegStatus.Pending;
        // The OFP fields describe the flight plan drawn for the old leg, so all of them are
        // cleared together.
        l.OfpGeneratedUtc = null;
        l.OfpAlternateIcao = null;
        l.OfpPlannedRampFuelLb = null;
        l.OfpPlannedBlockMinutes = null;
        l.OfpRoute = null;
        l.OfpDetailsJson = null;
    }

    /// <summary>
    /// Whole currency units, with halves rounded away from zero.
    /// </summary>
    private static decimal Money(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);
}
