/*
 * Declares the fleet's cabin operations. The reads cover each aircraft's cabin, one tail, the
 * in-flight leg, the trip services and a job's scored requests. The writes install cabin work,
 * switch plan upkeep and cleaning when due, clean now, book requests and set an arrival FBO. Every
 * write returns a list of strings rather than a typed result, and the reads are the members marked
 * ReadOnly.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;

namespace BelveRo.Data;

/// <summary>
/// Aircraft are addressed by aircraft id, requests by trip id and bookings and FBOs by leg id, so
/// each member needs the right kind of Guid.
/// </summary>
public interface ICabinService
{
    /// <summary>Every aircraft the player owns or flies, with what its cabin carries now.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<AircraftCabin>> FleetAsync(CancellationToken ct = default);

    /// <summary>Installs a piece of cabin work on an aircraft.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> InstallAsync(Guid aircraftId, CabinItem item, CancellationToken ct = default);

    /// <summary>Starts or stops paying for an aircraft's evacuation plan's upkeep.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> SetPlanRunningAsync(Guid aircraftId, bool running, CancellationToken ct = default);

    /// <summary>Sets whether an aircraft is cleaned on its own when due.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> SetCleanWhenDueAsync(Guid aircraftId, bool on, CancellationToken ct = default);

    /// <summary>Has one aircraft's cabin cleaned now.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> CleanNowAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>What one tail carries in its cabin right now.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<TailCabin?> TailAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Reads the cabin leg of one aircraft by its id.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<CabinLeg> InflightLegAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>Every cabin request of a job, scored; given an aircraft, scored against it.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<ScoredRequest>> JobRequestsAsync(Guid tripId,
        Guid? aircraftId = null, CancellationToken ct = default);

    /// <summary>
    /// Takes only a cancellation token, so its TripServices is not narrowed to any one aircraft,
    /// trip or leg.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<TripServices?> ServicesAsync(CancellationToken ct = default);

    /// <summary>Books or returns one request's service on a leg.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> SetRequestBookedAsync(Guid legId, CabinRequest request, bool booked,
        CancellationToken ct = default);

    /// <summary>Books every cabin request that can be booked.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> BookAllRequestsAsync(CancellationToken ct = default);

    /// <summary>Sets the FBO a leg arrives at; <paramref name="fboId"/> may be null.</summary>
    [Online(OnlineRun.Server, null)]
    Task<IReadOnlyList<string>> SetArrivalFboAsync(Guid legId, string? fboId, CancellationToken ct = default);
}
