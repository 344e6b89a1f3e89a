/*
 * Decides how a booked journey reacts when its departure or arrival airport is closed. Hold
 * measures the wait at a closed end, Flexibility and MustGoForWeatherDefault read the client's
 * tolerance and default, Alternate finds and prices a nearby open airport, and Offer combines
 * these into a question only when both waiting and deviating are possible. NoWayRound and
 * TakeDefaultForBooking run the same closure-and-wait arithmetic on operator bookings, and
 * TakeDefaultForBooking changes the booking in place by rerouting it or by calling Postpone.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Core.Happenings;

/// <summary>A closure the client is weighing: which airport closed, and by what.</summary>
public sealed record ClosureHold(ClosedSide Side, AirportDisruption Closure, int WaitMinutes)
{
    /// <summary>The closed airport, from the journey's own point of view.</summary>
    public string ClosedIcao(TripLeg leg) => Side == ClosedSide.Departure ? leg.FromIcao : leg.ToIcao;
}

/// <summary>The client holds at a closed journey airport.</summary>
public sealed record WeatherOffer(
    ClosureHold Hold,
    int? PostponeMinutes,
    RerouteOffer? Alternate,
    HappeningChoice Default);

/// <summary>The client chooses between holding at the closed airport and deviating around it.</summary>
public static class WeatherChoices
{
    /// <summary>
    /// Whether a trip is eligible for a weather question: only accepted, paying, passenger-carrying
    /// trips that are not contract or tender work qualify.
    /// </summary>
    public static bool Takes(Trip trip, IReadOnlyCollection<TripHappening> existing, HappeningOptions o)
    {
        if (!o.Enabled || !o.WeatherChoice.Enabled) return false;
        if (trip.Status != TripStatus.Accepted || trip.IsFerry || trip.IsFreelance || trip.IsCrewTrip || trip.Pax <= 0) return false;
        if (trip.IsContract || trip.IsTender) return false;
        // All is true on an empty list. It fails if any existing happening is still open, or if
        // any weather choice exists even when closed, so a trip gets at most one weather choice.
        return existing.All(h => !h.IsOpen && h.Kind != HappeningKind.WeatherChoice);
    }

    /// <summary>The closed endpoint, if either airport of the occupied leg is closed, a real disruption, and open.</summary>
    public static ClosureHold? Hold(Trip trip, TripLeg leg,
        IReadOnlyDictionary<string, AirportDisruption> closures, DateTime nowUtc, WeatherChoiceOptions o)
    {
        // A leg that has blocked out has already left. Without a stop number there is no planned
        // itinerary entry to read block hours from.
        if (!leg.IsOccupied || leg.BlockOutUtc is not null || leg.Stop is not { } stop) return null;
        // Stop is 1-based, so stop 1 reads the first itinerary entry.
        if (Itinerary.Of(trip).ElementAtOrDefault(stop - 1) is not { } planned) return null;
        // The wait is counted from the later of now and the leg's ready time.
        var ready = TripRules.ReadyFromUtc(trip, leg) is { } r && r > nowUtc ? r : nowUtc;
        ClosureHold? best = null;
        // Departure is checked before arrival, and the strict comparison below keeps departure
        // when both waits are equal.
        foreach (var (side, icao) in new[] { (ClosedSide.Departure, leg.FromIcao), (ClosedSide.Arrival, leg.ToIcao) })
        {
            if (!closures.TryGetValue(icao, out var c) || !c.IsOpen) continue;
            var reopens = TimeRounding.Up(c.ExpectedEndUtc, TimeRounding.Quarter);
            // For an arrival closure the flight may depart before reopening as long as it lands
            // after it. For example, reopens at 14:00 with 1.5 block hours gives 12:30.
            var available = side == ClosedSide.Arrival ? reopens - TimeSpan.FromHours(planned.BlockHours) : reopens;
            // The wait rounds up to whole 5-minute steps: 37 minutes gives 7.4 steps, which rounds
            // up to 8, so 40. A negative gap such as -12 gives -10 and is dropped by the next
            // check.
            var wait = (int)(Math.Ceiling((available - ready).TotalMinutes / 5d) * 5);
            // Waits below 5 minutes, or below the configured minimum if that is larger, are not
            // worth a question.
            if (wait < Math.Max(5, o.MinWaitMinutes)) continue;
            // Of the two ends, the longer wait wins.
            if (best is null || wait > best.WaitMinutes) best = new ClosureHold(side, c, wait);
        }
        return best;
    }

    /// <summary>How long the client can wait: none for a contract or a dated trip, else the agenda entry's flexibility, else the flexible-job days.</summary>
    public static TimeSpan Flexibility(Trip trip, ClientAgendaEntry? entry, WeatherChoiceOptions o)
    {
        // These date ties mean the time cannot move, so flexibility is zero whatever the agenda or
        // the flexible flag says.
        if (trip.IsContract || trip.IsTender || trip.DatedBy is DateTie.Contract or DateTie.ClientReturn or DateTie.Operator
                or DateTie.EmptyLeg or DateTie.Event or DateTie.Calendar)
            return TimeSpan.Zero;  // a fare bought, or someone waiting: the client cannot change it
        // An agenda entry overrides the trip's flexible flag, and negative days clamp to zero.
        if (entry is not null) return TimeSpan.FromDays(Math.Max(0, entry.FlexDays));
        return trip.IsFlexible ? TimeSpan.FromDays(Math.Max(0, o.FlexibleJobDays)) : TimeSpan.Zero;
    }

    /// <summary>Whether the default is "go anyway": a must-go trip, or a client for whom being there is the whole point.</summary>
    public static bool MustGoForWeatherDefault(Trip trip, ClientAgendaEntry? entry, bool priceSensitive, WeatherChoiceOptions o)
    {
        // A price-sensitive client is tested against its own must-go importance threshold.
        if (ClientLifeEvents.MustGo(trip, entry?.Importance,
            priceSensitive ? o.PriceSensitiveMustGoImportance : o.MustGoImportance)) return true;
        // Fare, event and meeting ties give zero flexibility but do not force must-go on their
        // own. An unflexible trip with no agenda entry does.
        return trip.DatedBy is DateTie.Contract or DateTie.ClientReturn or DateTie.Operator || (entry is null && !trip.IsFlexible);
    }

    /// <summary>A client the day's totals decide: price steers them.</summary>
    public static bool PriceSensitive(Client? client, ClientMoneyOptions money, WeatherChoiceOptions o) =>
        client is not null && ClientMoney.Traits(client, money) is var t && t is not null && t.Value.Sensitivity >= o.PriceSensitiveAt;

    /// <summary>Whether a booked trip may be charged and deviated at all: a one-way, single-leg flight that has not left and was not diverted.</summary>
    public static bool CanUseAlternate(Trip trip, TripLeg leg) =>
        !Itinerary.IsMultiLeg(trip) && !trip.IsWorkingFlight && leg.IsOccupied &&
        leg.Stop == 1 && trip.Legs.Count(l => l.IsOccupied) == 1 &&
        leg.FromIcao == trip.OriginIcao && leg.ToIcao == trip.DestinationIcao &&
        trip.DivertedAtIcao is null && trip.FirstBlockOutUtc is null;

    /// <summary>The runway-checked, range-checked airport that keeps the journey moving, priced like any reroute, plus the standby amount.</summary>
    public static RerouteOffer? Alternate(Trip trip, ClosureHold hold, TripLeg leg,
        DestinationAirport from, DestinationAirport to, IEnumerable<DestinationAirport> airports,
        IReadOnlySet<string> closedIcaos, Func<string, string?> countryOf,
        AircraftType type, double clientCruiseKtas, EconomyOptions economy,
        FuelStopOptions fuelStops, WeatherChoiceOptions o)
    {
        // There is no single alternate for a hold covering both ends, and a non-positive cruise
        // speed cannot be priced.
        if (clientCruiseKtas <= 0 || hold.Side == ClosedSide.None) return null;
        var closed = hold.Side == ClosedSide.Departure ? from : to;
        // The alternate must be in the same country as the closed airport. If that country is
        // unknown, no alternate is offered.
        var country = countryOf(closed.Icao);
        if (string.IsNullOrEmpty(country)) return null;
        // The other end is the airport that stays open.
        var other = hold.Side == ClosedSide.Departure ? to : from;
        var need = RerouteRules.RunwayNeedFt(type);

        // Candidates are filtered on runway length and hard-runway presence, distance from the
        // closed airport, a gap of at least 20 nm to the open end, no fuel stop on the remaining
        // run, and the same country. They are ordered nearest first, with ties broken by ordinal
        // ICAO code so the pick is deterministic.
        var candidates = airports
            .Where(a => a.Icao != from.Icao && a.Icao != to.Icao && !closedIcaos.Contains(a.Icao) &&
                a.LongestHardRunwayFt > 0 && a.LongestHardRunwayFt >= need)
            .Select(a => (A: a, DeliveryNm: GeoMath.DistanceNm(closed.Latitude, closed.Longitude, a.Latitude, a.Longitude),
                         RestOfNm: GeoMath.DistanceNm(other.Latitude, other.Longitude, a.Latitude, a.Longitude)))
            .Where(x => x.DeliveryNm <= o.AlternateNm && x.RestOfNm >= 20 &&
                !FuelStops.NeedsStop(x.RestOfNm, type, fuelStops) && countryOf(x.A.Icao) == country)
            .OrderBy(x => x.DeliveryNm).ThenBy(x => x.A.Icao, StringComparer.Ordinal).ToList();
        if (candidates.Count == 0) return null;
        var pick = candidates[0];
        // The single quoted run replaces the closed end with the pick and keeps the open end. Its
        // distance is the pick's distance to that open end.
        var ac = hold.Side == ClosedSide.Departure ? (pick.A.Icao, to.Icao, pick.RestOfNm) : (from.Icao, pick.A.Icao, pick.RestOfNm);
        var legs = RerouteRules.Quote(trip, [ac], clientCruiseKtas, economy);
        // The offer price is the quoted runs plus the trip's standby amount.
        return new RerouteOffer(HappeningKind.WeatherChoice, pick.A.Icao, pick.A.Name, legs,
            legs.Sum(l => l.Price) + trip.StandbyAmount, pick.A.LongestHardRunwayFt);
    }

    /// <summary>The offer, if both exist: a wait within the client's flexibility, and an alternate airport.</summary>
    public static WeatherOffer? Offer(ClosureHold hold, TimeSpan flexibility, bool mustGo, RerouteOffer? alternate) =>
        TimeSpan.FromMinutes(hold.WaitMinutes) <= flexibility && alternate is not null
            ? new WeatherOffer(hold, hold.WaitMinutes, alternate, mustGo ? HappeningChoice.Accept : HappeningChoice.Decline)
            : null;

    /// <summary>Which end of the journey a weather choice question belongs to: the one the flown runs do not reach.</summary>
    public static ClosedSide SideOf(TripHappening h) =>
        RerouteRules.Legs(h) is { Count: > 0 } l && l[0].FromIcao != h.FromIcao ? ClosedSide.Departure : ClosedSide.Arrival;

    /// <summary>The first closed end of a client's booking that neither the client's wait nor an open alternate can cover.</summary>
    public static (string Icao, AirportDisruption Closure)? NoWayRound(Trip booking, IReadOnlyDictionary<string, AirportDisruption> closures,
        DateTime nowUtc, WeatherChoiceOptions o, ClientAgendaEntry? entry, Func<string, string, string?> alternateFor)
    {
        // Taken and booked trips are both checked here, while TakeDefaultForBooking acts on taken
        // trips only.
        if (!o.Enabled || booking.Status is not (TripStatus.Taken or TripStatus.Booked)) return null;
        // Bookings whose departure window opened more than 5 minutes ago are skipped.
        if (booking.DepartureWindowStartUtc <= nowUtc.AddMinutes(-5)) return null;

        foreach (var (side, icao) in new[] { (ClosedSide.Departure, booking.OriginIcao), (ClosedSide.Arrival, booking.DestinationIcao) })
        {
            if (!closures.TryGetValue(icao, out var c) || !c.IsOpen) continue;
            var reopens = TimeRounding.Up(c.ExpectedEndUtc, TimeRounding.Quarter);
            // Uses the booking's estimated block hours instead of an itinerary entry.
            var mustBeBefore = side == ClosedSide.Arrival ? reopens - TimeSpan.FromHours(booking.EstimatedBlockHours) : reopens;
            // With a deadline, the latest departure is the deadline minus block time, with at
            // least half an hour subtracted. Otherwise it is the window end.
            var deadline = booking.DeadlineUtc is { } d
                ? d.AddHours(-Math.Max(0.5, booking.EstimatedBlockHours))
                : booking.DepartureWindowEndUtc;
            // If the closure clears within the latest departure plus the client's flexibility,
            // this end is covered by waiting.
            if (mustBeBefore <= deadline + Flexibility(booking, entry, o)) continue;  // the client holds: normal waiting
            var free = alternateFor(icao, side == ClosedSide.Departure ? booking.DestinationIcao : booking.OriginIcao);
            if (free is not null) continue;  // an open alternate covers this end
            // The departure end is reported first when both ends fail.
            return (icao, c);
        }
        return null;
    }

    /// <summary>A weather choice the player let run out, on a booking taken by an operator: reroute or delay it, and say so.</summary>
    public static string? TakeDefaultForBooking(Trip booking, IReadOnlyDictionary<string, AirportDisruption> closures,
        DateTime nowUtc, WeatherChoiceOptions o, ClientAgendaEntry? entry, Func<string, string, string?> alternateFor)
    {
        // Only operator-taken bookings whose window has not opened more than 5 minutes ago are
        // resolved.
        if (!o.Enabled || booking.Status != TripStatus.Taken || booking.OperatorId is null ||
            booking.DepartureWindowStartUtc <= nowUtc.AddMinutes(-5)) return null;
        foreach (var (side, icao) in new[] { (ClosedSide.Departure, booking.OriginIcao), (ClosedSide.Arrival, booking.DestinationIcao) })
        {
            if (!closures.TryGetValue(icao, out var c) || !c.IsOpen) continue;
            var reopens = TimeRounding.Up(c.ExpectedEndUtc, TimeRounding.Quarter);
            var mustBeBefore = side == ClosedSide.Arrival ? reopens - TimeSpan.FromHours(booking.EstimatedBlockHours) : reopens;
            // Unlike NoWayRound, the wait is counted from the window start, or from now if that is
            // later.
            var ready = booking.DepartureWindowStartUtc > nowUtc ? booking.DepartureWindowStartUtc : nowUtc;
            var wait = (int)(Math.Ceiling((mustBeBefore - ready).TotalMinutes / 5d) * 5);
            if (wait < Math.Max(5, o.MinWaitMinutes)) continue;
            var mustGo = MustGoForWeatherDefault(booking, entry, priceSensitive: false, o);
            var holds = TimeSpan.FromMinutes(wait) <= Flexibility(booking, entry, o);
            var alternate = alternateFor(icao, side == ClosedSide.Departure ? booking.DestinationIcao : booking.OriginIcao);
            // Neither waiting nor an alternate works, so the method returns without changing the
            // booking and without looking at the arrival end.
            if (!holds && alternate is null) return null;  // nothing covers this closure
            // Reroute when an alternate exists and the trip must go or the wait does not fit.
            // Otherwise the wait fits and the booking is delayed.
            if (alternate is not null && (mustGo || !holds))
            {
                // The null-coalescing assignment keeps the client's first original airport if the
                // booking is rerouted again later.
                if (side == ClosedSide.Departure)
                { booking.ClientFromIcao ??= booking.OriginIcao; booking.OriginIcao = alternate; }
                else
                { booking.ClientToIcao ??= booking.DestinationIcao; booking.DestinationIcao = alternate; }
                booking.DisruptionNote = $"Rerouted: {icao} {c.Cause.ToLowerInvariant()}, {alternate} instead";
                return $"{booking.ClientName}'s booking with {booking.TakenByOperatorName ?? "an operator"} uses {alternate} " +
                    $"instead of {icao} ({c.Cause.ToLowerInvariant()}).";
            }
            // For example, a 40-minute wait shifts the window start, window end and any deadline
            // by 40 minutes.
            Postpone(booking, TimeSpan.FromMinutes(wait));
            booking.DisruptionNote = $"Delayed: {icao} {c.Cause.ToLowerInvariant()}";
            return $"{booking.ClientName}'s booking with {booking.TakenByOperatorName ?? "an operator"} leaves {wait} " +
                $"minutes later ({icao} {c.Cause.ToLowerInvariant()}).";
        }
        // Reached only when no end has a qualifying wait.
        return null;
    }

    /// <summary>Move the whole booking forward by the wait: the clock, its deadline, and any planned legs, all of them.</summary>
    public static void Postpone(Trip booking, TimeSpan by)
    {
        // Zero or negative shifts leave the booking untouched.
        if (by <= TimeSpan.Zero) return;
        booking.DepartureWindowStartUtc += by;
        booking.DepartureWindowEndUtc += by;
        if (booking.DeadlineUtc is { } d) booking.DeadlineUtc = d + by;
        // Only multi-leg itineraries are rewritten, each leg's window shifted by the same amount
        // so the legs stay in step with the booking window.
        if (Itinerary.IsMultiLeg(booking))
            Itinerary.Set(booking, Itinerary.Of(booking)
                .Select(l => l with { WindowStartUtc = l.WindowStartUtc + by, WindowEndUtc = l.WindowEndUtc + by }).ToList());
    }
}
