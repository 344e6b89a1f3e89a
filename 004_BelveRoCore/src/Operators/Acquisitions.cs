/*
 * Qualifies a buyer for a small operator, prices the operator, and splits the agreed price. The
 * buyer must first pass the entry gates and then the pacing caps. The operator's books turn into
 * yearly revenue and goodwill ("work"), and the ask adds the seller's lean to that. A counteroffer
 * is checked against a floor derived from that ask, and then given odds and a word for those odds.
 * Finally the price splits into deposit, per-airframe shares, goodwill, loans and cash due. Every
 * method is a pure function of its arguments and the options, and money is rounded half away from
 * zero.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;

namespace BelveRo.Core.Operators;

/// <summary>
/// Buying a small operator.
///
/// The seller prices the assets and names a little more; both of those move
/// with how the operator is standing, by its health and by how much it likes
/// you today. The deal starts behind gates and pacing caps; either side names
/// a figure, and the other accepts or counters.
/// </summary>
public static class Acquisitions
{
    private const double DaysPerYear = 365.0;

    /// <summary>
    /// Each gate passes when the buyer's figure is at or above the option's minimum, and the list
    /// order is the order GateProblem reports failures in.
    /// </summary>
    public static IReadOnlyList<AcquisitionGate> Gates(BuyerFacts f, AcquisitionOptions o) =>
    [
        Gate("Days trading", f.DaysTrading, o.MinCompanyDays),
        Gate("Trips delivered", f.DeliveredTrips, o.MinDeliveredTrips),
        Gate("Average reputation", f.AverageReputation, o.MinAverageReputation),
        Gate("Aircraft of your own", f.OwnedAircraft, o.MinOwnedAircraft)
    ];

    /// <summary>
    /// The letter's gates: enough trips delivered, and a home base within reach.
    /// </summary>
    public static IReadOnlyList<AcquisitionGate> EstateGates(BuyerFacts f, double distanceNm, AcquisitionOptions o) =>
    [
        Gate("Trips delivered", f.DeliveredTrips, o.Estate.MinDeliveredTrips),
        new AcquisitionGate(
            "Your home base within reach",
            distanceNm <= o.Estate.WithinNm,
            distanceNm <= o.Estate.WithinNm
                ? FormattableString.Invariant($"{distanceNm:N0} nm away")
                : FormattableString.Invariant($"{distanceNm:N0} nm away, over {o.Estate.WithinNm:N0}"))
    ];

    /// <summary>
    /// The detail floors what the buyer has but formats the need as it is, so a reputation of 3.7
    /// against 4 reads "3 of 4" and the gate fails.
    /// </summary>
    private static AcquisitionGate Gate(string name, double have, double need) =>
        new(name, have >= need, FormattableString.Invariant($"{Math.Floor(have):N0} of {need:N0}"));

    /// <summary>
    /// The one reason the deal cannot start, in gate order, or null.
    /// </summary>
    public static string? GateProblem(BuyerFacts f, IReadOnlyList<AcquisitionGate> gates)
    {
        // Sandbox companies are refused before any gate is looked at, so their message wins over a
        // failed gate.
        if (f.IsSandbox)
        {
            return "A sandbox company can't buy an operator.";
        }

        // Only the first unmet gate is reported, as "Name: Detail.", even when several fail.
        var failed = gates.FirstOrDefault(g => !g.Met);
        return failed is null ? null : failed.Name + ": " + failed.Detail + ".";
    }

    /// <summary>
    /// The per-buyer pacing caps for <i>starting</i> a deal. <c>underOfferToOther</c>
    /// is "some other buyer's offer is live on this operator right now".
    /// </summary>
    /// <param name="openDeals">Deals already in flight or waiting on signatures.</param>
    /// <param name="lastPurchaseUtc">Last accepted purchase, this buyer.</param>
    /// <param name="boughtInRegion">Accepted purchases in the target's region, ever.</param>
    /// <param name="declinedUntilUtc">Their cooldown from a decline, if any.</param>
    /// <param name="underOfferToOther">Someone else's offer is live on this one.</param>
    /// <param name="nowUtc">Now.</param>
    public static string? CapProblem(
        int openDeals,
        DateTime? lastPurchaseUtc,
        int boughtInRegion,
        DateTime? declinedUntilUtc,
        bool underOfferToOther,
        DateTime nowUtc,
        AcquisitionOptions o,
        DateTime? askAgainUtc = null)
    {
        // The checks run in a fixed order and only the first hit is returned: another buyer's live
        // offer, then open deals, purchase spacing, the region cap, a decline cooldown, and last
        // the seller's soft wait.
        if (underOfferToOther)
        {
            return "It's under offer to another company.";
        }

        if (openDeals >= o.MaxOpenDeals)
        {
            return "You have "
                   + (o.MaxOpenDeals == 1 ? "a deal" : $"{o.MaxOpenDeals} deals")
                   + " open already: one at a time.";
        }

        // The wait is counted from the last accepted purchase, so with 30 days between purchases a
        // buyer who bought on day 0 is refused until day 30.
        if (lastPurchaseUtc is { } last && nowUtc < last.AddDays(o.DaysBetweenPurchases))
        {
            return FormattableString.Invariant(
                $"Your last purchase was on {last:MMM d}: the next can be from {last.AddDays(o.DaysBetweenPurchases):MMM d}.");
        }

        // Counts purchases in the region with no time limit, so once the cap is reached this check
        // blocks the region for good.
        if (boughtInRegion >= o.MaxPerRegion)
        {
            return $"You've bought {boughtInRegion} of this region's operators: {o.MaxPerRegion} at most.";
        }

        if (declinedUntilUtc is { } until && nowUtc < until)
        {
            return FormattableString.Invariant($"It said no: you can ask again from {until:MMM d}.");
        }

        // The seller's own "ask again later", with no reason given.
        if (askAgainUtc is { } soft && nowUtc < soft)
        {
            return FormattableString.Invariant($"You asked it lately: you can ask again from {soft:MMM d}.");
        }

        return null;
    }

    public static double WillingPercent(OperatorHealth health, RelationStanding standing, AcquisitionOptions o)
    {
        // Both tables are keyed by the enum's name, and a missing key adds 0. WillingPercentRange
        // must have floor at most ceiling, or Math.Clamp throws; when the range isn't exactly two
        // values the result is clamped to 0..100.
        var points = o.WillingPercentByHealth.GetValueOrDefault(health.ToString())
                     + o.WillingPointsByStanding.GetValueOrDefault(standing.ToString());
        return o.WillingPercentRange is [var floor, var ceiling]
            ? Math.Clamp(points, floor, ceiling)
            : Math.Clamp(points, 0.0, 100.0);
    }

    /// <summary>
    /// A time drawn across the options' window: <paramref name="draw"/> in 0..1,
    /// so the outcome is a fixed date per deal.
    /// </summary>
    public static DateTime Within(DateTime from, double[] hours, double draw) =>
        hours is [var min, var max] ? from.AddHours(min + (max - min) * Math.Clamp(draw, 0.0, 1.0)) : from;

    /// <summary>
    /// Like Within but in days: with ClosingDays [3, 9] and a draw of 0.5 the deal closes 6 days
    /// after acceptance; any other array length closes at once.
    /// </summary>
    public static DateTime ClosesUtc(DateTime acceptedUtc, AcquisitionOptions o, double draw) =>
        o.ClosingDays is [var min, var max]
            ? acceptedUtc.AddDays(min + (max - min) * Math.Clamp(draw, 0.0, 1.0))
            : acceptedUtc;

    /// <summary>
    /// The window's revenue scaled to a year, counting only the part of the
    /// window the books cover (at least the minimum book days). A business with
    /// nothing in the books comes out at zero.
    /// </summary>
    public static decimal YearlyRevenue(decimal windowRevenueNow, double bookDays, OperatorOptions books, AcquisitionOptions o)
    {
        // A non-positive window or no revenue gives 0 before the division can misbehave.
        if (books.WindowDays <= 0 || windowRevenueNow <= 0)
        {
            return 0;
        }

        // The window counts revenue with exponential fading, so books only bookDays old fill 1 -
        // e^(-days/window) of it. With a window of 30, revenue 30,000 and 30 book days, the
        // filling is about 0.632, about 1,582 a day, or about 577,400 a year. A full book gives
        // 365,000. MinBookDays keeps very young books from being inflated further.
        var filling = 1 - Math.Exp(-Math.Max(Math.Max(0.0, bookDays), o.MinBookDays) / books.WindowDays);
        return filling <= 0 ? 0 : Math.Round(
            windowRevenueNow / (decimal)(books.WindowDays * filling) * (decimal)DaysPerYear,
            0,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The work, goodwill: a yearly profit at a well-run margin for a few years.
    /// </summary>
    public static decimal Work(decimal yearlyRevenue, AcquisitionOptions o) =>
        Math.Round(
            Math.Max(0, yearlyRevenue) * (decimal)(o.GoodwillYears * o.WellRunMarginPercent / 100),
            0,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// Lean on top of book value from how they're going and how they stand with you.
    /// </summary>
    public static double LeanPercent(OperatorHealth health, RelationStanding standing, AcquisitionOptions o, RelationOptions relations) =>
        o.PricePercentByHealth.GetValueOrDefault(health.ToString()) + OperatorRelations.QuotePercent(standing, relations);

    /// <summary>
    /// The lowest a seller's lean can ever take the price, as a percent of the
    /// parts: 100% plus the most negative health and standing terms.
    /// <see cref="MinCounter"/> reads this.
    /// </summary>
    public static double LowestAskPercent(AcquisitionOptions o, RelationOptions relations) =>
        100.0
        + Math.Min(0.0, o.PricePercentByHealth.Values.DefaultIfEmpty(0.0).Min())
        + Math.Min(0.0, relations.QuotePercent.Values.DefaultIfEmpty(0.0).Min());

    /// <summary>
    /// The seller's ask: the fleet's value, the work (capped at a share of the
    /// fleet's value), and the lean for the standing they're in, rounded to 10,000.
    /// </summary>
    public static AskParts Ask(
        decimal ownedFleetValue,
        decimal yearlyRevenue,
        OperatorHealth health,
        RelationStanding standing,
        AcquisitionOptions o,
        RelationOptions relations)
    {
        // For example, revenue 1,000,000 with 3 goodwill years at a 10% margin gives work of
        // 300,000, before the fleet cap.
        var work = Work(yearlyRevenue, o);
        // The cap applies only when there is owned fleet value and a positive cap percent;
        // otherwise the work stands uncapped.
        if (ownedFleetValue > 0 && o.MaxWorkPercentOfFleet > 0)
        {
            work = Math.Min(
                work,
                Math.Round(
                    ownedFleetValue * (decimal)(o.MaxWorkPercentOfFleet / 100),
                    0,
                    MidpointRounding.AwayFromZero));
        }

        var percent = LeanPercent(health, standing, o, relations);
        // Fleet 2,000,000, work capped at 200,000 and a lean of +5% give 2,310,000, which goes
        // through AircraftMarket.RoundTo to a multiple of 10,000. The Math.Max stops a lean below
        // -100% from making the ask negative.
        var ask = AircraftMarket.RoundTo((ownedFleetValue + work) * (decimal)(1 + percent / 100), 10_000);
        return new AskParts(ownedFleetValue, work, percent, Math.Max(0, ask));
    }

    /// <summary>Null when the counter is worth weighing: under the ask, and at or over its floor (see <see cref="MinCounter"/>).</summary>
    public static string? CounterProblem(
        decimal counter,
        decimal ask,
        decimal parts,
        AcquisitionOptions o,
        RelationOptions relations)
    {
        // A counter below the ask is refused outright when the floor already reaches the ask, and
        // refused with the floor's figure when it is below the floor; otherwise it is weighed. A
        // counter at or over the ask is always refused.
        if (counter < ask)
        {
            return MinCounter(ask, parts, o, relations) >= ask
                ? "It won't come down from its ask: accept it or let it go."
                : counter < MinCounter(ask, parts, o, relations)
                    ? FormattableString.Invariant($"A counter starts at {Usd.Text(MinCounter(ask, parts, o, relations))}.")
                    : null;
        }

        return "A counter is under the ask: accept the ask instead.";
    }

    /// <summary>
    /// The floor a counter is worth naming: a share of the seller's own ask or
    /// the parts at the lowest ask percent, whichever is higher, rounded up to
    /// 10,000.
    /// </summary>
    public static decimal MinCounter(decimal ask, decimal parts, AcquisitionOptions o, RelationOptions relations) =>
        Math.Ceiling(
                Math.Max(
                    ask * (decimal)(o.MinCounterPercentOfAsk / 100),
                    parts * (decimal)(LowestAskPercent(o, relations) / 100))
                / 10_000)
            * 10_000;

    /// <summary>
    /// The odds on a counter (within <c>CounterOddsPercent</c>): how far it
    /// sits between the floor <see cref="MinCounter"/> uses and the ask, plus
    /// the points for how they're going (<c>CounterPointsByHealth</c>).
    /// </summary>
    public static double CounterOdds(
        decimal counter,
        decimal ask,
        decimal parts,
        OperatorHealth health,
        AcquisitionOptions o,
        RelationOptions relations)
    {
        // Without exactly two odds bounds, or with a non-positive ask, the counter gets 0 odds.
        if (o.CounterOddsPercent is not [var base_, var top] || ask <= 0)
        {
            return 0;
        }

        // The floor is taken as a fraction of the ask. A floor at or over the ask puts every
        // counter at the top of the range, though CounterProblem refuses those counters anyway.
        var floor = (double)(MinCounter(ask, parts, o, relations) / ask);
        // With a floor of 0.9 and a counter at 0.95 of the ask, the counter sits halfway: over is
        // 0.5.
        var over = floor >= 1 ? 1.0 : Math.Clamp(((double)(counter / ask) - floor) / (1 - floor), 0.0, 1.0);
        var points = o.CounterPointsByHealth.GetValueOrDefault(health.ToString());
        // With base 10 and top 70, half way gives 40. The health points are added, and the result
        // is clamped back into base..top and rounded to one decimal.
        return Math.Round(Math.Clamp(base_ + (top - base_) * over + points, base_, top), 1);
    }

    /// <summary>
    /// The word for the odds (<c>AcquisitionOptions.BandEdges</c>: below the
    /// first edge a long shot, between up the ladder, at or over the last likely).
    /// </summary>
    public static string Band(double odds, AcquisitionOptions o)
    {
        // Edges other than exactly three values fall back to 25, 50 and 75, so odds of 50 read
        // "Good" and 24.9 "Long shot".
        var (first, second, third) = o.BandEdges is [var a, var b, var c]
            ? (a, b, c)
            : (25, 50, 75);
        return odds >= third ? "Likely" : odds >= second ? "Good" : odds >= first ? "Fair" : "Long shot";
    }

    // The deposit, in whole dollars.
    public static decimal Deposit(decimal price, AcquisitionOptions o) =>
        Math.Round(price * (decimal)(o.DepositPercent / 100), 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The shares of the price: each airframe gets its part in proportion to its
    /// value against the fleet plus the work (rounded remainders to the richest
    /// airframe, so the shares sum to the fleet's part exactly), and the rest
    /// is goodwill.
    /// </summary>
    public static (IReadOnlyList<decimal> FleetShares, decimal FleetGoodwill) Shares(
        IReadOnlyList<decimal> aircraftValues, decimal price, decimal work)
    {
        // A negative work counts as zero. With no airframes, or no positive parts, the whole price
        // becomes goodwill.
        var parts = aircraftValues.Sum() + Math.Max(0, work);
        if (aircraftValues.Count == 0 || parts <= 0)
        {
            return (Array.Empty<decimal>(), price);
        }

        // Each airframe's share is rounded separately, so the shares can miss the rounded fleet
        // total by a few dollars. For example, airframes of 1,000,000 and 500,000, work of 500,000
        // and a price of 2,000,000 give shares of 1,000,000 and 500,000, and goodwill of 500,000.
        var shares = aircraftValues.Select(v =>
            Math.Round(v * price / parts, 0, MidpointRounding.AwayFromZero)).ToArray();
        var fleet = Math.Round(aircraftValues.Sum() * price / parts, 0, MidpointRounding.AwayFromZero);
        // IndexOf finds the first of several equal maxima, so ties give the remainder to the
        // earlier airframe.
        var richest = Array.IndexOf(aircraftValues.ToArray(), aircraftValues.Max());
        shares[richest] += fleet - shares.Sum();
        return (shares, price - fleet);
    }

    // The cash due: the price less the deposit and, when financed, less the
    // loans on the fleet's shares.
    public static decimal CashDue(decimal price, decimal deposit, decimal fleetShares, bool financed, decimal loanDownPaymentPercent) =>
        price - deposit - (financed ? Loans(fleetShares, loanDownPaymentPercent) : 0);

    /// <summary>
    /// The down payment is clamped to 0..100%, so fleet shares of 1,800,000 at 20% down borrow
    /// 1,440,000, and CashDue subtracts that along with the deposit.
    /// </summary>
    public static decimal Loans(decimal fleetShares, decimal loanDownPaymentPercent) =>
        Math.Round(
            fleetShares * (decimal.One - Math.Clamp(loanDownPaymentPercent, 0, 100) / 100),
            0,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// How many crew an airframe makes: the captain it's born with, and a first
    /// officer where the type needs one or its costs pay one.
    /// </summary>
    public static CrewToMake CrewFor(AircraftType type, TypeCostOptions? costs) =>
        new(
            1,
            type is not null && CrewRules.NeedsFirstOfficer(type) || costs?.FirstOfficerSalaryPerYear > 0 ? 1 : 0);

    // The stay-on for a kept crew after the change.
    public static decimal StayBonus(decimal yearlyPay, AcquisitionOptions o) =>
        Math.Round(
            Math.Max(0, yearlyPay) * (decimal)(o.Crew.StayBonusPercentOfYear / 100),
            0,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// Clients come across with the inherited loyalty, or with what they
    /// already have with the buyer if that is higher.
    /// </summary>
    public static double InheritedLoyalty(double? withBuyer, AcquisitionOptions o) =>
        Math.Max(o.Clients.InheritedLoyalty, withBuyer ?? 0);

    /// <summary>
    /// An estate: several airframes and the people to fly them, bought as one
    /// lot. The price is the sum of its fold prices.
    /// </summary>
    public static decimal EstatePrice(IEnumerable<decimal> foldPrices) => foldPrices.Sum();
}
