/*
 * Computes a flight contract's figures and verdicts from its options. It keeps no state of its own
 * beyond what it writes onto the objects passed in. The offer and tender methods derive a
 * per-flight expectation from the offer price, and both the bid checks and the award scoring start
 * from it. Each scheduled occurrence becomes a booked Trip priced at its own share, and hold
 * windows built from departure, window and block time are compared to find aircraft clashes.
 * Settled trips map back to occurrence statuses and Tally recounts them onto the contract; the
 * renewal and early-end checks read those counts, so they reflect the latest settlements only
 * after Tally has run.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Contracts;

/// <summary>
/// The arithmetic of a contract: its offer, its tender, booking its flights and settling
/// them. <c>ContractOptions</c> holds its percentages.
///
/// Deterministic. The same contract always gives the same figures, and a client's opening
/// fare is a percentage below the market rate.
/// </summary>
public static class ContractRules
{
    // -------------------------------------------------------- offering

    /// <summary>The client's offer: the market price less the contract's discount.</summary>
    public static decimal OfferPrice(decimal market, ContractOptions o) =>
        Money(market * (100 - (decimal)o.DiscountPercent) / 100);

    /// <summary>Projects don't come home for the next one.</summary>
    public static bool ComesBack(Contract c) => c.Kind != ContractKind.Project;

    /// <summary>The offer spread evenly over the contract's flights.</summary>
    public static decimal ExpectedPerOccurrence(Contract c) =>
        c.Occurrences <= 0 ? 0 : Money(c.OfferPrice / c.Occurrences);

    /// <summary>What the client pays relative to the market at the company's end. Above 1, the deal pays well.</summary>
    public static decimal Rate(Contract c) =>
        c.MarketPrice > 0 ? (c.Price > 0 ? c.Price : c.OfferPrice) / c.MarketPrice : 1;

    // --------------------------------------------------------- a flight's legs

    /// <summary>
    /// Splits a total across flights in proportion to their market rates, equally when the
    /// rates add to nothing. The shares are whole dollars and they add to the whole.
    /// </summary>
    public static IReadOnlyList<decimal> Shares(IReadOnlyList<decimal> markets, decimal total)
    {
        // A sum of zero or below falls to the equal split, and an empty list gives an empty result
        // with no remainder step.
        var sum = markets.Sum();
        // Each share is rounded to whole units on its own, so the rounded shares can miss the
        // total: with markets 1, 1 and 1 and a total of 100, each comes to 33, summing to 99.
        var shares = markets.Select(m => sum > 0 ? Money(total * m / sum) : Money(total / Math.Max(1, markets.Count))).ToList();

        // whatever the rounding left over goes on the last flight
        if (shares.Count > 0) shares[^1] += total - shares.Sum();

        // After the remainder step that example ends as 33, 33 and 34. With markets 100 and 200
        // and a total of 1000, the shares are 333 and 667 and nothing is left over.
        return shares;
    }

    /// <summary>A market price at the contract's agreed rate.</summary>
    public static decimal AtAgreedRate(decimal market, Contract c) => Money(market * Rate(c));

    // -------------------------------------------------------------- inquiries

    /// <summary>The contract in a line: what it flies and for how long.</summary>
    public static string Tag(Contract c) => c.Kind switch
    {
        ContractKind.Season => $"Every away game, {WeeksText(c.Weeks)}",
        ContractKind.Project => $"A project: {c.Occurrences} flight{(c.Occurrences == 1 ? "" : "s")} over {WeeksText(c.Weeks)}, never tendered",
        _ => $"{ContractSchedule.Days(ContractSchedule.SlotsFromJson(c.PatternJson).Select(s => s.Day))}, {WeeksText(c.Weeks)}",
    };

    /// <summary>
    /// Every enum value other than Season or Project reads as Shuttle.
    /// </summary>
    public static string KindName(ContractKind kind) => kind switch
    {
        ContractKind.Season => "Season",
        ContractKind.Project => "Project",
        _ => "Shuttle",
    };

    /// <summary>The plan, written the way a pattern reads on screen: a day, a city, an hour.</summary>
    public static IReadOnlyList<string> PatternLines(Contract c) =>
        ContractSchedule.SlotsFromJson(c.PatternJson)
            .GroupBy(s => (s.FromIcao, s.ToIcao, s.LocalMinutes))
            .Select(g => $"{g.Key.FromIcao} → {g.Key.ToIcao}, {ContractSchedule.Days(g.Select(s => s.Day))} {ContractSchedule.Clock(g.Key.LocalMinutes)}")
            .ToList();

    /// <summary>One week, or some.</summary>
    public static string WeeksText(int weeks) => weeks == 1 ? "1 week" : $"{weeks} weeks";

    // --------------------------------------------------------------- tenders

    /// <summary>
    /// Why a bid won't be considered, in words for the bidder: bidding has closed, no price
    /// was given, or the price is above the client's ceiling or below its floor.
    /// </summary>
    public static IReadOnlyList<string> BidBlockers(Contract c, decimal pricePerOccurrence,
        DateTime nowUtc, TenderOptions o)
    {
        // Every blocker found is listed, so a closed tender with a bad price yields two messages;
        // an empty list means the bid can stand.
        var blockers = new List<string>();
        // A missing close time counts as closed, and the very instant of closing is already too
        // late.
        if (c.Status != ContractStatus.Tendered || c.BidClosesUtc is null || c.BidClosesUtc <= nowUtc) blockers.Add("Bidding has closed.");

        // With no occurrences the expectation is 0, so the ceiling is 0 and any positive price is
        // above it.
        var expected = ExpectedPerOccurrence(c);
        // The ceiling stays unrounded for the comparison, and only the message rounds it. Example:
        // an expectation of 500 at 120 percent gives 600, so 600 passes and 601 is blocked.
        var ceiling = expected * o.MaxBidOverMarketPercent / 100;
        // The floor comes from the tender rules, while the message below quotes
        // MinBidPercentOfMarket beside the floor figure.
        var floor = Tenders.MinBid(expected, o);

        // The three price checks are exclusive and run in this order, so at most one of their
        // messages appears.
        if (pricePerOccurrence <= 0) blockers.Add("Enter a price for each flight.");
        else if (pricePerOccurrence > ceiling)
            blockers.Add($"The client won't consider more than {o.MaxBidOverMarketPercent:0}% of its price ({Usd.Text(Money(ceiling))} a flight).");
        else if (pricePerOccurrence < floor)
            blockers.Add($"The client won't consider less than {o.MinBidPercentOfMarket:0}% of its price ({Usd.Text(floor)} a flight).");

        return blockers;
    }

    /// <summary>
    /// <para>
    /// Who gets the contract. Every bid is scored on its price, the aircraft class, the
    /// operator's reputation, the client's group and, for the player, its loyalty. The
    /// player's bids below the client's floor are dropped; the best score wins, the
    /// cheaper on a tie.
    /// </para>
    /// <para>Deterministic: the same bids decide the same award.</para>
    /// </summary>
    public static ContractBid? Award(Contract c, IReadOnlyList<ContractBid> bids,
        Func<ContractBid, double> loyaltyTo, TenderOptions o)
    {
        // This is the same per-flight expectation BidBlockers uses, so the floor applied here
        // matches the one the bidder was warned about.
        var expected = ExpectedPerOccurrence(c);

        // Writes Score onto every bid, including those dropped below, and asks for loyalty only on
        // the player's bids. Rounding to four places lets near-equal doubles tie, so the cheaper
        // bid decides them.
        foreach (var bid in bids)
            bid.Score = Math.Round(Tenders.Score(bid.Price, bid.AircraftClass, bid.Reputation,
                expected, c.MinClass, c.ClientGroup,
                bid.IsPlayer ? loyaltyTo(bid) : 0, o), 4);

        var floor = Tenders.MinBid(expected, o);
        // Only the player's bids face the floor; other bidders are ranked whatever their price.
        // When score and price both tie, OrderBy's stable sort keeps the earlier bid in the list
        // first. No bids, or none left after the filter, gives null.
        var winner = bids.Where(b => !b.IsPlayer || b.Price >= floor)
            .OrderByDescending(b => b.Score).ThenBy(b => b.Price).FirstOrDefault();
        // Only the winner is marked; Won on the other bids is left as it was.
        if (winner != null) winner.Won = true;
        return winner;
    }

    // ------------------------------------------------------ booking a leg

    /// <summary>
    /// The contract as a booked charter trip, built from its longest leg, so the charter
    /// eligibility rules can judge an aircraft for it.
    /// </summary>
    public static Trip StandIn(Contract c, IReadOnlyList<ContractOccurrence> legs)
    {
        // With no legs, the contract's own endpoints and a distance of 0 stand in.
        var longest = legs.OrderByDescending(l => l.DistanceNm).FirstOrDefault();
        // Pax is the top of the band, so the aircraft is judged at the fullest load the contract
        // allows.
        return new Trip
        {
            OriginIcao = longest?.FromIcao ?? c.OriginIcao,
            DestinationIcao = longest?.ToIcao ?? c.DestinationIcao,
            Pax = c.PaxMax,
            MinClass = c.MinClass,
            DistanceNm = longest?.DistanceNm ?? 0,
            ClientGroup = c.ClientGroup,
            Type = c.TripType,
            SoftRequirements = c.SoftRequirements,
            Status = TripStatus.Booked,
            ContractId = c.Id,
        };
    }

    /// <summary>
    /// Why an aircraft type won't do the contract, by the charter eligibility rules applied
    /// to its stand-in trip.
    /// </summary>
    public static IReadOnlyList<string> AircraftBlockers(Contract c, IReadOnlyList<ContractOccurrence> legs,
        AircraftType type, CharterOptions charters, TailCabin? tail = null) =>
        CharterEligibility.Evaluate(StandIn(c, legs), type, charters, 0, tail).Blockers;

    /// <summary>A charter fits a booked seat when it's at least as large as the aircraft the contract named.</summary>
    public static bool CanReplace(AircraftClass named, AircraftClass other) => other >= named;

    /// <summary>
    /// What an occurrence keeps an aircraft for, from the moment it goes out: the departure
    /// window and the block time, at least half an hour of it.
    /// </summary>
    public static (DateTime From, DateTime To) Holds(ContractOccurrence o, CharterOptions charters) =>
        (o.DepartsUtc, o.DepartsUtc.AddHours(charters.DepartureWindowHours + Math.Max(0.5, o.BlockHours)));

    /// <summary>
    /// Whether two holds share a stretch of time. Half open: one that begins the instant
    /// another ends isn't a clash.
    /// </summary>
    public static bool Overlap((DateTime From, DateTime To) a, (DateTime From, DateTime To) b) =>
        a.From < b.To && b.From < a.To;

    /// <summary>
    /// The first of <paramref name="these"/> that <paramref name="others"/> would crowd, with
    /// the flight it collides with, or <c>null</c>. Only occurrences still open or taken count.
    /// </summary>
    public static (ContractOccurrence Theirs, ContractOccurrence Yours)? FirstClash(
        IEnumerable<ContractOccurrence> these, IEnumerable<ContractOccurrence> others, CharterOptions charters)
    {
        // Only open and taken flights are compared, because settled ones no longer hold an
        // aircraft. The other side's holds are computed once here rather than for each candidate.
        var heldBy = others.Where(o => o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked)
            .Select(o => (With: o, Held: Holds(o, charters))).ToList();
        // Walking these in departure order makes the returned clash the earliest one.
        foreach (var theirs in these.Where(o => o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked).OrderBy(o => o.DepartsUtc))
        {
            // Example: a flight departing at 10:00 with a two-hour window and 0.3 block hours
            // holds from 10:00 to 12:30, since the block time is raised to half an hour.
            var held = Holds(theirs, charters);
            // When nothing overlaps, FirstOrDefault gives the default tuple, whose With is null.
            // Among several overlaps, the first in the other side's order is named.
            var yours = heldBy.FirstOrDefault(t => Overlap(held, t.Held)).With;
            if (yours is not null) return (theirs, yours);
        }
        return null;
    }

    /// <summary>An open flight is booked once it departs within <c>BookDaysAhead</c> days.</summary>
    public static bool DueToBook(ContractOccurrence o, DateTime nowUtc, ContractOptions options) =>
        o.Status == OccurrenceStatus.Scheduled && o.DepartsUtc <= nowUtc.AddDays(options.BookDaysAhead);

    /// <summary>
    /// The leg's charter trip: quoted as a charter from the class and the distance, without
    /// the long-range surcharge for kinds that come back, set to the leg's own price, and
    /// stamped with the contract's client.
    /// </summary>
    public static Trip Booking(Contract c, ContractOccurrence o, ClassProfile profile,
        CharterOptions charters, EconomyOptions economy, DateTime nowUtc, string? country = null,
        double destinationRunwayFt = 0)
    {
        // The quote is sized for the larger of the leg's passengers and the contract's maximum, so
        // it never prices below the full band.
        var quote = CharterPricing.Quote(c.MinClass, o.DistanceNm, profile, o.DepartsUtc, economy, country, Math.Max(o.Pax, c.PaxMax));
        // Only projects keep the long-range surcharge.
        if (ComesBack(c)) quote = CharterPricing.WithoutLongRange(quote);
        // A null from the crew step means no change, and the quote stands as it was.
        quote = CharterPricing.WithCrewOn(quote, c.MinClass, [o.DistanceNm], profile,
            charters.LongHaul.AugmentedCrew, economy) ?? quote;

        // The breakdown copied below comes from the charter quote, while MarketPrice is the leg's
        // own stored figure and not the quote's total.
        var trip = new Trip
        {
            Type = c.TripType,
            Status = TripStatus.Booked,
            CompanyId = c.CompanyId,
            ContractId = c.Id,
            ClientId = c.ClientId,
            ClientName = c.ClientName,
            ClientCompany = c.ClientCompany,
            ClientGroup = c.ClientGroup,
            OriginIcao = o.FromIcao,
            DestinationIcao = o.ToIcao,
            Pax = o.Pax,
            DepartureWindowStartUtc = o.DepartsUtc,
            DepartureWindowEndUtc = o.DepartsUtc.AddHours(charters.DepartureWindowHours),
            PostedUtc = nowUtc,
            RegionId = c.RegionId,
            MinClass = c.MinClass,
            DistanceNm = Math.Round(o.DistanceNm),

            EstimatedBlockHours = quote.EstimatedBlockHours,
            HourlyRate = quote.HourlyRate,
            BaseAmount = quote.BaseAmount,
            Fees = quote.Fees,
            PeakSurcharge = quote.PeakSurcharge,
            PeakName = quote.PeakName,
            LongRangeSurcharge = quote.LongRangeSurcharge,
            AugmentedCrewAmount = quote.AugmentedCrewAmount,
            Price = quote.Total,
            MarketPrice = o.MarketPrice,

            PayoutPercent = 100,
            UpgradeBonusPercentPerClass = 0,
            BookedAircraftId = c.AircraftId,
            SoftRequirements = c.SoftRequirements,
            EventId = o.EventId,
            EventName = o.EventName,
            DestinationRunwayFt = destinationRunwayFt,
            DatedBy = DateTie.Contract,
            EarliestDepartureUtc = charters.EarliestFor(o.DepartsUtc),
        };
        // This runs after the initializer, so whatever it changes on the trip wins over the quoted
        // Price set above.
        CharterPricing.PriceAt(trip, o.Price);
        // The expiry is derived from the finished trip, so it follows the departure window just
        // set.
        trip.ExpiresUtc = TripRules.NoShowLimitUtc(trip, economy.Penalties);
        return trip;
    }

    /// <summary>
    /// The passengers on one flight: the contract names a band, and the flight lands
    /// somewhere in it. Deterministic, so the same season always fills the same flights.
    /// </summary>
    public static int PaxFor(Contract c, int sequence)
    {
        // A band of one value, or one set the wrong way round, gives PaxMax, but never fewer than
        // one passenger.
        if (c.PaxMax <= c.PaxMin) return Math.Max(1, c.PaxMax);
        // The band is inclusive of both ends: 20 to 29 has ten values.
        var range = c.PaxMax - c.PaxMin + 1;
        // StableUnit stays below 1, so the draw never passes PaxMax; a unit of 0.55 over that band
        // adds 5, for 25 passengers. The key mixes the contract with the flight's sequence, so
        // each flight draws its own count.
        return c.PaxMin + (int)(StableUnit($"{c.ContractKey}:{sequence}") * range);
    }

    /// <summary>
    /// A flight missed outright: settled as a no-show, with the contract's missed-flight
    /// percentage of its price as the penalty.
    /// </summary>
    public static TripSettlement Missed(Trip trip, ContractOptions o) =>
        TripRules.Settle(trip, new TripSettlement(TripOutcome.NoShow, 0, Percent(trip.Price, o.MissedPenaltyPercent),
            $"Missed: the contract flight didn't leave in time. {o.MissedPenaltyPercent:0}% of its price, as the contract says; {o.EndAfterMissed} missed end the contract."));

    /// <summary>The flight's departure window opens at least <c>NoticeHours</c> from now.</summary>
    public static bool HasNotice(Trip trip, DateTime nowUtc, ContractOptions o) =>
        (trip.DepartureWindowStartUtc - nowUtc).TotalHours >= o.NoticeHours;

    /// <summary>
    /// Called off: the contract's notice penalty with enough notice, the missed-flight
    /// penalty without it. A trip that has already flown a leg with passengers on board is
    /// cancelled the ordinary way.
    /// </summary>
    public static TripSettlement Cancel(Trip trip, DateTime nowUtc, ContractOptions o, EconomyOptions economy)
    {
        // Once an occupied leg has flown, the contract's penalty percentages no longer apply and
        // the ordinary trip cancellation decides.
        if (trip.Legs.Any(l => l.IsOccupied && l.Status == LegStatus.Flown))
            return TripRules.Cancel(trip, nowUtc, economy);

        // The hours are clamped at zero only for the message, so a window already open reads as 0
        // h.
        var notice = Math.Max(0, (trip.DepartureWindowStartUtc - nowUtc).TotalHours);
        // HasNotice uses the unclamped hours. Example: with NoticeHours of 48, cancelling 30 hours
        // out charges the missed-flight percentage.
        return TripRules.Settle(trip, HasNotice(trip, nowUtc, o)
            ? new TripSettlement(TripOutcome.Cancelled, 0, Percent(trip.Price, o.NoticedCancelPenaltyPercent),
                $"Cancelled with {notice:0} h notice: {o.NoticedCancelPenaltyPercent:0}% of its price, as the contract says.")
            : new TripSettlement(TripOutcome.Cancelled, 0, Percent(trip.Price, o.MissedPenaltyPercent),
                $"Cancelled with {notice:0} h notice, under the contract's {o.NoticeHours:0}: it counts as missed, {o.MissedPenaltyPercent:0}% of its price."));
    }

    /// <summary>What that cancellation costs, before it's done.</summary>
    public static decimal CancelNowPercent(Trip trip, DateTime nowUtc, ContractOptions o) =>
        HasNotice(trip, nowUtc, o) ? o.NoticedCancelPenaltyPercent : o.MissedPenaltyPercent;

    /// <summary>Waived: cancelled with nothing charged, and not counted against the player.</summary>
    public static TripSettlement Waived(Trip trip, string why) =>
        TripRules.Settle(trip, new TripSettlement(TripOutcome.Cancelled, 0, 0,
            $"Waived: {why}. No charge, and it isn't counted against you."));

    /// <summary>Released: cancelled with nothing charged, the reason recorded as given.</summary>
    public static TripSettlement Release(Trip trip, string why) =>
        TripRules.Settle(trip, new TripSettlement(TripOutcome.Cancelled, 0, 0, why));

    /// <summary>A contract flight ended early: cancelled with the given penalty and reason.</summary>
    public static TripSettlement EndedEarly(Trip trip, decimal penalty, string why) =>
        TripRules.Settle(trip, new TripSettlement(TripOutcome.Cancelled, 0, penalty, why));

    /// <summary>What ending a leg costs: the notice penalty with enough notice, the missed-flight one without.</summary>
    public static decimal EndPenalty(ContractOccurrence o, DateTime nowUtc, ContractOptions options) =>
        Percent(o.Price, (o.DepartsUtc - nowUtc).TotalHours >= options.NoticeHours
            ? options.NoticedCancelPenaltyPercent
            : options.MissedPenaltyPercent);

    /// <summary>Whether the trip's weather delay runs to or past its no-show limit.</summary>
    public static bool WeatherHeld(Trip trip, PenaltyOptions penalties) =>
        trip.WeatherDelayUntilUtc is { } until && until >= TripRules.NoShowLimitUtc(trip, penalties);

    /// <summary>
    /// What a flight's settled trip comes to: delivered on time is flown; a late departure
    /// or a late arrival without reason, a late delivery, a diversion or an alternate is
    /// flown late; cancelled without a penalty is waived; everything else is missed.
    /// </summary>
    public static OccurrenceStatus ResultOf(Trip trip) => trip.Outcome switch
    {
        TripOutcome.Delivered when trip.DepartedLate || TripRules.LateWithoutReason(trip) => OccurrenceStatus.FlownLate,
        TripOutcome.Delivered => OccurrenceStatus.Flown,
        // flown, but not on time
        TripOutcome.DeliveredLate or TripOutcome.Diverted or TripOutcome.Alternate => OccurrenceStatus.FlownLate,
        TripOutcome.Cancelled when trip.PenaltyAmount == 0 => OccurrenceStatus.Waived,
        _ => OccurrenceStatus.Missed,
    };

    /// <summary>
    /// The contract's running counts, recomputed from its occurrences rather than nursed
    /// beside them. The flown count includes the late ones.
    /// </summary>
    public static void Tally(Contract c, IReadOnlyList<ContractOccurrence> occurrences)
    {
        // Every count is rebuilt from scratch, so calling this twice changes nothing, and open or
        // taken flights fall in none of the counts. Example: Flown, FlownLate, Missed and Open
        // give flown 2, late 1 and missed 1.
        c.FlownCount = occurrences.Count(o => o.Status is OccurrenceStatus.Flown or OccurrenceStatus.FlownLate);
        c.LateCount = occurrences.Count(o => o.Status == OccurrenceStatus.FlownLate);
        c.MissedCount = occurrences.Count(o => o.Status == OccurrenceStatus.Missed);
        c.CancelledCount = occurrences.Count(o => o.Status == OccurrenceStatus.Cancelled);
        c.WaivedCount = occurrences.Count(o => o.Status == OccurrenceStatus.Waived);
    }

    /// <summary>Too many missed flights ends the contract at once (<c>EndAfterMissed</c>, 0 disables this).</summary>
    public static bool EndsEarly(Contract c, ContractOptions o) =>
        o.EndAfterMissed > 0 && c.MissedCount >= o.EndAfterMissed;

    /// <summary>No flight is still open or taken.</summary>
    public static bool AllSettled(IReadOnlyList<ContractOccurrence> occurrences) =>
        occurrences.All(o => o.Status is not (OccurrenceStatus.Scheduled or OccurrenceStatus.Booked));

    /// <summary>The average of the passengers' comfort ratings, null until one has been rated.</summary>
    public static double? AverageComfort(Contract c) =>
        c.ComfortRated > 0 ? c.ComfortTotal / c.ComfortRated : null;

    /// <summary>Something flown, nothing missed, enough on time, and the comfort average within the limit.</summary>
    public static bool ClientHappy(Contract c, ContractOptions o) =>
        c.FlownCount > 0 && c.MissedCount == 0
        && 100.0 * (c.FlownCount - c.LateCount) / c.FlownCount >= o.RenewalOnTimePercent
        && (AverageComfort(c) is not { } comfort || comfort <= o.RenewalMaxComfort);

    /// <summary>Why the next season looks worse, in words for the pilot: the misses first, then what the passengers said.</summary>
    public static string? WhyNotRenewing(Contract c, ContractOptions o)
    {
        // Misses are reported before anything else, worded as "one missed" or as a number.
        if (c.MissedCount > 0) return c.MissedCount == 1 ? "one missed" : $"{c.MissedCount} missed";
        // With nothing flown there is no on-time share to judge, so no reason is given.
        if (c.FlownCount == 0) return null;
        // Example: 10 flown with 3 late is 70 percent on time; against a limit of 80, this returns
        // "3 of 10 flown late".
        if (100.0 * (c.FlownCount - c.LateCount) / c.FlownCount < o.RenewalOnTimePercent)
            return $"{c.LateCount} of {c.FlownCount} flown late";
        // A higher comfort average counts as the worse result here, the same direction ClientHappy
        // tests.
        if (AverageComfort(c) is { } comfort && comfort > o.RenewalMaxComfort)
            return $"the passengers' comfort averaged {comfort:0.0} of 5";
        return null;
    }

    /// <summary>
    /// An active contract without a renewal decision is due one once its last flight
    /// departs within <c>RenewalOfferDaysBefore</c> days.
    /// </summary>
    public static bool RenewalDue(Contract c, DateTime lastDepartsUtc, DateTime nowUtc, ContractOptions o) =>
        c.Status == ContractStatus.Active && c.RenewalDecidedUtc is null &&
        lastDepartsUtc <= nowUtc.AddDays(o.RenewalOfferDaysBefore);

    /// <summary>
    /// The extra percent a renewal asks for, between the two figures of
    /// <c>RenewalRaisePercent</c>; the same for a contract every time, 0 without the pair.
    /// </summary>
    public static double RenewalRaisePercent(Contract c, ContractOptions o)
    {
        // The pattern needs exactly two figures; a null setting or any other count means no raise.
        if (o.RenewalRaisePercent is not [var low, var high]) return 0;
        // Example: between 3 and 7 with a unit of 0.5, the raise is 5.0. The ":renew" suffix keeps
        // this draw apart from the passenger draws of the same contract.
        return Math.Round(low + StableUnit($"{c.ContractKey}:renew") * (high - low), 1);
    }

    /// <summary>
    /// Amounts round to whole units, with halves away from zero: 332.5 becomes 333 and -0.5 becomes
    /// -1.
    /// </summary>
    public static decimal Money(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Example: 15 percent of 2000 is 300, and the result is rounded like any other amount.
    /// </summary>
    private static decimal Percent(decimal amount, decimal percent) => Money(amount * percent / 100);

    /// <summary>Stable in [0,1), independent of CLR string-hash settings.</summary>
    public static double StableUnit(string s)
    {
        // The multiply wraps within 32 bits, and unchecked keeps it wrapping rather than throwing
        // in a checked build.
        unchecked
        {
            uint h = 2166136261;
            // Each character is mixed in by exclusive-or and then multiplied, so the same string
            // always gives the same hash, whatever the runtime's string-hash randomisation.
            foreach (var ch in s) h = (h ^ ch) * 16777619;
            // Dividing by the largest uint gives a value from 0 to 1 inclusive, and scaling by
            // 0.999999 keeps the top below 1.
            return h / 4294967295.0 * 0.999999;
        }
    }
}
