using BelveRo.Core.Airports;
using BelveRo.Core.Ramp;

namespace BelveRo.Sim.Ramp;

/// <summary>
/// The creatable aircraft a ramp holds as simulated objects: the listing of what a simulator offers,
/// and the creation and the removal of an object the application owns.
/// </summary>
public interface IRampSim
{
    /// <summary>True while a simulator is attached, so a listing or a placing is worth sending.</summary>
    bool Connected { get; }

    /// <summary>The creatable aircraft the simulator offers.</summary>
    Task<IReadOnlyList<SimTitle>> ListAsync(CancellationToken ct);

    /// <summary>
    /// Asks the simulator for an aircraft at an airport, with the object's identifier in the result.
    /// </summary>
    Task<RampCreated> CreateAsync(string title, string livery, string tailNumber, string icao, CancellationToken ct);

    /// <summary>
    /// Asks the simulator to remove one of the aircraft a placing created. Nothing is returned.
    /// </summary>
    void Remove(uint objectId);

    /// <summary>
    /// The simulator's stand data for an airport, or a fault when the sim in use does not publish it.
    /// </summary>
    public Task<SimStandList> StandsAsync(string icao, CancellationToken ct)
        => Task.FromException<SimStandList>(new NotSupportedException("No stands from this sim."));

    /// <summary>
    /// What is within <paramref name="radiusM"/> of the user's aircraft, one entry per nearby object,
    /// or none from a sim that does not publish it.
    /// </summary>
    public Task<IReadOnlyList<double[]>> TrafficAsync(double radiusM, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<double[]>>(Array.Empty<double[]>());

    /// <summary>
    /// The user's own aircraft's extent, position and heading, or null from a sim that does not
    /// publish it.
    /// </summary>
    public Task<UserAircraft?> UserAsync(CancellationToken ct) => Task.FromResult<UserAircraft?>(null);

    /// <summary>
    /// Places an aircraft at a position with a true heading.
    /// </summary>
    public Task<RampCreated> PlaceAsync(
        string title, double latitude, double longitude, double headingTrue, CancellationToken ct)
        => Task.FromResult(new RampCreated(null, "No figures from this sim."));

    /// <summary>
    /// Places an aircraft at a position with an altitude and a true heading.
    /// </summary>
    public Task<RampCreated> PlaceAtAsync(
        string title, double latitude, double longitude, double altitudeFt, double headingTrue, CancellationToken ct)
        => Task.FromResult(new RampCreated(null, "No figures from this sim."));

    /// <summary>
    /// Where an object has been placed now, or null when nothing is known.
    /// </summary>
    public Task<SimObjectPlace?> WhereAsync(uint objectId, CancellationToken ct) => Task.FromResult<SimObjectPlace?>(null);

    /// <summary>The sim's time of day, or null from a sim that does not publish it.</summary>
    public Task<int?> TimeOfDayAsync(CancellationToken ct) => Task.FromResult<int?>(null);

    /// <summary>
    /// Parks an aircraft with its livery and tail number at a position with a true heading.
    /// </summary>
    public Task<RampCreated> ParkAsync(
        string title, string livery, string tailNumber,
        double latitude, double longitude, double headingTrue, CancellationToken ct)
        => Task.FromResult(new RampCreated(null, "No aircraft parked at a stand from this sim."));
}
