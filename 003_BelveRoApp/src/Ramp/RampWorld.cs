/*
 * Adapts the server-side services to IRampWorld for the ramp screen. Parking and ramp layout are
 * forwarded to the operator service, and ground layout goes to the optional stand service. The
 * other answers are built from the active trip and the active fleet aircraft, which is the first
 * fleet entry flagged IsActive. Every method queries the services afresh, so nothing is cached
 * between calls.
 */
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Ramp;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Ramp;

/// <summary>
/// The ramp's world adapter: what the ramping screen needs from the server.
/// </summary>
public sealed class RampWorld : IRampWorld
{
    private IAirportStore airports;
    private IOperatorService operators;
    private IFleetService fleet;
    private ITripService trips;
    private ICharterBoardService board;
    private IPilotService pilot;
    private EconomyOptions economy;
    /// <summary>
    /// Optional; without it GroundAsync completes with null.
    /// </summary>
    private StandService? stands;

    public RampWorld(
        IAirportStore airports,
        IOperatorService operators,
        IFleetService fleet,
        ITripService trips,
        ICharterBoardService board,
        IPilotService pilot,
        EconomyOptions economy,
        StandService? stands = null)
    {
        this.airports = airports;
        this.operators = operators;
        this.fleet = fleet;
        this.trips = trips;
        this.board = board;
        this.pilot = pilot;
        this.economy = economy;
        this.stands = stands;
    }

    public async System.Threading.Tasks.Task<RampParking> ParkingAsync(string icao, System.Threading.CancellationToken ct)
        => await operators.ParkingAsync(icao, ct);

    /// <summary>
    /// Completes synchronously with null when no stand service was supplied, so callers must handle
    /// a null ground layout.
    /// </summary>
    public System.Threading.Tasks.Task<RampGround> GroundAsync(string icao, System.Threading.CancellationToken ct)
        => stands is null
            ? System.Threading.Tasks.Task.FromResult<RampGround>(null!)
            : stands.RampGroundAsync(icao, ct);

    /// <summary>What this pilot's parked at this airport: the active trip's arrival stands and the active aircraft's stand.</summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ChosenStand>> PlayerStandsAsync(string icao, System.Threading.CancellationToken ct)
    {
        // Trip stands are added first and the aircraft's stand last; duplicates are not removed.
        System.Collections.Generic.List<ChosenStand> held = new();
        Trip? active = await trips.GetActiveTripAsync(ct);
        if (active is not null)
        {
            // Only legs arriving at this airport count, compared case-insensitively, and each leg
            // adds at most one stand.
            foreach (TripLeg leg in active.Legs.Where(l => string.Equals(l.ToIcao, icao, System.StringComparison.OrdinalIgnoreCase)))
            {
                ChosenStand? at = ChosenStand.FromJson(leg.ArrivalStandJson);
                // A stand that does not parse, or that parses but belongs to another airport, is
                // skipped.
                if (at is not null && at.IsAt(icao))
                {
                    held.Add(at);
                }
            }
        }

        // Null when the fleet has no active entry.
        BelveRo.Core.Domain.Aircraft? aircraft = (await fleet.FleetAsync(ct))
            .FirstOrDefault(f => f.IsActive)?.Aircraft;
        if (aircraft is not null
            && string.Equals(aircraft.LocationIcao, icao, System.StringComparison.OrdinalIgnoreCase))
        {
            ChosenStand? spot = ChosenStand.FromJson(aircraft.StandJson);
            if (spot is not null && spot.IsAt(icao))
            {
                held.Add(spot);
            }
        }

        // Empty when there is no active trip and no active aircraft parked here.
        return held;
    }

    public async System.Threading.Tasks.Task<string?> AirportAsync(double latitude, double longitude, System.Threading.CancellationToken ct)
    {
        // Candidate airports the position is expected to be at, passed to the resolver as hints.
        System.Collections.Generic.List<string?> expected = [];
        Trip? active = await trips.GetActiveTripAsync(ct);
        if (active is not null)
        {
            // Each itinerary leg contributes both its origin and destination.
            foreach (ItineraryLeg leg in Itinerary.Of(active))
            {
                expected.Add(leg.FromIcao);
                expected.Add(leg.ToIcao);
            }
        }

        // Null when there is no active aircraft; it is removed by the filter below.
        expected.Add((await fleet.FleetAsync(ct)).FirstOrDefault(f => f.IsActive)?.Aircraft.LocationIcao);

        // Nulls and empty codes are dropped and duplicates collapse case-insensitively, so
        // ["EGLL","egll",null,"LFPG"] becomes ["EGLL","LFPG"]; the search radius comes from the
        // economy validation options.
        return await airports.ResolveAsync(
            latitude,
            longitude,
            expected.Where(e => e is not null && e.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase)!,
            economy.Validation.AirportRadiusNm,
            ct);
    }

    public System.Threading.Tasks.Task<AirportRamp?> RampAsync(string icao, System.Threading.CancellationToken ct)
        => operators.RampAsync(icao, ct);

    /// <summary>
    /// Registrations in use: the active fleet aircraft first, then, on a freelance trip, the
    /// operator's aircraft.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> FlyingAsync(System.Threading.CancellationToken ct)
    {
        System.Collections.Generic.List<string> flying = [];

        string? home = (await fleet.FleetAsync(ct)).FirstOrDefault(f => f.IsActive)?.Aircraft.Registration;
        if (home is not null && home.Length > 0)
        {
            flying.Add(home);
        }

        Trip? active = await trips.GetActiveTripAsync(ct);
        // Only freelance trips add an operator aircraft registration; empty registrations are
        // skipped.
        if (active is not null && active.IsFreelance)
        {
            string? regn = active.OperatorAircraftRegistration;
            if (regn is not null && regn.Length > 0)
            {
                flying.Add(regn);
            }
        }

        return flying;
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RampType>> TypesAsync(System.Threading.CancellationToken ct)
    {
        // The type dossier and the pilot's ratings are fetched one after the other, and both must
        // succeed before any types are returned.
        System.Collections.Generic.IReadOnlyDictionary<string, AircraftType> dossier = await board.TypesAsync(ct);
        System.Collections.Generic.IReadOnlyDictionary<string, AircraftRatingInfo> ratings = await pilot.InfosAsync(ct);
        // The flyable list is whatever RampTrafficRules.TypesFrom builds from all dossier types
        // and these ratings.
        return RampTrafficRules.TypesFrom(dossier.Values, ratings);
    }
}
