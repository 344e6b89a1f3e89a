/*
 * Declares two read-only server queries for event boards: UpcomingAsync lists events now and
 * ahead, and SlotsAsync reports how slots are filled for a caller-chosen list of event id strings.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Market;

namespace BelveRo.Data;

public interface IEventService
{
    /// <summary>
    /// The events on the boards right now and ahead.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<EventListing>> UpcomingAsync(CancellationToken ct = default);

    /// <summary>
    /// How the slots of the named events are filled.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<EventFill>> SlotsAsync(
        IReadOnlyList<string> eventIds, CancellationToken ct = default);
}
