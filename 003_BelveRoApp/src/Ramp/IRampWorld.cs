using BelveRo.Core.Airports;
using BelveRo.Core.Operators;
using BelveRo.Core.Ramp;
using BelveRo.Core.Tracking;

namespace BelveRo.App.Ramp;

/// <summary>
/// The asynchronous data the ramp reads, beyond what the aircraft is already
/// carrying and the sim's now (<see cref="RampSimNow"/>). The caller resolves
/// the airport and gathers the operator around it before the ramp is asked the
/// one synchronous question -- how this aircraft sits on that ground.
///
/// An interface rather than the <c>AirportResolver</c> and
/// <c>SessionOperatorRunner</c> directly, because the ramp's tests then stub one
/// seam instead of wiring a resolver and a connection.
///
/// Every airport is asked by ICAO, so the coordinates are turned into an ICAO
/// first.
/// </summary>
public interface IRampWorld
{
    /// <summary>
    /// The airport the aircraft sits at, named for fetching it; null when no
    /// airport lies within reach and the ramp has nowhere to go.
    /// </summary>
    Task<string?> AirportAsync(double latitude, double longitude, CancellationToken ct);

    /// <summary>The airport, fetched, with its parking, its ramps and its wind.</summary>
    Task<AirportRamp> RampAsync(string icao, CancellationToken ct);

    /// <summary>Every flight under way right now.</summary>
    Task<IReadOnlyList<string>> FlyingAsync(CancellationToken ct);

    /// <summary>Every aircraft type the operator flies.</summary>
    Task<IReadOnlyList<RampType>> TypesAsync(CancellationToken ct);

    /// <summary>
    /// The parking <paramref name="icao"/> can still offer and what is in the way
    /// there. Null by default, when nothing covers the airport.
    /// </summary>
    Task<RampParking?> ParkingAsync(string icao, CancellationToken ct)
        => Task.FromResult<RampParking?>(null);

    /// <summary>The editable ground and its occupancy; null by default.</summary>
    Task<RampGround?> GroundAsync(string icao, CancellationToken ct)
        => Task.FromResult<RampGround?>(null);

    /// <summary>Stands currently assigned to the player; empty when none or none know.</summary>
    Task<IReadOnlyList<ChosenStand>> PlayerStandsAsync(string icao, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ChosenStand>>(Array.Empty<ChosenStand>());
}

/// <summary>
/// What the sim says at one sample, shaped the way the ramp reads it:
/// whether it is connected, whether the sim closed it, whether the aircraft is
/// in flight, and the sample itself.
/// </summary>
public readonly record struct RampSimNow(
    bool Connected,
    bool ClosedBySim,
    bool InFlight,
    SimSample? Sample);
