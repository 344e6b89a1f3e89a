using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Maintenance;

namespace BelveRo.Data;

/// <summary>
/// The screens' service for the fleet: what buying a tail would cost at a place, what the player
/// owns, and how a listing turns into a purchase.
/// </summary>
public interface IFleetService
{
    /// <summary>
    /// The quote for buying a tail at a place, or null with the reason none can be made.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<(PurchaseQuote? Quote, string? Problem)> QuoteAsync(
        Guid? listingId, string? newTypeName, string toIcao, CancellationToken ct = default,
        bool collectYourself = false, int leaseToBuyYears = 0);

    /// <summary>
    /// Everything that would stop <see cref="BuyAsync"/> taking these terms. Empty when the terms
    /// would go through as asked. Read only.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<string>> BuyBlockersAsync(
        Guid? listingId, string? newTypeName, string toIcao, PaymentMethod method, int leaseYears = 0, CancellationToken ct = default, bool collectYourself = false);

    /// <summary>
    /// Buy the tail at a place, as asked. Returns the messages for the screen.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BuyAsync(
        Guid? listingId, string? newTypeName, string toIcao, PaymentMethod method, int leaseYears = 0,
        CancellationToken ct = default,
        bool collectYourself = false);

    /// <summary>
    /// Quote the ferry that carries an owned tail to the named airport. Read only.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<(FerryQuote? Quote, string? Problem)> QuoteFerryAsync(
        Guid aircraftId, string toIcao, CancellationToken ct = default);

    /// <summary>
    /// Move an owned tail to the named airport on an empty positioning leg, with the given riders
    /// and, where asked, the player aboard. Returns the messages for the screen.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> FerryAsync(
        Guid aircraftId, string toIcao, CancellationToken ct = default,
        IReadOnlyList<Guid>? riders = null, bool playerRides = false);

    /// <summary>
    /// The rental standing on an owned tail.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<AircraftRental?> RentalOfAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// The rental offers available.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<RentalOffer>> RentalOffersAsync(CancellationToken ct = default);

    /// <summary>
    /// Rent an operator's aircraft.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> RentAsync(Guid operatorAircraftId, CancellationToken ct = default);

    /// <summary>
    /// Offer an owned tail for rent at an hourly rate.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> OfferForRentAsync(Guid aircraftId, decimal hourlyRate, CancellationToken ct = default);

    /// <summary>
    /// Withdraw a rental offer.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> WithdrawOfferAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Take back a tail that is out on rent.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> TakeBackAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Sell the tail.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> SellAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Hand a leased tail back.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> ReturnLeaseAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Buy out the tail's lease or loan.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BuyOutAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// Everything the player owns.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<FleetAircraft>> FleetAsync(CancellationToken ct = default);

    /// <summary>
    /// Utilisation per tail over the last <paramref name="days"/> days.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<FleetDays>> DaysAsync(int days = 30, CancellationToken ct = default);

    /// <summary>
    /// Designate the primary airframe.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<string?> SetActiveAsync(Guid aircraftId, CancellationToken ct = default);

    /// <summary>
    /// The aircraft offered for purchase.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<AircraftListing>> ListingsAsync(CancellationToken ct = default);

    /// <summary>
    /// The aircraft types that can be ordered new.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<AircraftType>> NewTypesAsync(CancellationToken ct = default);
}
