/*
 * Stateless rules for a prepaid flight-hour card. They decide whether a card may be offered, price
 * it from the class's charter rate, judge whether a trip is covered and how far a flexible one
 * must move, and turn a call's legs into hours split into card and overage money. They also time
 * hand-overs to other operators, end, refund and renew cards, and list bad settings. No state is
 * shared: each method reads only its arguments and the options. A sale typically chains ClassFor,
 * Rate and Price; a call chains Covers, CallHours and Debit.
 */
namespace BelveRo.Core.JetCards;

using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Randomness;

public static class JetCards
{
    public const string NoCancel = "A jet card's call: hand it to an operator instead";
    public const string TimeLock = "Their jet card: the time is theirs";

    /// <summary>
    /// A business trip bills the firm's card when there is one. Otherwise, including a business
    /// trip with no firm card, it bills the holder's own card, which may be null.
    /// </summary>
    public static Guid? CardFor(bool business, Guid? firmCardId, Guid? ownCardId) => business && firmCardId is Guid card ? card : ownCardId;

    /// <summary>
    /// Negative hours count as 0 and the fee is clamped to 0–100 percent. So 5 hours at a 40
    /// percent fee gives 2.00, and 5 hours at 150 percent gives 5.00.
    /// </summary>
    public static double CallOffHours(double callHours, double feePercent) => Math.Round(Math.Max(0, callHours) * Math.Clamp(feePercent, 0, 100) / 100.0, 2);

    /// <summary>
    /// Returns the first failing reason, or null when every check passes, so the order of checks
    /// decides which message is shown. A renewal passes the holds-a-card check.
    /// </summary>
    public static string? OfferBlocker(JetCardOfferCheck c, JetCardOptions o)
    {
        if (!o.Enabled) return "Jet cards are off.";
        if (!c.SubchartersOn) return "Jet cards need sub-charters: they are the guarantee.";
        if (c.HoldsCard && !c.Renewal) return "They hold a card with the company already.";
        if (c.ManagedForThem) return "The company manages their aircraft.";
        if (c.OpenOfferAtCompany) return "The company has an offer open already.";
        if (c.Loyalty < o.MinLoyalty) return $"Loyalty {c.Loyalty:0} is under {o.MinLoyalty:0}.";
        if (c.TripsDelivered < o.MinTrips) return $"{c.TripsDelivered} trips delivered, under {o.MinTrips}.";
        // Settings entries are compared with the enum name, ignoring case. An entry that names no
        // group matches nothing.
        if (!o.Groups.Any(g => string.Equals(g, c.Group.ToString(), StringComparison.OrdinalIgnoreCase))) return $"{c.Group} clients aren't offered cards.";
        // Checked only when a budget is known. With 100,000 left and BudgetFitPercent 50, any
        // price above 50,000 blocks.
        if (c.BudgetLeft is decimal left && c.CardPrice > left * (decimal)(o.BudgetFitPercent / 100)) return "The card is past what's left of their budget this year.";
        // Equity must reach the percent of all balances with this card's price added. For example,
        // balances of 200,000 plus a 50,000 price at 40 percent need equity of at least 100,000.
        if (c.CompanyEquity < (c.CardBalances + c.CardPrice) * (decimal)(o.MinWorthPercentOfBalances / 100)) return "The company isn't worth its card balances with this one in.";
        return null;
    }

    public static bool Offers(Guid tripId, long seed, JetCardOptions o) => WorldRoll.Of(seed, tripId, "jetcard-offer") * 100 < o.OfferChancePercent;

    /// <summary>
    /// Returns the most-flown class, with ties going to the higher enum value. Zero counts are
    /// dropped, so an empty or all-zero map gives null.
    /// </summary>
    public static AircraftClass? ClassFor(IReadOnlyDictionary<AircraftClass, int> flownByClass) => flownByClass.Where(p => p.Value > 0)
        .OrderByDescending(p => p.Value).ThenByDescending(p => p.Key).Select(p => (AircraftClass?)p.Key).FirstOrDefault();

    /// <summary>
    /// The table rate is scaled and rounded to whole units, half away from zero. A class with no
    /// entry throws rather than pricing at zero.
    /// </summary>
    public static decimal Rate(AircraftClass c, EconomyOptions e) => e.CharterRatesPerHour.TryGetValue(ClassProfiles.RateKey(c), out var r)
        ? Math.Round(r * e.Scale, 0, MidpointRounding.AwayFromZero)
        : throw new InvalidOperationException($"No charter rate for {c}.");

    /// <summary>
    /// Rounded to whole units: a rate of 4,250 for 25 hours gives 106,250.
    /// </summary>
    public static decimal Price(decimal rate, double hours) => Math.Round(rate * (decimal)hours, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// AddMonths clamps to month end, so a one-month card sold on 31 January expires on the last
    /// day of February.
    /// </summary>
    public static DateTime ExpiresUtc(DateTime soldUtc, JetCardOptions o) => soldUtc.AddMonths(o.ExpiryMonths);

    public static double NoticeHours(bool peak, JetCardOptions o) => peak ? o.PeakNoticeHours : o.CallNoticeHours;

    /// <summary>
    /// Exclusions return the first reason that applies; after them, notice decides. A trip at or
    /// beyond notice is covered with no shift. A flexible trip inside notice is covered but must
    /// move by the gap to the longer of today's notice and the moved day's notice. For example,
    /// with notice 24, a peak moved day at 48, and 10 hours to go, the shift is 38 hours.
    /// </summary>
    public static JetCardCover Covers(JetCardCoverInput t, JetCardOptions o)
    {
        if (t.IsContract || t.Tie == DateTie.Contract) return JetCardCover.No("A contract's flight.");
        if (t.IsTender || t.Tie == DateTie.Tender) return JetCardCover.No("A tender's trip.");
        if (t.IsContractedProject) return JetCardCover.No("A contracted project's flight.");
        if (t.Tie == DateTie.Weather) return JetCardCover.No("A weather call.");
        if (t.IsOverflow) return JetCardCover.No("An overflow trip.");
        if (t.IsFreelance) return JetCardCover.No("A freelance gig.");
        if (t.IsCrewMove) return JetCardCover.No("A crew move.");
        // Classes are compared by enum numeric order.
        if (t.JobMinClass > t.CardClass) return JetCardCover.No($"It needs {ClassProfiles.WithArticle(t.JobMinClass)}, past the card's class.");
        if (t.Pax > t.CardSeats) return JetCardCover.No($"{t.Pax} passengers, past the card's {t.CardSeats} seats.");
        // Any one stop beyond the radius from base excludes the trip; an empty list passes.
        if (t.StopDistancesFromBaseNm.Any(d => d > o.ServiceAreaNm)) return JetCardCover.No($"A stop past the card's {o.ServiceAreaNm:N0} nm service area.");
        var notice = NoticeHours(t.Peak, o);
        if (t.HoursUntilDeparture >= notice) return new JetCardCover(true, 0, null);
        if (!t.Flexible) return JetCardCover.No($"Inside the card's {notice:0}-hour notice.");
        // When the moved day's peak flag is unknown, today's flag is reused.
        var moved = Math.Max(notice, NoticeHours(t.PeakOnMovedDay ?? t.Peak, o));
        return new JetCardCover(true, moved - t.HoursUntilDeparture, null);
    }

    /// <summary>
    /// A class with no setting falls back to one hour; Problems reports missing or non-positive
    /// entries.
    /// </summary>
    public static double DailyMinimum(AircraftClass c, JetCardOptions o) => o.DailyMinimumHoursByClass.TryGetValue(ClassProfiles.RateKey(c), out var h) ? h : 1;

    /// <summary>The card's hours for one call: its legs grouped by departure day, each day held to the minimum, summed at the block time the regular rules use.</summary>
    public static double CallHours(IReadOnlyList<JetCardLeg> legs, AircraftClass cardClass, double cruiseKtas, EconomyOptions e, JetCardOptions o)
    {
        var minimum = DailyMinimum(cardClass, o);
        // Days are keyed on the UTC date, so legs either side of UTC midnight form two days. For
        // example, legs of 0.6 and 0.7 hours with a 2-hour minimum bill 2, and a 3.1-hour leg the
        // next day makes 5.1. No legs gives 0.
        return Math.Round(legs.GroupBy(l => l.DepartsUtc.Date).Sum(day => Math.Max(minimum, day.Sum(l => CharterPricing.EstimateBlockHours(l.DistanceNm, cruiseKtas, e.BlockTime)))), 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Hours come off the card up to what is left, with negative hours left treated as 0, and the
    /// rest is overage. The peak surcharge is on the whole call. For example, 6 hours with 4 left
    /// at 1,000 and 10 percent gives card 4 (4,000), over 2 (2,000) and a surcharge of 600.
    /// </summary>
    public static JetCardDebit Debit(double callHours, double hoursLeft, decimal rate, bool peak, JetCardOptions o)
    {
        decimal Money(double h) => Math.Round(rate * (decimal)h, 2, MidpointRounding.AwayFromZero);
        var card = Math.Min(callHours, Math.Max(0, hoursLeft));
        var over = Math.Round(callHours - card, 2);
        var surcharge = peak ? Math.Round(Money(callHours) * o.PeakSurchargePercent / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
        return new(card, over, Money(card), Money(over), surcharge);
    }

    /// <summary>
    /// The hand-over window opens CommitHours before the client's time.
    /// </summary>
    public static DateTime CommitUtc(DateTime clientTimeUtc, JetCardOptions o) => clientTimeUtc.AddHours(-o.CommitHours);

    /// <summary>
    /// True only from the commit time up to, but not at, the client's time, and only when none of
    /// the blocking flags is set.
    /// </summary>
    public static bool HandsOver(DateTime nowUtc, DateTime clientTimeUtc, bool inHand, bool crews, bool withOperator, bool kept, JetCardOptions o) =>
        nowUtc >= CommitUtc(clientTimeUtc, o) && nowUtc < clientTimeUtc && !inHand && !crews && !withOperator && !kept;

    /// <summary>
    /// The count includes this miss, so MissesToEnd of 1 ends the card on the first miss.
    /// </summary>
    public static bool EndsAfterMiss(int missedWithThis, JetCardOptions o) => missedWithThis >= o.MissesToEnd;

    /// <summary>
    /// When several apply, order picks the reason: expiry, then misses, then retired, then dormant.
    /// </summary>
    public static JetCardEnd EndOf(DateTime nowUtc, DateTime expiresUtc, int missed, bool holderDormant, bool holderRetired, JetCardOptions o) =>
        nowUtc >= expiresUtc ? JetCardEnd.Expired
        : missed >= o.MissesToEnd ? JetCardEnd.Misses
        : holderRetired ? JetCardEnd.Retired
        : holderDormant ? JetCardEnd.Dormant
        : JetCardEnd.None;

    /// <summary>
    /// Unused hours are paid back at the given rate; negative hours count as 0.
    /// </summary>
    public static decimal Refund(double hoursLeft, decimal rate) => Math.Round(rate * (decimal)Math.Max(0, hoursLeft), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Offered only to holders who have flown, never missed, and are at or under the threshold.
    /// </summary>
    public static bool OffersRenewal(double hoursLeft, int flown, int missed, JetCardOptions o) => flown > 0 && missed == 0 && hoursLeft <= o.RenewAtHoursLeft;

    /// <summary>
    /// Carries value across rates: 10 hours at 4,000 into a 5,000 rate gives 8.00. A non-positive
    /// new rate carries nothing.
    /// </summary>
    public static double RolledHours(double oldHoursLeft, decimal oldRate, decimal newRate) => newRate > 0 ? Math.Round(Math.Max(0, oldHoursLeft) * (double)(oldRate / newRate), 2) : 0;

    /// <summary>
    /// For example, 2,500 at a 5,000 rate gives 0.5 hours; a non-positive rate gives 0.
    /// </summary>
    public static double RemedyHours(decimal money, decimal rate) => rate > 0 ? Math.Round((double)(money / rate), 2) : 0;

    /// <summary>
    /// Yields every settings error instead of stopping at the first, and rechecks on each
    /// enumeration.
    /// </summary>
    public static IEnumerable<string> Problems(JetCardOptions o)
    {
        // Classes may share a rate key, so each key is checked and reported once.
        foreach (var key in Enum.GetValues<AircraftClass>().Select(ClassProfiles.RateKey).Distinct())
            if (!o.DailyMinimumHoursByClass.TryGetValue(key, out var h) || h <= 0) yield return $"DailyMinimumHoursByClass: no minimum for {key}";
        if (o.Hours <= 0) yield return "Hours: must be above 0";
        if (o.CallNoticeHours < 0 || o.PeakNoticeHours < o.CallNoticeHours) yield return "PeakNoticeHours: must be at least CallNoticeHours, both 0 or more";
        if (o.CommitHours <= 0 || o.CommitHours > o.CallNoticeHours) yield return "CommitHours: must be above 0 and within CallNoticeHours";
        if (o.ServiceAreaNm <= 0) yield return "ServiceAreaNm: must be above 0";
        if (o.MissesToEnd < 1) yield return "MissesToEnd: must be 1 or more";
        if (o.ExpiryMonths < 1) yield return "ExpiryMonths: must be 1 or more";
        // The decimal surcharge is cast so both percents share one range check.
        foreach (var (name, pct) in new[] { ("OfferChancePercent", o.OfferChancePercent), ("PeakSurchargePercent", (double)o.PeakSurchargePercent) })
            if (pct < 0 || pct > 100) yield return $"{name}: {pct} is outside 0 to 100";
        if (o.BudgetFitPercent <= 0 || o.MinWorthPercentOfBalances <= 0) yield return "BudgetFitPercent and MinWorthPercentOfBalances: must be above 0";
        if (o.OfferHours <= 0) yield return "OfferHours: must be above 0";
        if (o.RenewAtHoursLeft < 0 || o.RenewAtHoursLeft >= o.Hours) yield return "RenewAtHoursLeft: must be 0 or more and under Hours";
        if (o.HandOverRetries < 0) yield return "HandOverRetries: must be 0 or more";
        if (o.SubCharterLoyalty > 0) yield return "SubCharterLoyalty: a hand-over can't raise loyalty";
        if (o.MinLoyalty < 0 || o.MinLoyalty > 100) yield return $"MinLoyalty: {o.MinLoyalty} is outside 0 to 100";
        foreach (var g in o.Groups) if (!Enum.TryParse<ClientGroup>(g, true, out _)) yield return $"Groups: {g} isn't a client group";
    }
}
