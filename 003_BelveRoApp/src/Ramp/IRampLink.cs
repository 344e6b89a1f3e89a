/*
 * Declares what the app uses to drive the ramp link. The state flags, the Ended event, and the
 * start, listing, creation and removal calls are required. Placing, parking, position, clock,
 * stand, traffic and user-aircraft calls have default bodies, so an implementation may support
 * only part of the surface. By default a placement or parking call answers a RampCreated holding
 * null and "not here", the queries answer null, and traffic answers an empty list.
 * TrafficOrNullAsync by default just awaits TrafficAsync, so it yields null only when an
 * implementation overrides it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BelveRo.Core.Ramp;
using BelveRo.Sim.Ramp;

namespace BelveRo.App.Ramp;

/// <summary>
/// What the app and the extra simulator connection offer each other: a round trip per call,
/// and a raised event when the link drops.
/// </summary>
public interface IRampLink
{
    /// <summary>Whether the link is running.</summary>
    bool Running { get; }

    /// <summary>Whether the link's own connection to the simulator is established.</summary>
    bool SimConnected { get; }

    /// <summary>Raised when the link stops running.</summary>
    event EventHandler? Ended;

    /// <summary>Raised when the link's own simulator connection changes; by default never raised.</summary>
    event EventHandler<bool>? SimChanged
    {
        // The default accessor drops the handler, so subscribing to SimChanged on an
        // implementation that doesn't override it stores nothing and is never called back; an
        // implementation that reports its own simulator connection must supply both accessors.
        add { }
        // Removing is likewise a no-op, matching an add that never stored the handler.
        remove { }
    }

    /// <summary>Asks the link to start and connect; true when it's up afterwards.</summary>
    Task<bool> StartAsync(CancellationToken ct = default);

    /// <summary>The titles the simulator offers.</summary>
    Task<IReadOnlyList<SimTitle>> ListAsync(CancellationToken ct = default);

    /// <summary>Creates a simulator object with the given title, livery and tail number.</summary>
    Task<RampCreated> CreateAsync(string title, string livery, string tailNumber, string icao, double withinSeconds, CancellationToken ct = default);

    /// <summary>Removes a simulator object by its id.</summary>
    void Remove(uint objectId);

    /// <summary>Removes everything the link created for the app.</summary>
    void Clear();

    /// <summary>Places a vehicle at a given position.</summary>
    Task<RampCreated> PlaceAsync(string title, double latitude, double longitude, double headingTrue, double withinSeconds, CancellationToken ct = default)
        => Task.FromResult(new RampCreated(null, "not here"));

    /// <summary>Places a vehicle at a given position and altitude.</summary>
    Task<RampCreated> PlaceAtAsync(string title, double latitude, double longitude, double altitudeFt, double headingTrue, double withinSeconds, CancellationToken ct = default)
        => Task.FromResult(new RampCreated(null, "not here"));

    /// <summary>
    /// Where the simulator has a user-made object now, or null when the object is gone or the
    /// simulator can't be reached.
    /// </summary>
    Task<SimObjectPlace?> WhereAsync(uint objectId, CancellationToken ct = default)
        => Task.FromResult<SimObjectPlace?>(null);

    /// <summary>The simulator's clock of day in seconds, read live; null when it can't be reached.</summary>
    Task<int?> TimeOfDayAsync(CancellationToken ct = default)
        => Task.FromResult<int?>(null);

    /// <summary>Parks an aircraft at a given place.</summary>
    Task<RampCreated> ParkAsync(string title, string livery, string tailNumber, double latitude, double longitude, double headingTrue, double withinSeconds, CancellationToken ct = default)
        => Task.FromResult(new RampCreated(null, "not here"));

    /// <summary>The simulator's own designated stands for <paramref name="icao"/>, or null when it has no facility data.</summary>
    Task<SimStandList?> StandsAsync(string icao, CancellationToken ct = default)
        => Task.FromResult<SimStandList?>(null);

    /// <summary>Latitude, longitude, and meters-per-second for each aircraft near the user's, for a collision reading; empty when the simulator can't say.</summary>
    Task<IReadOnlyList<double[]>> TrafficAsync(double radiusM, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<double[]>>([]);

    /// <summary>The nearby traffic as <see cref="TrafficAsync"/> reads it; an implementation may answer null when the simulator can't say.</summary>
    public async Task<IReadOnlyList<double[]>?> TrafficOrNullAsync(double radiusM, CancellationToken ct = default)
        => await TrafficAsync(radiusM, ct);

    /// <summary>Where and how the user's aircraft is moving; null when there is none.</summary>
    Task<UserAircraft?> UserAsync(CancellationToken ct = default)
        => Task.FromResult<UserAircraft?>(null);
}
