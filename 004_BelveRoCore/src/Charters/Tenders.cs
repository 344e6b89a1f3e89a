/*
 * Builds round-trip charters for bidding, then checks, scores and awards the bids made on them.
 * RoundTrip prices each leg separately, requires a crew able to fly both, adds standby for the
 * days between, and stores the sum as both Price and MarketPrice. BidBlockers, MinBid, Score and
 * Award then all measure bids against that MarketPrice. NPC bidders take their price from
 * NpcBidPrice and their reputation from NpcReputation. A string hash mapped into [0,1) makes
 * team-tender picks and NPC reputations repeat for the same event or operator.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Cabin;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Charters;

/// <summary>
/// Round-trip charters put out to bid among operators: built from an event's or a group's airports,
/// checked, scored and awarded. MarketPrice is the clean-market ask that bids are judged against.
/// </summary>
public static class Tenders
{
    /// <summary>A round trip between two airports near enough to reach and return from; null if out of
    /// range, unflyable, or too soon to bid on.</summary>
    public static Trip? RoundTrip(
        TenderKind kind,
        DestinationAirport origin,
        DestinationAirport destination,
        DateTime arriveByUtc,
        DateTime returnUtc,
        AircraftClass minClass,
        int pax,
        ClassProfile profile,
        DateTime nowUtc,
        CharterOptions options,
        EconomyOptions economy,
        string? country = null,
        (double percent, string name)? premium = null) // the tier this lands on, or null for standard
    {
        // The distance must be at least MinTripDistanceNm, and the distance scaled by
        // RangeDistanceFactor must be within the profile's range.
        double distance = GeoMath.DistanceNm(origin.Latitude, origin.Longitude,
                                             destination.Latitude, destination.Longitude);
        if (distance < options.MinTripDistanceNm
            || distance * options.RangeDistanceFactor > profile.RangeNm) return null;

        // The departure is the arrival deadline minus the estimated block time, rounded down to
        // the quarter so the aircraft still arrives in time.
        var leaves = TimeRounding.Down(
            arriveByUtc.AddHours(-CharterPricing.EstimateBlockHours(distance, profile.CruiseKtas, economy.BlockTime)),
            TimeRounding.Quarter);

        var outbound = CharterPricing.WithoutLongRange(
            CharterPricing.Quote(minClass, distance, profile, leaves, economy, country, pax));
        // The event premium, when positive, is added to the outbound leg only.
        if (premium is var (pct, name) && pct > 0)
            outbound = CharterPricing.WithEventPremium(outbound, pct, name);
        var inbound = CharterPricing.WithoutLongRange(
            CharterPricing.Quote(minClass, distance, profile, TimeRounding.Up(returnUtc, TimeRounding.Quarter),
                                 economy, country, pax));

        // a leg no crew can fly is no trip at all, so the round trip isn't priced
        var composed = CharterPricing.WithCrewOn(outbound, minClass, [distance], profile,
                                                 options.LongHaul.AugmentedCrew, economy);
        // Both legs must come back non-null from WithCrewOn; if either leg is unflyable, no tender
        // is made at all.
        var back = CharterPricing.WithCrewOn(inbound, minClass, [distance], profile,
                                             options.LongHaul.AugmentedCrew, economy);
        if (composed == null || back == null) return null;
        outbound = composed;
        inbound = back;

        // the days waited between arrival and the return leg are billed as standby
        int waited = Itinerary.WaitedDays(leaves.AddHours(outbound.EstimatedBlockHours), TimeRounding.Up(returnUtc, TimeRounding.Quarter), options.Itineraries.MaxWaitHours);

        // Bidding closes CloseBeforeDepartureHours before leaving; if that moment is already past,
        // the tender is dropped.
        var bidding = leaves.AddHours(-options.Tenders.CloseBeforeDepartureHours);
        if (bidding <= nowUtc) return null; // too soon to bid on

        // Origin and destination are both the home airport; the far airport appears only in the
        // itinerary legs and DestinationRunwayFt.
        var tender = new Trip
        {
            Type = kind == TenderKind.TeamCharter ? TripType.Sports : TripType.Executive,
            Status = TripStatus.Tendered,
            TenderKind = kind,
            OriginIcao = origin.Icao,       // round trip: back where it left
            DestinationIcao = origin.Icao,
            Pax = pax,
            DepartureWindowStartUtc = leaves,
            DepartureWindowEndUtc = leaves.AddHours(options.DepartureWindowHours),
            ExpiresUtc = bidding,
            BidClosesUtc = bidding,
            DatedBy = DateTie.Tender,
            EarliestDepartureUtc = options.EarliestFor(leaves),
            PostedUtc = nowUtc,
            MinClass = minClass,
            DistanceNm = Math.Round(distance),
            EstimatedBlockHours = Math.Round(outbound.EstimatedBlockHours + inbound.EstimatedBlockHours, 1),
            HourlyRate = outbound.HourlyRate,
            BaseAmount = outbound.BaseAmount + inbound.BaseAmount,
            Fees = outbound.Fees + inbound.Fees,
            PeakSurcharge = outbound.PeakSurcharge + inbound.PeakSurcharge,
            PeakName = outbound.PeakName ?? inbound.PeakName,
            LongRangeSurcharge = outbound.LongRangeSurcharge + inbound.LongRangeSurcharge,
            StandbyDays = waited,
            StandbyAmount = CharterPricing.Standby(waited, outbound.HourlyRate, economy),
            AugmentedCrewAmount = outbound.AugmentedCrewAmount + inbound.AugmentedCrewAmount,
            DestinationRunwayFt = destination.LongestHardRunwayFt,
        };
        // MarketPrice is fixed here, so every later bid check and score compares against this sum
        // of both legs plus standby.
        tender.Price = tender.MarketPrice = outbound.Total + inbound.Total + tender.StandbyAmount;
        // Each leg's departure window is its rounded start plus DepartureWindowHours, matching the
        // trip-level window for the outbound leg.
        Itinerary.Set(tender,
        [
            new ItineraryLeg(origin.Icao, destination.Icao, leaves, tender.DepartureWindowEndUtc,
                             tender.DistanceNm, outbound.EstimatedBlockHours, outbound.Total),
            new ItineraryLeg(destination.Icao, origin.Icao, TimeRounding.Up(returnUtc, TimeRounding.Quarter),
                             TimeRounding.Up(returnUtc, TimeRounding.Quarter).AddHours(options.DepartureWindowHours),
                             tender.DistanceNm, inbound.EstimatedBlockHours, inbound.Total),
        ]);
        return tender;
    }

    /// <summary>Whether a round-trip event tender carries its team instead of an individual —
    /// the minority kind the options cap at a percentage, deterministically per event.</summary>
    public static bool IsTeamTender(RealEvent game, TenderOptions o)
        => o.TeamCharterPercent > 0 && StableUnit(game.Id + ":team") * 100 < o.TeamCharterPercent;

    /// <summary>How many group tenders come off an event, by importance (round half away from zero).</summary>
    public static int GroupTenderCount(RealEvent e, TenderOptions o)
        => (int)Math.Round(e.Importance * o.GroupTendersPerImportance, MidpointRounding.AwayFromZero);

    /// <summary>A non-player bidder's ask: the market price moved by a normal deviate of
    /// NpcPriceStdDevPercent clamped to ±NpcPriceSpreadPercent, rounded to whole dollars.</summary>
    public static decimal NpcBidPrice(decimal market, TenderOptions o, Random random)
    {
        // Uses the Box-Muller transform. Taking 1 minus NextDouble keeps the log argument in
        // (0,1], so the log is never taken of zero.
        var step = Math.Sqrt(-2 * Math.Log(1d - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        // With a standard deviation of 10 and a spread of 15, a step of 2 gives 20, which is
        // clamped to 15. A market of 100,000 then bids 115,000.
        var pct = Math.Clamp(step * o.NpcPriceStdDevPercent, -o.NpcPriceSpreadPercent, o.NpcPriceSpreadPercent);
        return Math.Round(market * (decimal)(1 + pct / 100d), 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>The reasons a pilot can't put this aircraft in on this tender — hard eligibility plus
    /// a figure out of bounds; empty = biddable.</summary>
    public static IReadOnlyList<string> BidBlockers(Trip tender, AircraftType type, decimal price,
                                                    DateTime nowUtc, CharterOptions options, EconomyOptions economy,
                                                    TailCabin? tail = null)
    {
        // All reasons are collected instead of stopping at the first one. The three price checks
        // are exclusive, and the ceiling is tested before the floor.
        var blockers = new List<string>();
        // A tender that is not Tendered, has no close time, or has closed counts as closed.
        if (tender.Status != TripStatus.Tendered || tender.BidClosesUtc is not { } closes || closes <= nowUtc)
            blockers.Add("Bidding has closed.");
        blockers.AddRange(CharterEligibility.Evaluate(tender, type, options, economy.UpgradeBonus.MaxPercent, tail).Blockers);
        if (price <= 0) blockers.Add("Enter a price.");
        else if (price > tender.MarketPrice * options.Tenders.MaxBidOverMarketPercent / 100M)
            blockers.Add($"The client won't consider more than {options.Tenders.MaxBidOverMarketPercent:0}% of the market price " +
                         $"({Usd.Text(tender.MarketPrice * options.Tenders.MaxBidOverMarketPercent / 100M)}).");
        else if (price < MinBid(tender.MarketPrice, options.Tenders))
            blockers.Add($"The client won't consider less than {options.Tenders.MinBidPercentOfMarket:0}% of the market price " +
                         $"({Usd.Text(MinBid(tender.MarketPrice, options.Tenders))}).");
        // An empty list means the bid may be placed.
        return blockers;
    }

    /// <summary>The floor under a bid: the market price times MinBidPercentOfMarket, rounded up
    /// (0 = off).</summary>
    public static decimal MinBid(decimal market, TenderOptions o)
        => o.MinBidPercentOfMarket > 0 && market > 0
            ? Math.Ceiling(market * o.MinBidPercentOfMarket / 100M)
            : 0;

    /// <summary>A bid's score, higher better: the weighted price-to-expected term, reputation, the
    /// class steps above the tender's minimum (up to 1), and loyalty to the bidder.</summary>
    public static double Score(TenderBid bid, Trip tender, double loyaltyToBidder, TenderOptions o,
                               double priceFactor = 1, TenderWeights? weights = null)
        => Score(bid.Price, bid.AircraftClass, bid.Reputation, tender.MarketPrice, tender.MinClass,
                 tender.ClientGroup, loyaltyToBidder, o, priceFactor, weights);

    /// <summary>The same score for one candidate, on numbers rather than on someone who's already bid
    /// — so the figure a player is shown is the one that picks the bidder.</summary>
    public static double Score(decimal bidPrice, AircraftClass bidClass, double reputation,
                               decimal expected, AircraftClass minClass, ClientGroup group, double loyaltyToBidder,
                               TenderOptions o, double priceFactor = 1, TenderWeights? weights = null)
    {
        // the Weights table is keyed by the group name; a group with no row scores on price alone
        weights ??= o.Weights.TryGetValue(group.ToString(), out var w) ? w : new TenderWeights { Price = 1 };
        // With an expected price of 100,000, a bid of 80,000 and a scale of 0.5, the term is 1 +
        // (1.25 - 1) × 0.5 = 1.125. A cheaper bid scores above 1, and a zero or negative price
        // scores 0.
        double priceTerm = bidPrice > 0 ? 1 + ((double)(expected / bidPrice) - 1) * o.PriceScoreScale : 0;
        // With 2 class steps and 0.4 per step, the class term is 0.8; at 3 steps it caps at 1. A
        // class below the minimum counts as 0 steps.
        int steps = Math.Max(0, (int)bidClass - (int)minClass);
        // The loyalty term uses the shared LoyaltyWeight, not the group weights, and loyalty is
        // clamped to 0 to 100.
        return weights.Price * priceFactor * priceTerm
               + weights.Reputation * reputation / 100
               + weights.Class * Math.Min(1, steps * o.ClassScorePerStep)
               + o.LoyaltyWeight * Math.Clamp(loyaltyToBidder, 0, 100) / 100;
    }

    /// <summary>The winning bid among the eligible ones; null when there is none. Deterministic;
    /// ties break on the lower price.</summary>
    public static TenderBid? Award(Trip tender, IReadOnlyList<TenderBid> bids, double playerLoyalty, TenderOptions o)
        => Award(tender, bids, b => b.IsPlayer ? playerLoyalty : 0, o);

    /// <summary>The same, with the player's loyalty resolved by the caller.</summary>
    public static TenderBid? Award(Trip tender, IReadOnlyList<TenderBid> bids,
                                   Func<TenderBid, double> loyaltyTo, TenderOptions o,
                                   double priceFactor = 1, TenderWeights? weights = null)
    {
        // Every bid's Score is overwritten, rounded to 4 places, so near-equal scores tie and fall
        // to the price tiebreak. Only player bids get loyalty.
        foreach (var b in bids)
            b.Score = Math.Round(Score(b, tender, b.IsPlayer ? loyaltyTo(b) : 0, o, priceFactor, weights), 4);
        // the out-of-bounds rule applies to the player's bid only
        var floor = MinBid(tender.MarketPrice, o);
        // NPC bids below the floor still compete. Among equal score and price, the stable ordering
        // keeps the earliest bid in the list.
        var winner = bids.Where(b => !b.IsPlayer || b.Price >= floor)
                         .OrderByDescending(b => b.Score).ThenBy(b => b.Price).FirstOrDefault();
        // Only the winner's Won flag is set; the other bids' flags are left untouched.
        if (winner != null) winner.Won = true;
        return winner;
    }

    /// <summary>An NPC's reputation: a fixed per-operator value between the two configured bounds
    /// (deterministic, per operator id).</summary>
    public static double NpcReputation(Guid operatorId, TenderOptions o)
        => o.NpcReputation is [var lo, var hi]
            ? Math.Round(lo + StableUnit(operatorId.ToString()) * (hi - lo))
            : 50;

    /// <summary>
    /// Depends only on the string's characters, so the same id always yields the same value.
    /// </summary>
    static double StableUnit(string s)
    {
        // The multiply is meant to wrap, and unchecked keeps it from throwing where overflow
        // checking is on.
        unchecked
        {
            // Each character is XORed into the hash and then multiplied by the constant.
            uint h = 2166136261;
            foreach (var ch in s) h = (h ^ ch) * 16777619;
            // map into [0,1)
            return (h / (double)uint.MaxValue) * 0.999999;
        }
    }
}

/// <summary>Event and group round-trip tenders.</summary>
public sealed class TenderOptions
{
    /// <summary>Percent of event tenders offered as a team charter.</summary>
    public double TeamCharterPercent { get; set; }
    /// <summary>Hours a team gets at the airport before the event starts.</summary>
    public double TeamArriveBeforeHours { get; set; }
    /// <summary>Hours a team stays after the event ends.</summary>
    public double TeamLeaveAfterHours { get; set; }
    /// <summary>Group tenders per importance unit (rounded half away from zero).</summary>
    public double GroupTendersPerImportance { get; set; }
    /// <summary>Party size range for group tenders.</summary>
    public int[] GroupPax { get; set; } = [];
    /// <summary>Weighted aircraft-class picks for group tenders, keyed by class name.</summary>
    public Dictionary<string, double> GroupClassWeights { get; set; } = new();
    /// <summary>Group origins must be within this distance of the event airport.</summary>
    public double GroupOriginMaxNm { get; set; }
    /// <summary>Days before the opening an event tender is posted.</summary>
    public double PostDaysBefore { get; set; }
    /// <summary>Skip the event when posting would leave less lead time than this.</summary>
    public double MinLeadDays { get; set; }
    /// <summary>Bidding closes this many hours before the aircraft leaves.</summary>
    public double CloseBeforeDepartureHours { get; set; }
    /// <summary>NPC bidder count range per tender.</summary>
    public int[] NpcBidders { get; set; } = [];
    /// <summary>Each NPC reputation is a fixed per-operator value between these bounds.</summary>
    public double[] NpcReputation { get; set; } = [];
    /// <summary>The NPC price roll is clamped to ±this percent.</summary>
    public double NpcPriceSpreadPercent { get; set; }
    /// <summary>NPC bids roll N(0, this) clamped to ±<c>NpcPriceSpreadPercent</c>, rounded to the dollar.</summary>
    public double NpcPriceStdDevPercent { get; set; }
    /// <summary>A bid above market price * this percent is out of bounds (the client refuses to consider it).</summary>
    public decimal MaxBidOverMarketPercent { get; set; }
    /// <summary>A bid under market price * this percent is out of bounds (0 = off).</summary>
    public decimal MinBidPercentOfMarket { get; set; }
    /// <summary>Score per aircraft-class step above the minimum requirement (the class term caps at 1).</summary>
    public double ClassScorePerStep { get; set; }
    /// <summary>Price-score scale around 1: the price term is 1 + (expected/bid - 1) * scale.</summary>
    public double PriceScoreScale { get; set; }
    /// <summary>Weight on loyalty to the bidder.</summary>
    public double LoyaltyWeight { get; set; }
    /// <summary>Hours after the award that the aircraft stays booked.</summary>
    public double BookedGraceHours { get; set; }
    /// <summary>Days a tender stays closed to its winner's company.</summary>
    public double KeepClosedDays { get; set; }
    /// <summary>Percent of event tenders carrying a known lead.</summary>
    public double KnownLeaderPercent { get; set; }
    /// <summary>Per event kind, the size of the team's party.</summary>
    public Dictionary<string, int> TeamParty { get; set; } = new();
    /// <summary>Per-client-group weights on price-to-expected, reputation, and class steps.
    /// A group with no row is scored with Price = 1.</summary>
    public Dictionary<string, TenderWeights> Weights { get; set; } = new();
}

/// <summary>Per-ClientGroup scoring weights (one row of TenderOptions.Weights): Price multiplies the
/// price-to-expected term, Reputation the 0-100 reputation, Class the class steps past the minimum.</summary>
public sealed class TenderWeights
{
    /// <summary>
    /// Multiplies the price term, and through it the caller's priceFactor; the fallback for a
    /// missing group sets only this weight, to 1.
    /// </summary>
    public double Price { get; set; }
    /// <summary>
    /// Multiplies reputation after it is divided by 100, so a reputation of 100 adds exactly this
    /// weight.
    /// </summary>
    public double Reputation { get; set; }
    /// <summary>
    /// Multiplies the class term, which is already capped at 1.
    /// </summary>
    public double Class { get; set; }
}
