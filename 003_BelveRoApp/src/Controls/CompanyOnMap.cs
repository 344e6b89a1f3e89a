/*
 * Builds the company layer by reading the fleet, the crews' trips and the hired crew, turning
 * every airport code they mention into coordinates through the board service, and passing all of
 * it to MapScenes.Company. A full reading is kept for sixty seconds. Within that window ReadAsync
 * reuses it but still moves flying aircraft to the latest sim sample. The trip id set is kept on
 * its own, so CrewTripsAsync can answer from either kind of read. Failed crew and trip reads
 * become empty lists, but a failed fleet or positions read reaches the caller.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Controls;

/// <summary>
/// The <b>company</b> layer reading for the situation map: the company's <b>own</b>
/// machines (the fleet, each at the airport it's at, and a flying aircraft moved to
/// the sim position) and its <b>named crew</b> (each hired crew at their airport).
/// Without a fleet service the layer is just <b>absent</b> (the map renders the base
/// without it), never an error.
///
/// <para>The reads are cached briefly, and so is the crew trip list that rides with them.</para>
/// </summary>
internal sealed class CompanyOnMap
{
    private readonly ICharterBoardService _board;
    private readonly IFleetService? _fleet;
    private readonly ICrewService? _crew;
    private readonly ICrewFlightService? _crewFlights;
    private readonly SimConnectManager _sim;
    private readonly ILogger _logger;

    /// <summary>
    /// Lifetime for both kept readings: an entry stamped at t is reused while now minus t is under
    /// 60 s, so at t+59 s it is reused and at t+60 s a fresh read runs.
    /// </summary>
    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Null until the first full read completes; a throwing fleet or positions read leaves the
    /// previous entry in place.
    /// </summary>
    private (DateTime At, Layer Reading)? _kept;
    /// <summary>
    /// Written by both ReadAsync and CrewTripsAsync, so either one restarts the other's window for
    /// the trip ids.
    /// </summary>
    private (DateTime At, IReadOnlySet<Guid> Trips)? _trips;

    /// <summary>
    /// The layer when there's nothing to draw: no company machines, no named crew.
    /// The renderer keeps the base; the viewer sees the map as it was before this
    /// layer existed.
    /// </summary>
    public static readonly Layer None = new([], [], new HashSet<Guid>());

    /// <summary>
    /// A null fleet service empties the whole layer, while a null crew or crew-flight service only
    /// drops the crew or the trips.
    /// </summary>
    public CompanyOnMap(
        ICharterBoardService board,
        IFleetService? fleet,
        ICrewService? crew,
        ICrewFlightService? crewFlights,
        SimConnectManager sim,
        ILogger logger)
    {
        _board = board;
        _fleet = fleet;
        _crew = crew;
        _crewFlights = crewFlights;
        _sim = sim;
        _logger = logger;
    }

    /// <summary>The company's own machines and named crew on the map's frame.</summary>
    public async Task<Layer> ReadAsync()
    {
        if (_fleet == null)
            return None; // no fleet service (an older runtime) → base unchanged

        DateTime now = AppClock.UtcNow;
        // Taken before the cache check so both paths use the same sample; when it is null, cached
        // flying aircraft keep their stored position.
        var sample = _sim?.LatestSample;
        if (_kept is { } prior && now - prior.At < Keep)
        {
            // Extrapolation still reads the live sample, so a flying aircraft stays on
            // the plane between reads; the named crew rest on their airports.
            return sample == null ? prior.Reading : prior.Reading with
            {
                Fleet = [.. prior.Reading.Fleet.Select(f => f.Kind != "flying" ? f : f with
                {
                    Lat = sample.Latitude, Lon = sample.Longitude,
                    HeadingDeg = sample.HeadingTrueDeg
                })]
            };
        }

        // Not guarded, so a failing fleet read propagates and no cache is written.
        IReadOnlyList<FleetAircraft> fleet = await _fleet.FleetAsync();
        IReadOnlyList<CrewTripView> trips = await TripsAsync();
        IReadOnlyList<CrewView> crews = [];
        // A failed hired-crew read is logged at debug level and the layer carries on with no crew.
        try { if (_crew != null) crews = await _crew.HiredAsync(); }
        catch (Exception ex) { _logger.LogDebug(ex, "The hired crew couldn't be read for the map"); }

        // Gathers every code the scene may need: aircraft locations, each leg's from and to and
        // its position's destination, and pilot locations. Empty codes, including the "" for a leg
        // with no position, are dropped and repeats merged. Legs A→B and B→C plus an aircraft at A
        // yield A, B, C in a single positions call.
        var icaos = fleet.Select(f => f.Aircraft.LocationIcao)
            .Concat(trips.SelectMany(t => t.Legs.SelectMany(l => new[] { l.FromIcao, l.ToIcao, l.Position?.ToIcao ?? "" })))
            .Concat(crews.Select(c => c.Pilot.LocationIcao))
            .Where(i => i.Length > 0).Distinct();
        IReadOnlyDictionary<string, (double Lat, double Lon)> positions = await _board.PositionsAsync(icaos);
        (IReadOnlyList<MapOwn> own, IReadOnlyList<MapCrewSpot> spots) =
            MapScenes.Company(fleet, trips, crews, positions, sample, now);

        // The trip ids come from the same list the scene was built from, so they match what is
        // drawn.
        var reading = new Layer(
            own, spots,
            trips.Select(t => t.TripId).ToHashSet());
        // Both entries are stamped with the time taken before the awaits, so the window runs from
        // the start of the read.
        _kept = (now, reading);
        _trips = (now, reading.CrewTrips);
        return reading;
    }

    /// <summary>The crews' live trips (their own reading, ready before the layer).</summary>
    public async Task<IReadOnlySet<Guid>> CrewTripsAsync()
    {
        DateTime now = AppClock.UtcNow;
        // Answers from the kept set whoever wrote it; otherwise reads only the trips and leaves
        // _kept alone. A failed read gives an empty set, and that set is also kept for a minute.
        if (_trips is { } kept && now - kept.At < Keep) return kept.Trips;
        IReadOnlySet<Guid> trips = (await TripsAsync()).Select(t => t.TripId).ToHashSet();
        _trips = (now, trips);
        return trips;
    }

    private async Task<IReadOnlyList<CrewTripView>> TripsAsync()
    {
        // Returns an empty list both when there is no crew-flight service and when the read
        // throws.
        try { if (_crewFlights != null) return await _crewFlights.TripsAsync(); }
        catch (Exception ex) { _logger.LogDebug(ex, "The crews' trips couldn't be read for the map"); }
        return [];
    }

    /// <summary>One reading, already shaped for the map.</summary>
    /// <param name="Fleet">The company's own airframes, each where it reads.</param>
    /// <param name="Crew">The named crew on the map.</param>
    /// <param name="CrewTrips">The ids of the crews' live trips.</param>
    public sealed record Layer(
        IReadOnlyList<MapOwn> Fleet,
        IReadOnlyList<MapCrewSpot> Crew,
        IReadOnlySet<Guid> CrewTrips);
}
