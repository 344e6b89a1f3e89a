using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App;

/// <summary>
/// The plan Start needs before it names anything to start: which aircraft the
/// flight is in, its purpose, and whatever stops it from happening. A problem
/// makes it a refusal.
/// </summary>
internal sealed record AgentStartPlan(
    string Title, Guid AircraftId, FlightPurpose Purpose, Guid? LegId,
    string? OperatorName, string? Problem);

/// <summary>
/// Turns "Start" — from the desk or an agent's order — into what it would
/// start: the plan Start validates, is built from, and names, so the two can
/// never disagree.
/// </summary>
internal sealed class AgentStarts(
    ITripService trips,
    IFlightLogStore logs,
    IPilotService pilot,
    IAirportStore airports,
    double airportRadiusNm,
    bool checkrides = false)
{
    private readonly ITripService _trips = trips;
    private readonly IFlightLogStore _logs = logs;
    private readonly IPilotService _pilot = pilot;
    private readonly IAirportStore _airports = airports;
    private readonly double _airportRadiusNm = airportRadiusNm;
    private readonly bool _checkrides = checkrides;

    public const string NoDispatchedLeg =
        "Dispatch the leg first: fetch its plan, then dispatch it.";
    public const string NotThatLeg =
        "Charter Inc's next leg isn't that one: open its Trip page.";
    public const string LegDispatched =
        "The trip's next leg is dispatched: Start flies it.";
    public const string NoAircraft =
        "You have no aircraft yet. Accept a freelance job on the Charter board to fly an operator's aircraft.";
    public const string NoCheckride =
        "No checkride is booked: book one on the Pilot page in Charter Inc.";
    public const string CheckrideNeedsDesktop =
        "A checkride needs Charter Inc open on the sim's PC for now.";
    public const string UnknownStart =
        "The agent doesn't know that start: update it.";

    public static AgentStartPlan Refusal(string why) =>
        new(
            string.Empty,
            Guid.Empty,
            FlightPurpose.Company,
            null,
            null,
            why);

    /// <summary>
    /// The flight of the trip's dispatched next leg, for the Start panel to
    /// name. Null when there is nothing dispatched.
    /// </summary>
    public async Task<AgentStartPlan?> DispatchedAsync(
        SimSample here, DateTime nowUtc, CancellationToken ct)
    {
        Trip? trip = await _trips.GetActiveTripAsync(ct);
        if (trip is null) return null;
        TripLeg? leg = TripRules.NextLeg(trip);
        if (leg?.Status != LegStatus.Dispatched) return null;
        return await LegAsync(trip, leg, here, nowUtc, ct);
    }

    /// <summary>
    /// The plan an agent's order would start, or a refusal saying why it
    /// can't: a booked checkride, the trip's dispatched next leg, or a flight
    /// without a leg in a freelance job's aircraft or the pilot's own.
    /// </summary>
    public async Task<AgentStartPlan?> OrderedAsync(
        SimOrder order, SimSample here, DateTime nowUtc, CancellationToken ct)
    {
        string purpose = order.Purpose ?? (order.Checkride ? "checkride" : "leg");
        if (purpose == "checkride")
            return _checkrides ? await CheckrideAsync(here, ct) : Refusal(CheckrideNeedsDesktop);
        if (purpose is not ("leg" or "free"))
            return Refusal(UnknownStart);

        // The trip is read once, for both branches below.
        Trip? trip = await _trips.GetActiveTripAsync(ct);
        TripLeg? leg = trip is null ? null : TripRules.NextLeg(trip);

        if (purpose == "leg")
        {
            if (trip is null || leg is null || leg.Status != LegStatus.Dispatched)
                return Refusal(NoDispatchedLeg);
            if (order.LegId is { } asked && asked != leg.Id)
                return Refusal(NotThatLeg);
            return await LegAsync(trip, leg, here, nowUtc, ct) ?? Refusal(NoAircraft);
        }

        // A free flight can't start while the trip's next leg is dispatched:
        // Start flies that leg.
        if (leg is not null && leg.Status == LegStatus.Dispatched)
            return Refusal(LegDispatched);

        // A freelance job flies the operator's own aircraft.
        if (trip is not null && trip.IsFreelance && trip.OperatorAircraftId is { } operatorAircraft)
        {
            if (leg is not null)
            {
                string? loadProblem = await AtAirportProblemAsync(
                    here, leg.FromIcao, $"{trip.OperatorAircraftRegistration} waits at {leg.FromIcao}", ct)
                    ?? await WrongAircraftAsync(
                        here, trip.OperatorAircraftType, trip.OperatorAircraftRegistration, ct);
                return new AgentStartPlan(
                    $"{trip.OperatorAircraftRegistration}, freelance for {trip.OperatorName}",
                    operatorAircraft,
                    FlightPurpose.Freelance,
                    null,
                    trip.OperatorName,
                    loadProblem);
            }
        }

        Aircraft? aircraft = await _logs.PrimaryAircraftAsync(ct);
        if (aircraft is null) return Refusal(NoAircraft);

        string title = $"{aircraft.Registration}, a flight without a trip";
        Guid id = aircraft.Id;
        Guid? none = null;

        string? loose = await AtAirportProblemAsync(
            here, aircraft.LocationIcao, $"{aircraft.Registration} is at {aircraft.LocationIcao}", ct)
            ?? await WrongAircraftAsync(here, aircraft.Type?.JetCardName, aircraft.Registration, ct);
        return new AgentStartPlan(title, id, FlightPurpose.Company, none, null, loose);
    }

    private async Task<AgentStartPlan?> LegAsync(
        Trip trip, TripLeg leg, SimSample here, DateTime nowUtc, CancellationToken ct)
    {
        string route = $"{leg.FromIcao} to {leg.ToIcao}";
        IReadOnlyList<string>? blockers = TripRules.StartBlockers(trip, leg, nowUtc);
        string? problem = blockers is { Count: > 0 } found ? string.Join(" ", found) : null;

        // A desk-flown leg that hasn't blocked out yet needs its crew aboard.
        AircraftReadiness? readiness = problem is null && !trip.IsFreelance && leg.BlockOutUtc is null
            ? await _trips.ReadinessAsync(ct: ct)
            : null;
        if (readiness is not null)
        {
            ReadinessCheck? missing = Readiness.CrewNotAboard(readiness.Checks).FirstOrDefault();
            if (missing is not null) problem = missing.Text;
        }

        if (trip.IsFreelance)
        {
            if (trip.OperatorAircraftId is not { } operatorAircraft) return null;
            problem ??= await AtAirportProblemAsync(
                here, leg.FromIcao, $"{trip.OperatorAircraftRegistration} waits at {leg.FromIcao}", ct)
                ?? await WrongAircraftAsync(
                    here, trip.OperatorAircraftType, trip.OperatorAircraftRegistration, ct);
            return new AgentStartPlan(
                $"{trip.OperatorAircraftRegistration}, {route}",
                operatorAircraft,
                FlightPurpose.Freelance,
                leg.Id,
                trip.OperatorName,
                problem);
        }

        Aircraft? aircraft = await _logs.PrimaryAircraftAsync(ct);
        if (aircraft is null) return null;
        problem ??= await AtAirportProblemAsync(
            here, aircraft.LocationIcao, $"{aircraft.Registration} is at {aircraft.LocationIcao}", ct)
            ?? await WrongAircraftAsync(
                here, aircraft.Type?.JetCardName, aircraft.Registration, ct);
        return new AgentStartPlan(
            $"{aircraft.Registration}, {route}",
            aircraft.Id,
            FlightPurpose.Company,
            leg.Id,
            null,
            problem);
    }

    private async Task<AgentStartPlan?> CheckrideAsync(SimSample here, CancellationToken ct)
    {
        Checkride? checkride = await _pilot.BookedCheckrideAsync(ct);
        if (checkride is null) return Refusal(NoCheckride);

        string? problem = checkride.AirportIcao is { Length: > 0 } icao
            ? await AtAirportProblemAsync(here, icao, $"Your checkride is at {icao} ({checkride.SchoolName})", ct)
            : null;
        return new AgentStartPlan(
            "Checkride: " + RatingCodes.Phrase(checkride.Rating),
            checkride.AircraftId ?? Guid.Empty,
            FlightPurpose.Checkride,
            null,
            null,
            problem);
    }

    // The one "you're not at the airport" rule — the pilot's leg and the trip's.
    // Null when the sim is at `icao`, or isn't there to be checked.
    private async Task<string?> AtAirportProblemAsync(
        SimSample here, string? icao, string where, CancellationToken ct)
    {
        if (icao is not { Length: > 0 }) return null;
        string? found = await _airports.ResolveAsync(
            here.Latitude, here.Longitude, [icao!], _airportRadiusNm, ct);
        return found == icao
            ? null
            : $"{where}. Load the flight there in MSFS 2024: the aircraft in the sim is "
                + $"{(found is null ? "not at an airport" : $"at {found}")}.";
    }

    // Null unless the sim's aircraft is known to be another type than the one
    // expected.
    private async Task<string?> WrongAircraftAsync(
        SimSample here, string? expectedType, string registration, CancellationToken ct)
    {
        if (expectedType is null) return null;
        string? flown = await _pilot.ResolveTypeAsync(here.AtcModel, here.AircraftTitle, ct);
        if (flown is null || flown == expectedType) return null;
        string? rated = await _logs.TypeIcaoAsync(flown, ct);
        string? wanted = await _logs.TypeIcaoAsync(expectedType, ct);
        // A type without a known ICAO can't mismatch, and neither can a type
        // both sides know by the same ICAO.
        if (rated is not { Length: > 0 } || wanted is not { Length: > 0 }
            || string.Equals(rated, wanted, StringComparison.OrdinalIgnoreCase)) return null;
        string needed = AircraftNames.Display(expectedType, wanted);
        string loaded = AircraftNames.Display(flown, rated);
        return $"The sim has a {loaded} loaded, but {registration} is a {needed}. Load a {needed}; another type voids the flight.";
    }
}
