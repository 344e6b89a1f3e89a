/*
 * Withdraws the given clients' unflown charter trips by sorting each loaded trip into one case.
 * Firm plans are set aside and released together at the end. Untendered drafts and unstarted
 * quotes are removed. Open or retendered tenders lapse, with their bids soft-deleted.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class FirmLifeService
{
    /// <summary>
    /// Withdraws the clients' trips that have not yet flown (optionally only those in one
    /// roadshow). Open tenders are closed, and each bidder is told why. Drafts without a
    /// tender and quotes that have not started are deleted. Firm plans release their
    /// bookings. Returns the refusals per aircraft.
    /// </summary>
    public async Task<Dictionary<Guid, int>> WithdrawClientsAsync(SaveDbContext save,
        IReadOnlyList<Guid> people, Guid? roadshowId, Action<Guid, string> tell, string why,
        DateTime now, CancellationToken ct = default)
    {
        var refused = new Dictionary<Guid, int>();
        // An empty client list returns an empty result without querying.
        if (people.Count == 0) return refused;
        // Loads contract-free charters in four live statuses, with legs, and with the Company
        // query filter switched off. Expired trips are then dropped in memory against now.
        var trips = (await save.Trips.IgnoreQueryFilters(["Company"]).Include(t => t.Legs)
            .Where(t => t.ClientId != null && people.Contains(t.ClientId.Value) && !t.IsFerry
                && t.ContractId == null && t.FirstBlockOutUtc == null
                && (roadshowId == null || t.RoadshowId == roadshowId)
                && (t.Status == TripStatus.Booked || t.Status == TripStatus.Open
                    || t.Status == TripStatus.Tendered))
            .ToListAsync(ct)).Where(t => t.ExpiresUtc == null || t.ExpiresUtc > now).ToList();
        var firm = new List<Trip>();
        foreach (Trip t in trips)
        {
            // Checks run in order: a Planned trip with a company is firm, so it is only collected
            // here.
            if (t.Status == TripStatus.Booked && t.CompanyId != null)
            {
                firm.Add(t);
                continue;
            }
            // An Open trip with no company and no tender kind is a draft. It is deleted, so the
            // tender branch below never sees it.
            if (t.Status == TripStatus.Open && t.CompanyId == null && t.TenderKind == TenderKind.None)
            {
                save.Trips.Remove(t);
                continue;
            }
            if (t.Status is TripStatus.Open or TripStatus.Tendered && t.CompanyId == null)
            {
                var bids = await save.TenderBids.IgnoreQueryFilters(["Company"])
                    .Where(b => b.TripId == t.Id && b.DeletedUtc == null)
                    .ToListAsync(ct);
                // Each company is told once even if it bid several times. Bids without a company
                // are only soft-deleted.
                foreach (Guid bidder in bids.Where(b => b.CompanyId != null).Select(b => b.CompanyId!.Value).Distinct())
                    tell(bidder, why + ": the tender for " + Itinerary.Route(t, "→") + " is withdrawn.");
                foreach (TenderBid b in bids)
                {
                    b.DeletedUtc = now;
                    b.UpdatedUtc = now;
                }
                // Setting close and expiry to now shuts the tender at once.
                t.Status = TripStatus.Expired;
                t.BidClosesUtc = now;
                t.ExpiresUtc = now;
                continue;
            }
            // Only quotes whose first-leg time from LiveFlights.Times is still after now are
            // deleted. Other Offered trips stay.
            if (t.Status == TripStatus.Open && t.CompanyId == null && t.OperatorId != null
                && LiveFlights.Times(t, Itinerary.Of(t)[0], 0).Item1 > now)
            {
                // A quote not yet under way leaves the market's totals with the trip.
                _totals?.OnSaved(save, batch => batch.Lapsed(t, now));
                save.Trips.Remove(t);
            }
        }
        // All firm plans go to one call, which is handed refused to fill per aircraft.
        await ReleaseBookingsAsync(save, firm, why, now, refused, ct);
        return refused;
    }
}
