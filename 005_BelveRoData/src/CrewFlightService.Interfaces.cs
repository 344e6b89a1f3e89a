/*
 * Declares two services. The charter board reads live and player flights, waiting jobs, the type
 * and region catalogues, airport positions and names, regional traffic, rhythm and forecasts, and
 * tests whether a job needs fuel stops. The crew-flight service takes a trip from crew choices and
 * quotes through handing over or queuing, unassigning, recall, cancellation and diversion
 * decisions, to viewing trips.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The lookups by ICAO code return dictionaries that leave out unknown airports, so callers must
/// test for each key rather than expect one entry per code.
/// </summary>
public interface ICharterBoardService
{
    /// <summary>The aircraft flying on charter this moment.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<AirborneFlight>> LiveFlightsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns PlayerFlight rows, a list separate from the AirborneFlight rows of LiveFlightsAsync.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<PlayerFlight>> PlayerFlightsAsync(CancellationToken ct = default);

    /// <summary>The jobs still waiting, optionally narrowed to one region.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<BoardList> ListAsync(string? regionId = null, CancellationToken ct = default);

    /// <summary>Why a job cannot be flown by a type without fuel stops, or null.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<string?> NoFuelStopsAsync(Trip job, AircraftType type, CancellationToken ct = default);

    /// <summary>The same test for a job by id and a type by name.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<string?> NoFuelStopsForAsync(Guid jobId, string typeName, CancellationToken ct = default);

    /// <summary>The aircraft type catalogue by name.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true, Keep = true)]
    Task<IReadOnlyDictionary<string, AircraftType>> TypesAsync(CancellationToken ct = default);

    /// <summary>
    /// The synchronous twin of RegionsAsync: the same Region list type, but marked Local and
    /// answered without an await.
    /// </summary>
    [Online(OnlineRun.Local, null)]
    IReadOnlyList<Region> Regions();

    /// <summary>
    /// Marked Keep, like TypesAsync, unlike the other board reads.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true, Keep = true)]
    Task<IReadOnlyList<Region>> RegionsAsync(CancellationToken ct = default);

    /// <summary>Each airport's charted position. Missing where nothing is known.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyDictionary<string, (double Lat, double Lon)>> PositionsAsync(
        IEnumerable<string> icaos, CancellationToken ct = default);

    /// <summary>Each airport's name where it is known.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyDictionary<string, string>> NamesAsync(
        IEnumerable<string> icaos, CancellationToken ct = default);

    /// <summary>Drops every airport seen, so a new world replaces rather than adds airports.</summary>
    [Online(OnlineRun.Local, null)]
    void ForgetAirports();

    /// <summary>The region an airport lies in and how far off its datum by nm; null where there is
    /// no such airport.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<(Region Region, double DistanceNm)?> RegionNearAsync(string icao, CancellationToken ct = default);

    /// <summary>
    /// Takes no region, so its RegionBusy rows are not narrowed to one region.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<RegionBusy>> BusyAsync(CancellationToken ct = default);

    /// <summary>Where a region stands in the busy-traffic rhythm.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<string?> RhythmLineAsync(string regionId, CancellationToken ct = default);

    /// <summary>Where the traffic is expected to go, by region.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<RegionForecast>> ForecastAsync(IReadOnlyList<string> regionIds,
        CancellationToken ct = default);
}

/// <summary>
/// Every member is keyed by trip id except WaysOutAsync, which takes a booking id. CancelAsync and
/// DecideAsync return a TripSettlement, while UnassignAsync and RecallAsync return a nullable
/// string.
/// </summary>
public interface ICrewFlightService
{
    /// <summary>
    /// aircraftId defaults to null, so choices can be asked for with the trip alone.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<CrewChoices> ChoicesAsync(Guid tripId, Guid? aircraftId = null, CancellationToken ct = default);

    /// <summary>
    /// Takes the same trip, aircraft and crew ids as HandOverAsync, so the same picks can be priced
    /// read-only before they are handed over.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<CrewQuote> QuoteAsync(Guid tripId, Guid aircraftId, Guid captainId,
        Guid? firstOfficerId = null, CancellationToken ct = default);

    /// <summary>
    /// Keyed by booking id, unlike the trip-keyed members around it.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<WayOut>> WaysOutAsync(Guid bookingId, CancellationToken ct = default);

    /// <summary>
    /// The captain is required here, while AssignAsync takes it as nullable; the first officer is
    /// optional in both.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<CrewHandOverResult> HandOverAsync(Guid tripId, Guid aircraftId, Guid captainId,
        Guid? firstOfficerId = null, CancellationToken ct = default);

    /// <summary>
    /// Answers with a CrewQueueResult rather than the CrewHandOverResult of HandOverAsync.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<CrewQueueResult> AssignAsync(Guid tripId, Guid aircraftId, Guid? captainId,
        Guid? firstOfficerId = null, CancellationToken ct = default);

    /// <summary>
    /// Returns a nullable string, as RecallAsync does.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<string?> UnassignAsync(Guid tripId, CancellationToken ct = default);

    [Online(OnlineRun.Server, null)]
    Task<string?> RecallAsync(Guid tripId, CancellationToken ct = default);

    /// <summary>
    /// Cancelling settles the trip and returns its TripSettlement.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<TripSettlement> CancelAsync(Guid tripId, CancellationToken ct = default);

    /// <summary>
    /// Takes the player's DiversionChoice and, like CancelAsync, returns the trip's settlement.
    /// </summary>
    [Online(OnlineRun.Server, null)]
    Task<TripSettlement> DecideAsync(Guid tripId, DiversionChoice choice, CancellationToken ct = default);

    /// <summary>
    /// Lists crew trip views with no filter parameter.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<CrewTripView>> TripsAsync(CancellationToken ct = default);

    /// <summary>
    /// The result is nullable, so a caller must handle an id that has no view.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<CrewTripView?> TripAsync(Guid tripId, CancellationToken ct = default);

    // A trip's crew legs are worked out when it is booked; after an event — a crew changes,
    // a leg slips, gets added or dropped — the legs are re-worked. Crew legs whose trip leg
    // is no longer pending are superseded; the others start again, with the crews' recent
    // duty behind them.
    Task ReplanAsync(SaveDbContext db, Trip trip, Aircraft jet, DateTime availableUtc,
        CancellationToken ct);
}
