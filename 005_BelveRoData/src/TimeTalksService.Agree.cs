/*
 * Checks whether a player may agree new departure times with a job's client, and commits the
 * agreement. AgreeAsync refuses while time talks are switched off. Otherwise it wraps the proposal
 * in a BoardDeal, hands that to _trips.AcceptAgreedAsync, then reads the deal's Talk and Quote to log
 * and return the outcome. Static helpers decide whether a trip may be moved, whether each leg's
 * scope is allowed, how asked times become UTC, and which earlier agreements still count.
 * RebookCredit prices each stop's answers against credit already given there and caps the total at
 * the headroom left under the trip's credit ceiling.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

/// <summary>
/// Lets a player agree a time with a job's client. <see cref="AgreeAsync"/> commits through
/// <see cref="TripService.AcceptAgreedAsync"/>.
/// </summary>
public sealed partial class TimeTalksService : ITimeTalksService
{
    /// <summary>
    /// The span the planner shows: the trip's legs padded either side, never starting more
    /// than an hour in the past.
    /// </summary>
    private (DateTime From, DateTime To) Span(Trip trip, DateTime now)
    {
        // Min and Max below throw on an empty sequence, so this relies on the trip yielding at
        // least one leg.
        var legs = LanePlan.LegsOf(trip, now, _economy.Penalties, _charters.Itineraries.MaxWaitHours);
        var pad = TimeSpan.FromHours(_options.PlannerSpanHours);
        var from = legs.Min(p => p.Item1.StartUtc) - pad;
        var to = legs.Max(p => p.Item1.EndUtc) + pad;
        // The start is clamped to an hour ago. With now at 12:00, a first leg at 12:30 and a
        // 3-hour pad, the start of 09:30 becomes 11:00.
        return (from < now.AddHours(-1) ? now.AddHours(-1) : from, to);
    }

    // --------------------------------------------------------------- agreeing

    public async Task<TimeAgreed> AgreeAsync(Guid jobId, TimeProposal proposal, bool book,
        CancellationToken ct = default)
    {
        // Nothing commits while time talks are switched off.
        if (!_options.Enabled)
        {
            // The result carries no trip, only the message, so the caller sees a refusal and
            // nothing is saved.
            return new TimeAgreed(new AcceptResult(null,
                ["Agreeing a time with a client is paused in this world: take or book the job as it is."]), null);
        }

        var deal = new BoardDeal(this, proposal);
        // The deal goes in before the call and is read afterwards, so Talk and Quote reflect
        // whatever the accept step recorded on it.
        var result = await _trips.AcceptAgreedAsync(jobId, deal, book, ct);

        // The log is written only when a trip came back and the talk actually moved a leg. A
        // commit with no moves is silent.
        if (result.Trip is { } trip && deal.Talk?.Moves is true)
        {
            // A missing quote logs as 0 credit rather than failing.
            _logger.LogInformation("Agreed a time with {Client} for {Route}: {Credit:0.#}% credit ({Usd:N0} USD){Favour}",
                trip.ClientName, Itinerary.Route(trip, "->"), deal.Quote?.CreditPercent ?? 0,
                deal.Quote?.CreditUsd ?? 0, proposal.AsFavour ? ", as a favour" : "");
        }

        return new TimeAgreed(result, deal.Quote);
    }

    /// <summary>
    /// The agreed rows that count against a later time: those that aren't the client's own,
    /// made after the client last took a free or change-fee move.
    /// </summary>
    internal static IReadOnlyList<TimeAgreement> Since(IReadOnlyList<TimeAgreement> rows)
    {
        // The cast to DateTime? makes Max return null when no client row qualifies, instead of
        // throwing.
        var rebooked = rows.Where(a => a is { Kind: "client", Concession: "free" or "change-fee" })
            .Max(a => (DateTime?)a.UpdatedUtc);
        // Only rows created strictly after the client's latest free or change-fee rebooking count.
        // A row stamped at that exact instant is dropped.
        return rows.Where(a => a.Kind != "client" && a.IsAgreed &&
            (rebooked is null || a.CreatedUtc > rebooked)).ToList();
    }

    /// <summary>
    /// The trip's leg times with the earlier agreed moves replayed on it, latest first. Null
    /// where there are none or the trip is gone.
    /// </summary>
    private async Task<IReadOnlyList<LegTimesRow>?> FirstBookedRowsAsync(SaveDbContext db, Guid tripId,
        IReadOnlyList<TimeAgreement> earlier, DateTime now, CancellationToken ct)
    {
        // With no earlier agreements the database is never queried, and null is returned.
        Trip? trip = earlier.Count == 0 ? null : await db.Trips.AsNoTracking().Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is null)
        {
            return null;
        }
        // Moves are replayed newest first, and in stop order within the same instant.
        foreach (var talk in earlier.OrderByDescending(a => a.CreatedUtc).ThenBy(a => a.Stop))
        {
            // A stop outside the trip's itinerary is skipped. A leg already at the agreed start is
            // left untouched.
            if (talk.Stop >= 1 && talk.Stop <= Itinerary.Of(trip).Count &&
                TripRules.LegStartUtc(trip, talk.Stop) != talk.FromUtc)
            {
                // Stop 1 drags the legs after it. Any other stop moves only itself.
                TripRules.MoveSlot(trip, talk.Stop, talk.FromUtc, _economy.Penalties,
                    talk.Stop == 1 ? MoveScope.FromHere : MoveScope.ThisLeg);
            }
        }
        return LegSchedule.Rows(trip, now, _economy.Penalties, _charters.Itineraries.MaxWaitHours);
    }

    /// <summary>The last word of a name, or the name itself where it has none.</summary>
    private static string Surname(string name) => name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? name;

    /// <summary>
    /// Returns null when the trip may be talked over, otherwise the reason shown to the player. The
    /// checks run in order, so the first failing one wins.
    /// </summary>
    internal static string? Problem(Trip trip, Guid companyId, DateTime nowUtc)
    {
        if (trip.SubcharterId is not null)
        {
            return "An operator flies it for you: call it off on the Booked tab first.";
        }
        if (trip.IsFreelance)
        {
            return "A freelance job's times are the operator's to set.";
        }
        if (trip.IsFerry || (trip.ClientName.Length == 0 && trip.ClientId is null))
        {
            return "There's no client to ask.";
        }

        // A booking of yours.
        if (trip.Status == TripStatus.Booked && trip.CompanyId == companyId)
        {
            // A pending booking owned by this company passes before the status check below would
            // reject it.
            return null;
        }
        if (trip.Status != TripStatus.Open)
        {
            return "Only a job on the board, or a booking of yours, can be moved.";
        }
        // The board, or a job offered to you directly: it has to still be on the board.
        var onBoard = (trip.ExpiresUtc is not { } expires || expires > nowUtc) &&
            (!trip.DirectToPlayer || trip.OfferedToCompanyId is null || trip.OfferedToCompanyId == companyId);
        // A job with no expiry counts as unexpired, and one expiring exactly now is off the board.
        // A direct offer must be offered to nobody in particular or to this company.
        return onBoard ? null : "This job is no longer on the board.";
    }

    /// <summary>
    /// Why a proposal's scopes don't hold: the first leg moves with the legs after it
    /// (<see cref="MoveScope.FromHere"/>), a later leg moves alone (<see cref="MoveScope.ThisLeg"/>).
    /// </summary>
    internal static string? ScopeProblem(TimeProposal proposal) =>
        proposal.Legs.Any(l => l.Stop == 1 ? l.Alone : !l.Alone)
            ? "Only the first leg moves with the legs after it; a later leg moves alone."
            : null;

    /// <summary>
    /// Utc times are kept and Local ones converted. Unspecified ones are relabelled as UTC without
    /// shifting the clock value.
    /// </summary>
    internal static IReadOnlyList<TalkAsk> Asks(TimeProposal proposal) =>
        proposal.Legs.Select(l => new TalkAsk(l.Stop,
            l.StartUtc.Kind switch
            {
                DateTimeKind.Utc => l.StartUtc,
                DateTimeKind.Local => l.StartUtc.ToUniversalTime(),
                _ => DateTime.SpecifyKind(l.StartUtc, DateTimeKind.Utc),
            },
            l.Alone ? MoveScope.ThisLeg : MoveScope.FromHere)).ToList();

    /// <summary>
    /// An earliest allowed start applies only when booking, as now plus the minimum lead hours.
    /// Otherwise there is none.
    /// </summary>
    internal TalkBounds Bounds(DateTime nowUtc, bool book) =>
        new(book ? nowUtc.AddHours(_charters.Bookings.MinLeadHours) : null,
                _charters.Itineraries.MaxSpanHours);

    /// <summary>
    /// The credit a rebooking's answers amount to. Each stop is charged only what its answer
    /// puts past what has already been given there, never less than zero, and where the total
    /// runs past the headroom left under the trip's credit ceiling it is scaled down to fit.
    /// </summary>
    internal RebookTerms RebookCredit(Trip trip, TalkQuote talk, IReadOnlyList<TimeAgreement> since)
    {
        var feeBase = TripRules.FeeBase(trip);
        // Credit already given per stop, summed over the rows that still count.
        var given = since.GroupBy(a => a.Stop).ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));
        // Only yes answers that go beyond the leeway cost anything. Each stop is priced from its
        // first such answer, less what that stop already received, floored at zero.
        var wanted = talk.Answers
            .Where(a => a.Yes && a.BeyondLeeway != TimeSpan.Zero)
            .GroupBy(a => a.Stop)
            .ToDictionary(g => g.Key, g => Math.Max(0m,
                TimeTalks.CreditUsd(feeBase, g.First().WholeCreditPercent) - given.GetValueOrDefault(g.Key)));
        var all = wanted.Values.Sum();

        var headroom = Math.Max(0m, TimeTalks.CreditUsd(feeBase, _options.MaxCreditPercent)
            - trip.TimeCreditAmount);

        // Example: wanted {1: 300, 3: 100} and headroom 200. Stop 1 gets round(200·300/400) = 150,
        // and the last stop, 3, takes the remaining 50. The shares therefore always sum exactly to
        // the headroom.
        if (all > headroom)
        {
            var keys = wanted.Keys.Order().ToList();
            var scaled = new Dictionary<int, decimal>();
            var left = headroom;
            for (var i = 0; i < keys.Count; i++)
            {
                // Math.Round here uses banker's rounding. Because all exceeds headroom, all is
                // positive and the division is safe.
                var share = i == keys.Count - 1 ? left : Math.Round(headroom * wanted[keys[i]] / all, 0);
                scaled[keys[i]] = share;
                left -= share;
            }
            wanted = scaled;
            all = headroom;
        }

        // This is a percent of the trip price to two places, so 150 on a 3000 price gives 5. It is
        // 0 when the price isn't positive.
        var percent = trip.Price > 0 ? Math.Round((double)(all / trip.Price) * 100, 2) : 0;
        return new RebookTerms(percent, all, wanted);
    }

    /// <summary>
    /// A refusal quote that carries the reason in both text fields, an empty list and zero figures.
    /// </summary>
    private static TimeQuote Refusal(Guid tripId, string why) =>
        new(tripId, false, why, [], 0, 0, 0, null, "Fixed", why, false);

    /// <summary>
    /// Returns the later of the two, or b when a is null. The result is never null.
    /// </summary>
    private static DateTime? Later(DateTime? a, DateTime b) => a is { } x && x > b ? x : b;

    /// <summary>
    /// Returns the earlier of the two, or b when a is null. The result is never null.
    /// </summary>
    private static DateTime? Earlier(DateTime? a, DateTime b) => a is { } x && x < b ? x : b;

    /// <summary>
    /// What a rebooking's answers amount to, and how many dollars of that each stop was worth.
    /// </summary>
    internal sealed record RebookTerms(double Percent, decimal Usd, IReadOnlyDictionary<int, decimal> ByStop);

    private sealed partial class BoardDeal : TimeDeal
    {
        private TimeTalksService service;
        private TimeProposal proposal;
        private readonly Dictionary<int, (DateTime, DateTime)> _moved;

        public BoardDeal(TimeTalksService service, TimeProposal proposal)
        {
            this.service = service;
            this.proposal = proposal;
            _moved = new Dictionary<int, (DateTime, DateTime)>();
        }

        /// <summary>
        /// Talk and Quote can be set only inside the deal. AgreeAsync reads them once the accept
        /// call returns.
        /// </summary>
        public TalkQuote? Talk { get; private set; }

        public TimeQuote? Quote { get; private set; }

        /// <summary>
        /// The aircraft comes straight from the player's proposal.
        /// </summary>
        public override Guid? AircraftId => proposal.AircraftId;
    }
}
