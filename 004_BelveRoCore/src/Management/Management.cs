/*
 * Stateless rules that take plain inputs and a ManagementOptions, and return a yes or no, an
 * amount, or a refusal message that is null when the action may go ahead. Cover is the core rule:
 * CapHolds matches managed aircraft, largest first, against own aircraft of equal or larger class,
 * and the lease, cap and offer checks all reuse it with different fleets. Random outcomes come
 * from WorldRoll.Of with a seed, an id and a text label. Weekly offers put the Monday of the
 * date's week in that label, and monthly sales put the month in it. Money is decimal, rounded to
 * the cent away from zero, and the second party always takes the remainder, so the parts add up to
 * the input. Problems lists option values that the other rules are not meant to see.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Randomness;

namespace BelveRo.Core.Management;

/// <summary>
/// One line of a monthly review: a label, the words shown with it, and the signed change to the
/// owner's loyalty. Review fills Loyalty from the Review options, where Problems keeps penalties at
/// 0 or less.
/// </summary>
public sealed record ManagementReviewItem(string Item, string Words, double Loyalty);

public static class Management
{
    public const string UncoveredWords =
        "The company has no aircraft of its own of this class or larger, so the owner gives notice.";

    /// <summary>
    /// PetAboard looks for this text among a trip's semicolon-separated soft requirements, ignoring
    /// case and surrounding spaces.
    /// </summary>
    public const string PetRequest = "Pet on board";
    public const string OwnerTripLock = "The owner's own trip: their time";
    public const string NoPriceToTakeOff = "No price to take it off: it's their own aircraft.";

    /// <summary>
    /// At least one own aircraft of its class or larger for every managed aircraft, and no more than the
    /// cap. Sizes follow the rate-ladder order.
    /// </summary>
    public static bool CapHolds(
        IReadOnlyList<AircraftClass> own,
        IReadOnlyList<AircraftClass> managed,
        ManagementOptions o)
    {
        // A list longer than MaxManaged fails before any class is matched. With MaxManaged 0, even
        // one managed aircraft fails. An empty list passes whenever MaxManaged is 0 or more,
        // because the loop below does not run.
        if (managed.Count > o.MaxManaged)
        {
            return false;
        }

        // After sorting, every aircraft before position k is at least as large as the k-th one and
        // competes for the same own aircraft. So the k-th one needs at least k+1 slots among own
        // aircraft of its class or larger. Because classes are ordered, this counting is enough
        // and no explicit pairing is needed.
        var largestFirst = managed.OrderByDescending(c => c).ToList();
        for (var k = 0; k < largestFirst.Count; k++)
        {
            var n = own.Count(c => c >= largestFirst[k]);
            // Example with MaxManagedPerOwnAircraft 1, own classes of values 3 and 2, and managed
            // 2, 2, 2. Each step finds n = 2. k = 0 and k = 1 pass (2 ≥ 1, 2 ≥ 2), but k = 2 needs
            // 3 slots and fails. A single managed class 3 against own classes 2 and 2 fails at k =
            // 0 with n = 0.
            if (n * o.MaxManagedPerOwnAircraft < k + 1)
            {
                return false;
            }
        }

        return true;
    }

    public static string CapWords(ManagementOptions o) =>
        $"Each managed aircraft needs one of the company's own of its class or larger, and it manages {o.MaxManaged} at most.";

    /// <summary>
    /// The managed aircraft that would have no cover if this lease ended. They are not removed: the
    /// owner gives notice, and they go when it runs out.
    /// </summary>
    public static IReadOnlyList<T> Uncovered<T>(
        IReadOnlyList<AircraftClass> ownAfter,
        IReadOnlyList<(T Agreement, AircraftClass Class)> managed,
        ManagementOptions o)
    {
        // Largest first, so a small one cannot take the cover a large one needs.
        var covered = new List<AircraftClass>();
        var uncovered = new List<T>();
        // OrderByDescending is stable, so agreements of the same class keep their input order.
        // That order decides which of two same-class agreements is left uncovered.
        foreach (var (agreement, c) in managed.OrderByDescending(m => m.Class))
        {
            // Each candidate is tested together with the ones already accepted. Because CapHolds
            // also applies MaxManaged, agreements past that count are listed as uncovered even
            // when own cover would suffice.
            if (CapHolds(ownAfter, [.. covered, c], o))
            {
                covered.Add(c);
            }
            else
            {
                uncovered.Add(agreement);
            }
        }

        // An empty result means every managed aircraft keeps cover after the lease.
        return uncovered;
    }

    /// <summary>
    /// The warning on a lease: when it ends, a managed aircraft it covers would be left without cover.
    /// </summary>
    public static string? LeaseCoverWarning(
        IReadOnlyList<AircraftClass> ownWithout,
        IReadOnlyList<AircraftClass> managed,
        ManagementOptions o) =>
        managed.Count > 0 && !CapHolds(ownWithout, managed, o)
            ? "This lease covers a managed aircraft. When it ends, the owner gives notice, unless another of your own of its class or larger covers it."
            : null;

    /// <summary>
    /// The blocker when the cap refuses: an agreement must be ended first. Null when nothing is managed
    /// or the cap holds.
    /// </summary>
    public static string? CapBlocker(
        IReadOnlyList<AircraftClass> ownAfter,
        IReadOnlyList<AircraftClass> managed,
        ManagementOptions o) =>
        managed.Count > 0 && !CapHolds(ownAfter, managed, o)
            ? CapWords(o) + " End an agreement first."
            : null;

    /// <summary>
    /// The checks run in a fixed order, and the first failure is the only reason returned.
    /// Reordering them changes which message a client sees. Null means an offer may be made.
    /// </summary>
    public static string? OfferBlocker(ManagementOfferCheck c, ManagementOptions o)
    {
        if (!o.Enabled)
        {
            return "Managed aircraft are off.";
        }

        if (c.AlreadyManaged)
        {
            return "The company manages their aircraft already.";
        }

        if (c.HoldsCard)
        {
            return "They hold a jet card with the company.";
        }

        if (c.BooksForGroup)
        {
            return "They book for a group.";
        }

        // The preferred class is matched by rate key, the same key FeeUsdPerMonthByClass uses.
        // Problems requires a positive fee for each listed class.
        if (!o.OwnerClasses.Contains(ClassProfiles.RateKey(c.PreferredClass)))
        {
            return "Owners don't keep " + ClassProfiles.WithArticle(c.PreferredClass) + ".";
        }

        if (!c.TypeInDraw)
        {
            return "Their aircraft's type isn't managed until it's tuned.";
        }

        if (c.TripsPerYear < o.OwnerMinTripsPerYear)
        {
            return $"{c.TripsPerYear} trips a year, under {o.OwnerMinTripsPerYear}.";
        }

        // With money on, a client with no band is refused the same as one under OwnerMinBand. With
        // money off, the band is not looked at.
        if (c.MoneyOn && !(c.Band is { } band && band >= o.OwnerMinBand))
        {
            return "Not wealthy enough to own an aircraft.";
        }

        if (c.Loyalty < o.OfferMinLoyalty)
        {
            return $"Loyalty {c.Loyalty:0} is under {o.OfferMinLoyalty:0}.";
        }

        if (c.TripsFlown < o.OfferMinTripsFlown)
        {
            return $"{c.TripsFlown} trips flown, under {o.OfferMinTripsFlown}.";
        }

        // With the default of 1, any open offer blocks another.
        if (c.OpenOffers >= o.MaxOpenOffers)
        {
            return "The company has an offer open already.";
        }

        // The preferred class is counted as if it were already managed, so passing means accepting
        // the offer would still keep the cap.
        if (!CapHolds(c.OwnClasses, [.. c.ManagedClasses, c.PreferredClass], o))
        {
            return "At the cap. " + CapWords(o);
        }

        // A client never declined passes. With a 90-day wait, the block lifts exactly 90 days
        // after the decline, because the comparison is strict.
        if (c.DeclinedUtc is { } declined && c.NowUtc < declined.AddDays(o.DeclinedWaitDays))
        {
            return "They were turned down lately.";
        }

        return null;
    }

    /// <summary>
    /// Whether these club members are offered management this week. One roll per client per week, on
    /// its own stream label.
    /// </summary>
    public static bool Offers(Guid clientId, DateTime dayUtc, long seed, ManagementOptions o) =>
        WorldRoll.Of(seed, clientId, $"management-offer:{WeekStart(dayUtc):yyyyMMdd}") * 100
            < o.OfferPercentPerWeek;

    /// <summary>
    /// The stream label's week, the Monday these dates fall in.
    /// </summary>
    public static DateTime WeekStart(DateTime dayUtc) =>
        dayUtc.Date.AddDays(-(((int)dayUtc.DayOfWeek + 6) % 7));

    /// <summary>
    /// A class with no fee entry yields 0 rather than an error.
    /// </summary>
    public static decimal Fee(AircraftClass c, ManagementOptions o) =>
        o.FeeUsdPerMonthByClass.GetValueOrDefault(ClassProfiles.RateKey(c));

    public static (decimal Charged, decimal CoveredByOwner) Prorate(
        decimal fee,
        DateTime periodStartUtc,
        DateTime periodEndUtc,
        DateTime endUtc,
        ManagementOptions o)
    {
        // The full fee is charged, with nothing covered, when proration is off or the agreement
        // runs to the period end or beyond.
        if (!o.ProrateLastMonth || endUtc >= periodEndUtc)
        {
            return (fee, 0m);
        }

        var span = (periodEndUtc - periodStartUtc).TotalDays;
        // An end before the period start clamps to 0 days, so nothing is charged.
        var days = Math.Clamp((endUtc - periodStartUtc).TotalDays, 0, span);
        // Example: a fee of 3000 over a 30-day period that ends after 10 days charges 1000.00. A
        // zero-length period charges the full fee instead of dividing by zero.
        var charged = span <= 0 ? fee : Math.Round(fee * (decimal)(days / span), 2, MidpointRounding.AwayFromZero);
        // The covered part is the fee minus the rounded charge, so the two always sum to the fee.
        return (charged, fee - charged);
    }

    /// <summary>
    /// Split a charter price between the company and the owner, each to the cent.
    /// </summary>
    public static (decimal Company, decimal Owner) Split(decimal price, ManagementOptions o) =>
        Split(price, o.CharterSharePercent);

    public static (decimal Company, decimal Owner) Split(decimal price, decimal sharePercent)
    {
        // Example: 1234.57 at 15 percent is 185.1855, rounded to 185.19, leaving the owner
        // 1049.38. The owner takes the remainder, so no cent is lost to rounding.
        var company = Math.Round(price * sharePercent / 100m, 2, MidpointRounding.AwayFromZero);
        return (company, price - company);
    }

    /// <summary>
    /// Math.Round with a digit count rounds halves to even: 249 hours at 50 percent is 124.5 and
    /// gives 124, while 251 hours gives 126.
    /// </summary>
    public static double Allowance(double classHoursPerYear, ManagementOptions o) =>
        Math.Round(classHoursPerYear * o.CharterAllowancePercentOfYear / 100d, 0);

    /// <summary>
    /// Whether this owner allows no pets aboard their aircraft.
    /// </summary>
    public static bool NoPets(Guid ownerId, long seed, ManagementOptions o) =>
        WorldRoll.Of(seed, ownerId, "management-pets") * 100 < o.NoPetsPercent;

    /// <summary>
    /// "Catering; pet on board" matches. An empty requirements string matches nothing.
    /// </summary>
    public static bool PetAboard(Domain.Trip job) =>
        job.SoftRequirements.Split(';', StringSplitOptions.TrimEntries)
            .Contains(PetRequest, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a charter would be a breach, and what it would say. Null once it should proceed.
    /// </summary>
    public static string? CharterBlocker(ManagedCharterCheck c, ManagementOptions o)
    {
        // Checks run in order: the kind of flight, the owner's trip, the allowance, days away,
        // then pets. The first one that fails gives the message.
        if (c.Checkride || c.Freelance || c.RentOut)
        {
            return "Not on the owner's aircraft: no checkrides, freelance gigs or renting out.";
        }

        if (c.OverOwnerTrip)
        {
            return "The owner's trip comes first.";
        }

        // Reaching the allowance exactly is allowed: 120 hours used plus a 5-hour trip against 125
        // passes, and a 6-hour trip is refused. The message shows hours already used, without this
        // trip.
        if (c.HoursUsed + c.TripHours > c.AllowanceHours)
        {
            return $"Past the owner's charter allowance: {c.HoursUsed:0.#} of {c.AllowanceHours:0} h used.";
        }

        // A charter away exactly the maximum number of days passes. Only longer is refused.
        if (c.DaysAway > o.CharterMaxDaysAway)
        {
            return $"Away from its base longer than the owner's {o.CharterMaxDaysAway:0} days.";
        }

        // Both must hold: a pet on a trip for an owner who allows pets passes.
        if (c.PetAboard && c.NoPets)
        {
            return "The owner allows no pets aboard.";
        }

        return null;
    }

    /// <summary>
    /// A monthly salary divided into the part one month's management falls in.
    /// </summary>
    public static decimal MonthlyPilotShare(decimal monthlySalary, int days, ManagementOptions o) =>
        o.CrewMonthlyShareDays <= 0
            ? 0
            : Math.Round(monthlySalary * days / o.CrewMonthlyShareDays, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// What a month under management did to an owner's view of the company.
    /// </summary>
    public static IReadOnlyList<ManagementReviewItem> Review(ManagementReviewInput r, ManagementOptions o)
    {
        var items = new List<ManagementReviewItem>();
        if (r.SquawksOpenPastDays > 0)
        {
            // The count past the day limit arrives on the input, and the limit here is only
            // printed. Loyalty scales with the count: 2 squawks at -3 give -6.
            items.Add(new ManagementReviewItem(
                "Open squawks",
                $"{r.SquawksOpenPastDays} past {o.Review.OpenSquawkDays:0} days",
                o.Review.OpenSquawkLoyalty * r.SquawksOpenPastDays));
        }

        if (r.Damage)
        {
            items.Add(new ManagementReviewItem("Damage", "beyond normal use", o.Review.DamageLoyalty));
        }

        // A net of exactly 0 is not treated as a loss.
        if (r.CharterNetToOwner < 0)
        {
            items.Add(new ManagementReviewItem(
                "Charter",
                "cost the owner more than it earned them",
                o.Review.CharterLossLoyalty));
        }

        // The good-month bonus needs no penalty item and at least one owner trip. A quiet month
        // with no owner trips returns an empty list, which changes nothing.
        if (items.Count == 0 && r.OwnerTrips > 0)
        {
            items.Add(new ManagementReviewItem("The month", "nothing amiss", o.Review.GoodMonthLoyalty));
        }

        return items;
    }

    /// <summary>
    /// What the owner does about misses and loyalty: enough misses inside the window end the agreement,
    /// otherwise loyalty under the floor does.
    /// </summary>
    public static ManagementEnd OwnerNotice(
        IReadOnlyList<DateTime> missesUtc,
        double loyalty,
        DateTime nowUtc,
        ManagementOptions o)
    {
        // Only misses strictly later than now minus the window count. With 365 days, a miss
        // exactly 365 days old no longer counts.
        var recent = missesUtc.Count(m => m > nowUtc.AddDays(-o.MissedWindowDays));
        // Misses are checked first, so OwnerMisses wins even when loyalty is also under the floor.
        if (recent >= o.EndAfterMissed)
        {
            return ManagementEnd.OwnerMisses;
        }

        // Loyalty equal to the floor keeps the agreement.
        return loyalty < o.LeaveBelowLoyalty ? ManagementEnd.OwnerLoyalty : ManagementEnd.None;
    }

    /// <summary>
    /// The chance an owner sells in a month, compounded from the yearly chance so it holds at any
    /// month length. The factor raises it without raising the cap.
    /// </summary>
    public static double SellChancePerMonth(ManagementOptions o, double factor = 1) =>
        Math.Clamp(
            1 - Math.Pow(1 - Math.Clamp(o.SellPercentPerYear * factor, 0, 100) / 100, 1d / 12),
            0,
            1);

    /// <summary>
    /// Whether an owner's aircraft is put for sale this month. One roll per agreement per month, on its
    /// own stream label, so it holds whoever else rolled that day.
    /// </summary>
    public static bool Sells(Guid agreementId, DateTime monthUtc, long seed, ManagementOptions o, double factor = 1) =>
        WorldRoll.Of(seed, agreementId, $"management-sell:{monthUtc:yyyyMM}") < SellChancePerMonth(o, factor);

    /// <summary>
    /// A management cost naming the owner it is billed to.
    /// </summary>
    public static string Billed(string what, string owner) => what + ": billed to " + owner;

    /// <summary>
    /// The ways managed-aircraft options are wrong, so the chain refuses to start.
    /// </summary>
    public static IEnumerable<string> Problems(ManagementOptions o)
    {
        // As an iterator, nothing is checked until the result is enumerated. Every problem is
        // reported, not just the first.
        foreach (var key in o.OwnerClasses)
        {
            if (!Enum.GetValues<AircraftClass>().Any(c => ClassProfiles.RateKey(c) == key))
            {
                yield return "OwnerClasses: " + key + " isn't a class";
                // An unknown key skips the fee check, so it gives a single message.
                continue;
            }

            // A fee of 0 or less counts the same as a missing fee.
            if (!o.FeeUsdPerMonthByClass.TryGetValue(key, out var fee) || fee <= 0)
            {
                yield return "FeeUsdPerMonthByClass: no fee for " + key;
            }
        }

        // Decimal settings are cast to double so one range check covers all of them.
        foreach (var (name, pct) in new[]
        {
            ("CharterSharePercent", (double)o.CharterSharePercent),
            ("OwnerCostMarkupPercent", (double)o.OwnerCostMarkupPercent),
            ("CharterAllowancePercentOfYear", o.CharterAllowancePercentOfYear),
            ("NoPetsPercent", o.NoPetsPercent),
            ("SellPercentPerYear", o.SellPercentPerYear),
            ("OfferPercentPerWeek", o.OfferPercentPerWeek),
        })
        {
            if (pct is < 0 or > 100)
            {
                yield return $"{name}: {pct} is outside 0 to 100";
            }
        }

        if (o.CrewMonthlyShareDays <= 0)
        {
            yield return "CrewMonthlyShareDays: must be above 0";
        }

        // Both counts share one message. 0 is allowed: MaxManaged 0 refuses any managed aircraft,
        // and a per-own value of 0 makes n times 0 fall short at every step.
        if (o.MaxManaged < 0 || o.MaxManagedPerOwnAircraft < 0)
        {
            yield return "MaxManaged: must be 0 or more";
        }

        if (o.OwnerMinBand < 1)
        {
            yield return "OwnerMinBand: must be 1 or more";
        }

        if (o.OfferHours <= 0)
        {
            yield return "OfferHours: must be above 0";
        }

        if (o.EndAfterMissed < 1)
        {
            yield return "EndAfterMissed: must be 1 or more";
        }

        if (o.LeaveBelowLoyalty is < 0 or > 100)
        {
            yield return $"LeaveBelowLoyalty: {o.LeaveBelowLoyalty} is outside 0 to 100";
        }

        if (o.Review.GoodMonthLoyalty < 0)
        {
            yield return "Review.GoodMonthLoyalty: a good month can't take loyalty";
        }

        // 0 is allowed for each penalty. Only a positive value is refused.
        if (o.Review.OpenSquawkLoyalty > 0 || o.Review.DamageLoyalty > 0 || o.Review.CharterLossLoyalty > 0)
        {
            yield return "Review: a squawk left open, damage or a losing charter can't raise loyalty";
        }
    }
}
