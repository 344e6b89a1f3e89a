/*
 * Declares the hangar and FBO contract: hangar offers and rentals, per-airport hangar quotes,
 * single hangar nights and the overnight setting, FBO contracts, and owning FBOs through buying,
 * opening, pricing, setting offerings and selling. Queries are marked ReadOnly. Most actions
 * return message lists, while EndHangarAsync, SetHangarOvernightAsync and SetPriceAdjustAsync
 * return nothing. HangarQuotesAsync takes the same aircraft and airport as RentHangarAtAsync,
 * which adds the chosen FBO id. ProblemAsync takes both the fboId that BuyAsync uses and the
 * optional name that OpenAsync uses.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Finance;

namespace BelveRo.Data;

/// <summary>
/// The screens' service for hangar space and FBOs: what a tail is parked in, what another FBO
/// would cost, and moving it.
/// </summary>
public interface IFacilityService
{
    /// <summary>
    /// Lists hangar offers without taking an airport or tail argument.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<HangarOffer>> HangarsAsync(CancellationToken ct = default);

    /// <summary>
    /// Needs only the tail, unlike RentHangarAtAsync, which also names the airport and the FBO.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> RentHangarAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Ends a rental by its rental id rather than the aircraft id, and returns no messages.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task EndHangarAsync(Guid rentalId, CancellationToken ct = default);

    /// <summary>
    /// Hangar quotes for the tail at the airport's FBOs.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<HangarQuote>> HangarQuotesAsync(
        Guid aircraftId, string icao, CancellationToken ct = default);

    /// <summary>
    /// Rent hangar space for the tail at the named FBO.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> RentHangarAtAsync(Guid aircraftId, string icao, string fboId, CancellationToken ct = default);

    /// <summary>
    /// Buy a hangar night where the tail is parked.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BookHangarNightAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Set the tail's overnight hangar setting.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task SetHangarOvernightAsync(Guid aircraftId, HangarOvernight setting, CancellationToken ct = default);

    /// <summary>
    /// Returns one FboContractsView for the account rather than a list.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<FboContractsView> ContractsAsync(CancellationToken ct = default);

    /// <summary>
    /// Signs by chain key string, and the result is the message list for the screen.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> SignContractAsync(string chainKey, CancellationToken ct = default);

    /// <summary>
    /// Takes no chain key or id, unlike SignContractAsync.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> EndContractAsync(CancellationToken ct = default);

    /// <summary>
    /// The FBOs at the airport.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<AirportFbos> AirportAsync(string icao, CancellationToken ct = default);

    /// <summary>
    /// The FBOs the player owns.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<OwnedFboView>> OwnedAsync(CancellationToken ct = default);

    /// <summary>
    /// Arrival statistics per owned FBO.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<FboArrivalStats>> ArrivalsAsync(CancellationToken ct = default);

    /// <summary>
    /// Buy the named FBO at the airport.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BuyAsync(string icao, string fboId, CancellationToken ct = default);

    /// <summary>
    /// Open an FBO at the airport under the given name.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> OpenAsync(string icao, string name, CancellationToken ct = default);

    /// <summary>
    /// What stands against buying or opening the FBO, or blank when nothing does.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<string> ProblemAsync(string icao, string fboId, string? newName, CancellationToken ct = default);

    /// <summary>
    /// Set the FBO's price adjustment.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task SetPriceAdjustAsync(Guid id, decimal adjust, CancellationToken ct = default);

    /// <summary>
    /// Set the level of an offering at the FBO.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> SetOfferingAsync(Guid id, string key, int level, CancellationToken ct = default);

    /// <summary>
    /// Sell the FBO.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> SellAsync(Guid id, CancellationToken ct = default);
}
