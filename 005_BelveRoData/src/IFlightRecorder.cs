using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Flight logging. <see cref="IFlightRecorder"/> composes a live <see cref="FlightResult"/>
/// with the tracked flight into a typed <see cref="FlightLog"/> and saves it.
/// </summary>
public interface IFlightRecorder
{
    /// <summary>
    /// Save a flight's result as its log.
    /// </summary>
    [Online(OnlineRun.NotOnline, "A flight's log is saved by its session on the server.")]
    Task<FlightLog> SaveAsync(FlightResult result, TrackedFlight flight, CancellationToken ct = default);
}
