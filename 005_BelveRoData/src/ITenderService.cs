namespace BelveRo.Data;

/// <summary>Passenger tenders - seats wanted on a departure (Milestone X-a, v7.13; VII-b's cargo arm gone in VII-c-3b). A competing sim
/// only tenders when the fleet's best fit meets the board's standard (<see cref="TenderBoard"/> is the admitting truth) - so
/// lessons become competitive swaps without manual stacking of bookings - and winning puts the charter ON the fleet's metal.
/// VII-d: A SUCCESSFUL TENDER'S TRIP IS REAL PLANNING - fares at advertised rates capped at the passengers' world wallet
/// (cap = 0 is the one exception, kept for the agent's backfill path), and an accepting company sees it in ITS OWN report for
/// as good as the sim: when the company's day comes, the Operator finds the aircraft already booked
/// (then title 'FILED'; titled 'BID
/// FILED' while it waits, where the desktop's own convention reads off this service's JSON - compare parity). Server-only.</summary>
public interface ITenderService
{
    /// <summary>The open passenger tenders the sim is holding for your company: each one with the aircraft its fleet would fly it, what it would pay, and
    /// whether the company booked has it on their own metal - the company's own word the bid is on (<c>OfferFeed</c>). A sim's admit-or-nothing board
    /// (<see cref="TenderBoard"/>) means a taken tender has someone's name on it, so none shows twice over.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<TenderView>> ListAsync(CancellationToken ct = default);

    /// <summary>Put the company's name to a passenger tender with a named aircraft: a bid asks the sim's word on admitting, a confirming bid books it - the sim's own
    /// metal auction, the one below means (<c>TryBook</c> - v7.44) - which the other companies load against (VII-d); the answer in words. The sim's call and its
    /// figure, never a competition (v7.18). Server-only, not ReadOnly: it changes the timetable, and off one after the sim declined it does not retry.</summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> BidAsync(Guid tripId, Guid aircraftId, decimal price,
        CancellationToken ct = default);

    /// <summary>Take the entry back (server-only) - one desktop, one request to the server's SetBid 'WITHDRAW' seam,
    /// with nothing small-business behind it. A booked trip stays booked; withdrawing one with nobody's name on it takes the
    /// sim's board back and says, once, that nobody came.</summary>
    [Online(OnlineRun.Server)]
    Task WithdrawBidAsync(Guid tripId, CancellationToken ct = default);
}
