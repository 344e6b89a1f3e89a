using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Sharing;

namespace BelveRo.Data;

/// <summary>
/// The pilot's command over their own flight's visibility to the other pilots.
/// </summary>
public interface IFlightShareService
{
    /// <summary>
    /// The sharing state of one of the requesting account's flights, or null when the flight is
    /// none of theirs.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<FlightShare?> SharedAsync(Guid flightLogId, CancellationToken ct = default);

    /// <summary>
    /// Record whether the requesting account's flight is shared. Null when the flight is none of
    /// theirs.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<FlightShareResult?> SetSharedAsync(Guid flightLogId, bool shared, CancellationToken ct = default);
}
