/*
 * Runs one month of a region-and-sector market of firms and returns what happened as an ordered
 * list of FirmEvent records, working on per-firm Row copies so the input FirmState values are
 * never changed. Month runs its phases in a fixed order: health, folds, takeover bids, spin-offs
 * and divisions, then refill. Each phase sees what the earlier ones changed, so a folded firm
 * cannot bid and a firm put in talks takes part in nothing else. CanSign, DealDates and
 * DealEntries re-check and schedule a deal once talks are open, and the per-person helpers decide
 * founding, moving and leaving. Every draw comes from a generator keyed on an id and a salted
 * month key, so rerunning a month gives the same outcome, and the rest only builds the text the
 * player reads.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Randomness;

namespace BelveRo.Core.Clients;

/// <summary>Health, split and takeover happenings logged against companies.</summary>
public static class FirmLife
{
    /// <summary>
    /// Invariant culture for every formatted date and number, so month keys used as random salts
    /// read the same on any machine.
    /// </summary>
    static readonly CultureInfo Us = CultureInfo.InvariantCulture;

    // Name endings for a firm a traveller founds, by sector.
    static readonly Dictionary<string, string[]> FoundedSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Financials"] = ["Capital", "Partners", "Advisors"],
        ["Health Care"] = ["Health", "Bio", "Medical"],
        ["Information Technology"] = ["Labs", "Technologies", "Systems"],
        ["Communication Services"] = ["Media", "Entertainment", "Productions"],
        ["Consumer Discretionary"] = ["Group", "Hospitality", "Collection"],
        ["Industrials"] = ["Industries", "Logistics", "Partners"],
        ["Consumer Staples"] = ["Foods", "Brands", "Farms"],
        ["Utilities"] = ["Power", "Energy", "Utilities"],
        ["Energy"] = ["Energy", "Resources", "Petroleum"],
        ["Materials"] = ["Resources", "Mining", "Materials"],
        ["Public and non-profit"] = ["Foundation", "Institute", "Trust"],
        ["Real Estate"] = ["Properties", "Realty", "Estates"],
    };

    /// <summary>
    /// Each decision passes its own salt, so drawing for one kind of event never shifts the numbers
    /// another kind gets.
    /// </summary>
    static Random Roll(long seed, Guid id, string salt) => WorldRoll.Rng(seed, id, salt);

    // A deal's dates are drawn from the deal itself, not from the world seed.
    static Random Open(Guid id, string salt) => LivesRoll.Mixed(id, salt);
    /// <summary>
    /// Four-digit year, dash, two-digit month; appended to salts so every month draws fresh
    /// numbers.
    /// </summary>
    static string Month(DateTime m) => m.ToString("yyyy-MM", Us);

    /// <summary>The sector the options put an industry in; the industry itself when
    /// no sector lists it.</summary>
    public static string SectorOf(string industry, FirmLifeOptions o)
    {
        // The first sector in the options' enumeration order that lists the industry wins, so an
        // industry listed under two sectors goes to the earlier one.
        foreach (var (sector, industries) in o.Sectors)
            if (industries.Any(i => string.Equals(i, industry, StringComparison.OrdinalIgnoreCase)))
                return sector;
        // An industry no sector lists is treated as a sector of its own.
        return industry;
    }

    /// <summary>How good or bad a market is doing this year: -1..1, shared by its
    /// firms and their people.</summary>
    public static double Climate(string regionId, string sector, DateTime utc, FirmLifeOptions o) =>
        WorldRhythm.Noise($"firm:{regionId}:{sector}", utc, Math.Max(1, o.Health.ClimateMonths) * 365.25 / 12);

    /// <summary>
    /// The ceiling in travellers is a share of the market, never below the floor: a 25 percent
    /// share of 40 travellers gives 10, but a floor of 12 lifts it to 12.
    /// </summary>
    public static double Cap(int total, FirmLifeOptions o) =>
        Math.Max(o.Ceiling.SharePercent / 100 * total, o.Ceiling.FloorTravellers);

    /// <summary>
    /// The small tolerance keeps a group sitting exactly on a fractional cap from failing through
    /// rounding error.
    /// </summary>
    public static bool Within(int groupPeople, int total, FirmLifeOptions o) =>
        groupPeople <= Cap(total, o) + 1e-9;

    /// <summary>Whether a group may take on one more traveller: below the market's
    /// floor the ceiling does not apply.</summary>
    public static bool MayJoin(int groupPeopleNow, int total, FirmLifeOptions o) =>
        total < o.Ceiling.MinMarketTravellers || Within(groupPeopleNow + 1, total, o);

    /// <summary>
    /// Debt shrinks geometrically with the years since it was recorded: 1000 at 20 percent a year,
    /// half a year on, is 1000 × 0.8^0.5 ≈ 894.
    /// </summary>
    public static double DebtNow(double debt, DateTime? debtUtc, DateTime nowUtc, FirmLifeOptions o)
    {
        // No debt, no date, or a date not yet passed returns the debt unchanged, with a negative
        // value raised to 0.
        if (debt <= 0 || debtUtc is not { } t || nowUtc <= t) return Math.Max(0, debt);
        double years = (nowUtc - t).TotalDays / 365.25;
        return debt * Math.Pow(1 - Math.Clamp(o.Takeover.DebtRepaidPercentPerYear, 0, 100) / 100, years);
    }

    /// <summary>
    /// Young means founded strictly later than YoungMonths before now; a firm with no founding date
    /// is never young, and a negative setting counts as 0.
    /// </summary>
    public static bool Young(DateTime? foundedUtc, DateTime nowUtc, FirmLifeOptions o) =>
        foundedUtc is { } f && f > nowUtc.AddMonths(-Math.Max(0, o.Health.YoungMonths));

    /// <summary>Some firms are decades old and some were founded last quarter: most
    /// are a few years old, a few are new, a few are old.</summary>
    public static DateTime DrawnFoundedUtc(Guid firmId, DateTime createdUtc)
    {
        // Keyed on the firm id alone, with no world seed, so a firm gets the same founding month
        // in every world.
        var rng = LivesRoll.Of(firmId, "firm:founded");
        // One firm in ten is 0 to 35 months old; the rest are 36 to 240 months old.
        int age = rng.NextDouble() < 0.1 ? rng.Next(0, 36) : rng.Next(36, 241);
        // Counted back from the first of the creation month, so the result is always a month
        // start.
        return ClientLifeEvents.MonthStart(createdUtc).AddMonths(-age);
    }

    /// <summary>Months continuously struggling, including the one asked about.</summary>
    public static int StrugglingMonths(FirmState f, DateTime monthUtc)
    {
        // Any health other than struggling counts as zero months.
        if (FirmHealth.Of(f.Health) != FirmHealth.Struggling) return 0;
        // With no recorded start, the streak is taken to begin in the month asked about, which
        // gives 1.
        var since = ClientLifeEvents.MonthStart(f.HealthSinceUtc ?? monthUtc);
        var month = ClientLifeEvents.MonthStart(monthUtc);
        // Inclusive count: struggling since March and asked in May gives 0 × 12 + 5 − 3 + 1 = 3. A
        // start date after the month still yields at least 1.
        return Math.Max(1, (month.Year - since.Year) * 12 + month.Month - since.Month + 1);
    }

    /// <summary>The factor an options table gives a health; 1 when it gives none.</summary>
    public static double Factor(IReadOnlyDictionary<string, double> factors, string health) =>
        factors.TryGetValue(FirmHealth.Of(health), out var f) ? Math.Max(0, f) : 1;

    /// <summary>Travel budgets follow how a firm is doing: steady is the baseline,
    /// growing more, struggling less. Off or neutral, everyone spends as before.</summary>
    public static double BudgetFactor(string health, FirmLifeOptions o) =>
        o.Enabled && o.Health.BudgetPercent.TryGetValue(FirmHealth.Of(health), out var p)
            ? Math.Max(0, 1 + p / 100)
            : 1;

    /// <summary>Everything that happens to a region's firms in one month, in order.</summary>
    public static List<FirmEvent> Month(FirmMarket market, FirmLifeOptions o, long seed)
    {
        // An empty list is returned when the feature is off or the market has no firms.
        var events = new List<FirmEvent>();
        if (!o.Enabled || market.Firms.Count == 0) return events;
        // Everything below uses the month start, so salts, age checks and health dates all agree.
        var month = ClientLifeEvents.MonthStart(market.MonthUtc);
        string monthKey = Month(month);
        // Firm ids must be unique, since ToDictionary throws on a duplicate. Each row's draws are
        // keyed on its own id, so they do not depend on its position.
        var rows = market.Firms.OrderBy(f => f.Id)
            .Select(f => new Row(f)).ToDictionary(r => r.S.Id);
        foreach (var r in rows.Values)
        {
            // Debt is decayed to the month start before any phase weighs it.
            r.Debt = DebtNow(r.S.Debt, r.S.DebtUtc, month, o);
            // A parent outside this market cannot be looked up, so the unit acts as independent
            // for the whole month.
            if (r.Parent is { } head && !rows.ContainsKey(head)) r.Parent = null;
        }
        // Taken once before folds and divisions and never updated, so every ceiling test this
        // month uses the opening total.
        int total = rows.Values.Sum(r => r.People);
        // One climate value applies to every firm in the region and sector.
        double climate = Climate(market.RegionId, market.Sector, month, o);
        // Debt per traveller across a head's whole group, 0 for an empty group: 600 of debt over
        // 30 people is 20.
        double Debt(Row head)
        {
            int size = Size(head);
            return size <= 0 ? 0 : head.Debt / size;
        }

        var h = o.Health;
        foreach (var r in rows.Values)
        {
            // A single roll per firm is compared against stacked thresholds, so the outcomes
            // exclude each other.
            var roll = Roll(seed, r.S.Id, "firm:health:" + monthKey).NextDouble();
            // A unit is weighed by its head's group debt, so every member of a group shares the
            // same burden.
            double debt = Debt(Head(r));
            // The young factor only scales the slide from steady to struggling.
            double young = Young(r.S.FoundedUtc, month, o) ? h.YoungFactor : 1;
            var health = r.Health;
            if (r.Health == "Steady")
            {
                // Example: base 5 percent, swing 0.5 and climate −0.4 give × 1.2; debt factor 0.01
                // at debt 20 gives another × 1.2, so 0.05 × 1.2 × 1.2 = 0.072. Debt divides the
                // growing chance instead of multiplying it.
                double toStruggling = h.SteadyToStrugglingPercent / 100
                    * (1 - h.ClimateSwing * climate) * (1 + h.DebtFactor * debt) * young;
                double toGrowing = h.SteadyToGrowingPercent / 100
                    * (1 + h.ClimateSwing * climate) / (1 + h.DebtFactor * debt);
                // The roll falls in the first band to become struggling, the next band to become
                // growing, and otherwise stays steady.
                health = roll < toStruggling ? "Struggling"
                    : roll < toStruggling + toGrowing ? "Growing" : "Steady";
            }
            else if (r.Health == "Growing")
            {
                // A growing firm can only fall back to steady, never straight to struggling.
                if (roll < h.GrowingToSteadyPercent / 100) health = "Steady";
            }
            else if (roll < h.StrugglingToSteadyPercent / 100 * (1 + h.ClimateSwing * climate))
                health = "Steady";
            // Only a real change is recorded, and the change restarts the health date at this
            // month.
            if (health != r.Health)
            {
                r.Health = health;
                r.HealthSince = month;
                events.Add(new FirmEvent(FirmEventKind.Health, r.S.Id, health, null, null, null, null, 0, 0));
            }
        }

        // Totals the people of folded firms; the refill phase counts part of them as already
        // forming new firms.
        int released = 0;
        foreach (var r in rows.Values)
            if (StrugglingMonths(r.S with { Health = r.Health, HealthSinceUtc = r.HealthSince }, month) >= o.Fold.AfterStrugglingMonths)
            {
                // Only firms struggling for at least AfterStrugglingMonths get a chance, measured
                // with this month's new health through the with copy. The chance is scaled for
                // young, one-person and indebted firms.
                double chance = o.Fold.MonthPercent / 100
                    * (Young(r.S.FoundedUtc, month, o) ? o.Fold.YoungFactor : 1)
                    * (r.People <= 1 ? o.Fold.OneTravellerFactor : 1)
                    * (1 + o.Fold.DebtFactor * Debt(Head(r)));
                // The fold roll has its own salt, independent of the health roll.
                if (Roll(seed, r.S.Id, "firm:fold:" + monthKey).NextDouble() < chance)
                {
                    // A gone row drops out of Subs, Independents and Head, so later phases never
                    // pick it.
                    r.Gone = true;
                    released += r.People;
                    // Its units are cut loose, so no row still names the closed firm as parent.
                    foreach (var sub in rows.Values.Where(x => x.Parent == r.S.Id))
                        sub.Parent = null;
                    events.Add(new FirmEvent(FirmEventKind.Fold, r.S.Id, null, null, null, null, null, 0, 0));
                }
            }

        // A unit counts as a recent arrival while its takeover is fresh.
        bool Countable(Row s) => s.S.TakeoverUtc is { } t && t > month.AddMonths(-o.Split.RecentMonths);

        // Each independent not in talks may draw a bid; a struggling one more often.
        double raid = ClientLifeEvents.MonthChance(o.Takeover.PercentPerYear);
        // The list of independents is taken once; a firm put in talks earlier in this loop is then
        // skipped by the check below.
        foreach (var t in Independents())
        {
            // Below the market's minimum no bids happen at all, since the total never changes
            // during the month.
            if (t.Talks || total < o.Ceiling.MinMarketTravellers) continue;
            // The yearly rate is converted to a monthly chance, and struggling targets are
            // multiplied by StrugglingFactor.
            double p = raid * (t.Health == "Struggling" ? o.Takeover.StrugglingFactor : 1);
            // The same generator decides whether a bid comes and then which bidder wins.
            var roll = Roll(seed, t.S.Id, "firm:takeover:" + monthKey);
            if (roll.NextDouble() >= p) continue;
            var (winner, dead, pool) = PickWinner(t, roll);
            // With no winner, a Blocked event is logged only if some bidder was stopped by the
            // regional ceiling alone, carrying the share it would have held.
            if (winner is null)
            {
                if (dead is not null)
                    events.Add(new FirmEvent(FirmEventKind.Blocked, t.S.Id, null, dead.S.Id, null, null, null, pool, 0));
                continue;
            }
            // Both sides are marked, so neither bids, is bid for, spins off or gives people away
            // again this month.
            winner.Talks = t.Talks = true;
            // Talks open 0 to 26 days after the month start at 10:00, and DealDates derives the
            // signing and visits from that moment.
            var (signs, planned) = DealDates(t.S.Id, winner.S.Id, month.AddDays(Roll(seed, t.S.Id, "firm:talks:" + monthKey).Next(0, 27)).AddHours(10), o);
            events.Add(new FirmEvent(FirmEventKind.Talks, t.S.Id, null, winner.S.Id, null, signs, planned, 0, 0));
        }

        // Depends only on the market total, not on the row passed; the ceiling only applies at or
        // above the minimum.
        bool Enough(Row r) => total >= o.Ceiling.MinMarketTravellers;

        // Splitting is a decision, not a chance thrown once a year: every head, big
        // and small, weighs the option every month, and the chance grows with how
        // past its ceiling it already is, how many units it runs, how troubled
        // it is, and how many recent takeovers it holds.
        var sp = o.Split;

        // Divisions this month count as new independents when the refill gap is measured.
        int divided = 0;
        foreach (var head in Independents())
        {
            // Units already in talks cannot leave; id order makes the random index below
            // reproducible.
            var subs = Subs(head).Where(s => !s.Talks).OrderBy(s => s.S.Id).ToList();
            int before = Size(head);
            // Excess means the group is over the ceiling in a market large enough for the ceiling
            // to apply.
            bool excess = Enough(head) && !Within(before, total, o);
            var roll = Roll(seed, head.S.Id, "firm:split:" + monthKey);

            // A head with units can only spin one off; only a head without units can divide.
            if (subs.Count > 0)
            {
                // Recent takeovers are counted over all units, including those in talks.
                int arrivals = Subs(head).Count(Countable);
                // Yearly percent, capped at 95 before MonthChance. The first unit adds nothing,
                // and the size term grows with the square of the fill: 60 of a 120 maximum gives
                // 0.25 × SizePercent.
                double chance = sp.BasePercent
                    + sp.PerSubsidiaryPercent * Math.Max(0, Subs(head).Count - 1)
                    + sp.SizePercent * Math.Pow((double)before / Math.Max(1, o.Ceiling.MaxGroupTravellers), 2)
                    + sp.PerRecentTakeoverPercent * arrivals
                    + (head.Health == "Struggling" ? sp.StrugglingPercent : 0)
                    + (excess ? sp.PastCeilingPercent : 0);
                // A failed roll ends this head's turn for the month.
                if (roll.NextDouble() >= ClientLifeEvents.MonthChance(Math.Min(chance, 95))) continue;

                // It is a sale only if the rules let somebody new take them at share.
                var gone = subs[roll.Next(subs.Count)];
                // The unit is detached first, so PickWinner sees it as an independent target with
                // its own units.
                gone.Parent = null;
                // A sale needs both the SellPercent roll and a market large enough; the short
                // circuit skips PickWinner otherwise. The spinning head is excluded from bidding,
                // and with no buyer the unit simply stays independent.
                var buyer = roll.NextDouble() * 100 < sp.SellPercent && Enough(gone)
                    ? PickWinner(gone, roll, head).Winner : null;
                if (buyer is not null)
                {
                    // The buyer takes on DebtPerTraveller for every traveller in the unit's group.
                    buyer.Debt += Size(gone) * o.Takeover.DebtPerTraveller;
                    gone.Parent = buyer.S.Id;
                }
                // A null buyer in the event means the unit went independent.
                events.Add(new FirmEvent(FirmEventKind.Split, head.S.Id, null, buyer?.S.Id,
                    gone.S.Id, null, null, 0, 0));
                // A head that spun off a unit never also divides in the same month.
                continue;
            }

            // What is left alone splits nonetheless, which a firm that is small or
            // still busy with talks does not.
            if (head.Talks || head.People < sp.DivisionFromTravellers) continue;
            // Only a head free of talks with at least DivisionFromTravellers people gets this
            // roll.
            if (roll.NextDouble() >= ClientLifeEvents.MonthChance(sp.DivisionPercent)) continue;
            // Half the people leave, rounded down: 7 people give 3 leaving and 4 staying. The
            // event carries the count; no new row is made here.
            int spunOff = head.People / 2;
            head.People -= spunOff;
            // Counts toward the independents when the refill gap is measured below.
            divided++;
            events.Add(new FirmEvent(FirmEventKind.Division, head.S.Id, null, null, null, null, null, 0, spunOff));
        }

        // Small groups keep forming as the market ebbs, so the count of
        // independents follows how large it is.
        var desired = (int)Math.Ceiling(o.Refill.IndependentsPerTraveller * total);
        // Example: 0.1 independents per traveller and 95 travellers give a target of ceil(9.5) =
        // 10; with 7 independents and 1 division, the gap is 2 before founders are subtracted.
        double short_ = desired - Independents().Count - divided;
        // Those who found firms of their own after a fold already fill part of the gap.
        short_ -= o.Fold.FoundPercent / 100 * released;
        // Nothing is refilled when the market already has enough independents.
        if (short_ > 0)
        {
            // Keyed on region and sector rather than a firm, since refill belongs to the market.
            var rng = WorldRoll.Rng(seed, market.RegionId + "|" + market.Sector, "firm:refill:" + monthKey);
            double pace = o.Refill.GapPercentPerMonth / 100 * short_;
            // The whole part of the pace is always taken, and the fraction becomes one more step
            // with that probability: 1.3 gives 1, or 2 with a 30 percent chance.
            int backlog = (int)pace + (rng.NextDouble() < pace - (int)pace ? 1 : 0);
            // Each step takes from the first group that can give, then starts again.
            for (int i = 0; i < backlog; i++)
            {
                bool grew = false;
                // Re-sorted on every step, largest group first with ties broken by id, since the
                // previous step changed sizes.
                foreach (var big in Independents().OrderByDescending(Size).ThenBy(x => x.S.Id))
                {
                    // Only firms without an open account and not in talks give up
                    // people or units.
                    var arrivals = new[] { big }.Concat(Subs(big))
                        .Where(x => !x.S.OpenAccount && !x.Talks).ToList();
                    // The member with the most people gives one up first.
                    var grown = arrivals.OrderByDescending(x => x.People).ThenBy(x => x.S.Id).FirstOrDefault();
                    // Two or more are needed so no firm is left with zero people; the event is
                    // logged against the firm that lost the person.
                    if (grown is not null && grown.People >= 2)
                    {
                        grown.People--;
                        events.Add(new FirmEvent(FirmEventKind.Refill, grown.S.Id, null, null, null, null, null, 0, 0));
                        grew = true;
                        break;
                    }
                    // Failing that, a one-person unit is detached from the group; the head itself
                    // is never detached.
                    var small = arrivals.Where(x => !ReferenceEquals(x, big) && x.People == 1)
                        .OrderBy(x => x.S.Id).FirstOrDefault();
                    if (small is not null)
                    {
                        small.Parent = null;
                        events.Add(new FirmEvent(FirmEventKind.Refill, big.S.Id, null, null, small.S.Id, null, null, 0, 0));
                        grew = true;
                        break;
                    }
                }
                // When no group could give anything, the remaining steps are dropped.
                if (!grew) break;
            }
        }

        return events;

        // The head a unit answers to, if that head is still around.
        Row Head(Row r) => r.Parent is { } id && rows.TryGetValue(id, out var up) && !up.Gone ? up : r;

        // Units that have not folded yet.
        List<Row> Subs(Row head) => rows.Values.Where(x => !x.Gone && x.Parent == head.S.Id).ToList();

        // How big a firm is: its own people plus those of its units.
        int Size(Row head) => head.People + Subs(head).Sum(s => s.People);

        // Firms still around that answer to nobody.
        List<Row> Independents() => rows.Values.Where(x => !x.Gone && ReferenceEquals(Head(x), x)).ToList();

        // Who takes a target over: independents at least its size, not struggling,
        // not in talks, within the group limits, compete for it, weighted by size.
        // If only the region's ceiling stands in the way, the largest such bidder is
        // returned as the closest miss with the share it would have held.
        (Row? Winner, Row? Dead, double Share) PickWinner(Row target, Random roll, Row? except = null)
        {
            // The target's size includes its units, since they come along with it.
            int size = Size(target);
            var candidates = new List<Row>();
            Row? deadEnd = null;
            double deadShare = 0;
            // Id order makes the weighted draw reproducible.
            foreach (var c in Independents().OrderBy(x => x.S.Id))
            {
                // Excluded: the target, the excepted head, firms in talks and struggling firms.
                if (ReferenceEquals(c, target) || ReferenceEquals(c, except) || c.Talks || c.Health == FirmHealth.Struggling)
                    continue;
                // Bidders must be at least the target's size, stay within the unit limit (their
                // units, the target and its units), stay within the debt-per-traveller limit and
                // stay within the group size limit.
                int own = Size(c);
                if (own < size || Subs(c).Count + 1 + Subs(target).Count > o.Ceiling.MaxSubsidiaries
                    || Debt(c) > o.Ceiling.MaxDebtShare || own + size > o.Ceiling.MaxGroupTravellers)
                    continue;
                int combined = own + size;
                // This checks only the ceiling; callers check the market minimum before calling.
                if (!Within(combined, total, o))
                {
                    // Among bidders blocked only by the ceiling, the largest is kept; ties stay
                    // with the lower id.
                    if (deadEnd is null || own > Size(deadEnd))
                    {
                        // Share of the whole market in percent: 45 combined out of 150 gives 30.
                        deadShare = 100.0 * combined / Math.Max(1, total);
                        deadEnd = c;
                    }
                    continue;
                }
                candidates.Add(c);
            }
            if (candidates.Count == 0) return (null, deadEnd, deadShare);
            // Weight is size raised to BuyerPower: 1 is proportional to size, 0 makes every bidder
            // equal, and above 1 favours the big.
            var contenders = candidates
                .Select(c => new { C = c, W = Math.Pow(Size(c), o.Takeover.BuyerPower) })
                .ToList();
            double pool = contenders.Sum(x => x.W);
            // A roulette draw in [0, pool) subtracts weights in order: with weights 10 and 30, a
            // draw of 25 becomes 15 and then −15, so the second bidder wins.
            double pick = roll.NextDouble() * pool;
            foreach (var pot in contenders)
            {
                pick -= pot.W;
                if (pick < 0) return (pot.C, null, 0);
            }
            // Covers the case where rounding leaves the draw at or above zero after the last
            // weight.
            return (contenders[^1].C, null, 0);
        }
    }

    /// <summary>Whether a deal may be signed, and if not, what stops it: a party
    /// that no longer trades, a struggling buyer, the group limits or the region's
    /// ceiling.</summary>
    public static DealBlock CanSign(
        bool targetTrades, bool buyerTrades, string buyerHealth,
        int targetGroupPeople, int targetSubsidiaries,
        int buyerGroupPeople, int buyerSubsidiaries, double buyerDebt,
        int marketTotal, FirmLifeOptions o)
    {
        // A party that has stopped trading is reported before any other reason.
        if (!targetTrades || !buyerTrades) return DealBlock.Gone;
        // A company fighting to keep its own head above water closes rather than buys.
        if (FirmHealth.Of(buyerHealth) == FirmHealth.Struggling) return DealBlock.BuyerStruggling;

        int combined = buyerGroupPeople + targetGroupPeople;
        // These are the same limits PickWinner applies, but on counts the caller supplies. There
        // is no minimum-size rule here, and a buyer with no people skips the debt check.
        if (buyerSubsidiaries + 1 + targetSubsidiaries > o.Ceiling.MaxSubsidiaries
            || combined > o.Ceiling.MaxGroupTravellers
            || (buyerGroupPeople > 0 && buyerDebt / buyerGroupPeople > o.Ceiling.MaxDebtShare))
            return DealBlock.Limits;
        // Below the market minimum the ceiling does not apply.
        if (marketTotal < o.Ceiling.MinMarketTravellers || Within(combined, marketTotal, o))
            return DealBlock.None;
        return DealBlock.Ceiling;
    }

    /// <summary>When a deal is signed, and the due diligence visits before it:
    /// spread evenly over the talks, the last one the day before the signing.</summary>
    public static (DateTime SignsUtc, IReadOnlyList<DateTime> Visits) DealDates(Guid targetId, Guid buyerId, DateTime openedUtc, FirmLifeOptions o)
    {
        // Keyed on the two ids only, so a given pair always draws the same number of weeks and
        // visits.
        var rng = Open(targetId, "firm:deal:" + buyerId.ToString("N"));
        // Both ends of each range are inclusive.
        var weeks = o.Talks.WeeksRange;
        // Weeks are counted from 14:00 on the opening day.
        var openedDay = new DateTime(openedUtc.Year, openedUtc.Month, openedUtc.Day, 14, 0, 0, DateTimeKind.Utc);
        var signsUtc = openedDay.AddDays(7 * rng.Next(weeks[0], weeks[1] + 1));
        // At least one visit is needed, since the last one is rewritten below.
        int n = rng.Next(o.Talks.VisitsRange[0], o.Talks.VisitsRange[1] + 1);
        // Visits are spread over the talks less the final week.
        double span = (signsUtc - openedUtc).TotalDays - 7;
        var visits = Enumerable.Range(1, n).Select(i =>
        {
            // Visit i falls round(span × i / (n + 0.5)) days after the opening date, never before
            // day 1. Opening at 10:00 with six weeks gives a span of about 35.17 days; with 3
            // visits they fall on days 10, 20 and 30 before the last is moved.
            var day = openedUtc.Date.AddDays(Math.Max(1, Math.Round(span * i / (n + 0.5))));
            return day.AddHours(13);
        }).ToList();
        // The last visit sits one day before the signing.
        visits[^1] = signsUtc.AddDays(-1).Date.AddHours(13);
        // The signing keeps its 14:00 time, while every visit is at 13:00.
        return (signsUtc, visits);
    }

    /// <summary>
    /// VisitKey and SigningKey both start with this prefix, so all of a deal's entries share it.
    /// </summary>
    public static string DealKeyPrefix(Guid buyerId, Guid targetId) => $"firm:{buyerId:N}:deal:{targetId:N}:";

    /// <summary>The trips a deal puts on the books: for each visit, a few of the
    /// buyer's people travel to the target's head office (Executive); at signing, a
    /// few of the target's people travel to the buyers HQ.</summary>
    public static List<ClientAgendaEntry> DealEntries(
        Guid buyerId, string buyerHqIcao, IReadOnlyList<DealPerson> buyerPeople,
        Guid targetId, string targetName, string targetHqIcao, IReadOnlyList<DealPerson> targetPeople,
        IReadOnlyList<DateTime> visits, DateTime signsUtc, AccountsOptions accounts, int mustGoImportance)
    {
        var entries = new List<ClientAgendaEntry>();
        // Nothing is booked without buyer people or visits; the final-visit step below also relies
        // on at least one of each.
        if (buyerPeople.Count == 0 || visits.Count == 0) return entries;
        // Id order makes "the buyer's first person" stable across calls.
        var buyerOrdered = buyerPeople.OrderBy(p => p.Id).ToList();
        // One entry per person aboard. The shared FirmDateKey is set only when more than one
        // person travels, an empty origin means each person's home, and each entry is posted five
        // days ahead and closes twelve hours before the start.
        void Date(string key, IReadOnlyList<DealPerson> aboard, string origin, string place, DateTime start, string title, int importance)
        {
            foreach (var p in aboard)
                entries.Add(new ClientAgendaEntry
                {
                    ClientId = p.Id, RegionId = p.RegionId, Kind = AgendaKind.Business,
                    Key = key, FirmDateKey = aboard.Count > 1 ? key : null, Title = title,
                    OriginIcao = origin.Length > 0 ? origin : p.HomeIcao, PlaceIcao = place,
                    StartUtc = start, FlexDays = 0,
                    Importance = Math.Clamp(importance, 1, 4), TripType = TripType.Executive,
                    Party = aboard.Count, PostAtUtc = start.AddDays(-5), LastMomentUtc = start.AddHours(-12),
                    Status = AgendaStatus.Planned,
                });
        }
        // Uses whoever Firms.Aboard lists for the key; people must not be empty, since the
        // fallback takes the first.
        IReadOnlyList<DealPerson> Team(Guid firmId, string key, IReadOnlyList<DealPerson> people)
        {
            var aboard = Firms.Aboard(firmId, key, people.Select(p => p.Id).ToList(), accounts);
            if (aboard.Count > 0)
                return people.Where(p => aboard.Contains(p.Id)).OrderBy(p => p.Id).ToList();
            // No booking for the date: the meeting still happens, with the firm's
            // first person.
            return [people.OrderBy(p => p.Id).First()];
        }
        var anyBuyer = buyerOrdered[0];
        // Every visit but the last is due diligence for the buyer's team, at importance 2.
        for (int i = 0; i < visits.Count - 1; i++)
        {
            var key = VisitKey(buyerId, targetId, i + 1);
            Date(key, Team(buyerId, key, buyerOrdered), "", targetHqIcao, visits[i],
                $"Due diligence for {targetName} at {targetHqIcao}", 2);
        }
        // The last visit, the day before signing, sends only the buyer's first person, at
        // importance 3 and numbered visits.Count.
        Date(VisitKey(buyerId, targetId, visits.Count), [anyBuyer], "", targetHqIcao, visits[^1],
            $"To sign for {targetName} at {targetHqIcao}", 3);
        // Without target people there is no signing trip.
        if (targetPeople.Count > 0)
        {
            // The signing brings the buyer's first person and up to three of the target's.
            var key = SigningKey(buyerId, targetId);
            // The target's team is capped at three; the buyer's first person travels from the
            // target's office with them.
            var aboard = Team(targetId, key, targetPeople).Take(3).ToList();
            Date(key, [anyBuyer, .. aboard], targetHqIcao, buyerHqIcao, signsUtc,
                $"The signing at {buyerHqIcao}", mustGoImportance);
        }
        return entries;
    }

    public static string VisitKey(Guid buyerId, Guid targetId, int n) =>
        $"firm:{buyerId:N}:deal:{targetId:N}:visit:{n}";
    public static string SigningKey(Guid buyerId, Guid targetId) =>
        $"firm:{buyerId:N}:deal:{targetId:N}:signing";

    /// <summary>Where a traveller lands when the firm they worked for folds: sometimes
    /// they found a firm of their own, otherwise a room of those left.</summary>
    public static Guid? FoldDestination(Guid clientId, Guid foldedFirmId, IReadOnlyList<Guid> room, FirmLifeOptions o, long seed)
    {
        var rng = Roll(seed, clientId, $"firm:fold:{foldedFirmId:N}");
        // A FoundPercent roll means the person founds their own firm, shown as null; an empty room
        // gives null as well.
        if (rng.NextDouble() * 100 < o.Fold.FoundPercent || room.Count == 0) return null;
        // Sorted first, so the pick does not depend on the order of the room passed in.
        return room.OrderBy(id => id).ElementAt(rng.Next(room.Count));
    }

    /// <summary>Whether a traveller leaves this month to found a firm of their own:
    /// only from a firm of two or more.</summary>
    public static bool Founds(Guid clientId, DateTime monthUtc, int firmPeople, FirmLifeOptions o, long seed)
    {
        // A one-person firm never loses its only traveller to a founding.
        if (!o.Enabled || firmPeople < 2) return false;
        var rng = Roll(seed, clientId, "client:found:" + Month(ClientLifeEvents.MonthStart(monthUtc)));
        // MonthChance turns the yearly percent into this month's chance.
        return rng.NextDouble() < ClientLifeEvents.MonthChance(o.People.FoundPercentPerYear);
    }

    /// <summary>Whether a traveller moves to another firm this month, and to which
    /// one of the room.</summary>
    public static Guid? ChangesFirms(Guid clientId, DateTime monthUtc, IReadOnlyList<Guid> room, FirmLifeOptions o, long seed)
    {
        if (!o.Enabled || room.Count == 0) return null;
        // A different salt from Founds, so the two rolls are independent.
        var rng = Roll(seed, clientId, "client:firm:" + Month(ClientLifeEvents.MonthStart(monthUtc)));
        // No move happens when the roll fails.
        if (rng.NextDouble() >= ClientLifeEvents.MonthChance(o.People.ChangeFirmsPercentPerYear)) return null;
        // Sorted first, so the pick does not depend on the order of the room passed in.
        return room.OrderBy(id => id).ElementAt(rng.Next(room.Count));
    }

    /// <summary>The month's people event: the firm founded, else a move to a
    /// room — with the destination when it is not the founding.</summary>
    public static (PersonMove Move, Guid? FirmId) PersonMonth(Guid clientId, DateTime monthUtc, int firmPeople, IReadOnlyList<Guid> room, FirmLifeOptions o, long seed)
    {
        // Founding is checked first and wins over moving.
        if (Founds(clientId, monthUtc, firmPeople, o, seed))
            return (PersonMove.Founds, null);
        var moved = ChangesFirms(clientId, monthUtc, room, o, seed);
        // A move always carries its destination; founding and doing nothing carry none.
        return moved is { } firm ? (PersonMove.Moves, firm) : (PersonMove.None, null);
    }

    /// <summary>Who leaves a firm: keyed on the firm, the person and the month, so
    /// every pass picks the same people.</summary>
    public static IReadOnlyList<Guid> Leavers(Guid firmId, string what, DateTime monthUtc, IReadOnlyList<Guid> people, int n, long seed) =>
        people.OrderBy(id => WorldRoll.Rng(seed, id, $"firm:{what}:{firmId:N}:{Month(ClientLifeEvents.MonthStart(monthUtc))}").Next())
            .ThenBy(id => id).Take(Math.Max(0, n)).ToList();

    /// <summary>
    /// Builds a free firm name from the person's surname and a sector ending, asking taken for each
    /// candidate.
    /// </summary>
    public static string FoundedName(string personName, string sector,
        Func<string, bool> taken)
    {
        // With no surname, the whole name is used.
        string last = PersonName.Split(personName).Last is { Length: > 0 } surname ? surname : personName;
        // Sectors not in the table get generic endings.
        string[] suffixes = FoundedSuffixes.TryGetValue(sector, out var s) ? s
            : ["Partners", "Group", "Associates"];
        foreach (var candidate in suffixes.Select(suffix => $"{last} {suffix}"))
            if (!taken(candidate)) return candidate;
        // "& Co." comes after every suffix is taken.
        if (!taken($"{last} & Co.")) return $"{last} & Co.";
        // After that, the first suffix is numbered from 2 upward until one is free; this only ends
        // if taken eventually returns false.
        for (int n = 2; ; n++)
        {
            var candidate = string.Create(Us, $"{last} {suffixes[0]} {n}");
            if (!taken(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Short month name and four-digit year in invariant culture.
    /// </summary>
    public static string MonthWords(DateTime utc) => utc.ToString("MMM yyyy", Us);

    // Everything FirmLife writes at the player is built here, so tests and the
    // game render the same words.
    public static string HealthLine(string firm, string health)
    {
        // Any health other than struggling or growing reads as recovering, since lines are only
        // written on a change.
        switch (FirmHealth.Of(health))
        {
            case FirmHealth.Struggling: return $"{firm} is struggling: its people are spending less.";
            case FirmHealth.Growing: return $"{firm} is growing again.";
            default: return $"{firm} is no longer struggling.";
        }
    }

    /// <summary>
    /// Weeks to signing, rounded and at least 1: 38 days gives 5.43, so 5.
    /// </summary>
    public static string TalksLine(string buyer, string target, DateTime signsUtc, DateTime nowUtc) =>
        string.Create(Us, $"{buyer} is in talks to buy {target}: a signing is expected in about " +
        $"{Math.Max(1, (int)Math.Round((signsUtc - nowUtc).TotalDays / 7))} weeks.");

    public static string BoughtLine(string target, string buyer) =>
        $"{target}, now part of {buyer}, names you its preferred operator.";

    public static string SignedLine(string target, string buyer) =>
        $"{target} is now part of {buyer}.";

    // A deal held back because it would put the buyer past the ceiling gets a line
    // in the inbox.
    public static string BlockedLine(string buyer, string target, double sharePercent, string sector) =>
        string.Create(Us, $"{ClientProjects.Possessive(buyer)} bid for {target} was blocked: " +
        $"it would have held {Math.Round(sharePercent):0}% of the region's travellers in {sector.ToLowerInvariant()}.");

    /// <summary>A buyer's talks over a target that ended before the signing.</summary>
    public static string TalksEndedLine(string buyer, string target, string why) =>
        $"{ClientProjects.Possessive(buyer)} talks to buy {target} have ended: {why}.";
    /// <summary>
    /// Limits, and anything else not listed, reads as no longer fitting the buyer's group.
    /// </summary>
    public static string TalksEndedWhy(DealBlock why) => why switch
    {
        DealBlock.Gone => "one of them has closed",
        DealBlock.BuyerStruggling => "the buyer is struggling",
        DealBlock.Ceiling => "the deal would now hold too much of the region's travellers",
        _ => "the deal no longer fits the buyer's group",
    };

    /// <summary>
    /// "booking" is singular for exactly 1; the whereabouts are joined with semicolons after a
    /// space and closed with a period.
    /// </summary>
    public static string FoldedLine(string firm, int released, IReadOnlyList<string> whereabouts) =>
        (released > 0
            ? string.Create(Us, $"{firm} has closed: {released} booking{(released == 1 ? "" : "s")} with you released at no charge.")
            : $"{firm} has closed.")
        + (whereabouts.Count > 0 ? " " + string.Join("; ", whereabouts) + "." : "");

    /// <summary>Where a fold sent a person, as the book's close dialog says it:
    /// now works at, or founded and calls you first.</summary>
    public static string NowAtWords(string person, string firm) =>
        person + " now works at " + firm;

    /// <summary>
    /// The "calls you first" clause is added only when firstCall is true.
    /// </summary>
    public static string FoundedWords(string person, string firm, bool firstCall) =>
        person + " founded " + firm + (firstCall ? " and calls you first" : "");

    /// <summary>A unit that is independent of its head again.</summary>
    public static string IndependentLine(string unit, string head) =>
        unit + " is independent of " + head + " again.";

    public static string SpunOffLine(string firm, string newFirm) =>
        $"{firm} spun off {newFirm}.";

    public static string FoundedLine(string person, string oldFirm, string newFirm, bool firstCall) =>
        $"{person} left {oldFirm} to found {newFirm}{(firstCall ? ": you're their first call" : "")}.";

    public static string JoinedLine(string person, string oldFirm, string newFirm) =>
        $"{person} moved from {oldFirm} to {newFirm}.";

    /// <summary>What the book's close dialog says of a booking a fold ended.</summary>
    public static string ClosedWords(DateTime foldedUtc) =>
        "Closed on " + foldedUtc.ToString("d MMM yyyy", Us) + ": its people moved on";

    public static string ClosesPublic(string firm) => firm + " closes";
    public static string BuysPublic(string buyer, string target) => $"{buyer} buys {target}";
    public static string BlockedPublic(string target) => $"A bid for {target} is blocked";
    public static string SpunOffPublic(string unit) => unit + " is spun off";

    /// <summary>The company record's meta line: kind and head office, and the
    /// group it belongs to when it is a unit of one.</summary>
    public static string ViewLine(string industry, string hqIcao, string group)
    {
        // The kind must be non-empty, since its first letter is capitalised.
        string kind = Firms.KindOf(industry);
        string line = $"{char.ToUpperInvariant(kind[0])}{kind[1..]} · head office {hqIcao}";
        // The group is added only when it is non-empty.
        return group is { Length: > 0 } g ? line + " · part of " + g : line;
    }

    /// <summary>The record's badges while a sale is going on.</summary>
    public static string InTalksToBeBought(string buyer) => "In talks to be bought by " + buyer;
    public static string InTalksToBuy(string target) => "In talks to buy " + target;

    /// <summary>A firm's health as the record prints it: nothing when it is
    /// just steady, the word otherwise.</summary>
    public static string? HealthWord(string health)
    {
        // Normalised first, so unexpected spellings map the same way everywhere.
        var firmHealth = FirmHealth.Of(health);
        // Steady shows nothing; any other health shows its lowercase word.
        return firmHealth != FirmHealth.Steady ? firmHealth.ToLowerInvariant() : null;
    }

    /// <summary>The record's stretch: since a month, or since we know not when.</summary>
    public static string SinceWords(DateTime? sinceUtc) =>
        sinceUtc is { } since ? "since " + MonthWords(since) : "";

    /// <summary>A firm as FirmLife sees it while the month runs its course.</summary>
    sealed class Row
    {
        /// <summary>
        /// The original state, only read; the fields below are this month's working copies.
        /// </summary>
        public FirmState S;
        public string Health;
        public DateTime? HealthSince;
        public Guid? Parent;
        /// <summary>
        /// Gone hides a folded row from every lookup; Talks keeps a row out of further deals this
        /// month.
        /// </summary>
        public bool Gone, Talks;
        /// <summary>
        /// Debt after decay, raised when a spin-off buyer takes on a unit.
        /// </summary>
        public double Debt;
        /// <summary>
        /// Negative people counts start at 0.
        /// </summary>
        public int People;
        public Row(FirmState s)
        {
            // Health is normalised once so the string comparisons in Month hold.
            S = s; Health = FirmHealth.Of(s.Health); HealthSince = s.HealthSinceUtc;
            Parent = s.ParentId; Talks = s.InTalks; People = Math.Max(0, s.People);
        }
    }

    /// <summary>A person a deal may send on a trip.</summary>
    public sealed record DealPerson(Guid Id, string HomeIcao, string RegionId);
}
