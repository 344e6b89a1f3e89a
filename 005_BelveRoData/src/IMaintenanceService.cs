/*
 * Declares the maintenance contract: a read-only status list for the fleet and a booking call that
 * returns messages.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Maintenance;

namespace BelveRo.Data;

/// <summary>
/// The screens' service for the fleet's maintenance: what's due and booking it.
/// </summary>
public interface IMaintenanceService
{
    /// <summary>
    /// Takes no aircraft argument and returns a list of AircraftMaintenance for the fleet.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<AircraftMaintenance>> StatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Book <paramref name="key"/> for the tail, optionally against a squawk. Returns the messages
    /// for the screen.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BookAsync(
        Guid aircraftId, string key, Guid? squawkId = null, CancellationToken ct = default);
}
