/*
 * Decides the life of a corporate firm's yearly travel agreement. It covers whether and when a
 * firm tenders, how likely regional events are each hour, how large the block is and what it is
 * worth, which aircraft classes can fly it, which bids are refused, how bids are scored and
 * awarded, and how the holder is reviewed and renewed. Every method is static and shares no
 * mutable state; callers pass the options, seeds and records in. Tenders runs before BidBlockers,
 * Score and Award. Review, EndsOnReviews, RenewalEarned and RenewalPercent then run over the
 * agreement's term, and the text methods word each step.
 */
using System.Globalization;
using BelveRo.Core.Contracts;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Randomness;

namespace BelveRo.Core.Clients;

/// <summary>
/// The yearly travel agreement. Once a year, in its own fiscal month, a corporate firm tenders
/// a block of its travel at a percentage of the market. Bids are checked and scored, and one is
/// awarded. The winner is then reviewed on the calls it takes and may have the agreement renewed.
/// </summary>
public static class Agreements
{
    /// <summary>The most hours a catching-up roll reaches back.</summary>
    public const int CatchUpHours = 24;

    /// <summary>
    /// Invariant culture makes numbers, percentages and month names come out the same on every
    /// machine; GetMonthName under it gives English names.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;

    /// <summary>The firm's fiscal month, seeded from the firm's id.</summary>
    public static int FiscalMonth(Guid firmId) =>
        Seeded.Int(FormattableString.Invariant($"agreement-fiscal:{firmId:N}"), 1, 12);

    /// <summary>The line that names the month in which the firm tenders its travel.</summary>
    public static string FiscalLine(Guid firmId) =>
        $"Tenders its travel in {Us.DateTimeFormat.GetMonthName(FiscalMonth(firmId))}";

    /// <summary>
    /// Should this firm have a tender posted at <paramref name="nowUtc"/>? Only an enabled,
    /// corporate firm that is large enough, is not struggling and has no agreement in force
    /// tenders. It does so in its fiscal month, at most once every eleven months, or at once when
    /// <paramref name="now"/> is set.
    /// </summary>
    public static bool Tenders(Firm firm, bool agreementInForce,
        DateTime? lastTenderedUtc, DateTime nowUtc,
        AgreementOptions o,
        string? health = null, bool now = false)
    {
        // These eligibility gates apply even when an immediate tender is forced, so the now flag
        // never lets a small, struggling, non-corporate or already-contracted firm tender.
        if (!o.Enabled
            || firm.Group != ClientGroup.Corporate
            || firm.MaxTravellers < o.MinTravellers
            || health == "Struggling"
            || agreementInForce)
        {
            return false;
        }

        // A forced tender skips both the fiscal-month check and the eleven-month spacing.
        if (now)
        {
            return true;
        }
        // The month is read from nowUtc as given; the method is built around a UTC value, so a
        // local time could shift a tender across a month boundary.
        if (nowUtc.Month != FiscalMonth(firm.Id))
        {
            return false;
        }
        // Eleven months rather than twelve lets next year's tender fall anywhere in the fiscal
        // month, while a second tender in the same month is refused. For example, a tender on 3
        // March allows another from 3 February next year, so 1 March next year passes but 20 March
        // this year does not.
        return lastTenderedUtc is null || nowUtc >= lastTenderedUtc.Value.AddMonths(11);
    }

    // ------------------------------------------------------------------------ arrivals

    /// <summary>The chance per hour of an event in a region. It is the yearly rate for the
    /// region's size, scaled by the market's supply factor.</summary>
    public static double HourlyChance(IReadOnlyDictionary<string, double> perYearBySize,
        RegionSize size, int companies, MarketOptions market)
    {
        // A size missing from the table counts as zero, and a negative configured rate is clamped
        // to zero, so the chance is never negative.
        var rate = Math.Max(0, perYearBySize.GetValueOrDefault(size.ToString()));
        // 8760 is 365 × 24 hours. A yearly rate of 4 with a supply factor of 1 gives 4 / 8760,
        // about 0.00046 per hour.
        return rate * WorldMarket.SupplyFactor(companies, market) / 8760.0;
    }

    /// <summary>The hour a catching-up roll starts from. The roll covers at most CatchUpHours
    /// hours, this hour included.</summary>
    public static DateTime RollFrom(DateTime? rolledThroughUtc, DateTime hour) =>
        rolledThroughUtc is null ? hour
        : rolledThroughUtc.Value >= hour ? hour.AddHours(1)
        : rolledThroughUtc.Value.AddHours(1) > hour.AddHours(1 - CatchUpHours)
            ? rolledThroughUtc.Value.AddHours(1) : hour.AddHours(1 - CatchUpHours);

    /// <summary>
    /// The roll is keyed by seed, region, event kind and the hour to the hour. The same inputs
    /// therefore always give the same answer, and two kinds in one hour roll on their own. A chance
    /// of zero or less never hits, without rolling.
    /// </summary>
    public static bool RegionHit(string kind, string regionId, DateTime hourUtc, double chance, long seed) =>
        chance > 0
        && WorldRoll.Of(seed, regionId, FormattableString.Invariant($"{kind}:{hourUtc:yyyyMMddHH}")) < chance;

    // ------------------------------------------------------------------------ the block

    /// <summary>A firm's key for one posted month. It serves as the idempotency key of the
    /// event.</summary>
    public static string Key(Guid firmId, DateTime postedUtc) =>
        FormattableString.Invariant($"firm:{firmId:N}:agreement:{postedUtc:yyyy-MM}");

    /// <summary>The hours a year a firm's block is expected to amount to.</summary>
    public static double ExpectedHours(int maxTravellers, AgreementOptions o) =>
        Math.Max(0, maxTravellers) * o.HoursPerTraveller;

    /// <summary>
    /// Hours are rounded to a whole number, so 1234.6 reads "about 1235 h a year".
    /// </summary>
    public static string VolumeText(double hours) =>
        string.Create(Us, $"about {hours:0} h a year");

    /// <summary>
    /// The fixed block of hours a firm asks for in a year, or zero. A seeded roll decides
    /// whether a block is asked at all.
    /// </summary>
    public static double BlockHoursAsked(Guid firmId, int year, bool cardsOn, AgreementOptions o, long seed)
    {
        // With cards off, no block is ever asked and no roll is made.
        if (!cardsOn)
        {
            return 0;
        }
        // The roll is keyed by firm and year, so a firm's answer stays the same within a year and
        // may change the next.
        var roll = WorldRoll.Of(seed, firmId, FormattableString.Invariant($"agreement-block:{year}"));
        // The roll is scaled to a percentage and compared with the configured share. With a share
        // of 30, a roll of 0.25 gives 25 and the block is asked; 0.40 gives 40 and the result is
        // zero.
        return roll * 100 < o.BlockPercentOfTenders ? o.BlockHours : 0;
    }

    /// <summary>When an agreement that starts at <paramref name="startsUtc"/> ends. The term
    /// is at least one month.</summary>
    public static DateTime Ends(DateTime startsUtc, AgreementOptions o) =>
        startsUtc.AddMonths(Math.Max(1, o.TermMonths));

    // ------------------------------------------------------------------------ capacity

    /// <summary>
    /// The size ladder, from smallest to largest.
    /// </summary>
    private static readonly AircraftClass[] Ladder =
    [
        AircraftClass.PistonSingle,
        AircraftClass.PistonTwin,
        AircraftClass.Turboprop,
        AircraftClass.VeryLightJet,
        AircraftClass.LightJet,
        AircraftClass.MidsizeJet,
        AircraftClass.SuperMidsizeJet,
        AircraftClass.LargeJet,
        AircraftClass.UltraLongRangeJet
    ];

    /// <summary>
    /// Can <paramref name="aircraft"/> fly a leg whose class demand is <paramref name="agreement"/>?
    /// A leg flies in its own class or a larger one. A class off the ladder fits only itself.
    /// </summary>
    public static bool Fits(AircraftClass aircraft, AircraftClass agreement)
    {
        // Equal classes always fit, which is the only way a class missing from the ladder can fit.
        if (aircraft == agreement)
        {
            return true;
        }
        // IndexOf returns -1 for a class not in the ladder, and the check below turns that into a
        // refusal.
        var a = Array.IndexOf(Ladder, aircraft);
        var b = Array.IndexOf(Ladder, agreement);
        // A larger or equal rung fits. A LightJet (rung 4) can fly a Turboprop leg (rung 2), but a
        // Turboprop cannot fly a LightJet leg.
        return a >= 0 && b >= 0 && a >= b;
    }

    /// <summary>Can this aircraft fly one leg the agreement wants? (Fits, by the ladder.)</summary>
    public static bool Covers(AircraftClass agreement, AircraftClass job) => Fits(agreement, job);

    /// <summary>
    /// How many rungs a bid's class sits above the agreement's class. The result is zero when the
    /// bid is at that class or below it, or when either class is off the ladder.
    /// </summary>
    public static int Steps(AircraftClass bid, AircraftClass agreement)
    {
        // The ladder position is the rung number, counted from zero.
        var a = Array.IndexOf(Ladder, bid);
        var b = Array.IndexOf(Ladder, agreement);
        // A MidsizeJet bid (rung 5) on a Turboprop agreement (rung 2) is 3 steps. A smaller bid
        // gives zero, not a negative number.
        return a < 0 || b < 0 ? 0 : Math.Max(0, a - b);
    }

    /// <summary>
    /// The hours already committed to other agreements, and the hours of the fleet's aircraft
    /// that fit the smallest class among those agreements and this one.
    /// </summary>
    public static (double LowHours, double HighHours) Capacity(
        IEnumerable<(AircraftClass Class, double Hours)> others,
        AircraftClass thisClass,
        IEnumerable<(AircraftClass Class, double Hours)> fleet)
    {
        // The others sequence is materialised once because it is read twice, for the classes and
        // for the hour sum.
        var list = others.ToList();
        // The new agreement's class is appended, so the list is never empty and First below always
        // has an element.
        var classes = list.Select(h => h.Class).Append(thisClass).ToList();
        // Off-ladder classes sort last. Once any ladder class is present, the smallest ladder rung
        // is chosen; if none are, OrderBy keeps input order and the first listed class is taken.
        var smallest = classes
            .OrderBy(c => { var i = Array.IndexOf(Ladder, c); return i < 0 ? int.MaxValue : i; })
            .First();
        // Only aircraft that can fly the smallest class are counted, because only those can serve
        // every agreement. With a LightJet agreement held and a Turboprop one bid, every
        // Turboprop-or-larger aircraft counts.
        var itsClass = fleet.Where(a => Fits(a.Class, smallest)).Sum(a => a.Hours);
        // LowHours is the committed total and HighHours the fitting fleet's hours. BidBlockers
        // compares the two against the share cap.
        return (list.Sum(h => h.Hours), itsClass);
    }

    // ------------------------------------------------------------------------ the percent

    /// <summary>
    /// The percentage of the market a direct offer is made at: 100 minus the agreement's
    /// discount.
    /// </summary>
    public static double DirectOfferPercent(AgreementOptions o) =>
        100 - o.DirectDiscountPercent;

    /// <summary>A percentage of a money figure, rounded to the cent (the worth of a made rate).</summary>
    public static decimal AtPercent(decimal market, double percent) =>
        ContractRules.Money(market * (decimal)percent / 100m);

    /// <summary>What a block of <paramref name="hours"/> is worth at the market rate and a bid,
    /// to the cent.</summary>
    public static decimal BlockPrice(double hours, decimal marketRate, double percent) =>
        AtPercent(marketRate * (decimal)hours, percent);

    // ------------------------------------------------------------------------ the bid

    /// <summary>The range of percentages of the market that a bid may take.</summary>
    public static (double Min, double Max) BidRange(TenderOptions t, AgreementOptions o) =>
        ((double)t.MinBidPercentOfMarket, o.MaxBidPercent);

    /// <summary>The reasons a bid is refused. The checks are: sandbox companies, the bid range,
    /// the named aircraft's class, the floor blocker, the company's recent record of client trips,
    /// the hour cap of the aircraft that can fly the agreements, and a block worth more than the
    /// company.</summary>
    public static IReadOnlyList<string> BidBlockers(
        AgreementBidCheck c, double expectedHours, decimal blockPrice,
        TenderOptions t, AgreementOptions o)
    {
        // Every failing check adds its reason, rather than stopping at the first, so an empty list
        // means the bid passes.
        var blockers = new List<string>();
        if (c.Sandbox)
        {
            blockers.Add("A sandbox company can't bid on a firm's travel.");
        }
        // The floor comes from the tender options and the ceiling from the agreement options.
        var (min, max) = BidRange(t, o);
        // The IsFinite test is needed because every comparison with NaN is false; without it a NaN
        // percent would slip past both bounds.
        if (!double.IsFinite(c.Percent) || c.Percent < min || c.Percent > max)
        {
            blockers.Add(string.Create(Us,
                $"Bid between {min:0}% and {max:0}% of the market."));
        }
        if (!c.AircraftFits)
        {
            blockers.Add("Name an aircraft of the class or larger as the agreement's primary.");
        }
        // The floor reason is built by the caller and is added word for word when present.
        var floored = c.FloorBlocker;
        if (!string.IsNullOrEmpty(floored))
        {
            blockers.Add(floored);
        }
        // The record window's length appears only in the message; the count of recent trips is
        // supplied already filtered.
        if (c.RecentClientTrips < o.MinTrips)
        {
            blockers.Add(string.Create(Us,
                $"The firm wants a record: {o.MinTrips} client trips settled in the last " +
                $"{o.RecordDays:0} days (you have {c.RecentClientTrips})."));
        }
        // The cap is a share of the fitting fleet's yearly hours. 2000 h at 50% gives a cap of
        // 1000 h.
        var cap = c.FittingYearHours * o.MaxShareOfYearPercent / 100.0;
        // The new block's expected hours are added to those already committed. Taking the example,
        // 700 committed plus 400 expected is 1100, which is over 1000 and refused.
        if (c.CommittedHours + expectedHours > cap)
        {
            blockers.Add(string.Create(Us,
                $"Your agreements would take {c.CommittedHours + expectedHours:0} h a year; " +
                $"the aircraft that can fly them all can take {cap:0} h."));
        }
        // A block price of zero never blocks, so a firm that asks no block skips this check.
        // Otherwise the price is compared with the configured percentage of the company's worth.
        if (blockPrice > 0m && blockPrice > c.CompanyWorth * (decimal)o.BlockWorthPercent / 100m)
        {
            blockers.Add($"The block's {Usd.Text(blockPrice)} is more than your company is worth.");
        }
        return blockers;
    }

    /// <summary>
    /// A bid's score. It is the tender score for a corporate client, plus a bonus for each class
    /// step above the minimum and a bonus for the on-time record.
    /// </summary>
    public static double Score(AgreementScoreInput bid, AircraftClass minClass, TenderOptions t, AgreementOptions o)
    {
        // When no Corporate weights are configured, a weights object with Price set to 1 is used,
        // and its Class weight drives the class bonus below.
        var w = t.Weights.TryGetValue("Corporate", out var cw) ? cw : new TenderWeights { Price = 1 };
        // The shared tender scorer gets the bid percent against a base of 100 and the minimum
        // class in both class positions. Steps above that class are rewarded only by the separate
        // term that follows.
        return Charters.Tenders.Score(
                (decimal)bid.Percent, minClass, bid.Reputation,
                100m,
                minClass, ClientGroup.Corporate, bid.Standing,
                t, 1)
            + w.Class * Math.Min(1.0, Steps(bid.BidClass, minClass) * t.ClassScorePerStep)
            + o.RecordWeight * Math.Clamp(bid.OnTimePercent, 0.0, 100.0) / 100.0;
    }

    /// <summary>An NPC company's on-time record, taken from the late percentage for its
    /// style.</summary>
    public static double NpcRecord(OperatorStyle style, RivalOptions rivals) =>
        100 - rivals.LatePercent.GetValueOrDefault(style.ToString());

    /// <summary>
    /// The firm's pick among the bids it received. Only bids inside the percentage range that fly
    /// the named class or a larger one qualify. Of these, the highest score wins, and a dead heat
    /// goes to the lower bid. The result is the winner's index, or null when nothing qualifies.
    /// </summary>
    public static int? Award(IReadOnlyList<AgreementScoreInput> bids, AircraftClass minClass, TenderOptions t, AgreementOptions o)
    {
        // The same range as BidBlockers is used, so a bid refused there is also skipped here.
        var (min, max) = BidRange(t, o);
        // Scores are rounded to four places so near-equal scores tie, and the lower percent then
        // wins. For example, 7.12341 and 7.12344 both become 7.1234. Unqualified bids drop out
        // silently; FirstOrDefault over int? gives null when none remain, and the index refers to
        // the caller's list.
        return bids
            .Select((b, i) => (Bid: b, Index: i))
            .Where(x => double.IsFinite(x.Bid.Percent)
                && x.Bid.Percent >= min && x.Bid.Percent <= max
                && Fits(x.Bid.BidClass, minClass))
            .Select(x => (x.Bid, x.Index, Score: Math.Round(Score(x.Bid, minClass, t, o), 4)))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Bid.Percent)
            .Select(x => (int?)x.Index)
            .FirstOrDefault();
    }

    // ------------------------------------------------------------------------ terms, renewals

    /// <summary>
    /// A review of the share of calls taken. Too few calls give no judgment.
    /// </summary>
    public static AgreementReview Review(int calls, int taken, AgreementOptions o)
    {
        // At least one call is always required, which also keeps the division below off zero
        // calls.
        if (calls < Math.Max(1, o.MinCallsToJudge))
        {
            return AgreementReview.TooFew;
        }
        // 7 taken of 10 calls gives 70%, which is Under when the minimum is 75.
        var pct = 100.0 * taken / calls;
        // The minimum itself counts as Fine.
        return pct >= o.MinTakenPercent ? AgreementReview.Fine : AgreementReview.Under;
    }

    /// <summary>Whether enough under-reviews have built up to end the agreement.</summary>
    public static bool EndsOnReviews(int reviewsUnder, AgreementOptions o) =>
        reviewsUnder >= Math.Max(1, o.EndAfterReviewsUnder);

    /// <summary>When the next review falls, counted from the last one.</summary>
    public static DateTime NextReview(DateTime lastUtc, AgreementOptions o) =>
        lastUtc.AddDays(Math.Max(1, o.ReviewEveryDays));

    /// <summary>
    /// Whether the agreement earns its renewal. An NPC never does. A player must pass three
    /// gates: the share of calls taken, the on-time record and the average comfort.
    /// </summary>
    public static bool RenewalEarned(bool npc, int calls, int taken, int flown, int late, double? averageComfort,
        AgreementOptions o, ContractOptions c)
    {
        // NPC holders never renew, whatever their record.
        if (npc)
        {
            return false;
        }
        // With too few calls to judge, the taken-share gate is skipped rather than failed.
        if (calls >= Math.Max(1, o.MinCallsToJudge) && 100.0 * taken / calls < o.RenewalTakenPercent)
        {
            return false;
        }
        // With no legs flown, the on-time gate is skipped. 20 flown with 3 late gives 85% on time.
        if (flown > 0 && 100.0 * (flown - late) / flown < c.RenewalOnTimePercent)
        {
            return false;
        }
        // No comfort figure passes. Otherwise the average must not exceed the configured maximum,
        // so lower values are the better ones.
        return averageComfort is not { } critique || critique <= c.RenewalMaxComfort;
    }

    /// <summary>Whether the renewal offer window is open. It opens the configured number of
    /// days before the end and lasts until the end.</summary>
    public static bool RenewalDue(DateTime endsUtc, DateTime nowUtc, AgreementOptions o) =>
        nowUtc >= endsUtc.AddDays(-o.RenewalOfferDaysBefore) && nowUtc < endsUtc;

    /// <summary>
    /// The renewal percentage. The current percentage gets a seeded raise from the configured
    /// range, is rounded to one decimal and is capped at the maximum bid.
    /// </summary>
    public static double RenewalPercent(double percent, string key, AgreementOptions o, ContractOptions c, long seed)
    {
        // The raised percent can never pass the highest allowed bid.
        var cap = o.MaxBidPercent;
        // The raise is drawn only when the configured range has exactly two entries; any other
        // shape gives no raise. With [2, 5] and a roll of 0.5 the raise is 3.5, and the key and
        // "renew" fix the roll for one agreement.
        var raise = c.RenewalRaisePercent is [var lo, var hi]
            ? lo + WorldRoll.Of(seed, key, "renew") * (hi - lo)
            : 0;
        // 88 plus 3.5 gives 91.5, which a cap of 90 cuts to 90. Rounding happens before the cap.
        return Math.Min(cap, Math.Round(percent + raise, 1));
    }

    /// <summary>
    /// Whether an introduction is due. The firm must have room for more travellers, and the last
    /// introduction must lie the configured number of days back. Null recorded = due.
    /// </summary>
    public static bool IntroductionDue(DateTime? lastDueUtc, int travellersNow, int maxTravellers, DateTime nowUtc,
        AgreementOptions o)
    {
        // A firm already at its traveller limit is never due. A missing last date is always due,
        // and a gap of exactly the configured days counts.
        return travellersNow < maxTravellers && (lastDueUtc is null || (nowUtc - lastDueUtc.Value).TotalDays >= o.IntroduceEveryDays);
    }

    // ------------------------------------------------------------------------ copy

    /// <summary>The hourly rate at a percentage of the market, rounded to the cent.</summary>
    public static string HourlyText(decimal marketRate, double percent) =>
        Usd.Text(AtPercent(marketRate, percent)) + "/h";

    /// <summary>
    /// Whole percents drop the decimal: 90 reads "90%" and 91.5 reads "91.5%".
    /// </summary>
    public static string PercentText(double percent) =>
        string.Create(Us, $"{percent:0.#}% of the market");

    /// <summary>
    /// Only the hour and minute are shown, with a Z suffix, so the deadline is meant as a UTC time
    /// within the coming day.
    /// </summary>
    public static string FlagLine(
        string firm,
        double percent,
        DateTime untilUtc) =>
        string.Create(Us, $"{firm}, {PercentText(percent)}: yours first until {untilUtc:HH:mm}Z");

    /// <summary>
    /// The weekday is added to the deadline, so an offer can stay open across days.
    /// </summary>
    public static string OfferLine(
        string firm,
        string classTag,
        double percent,
        DateTime untilUtc) =>
        string.Create(Us,
            $"{firm} offers you its yearly travel agreement: {classTag} and smaller at {PercentText(percent)}, " +
            $"yours to accept until {untilUtc:ddd HH:mm}Z.");

    /// <summary>
    /// Uses the same percent wording as the other lines, so won and lost messages match.
    /// </summary>
    public static string WonLine(string firm, double percent) =>
        string.Create(Us, $"You won {firm}'s travel agreement at {PercentText(percent)}: you're its preferred operator for the year.");

    /// <summary>
    /// The winner's percent is shown to the losing bidders.
    /// </summary>
    public static string LostLine(string firm, string winner, double percent) =>
        string.Create(Us, $"{firm}'s travel agreement went to {winner} at {PercentText(percent)}.");

    /// <summary>
    /// Plain interpolation is enough here because only strings are inserted.
    /// </summary>
    public static string PublicLine(string firm, string operatorName) =>
        $"{firm} signs a yearly travel agreement with {operatorName}";

    /// <summary>The warning after the first review.</summary>
    public static string WarningLine(string firm, int calls, int taken, AgreementOptions o) =>
        string.Create(Us,
            $"{firm} is watching its agreement: you took {taken} of its {calls} first calls; " +
            $"under {o.MinTakenPercent:0}% at the next review ends it.");

    /// <summary>
    /// The reason is placed after the colon, and a full stop is added, so it should not end in its
    /// own.
    /// </summary>
    public static string EndedLine(string firm, string why)
    {
        return $"{firm}'s travel agreement with you has ended: {why}.";
    }

    /// <summary>The line for a client held under a travel agreement. It names the month the
    /// agreement ends.</summary>
    public static string HeldPrivatelyLine(DateTime endsUtc)
    {
        // Only the month name is shown, with no year, so an end date a year or more away reads
        // like one within the year.
        return $"Under a travel agreement until {Us.DateTimeFormat.GetMonthName(endsUtc.Month)}";
    }
}
