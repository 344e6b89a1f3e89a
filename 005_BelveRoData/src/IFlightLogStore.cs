using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;
using Aircraft = BelveRo.Core.Domain.Aircraft;

namespace BelveRo.Data;

/// <summary>
/// Flight logging. <see cref="IFlightLogStore"/> saves and queries the typed
/// <see cref="FlightLog"/> records, including the Dashboard's "recent flights".
/// </summary>
public interface IFlightLogStore
{
    /// <summary>
    /// Save a flight's log.
    /// </summary>
    [Online(OnlineRun.NotOnline, "A flight's log is saved by its session on the server.")]
    Task<FlightLog> SaveAsync(FlightLog log, CancellationToken ct = default);

    /// <summary>
    /// The most recent <paramref name="count"/> logs, with crew when asked.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true, Device = true)]
    Task<IReadOnlyList<FlightLog>> RecentAsync(int count, CancellationToken ct = default,
        bool includeCrew = false);

    /// <summary>
    /// Hours each tail has flown since <paramref name="sinceUtc"/>. <paramref name="validOnly"/>
    /// keeps the valid flights only.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<FlownHours>> FlownHoursAsync(DateTime sinceUtc, bool validOnly,
        CancellationToken ct = default);

    /// <summary>
    /// The debrief of one flight log.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true, Device = true)]
    Task<FlightDebrief?> DebriefAsync(Guid flightLogId, CancellationToken ct = default);

    /// <summary>
    /// The most recent <paramref name="count"/> debriefs, with crew when asked.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<FlightDebrief>> DebriefsAsync(int count, CancellationToken ct = default,
        bool includeCrew = false);

    /// <summary>
    /// The account's primary airframe. Null only for an empty fleet.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true, Device = true)]
    Task<Aircraft?> PrimaryAircraftAsync(CancellationToken ct = default);

    /// <summary>
    /// The named airframe. Null when no such tail stands.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<Aircraft?> AircraftAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// The type ICAO a flown log names its aircraft by.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true, Device = true)]
    Task<string> TypeIcaoAsync(string? jetCardName, CancellationToken ct = default);
}
