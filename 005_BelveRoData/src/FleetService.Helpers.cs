/*
 * Helpers for the fleet service that turn airframes into fleet-screen cards, classify rent-out
 * state, bill rentals and manage the used-aircraft market. Cards carry book value only for
 * airframes the company holds itself. Rental billing posts a negative entry against the renter and
 * a positive one to the owner. Each owner credit draws down one running cover amount, passed by
 * reference, so successive credits for the same rental share one balance. Listing helpers flag
 * stale unrented listings, work out each type's shortfall against a seeded target, and weight
 * candidate airports by region size for restocking.
 */
namespace BelveRo.Data;

using CoreFleet = BelveRo.Core.Fleet;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using Microsoft.EntityFrameworkCore;

public sealed partial class FleetService : IFleetService
{
    /// <summary>
    /// One airframe as a card on the fleet screen. What the company leases, manages or rents in
    /// is not its own and is never valued on its books.
    /// </summary>
    private FleetAircraft ToFleetAircraft(
        Aircraft a,
        Dictionary<Guid, decimal> fittedValue,
        List<Loan> loans,
        Aircraft? active,
        HashSet<Guid> onTrip,
        Dictionary<Guid, RentOutInfo> rentOut,
        Dictionary<Guid, (decimal Rate, DateTime Renewed)> caps)
    {
        // These three tenures carry a value of zero, so they add nothing to a valuation that sums
        // card values.
        var notOurs = a.Tenure is AircraftTenure.Leased or AircraftTenure.Managed or AircraftTenure.Rented;
        // An owned airframe adds the value of its fitted items, or nothing when it has no entry in
        // the map.
        var value = notOurs
            ? 0m
            : ValueOf(a) + fittedValue.GetValueOrDefault(a.Id);
        // Only the first loan found on the airframe is shown; without a cap entry, both rate and
        // renewal date stay null.
        return new FleetAircraft(
            a,
            value,
            loans.FirstOrDefault(l => l.AircraftId == a.Id),
            active?.Id == a.Id,
            onTrip.Contains(a.Id),
            rentOut.GetValueOrDefault(a.Id),
            caps.TryGetValue(a.Id, out var cap) ? cap.Rate : null,
            caps.TryGetValue(a.Id, out var cap2) ? cap2.Renewed : null);
    }

    /// <summary>Whether an idle airframe with an hourly rate may be offered for rent right now.</summary>
    private bool CanOfferForRent(Aircraft a, DateTime now, Dictionary<string, Airport> airports) =>
        a.RentOutHourlyRate != null
        && a.RentedOutTo == null
        && a.DeliveryDueUtc == null
        && a.InFlightSinceUtc == null
        && !(a.InMaintenanceUntilUtc > now)
        && airports.ContainsKey(a.LocationIcao)
        && CoreFleet.RentOutRules.CanOffer(a.Tenure, _options);

    /// <summary>
    /// True only when nothing shows any rent-out history: no renter, no rate, and no rental
    /// earnings.
    /// </summary>
    private static bool NeverRentedOut(Aircraft a) =>
        a.RentedOutTo == null && a.RentOutHourlyRate == null && a.RentalEarned == 0m;

    private static bool OfferedForRent(Aircraft a) =>
        a.RentOutHourlyRate != null && a.RentedOutTo == null;

    /// <summary>
    /// Rented to someone with no end time set.
    /// </summary>
    private static bool RentedOutOpenEnded(Aircraft a) =>
        a.RentedOutTo != null && a.RentedOutUntilUtc == null;

    /// <summary>
    /// Managed-in airframes never count as in rent-out, even when their rent fields are set.
    /// </summary>
    private static bool InRentOut(Aircraft a) =>
        a.Tenure != AircraftTenure.Managed && (a.RentOutHourlyRate != null || a.RentedOutTo != null);

    /// <summary>The renter pays for the rental.</summary>
    private static void ChargeRenter(SaveDbContext db, Company renter, DateTime when, decimal amount, string text) =>
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = renter.Id,
            OccurredUtc = when,
            Category = LedgerCategory.AircraftRental,
            Amount = -amount,
            Description = text,
        });

    /// <summary>
    /// The owner is credited, but never more than the renter's cover still holds; a refund
    /// (a negative amount) always goes through.
    /// </summary>
    private static decimal CreditOwner(SaveDbContext db, Guid ownerId, DateTime when, ref decimal cover, decimal amount, string text)
    {
        // Example: cover 300 and amount 500 credit 300 and leave cover at 0; negative cover counts
        // as 0; a refund of −50 credits −50 and raises cover by 50.
        var credited = amount < 0m ? amount : Math.Min(amount, Math.Max(0m, cover));
        cover -= credited;
        // A zero credit posts no entry; only a capped credit gets the note that the renter could
        // not cover all of it.
        if (credited != 0m)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = ownerId,
                OccurredUtc = when,
                Category = LedgerCategory.RentalIncome,
                Amount = credited,
                Description = credited < amount ? text + ", what the renter could cover" : text,
            });
        // The caller gets the sum actually posted, which may be less than asked.
        return credited;
    }

    /// <summary>A squawk the renter caused: raised during the rental, with a known cause.</summary>
    private static bool RaisedDuringRental(Squawk s, AircraftRental rental) =>
        s.RaisedUtc >= rental.StartedUtc && s.Cause is { } cause && cause != default;

    /// <summary>
    /// The price comes from the squawk rules, given the rate, the type's class and the configured
    /// squawk options.
    /// </summary>
    private decimal PriceSquawk(Squawk s, decimal rate, AircraftType kind) =>
        SquawkRules.Price(s, rate, kind.Class, _maintenance.Squawks);

    /// <summary>The ledger post made when the airframe itself was bought, financed or leased in.</summary>
    private static bool IsCreationPost(LedgerEntry e, Aircraft a) =>
        e.CompanyId == a.CompanyId
        && Math.Abs((e.OccurredUtc - a.CreatedUtc).TotalMinutes) <= 1d
        && e.Description.Contains(a.Registration, StringComparison.Ordinal);

    /// <summary>
    /// Takes the principal of the earliest-started loan in the group.
    /// </summary>
    private static decimal FirstPrincipal(IGrouping<Guid, Loan> loans) =>
        loans.OrderBy(l => l.StartedUtc).First().Principal;

    /// <summary>
    /// Pairs each aircraft with its operator so fleets can be flattened.
    /// </summary>
    private static IEnumerable<(Operator Operator, OperatorAircraft Aircraft)> OperatorFleet(Operator o) =>
        o.Fleet.Select(a => (o, a));

    /// <summary>A type is listed only when it has a price, from its jet card or its market costs.</summary>
    private bool HasMarketPrice(AircraftType t) =>
        t.JetCardPriceMillionsUsd != null
        || _economy.CostsFor(t.JetCardName) is { MarketValueUsd: > 0 };

    /// <summary>
    /// A missing delivery year leaves that side unbounded; a listing whose type name is unknown
    /// never counts as outside.
    /// </summary>
    private static bool OutsideDeliveryYears(AircraftListing l, Dictionary<string, AircraftType> byName) =>
        byName.TryGetValue(l.TypeName, out var type)
        && (l.YearBuilt < (type.FirstDeliveryYear ?? int.MinValue) || l.YearBuilt > (type.LastDeliveryYear ?? int.MaxValue));

    /// <summary>An unrented listing that has expired or was built outside its type's delivery years.</summary>
    private static bool IsStale(AircraftListing l, DateTime now, Dictionary<string, AircraftType> byName) =>
        l.RentedByCompanyId == null && (l.ExpiresUtc <= now || OutsideDeliveryYears(l, byName));

    /// <summary>How many listings a type still lacks against its seeded target (three when no range is set).</summary>
    private (AircraftType Type, int Shortfall) ListingShortfall(AircraftType t, Dictionary<string, int> live)
    {
        // With a two-value range, the target is seeded from the type name, so the same type always
        // gets the same target; otherwise three.
        var target = _options.ListingsPerType is [var min, var max]
            ? Seeded.Int($"listings:{t.JetCardName}", min, max)
            : 3;
        // Example: target 3 with 1 live listing gives 2; the value goes negative when a type has
        // more listings than its target.
        return (t, target - live.GetValueOrDefault(t.JetCardName));
    }

    /// <summary>
    /// Skips airports not in the map; the weight is keyed by region size name and defaults to 1.0.
    /// </summary>
    private IEnumerable<(string Icao, Region Region, double Weight)> ListingAirports(Region r, Dictionary<string, Airport> airports) =>
        r.Airports.Where(airports.ContainsKey)
            .Select(icao => (icao, r, _options.ListingRegionWeights.GetValueOrDefault(r.Size.ToString(), 1.0)));

    /// <summary>
    /// On the market while unsold and located at a known airport.
    /// </summary>
    private static bool IsOnMarket(AircraftListing l, Dictionary<string, Airport> airports) =>
        l.SoldToOperatorUtc == null && airports.ContainsKey(l.LocationIcao);
}
