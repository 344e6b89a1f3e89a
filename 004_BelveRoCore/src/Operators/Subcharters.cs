/*
 * Decides whether a client trip may be passed to another operator, what that operator would
 * charge, how it would fly the legs, and what follows afterwards. Blocker and WeeklyBlocker gate
 * the handover. MarketFor and StayNights feed Quote, and Plan lays out the legs from the trip's
 * itinerary. ExpiresUtc and HoldsUntilUtc take their times from a finished plan. Standing, the
 * refund and fee methods and the cabin helpers turn the flown result into reputation, money and
 * warnings. Everything is static and keeps no state, and Plan's chance draws come only from its
 * seed string, so the same seed always gives the same plan.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Operators;

/// <summary>The rules of asking another operator to fly a booking.</summary>
public static class Subcharters
{
    /// <summary>Whether a trip can be handed over. Null when it can.</summary>
    public static string? Blocker(Trip trip, DateTime now, SubcharterOptions o)
    {
        // The checks run in this order and the first one that fails is returned, so a trip that
        // breaks several rules reports only the earliest.
        if (trip.Status is not (TripStatus.Accepted or TripStatus.Booked))
        {
            return "Only a booking or the trip in hand can go to an operator.";
        }

        if (trip.IsFreelance)
        {
            return "A freelance job is its operator's own.";
        }

        if (trip.IsFerry)
        {
            return "A ferry flies no client.";
        }

        if (trip.SubcharterId is not null)
        {
            return "An operator is already flying it.";
        }

        if (trip.PassedOnById is not null)
        {
            return "An operator passed it to you to fly: it can't go to another one.";
        }

        if (trip.CaptainId is not null)
        {
            return "It's with one of your crews: recall it first.";
        }

        // Either a recorded block-out or an actual on any single leg is enough to count the trip
        // as under way.
        if (trip.FirstBlockOutUtc is not null || trip.Legs.Any(l => l.Actual is not null))
        {
            return "It's under way: a trip with a leg flown can't be handed over.";
        }

        // For example, with MinLeadHours 6 and now at 10:00, a departure before 16:00 is refused;
        // the 0.# format shows 6 as "6" and 6.5 as "6.5".
        if (TripRules.DepartsUtc(trip) < now.AddHours(o.MinLeadHours))
        {
            return $"The client leaves in under {o.MinLeadHours:0.#} h: no operator can be there in time.";
        }

        // Reaching here means every check passed, and callers read null as permission.
        return null;
    }

    /// <summary>What is worth asking another operator to fly this for — a further leg costed at the class it is flown in.</summary>
    public static decimal MarketFor(Trip trip, AircraftClass flown, EconomyOptions economy)
    {
        // A positive MarketPrice wins; zero or less falls back to the booked Price.
        var market = trip.MarketPrice > 0 ? trip.MarketPrice : trip.Price;
        // This leans on the declared order of AircraftClass: flying at or below the trip's minimum
        // class keeps the market price unscaled.
        if (flown <= trip.MinClass)
        {
            return market;
        }

        var cheap = economy.CharterRatesPerHour.GetValueOrDefault(
            ClassProfiles.RateKey(trip.MinClass));
        var dear = economy.CharterRatesPerHour.GetValueOrDefault(ClassProfiles.RateKey(flown));
        // The price is scaled by the ratio of hourly rates, for example market 10,000 at a cheap
        // rate of 2,000 and a dear rate of 3,000 gives 15,000. A missing rate reads as 0, and a
        // dear rate not above the cheap one leaves the price as it was.
        return cheap > 0 && dear > cheap
            ? Math.Round(market * dear / cheap, 0, MidpointRounding.AwayFromZero)
            : market;
    }

    /// <summary>The nights a client is away between legs: each gap of eight hours or more, counted in days rounded up.</summary>
    public static int StayNights(IReadOnlyList<ItineraryLeg> legs)
    {
        var nights = 0;
        for (var i = 1; i < legs.Count; i++)
        {
            // The gap runs from the previous leg's window start plus its block hours to this leg's
            // window start, so it assumes each leg leaves at the opening of its window.
            var away = (legs[i].WindowStartUtc - legs[i - 1].WindowStartUtc.AddHours(legs[i - 1].BlockHours)).TotalHours;
            // Gaps under 8 hours, including negative ones, add nothing: 10 hours away gives 1
            // night and 30 hours gives ceiling(1.25) = 2. With fewer than two legs the result is
            // 0.
            if (away >= 8)
            {
                nights += (int)Math.Ceiling(away / 24);
            }
        }

        return nights;
    }

    /// <summary>
    ///     What this operator will sell the trip for: the market price less any long-range surcharge, with the empty
    ///     flights out and home, the hotels for every away night and a floor under it, set by the operator's style, health,
    ///     the notice given and the standing with them.
    /// </summary>
    public static decimal Quote(
        Trip trip, IdleAircraft aircraft, double homeNm, DateTime now,
        EconomyOptions economy, OperatorOptions operators, SubcharterOptions o,
        RelationStanding standing = RelationStanding.Neutral)
    {
        var market = MarketFor(trip, aircraft.Type.Class, economy);
        // The surcharge's share of Price comes off the market, capped at the whole market, for
        // example market 12,000, price 10,000 and surcharge 1,000 take off 1,200 and leave 10,800.
        if (trip.LongRangeSurcharge > 0 && trip.Price > 0)
        {
            market -= Math.Round(
                market * Math.Min(1m, trip.LongRangeSurcharge / trip.Price),
                0, MidpointRounding.AwayFromZero);
        }

        // The substitute cost is two empty flights: positioning out to the trip and homeNm back
        // again.
        var substitute = OperatorCapacity.EmptyFlightCost(aircraft.PositioningNm, aircraft.Type, economy)
                       + OperatorCapacity.EmptyFlightCost(homeNm, aircraft.Type, economy);
        // Each away night costs a share of the market, for example 10,000 at 5% for 2 nights gives
        // 1,000.
        var stay = market * (decimal)(o.StayNightPercentOfMarket / 100.0) * StayNights(Itinerary.Of(trip));
        // Owner trips take their floor from MarketPrice and all others from Price.
        var floor = (trip.IsOwnerTrip ? trip.MarketPrice : trip.Price)
                  * (decimal)(o.MinQuotePercentOfPrice / 100.0);
        // The hours of notice are clamped at zero, so a departure already past counts as no notice
        // rather than a negative one.
        var hours = Math.Max(0, (TripRules.DepartsUtc(trip) - now).TotalHours);
        return OperatorCapacity.Quote(market, Rivals.StyleOf(aircraft.Operator.Id, operators.Rivals),
            aircraft.Operator.Health, hours, substitute, stay, floor, operators.Rivals, operators.Ties,
            o.ShortNotice, OperatorRelations.QuotePercent(standing, operators.Relations));
    }

    /// <summary>How another operator would fly it: the aircraft, when it would set off, and the legs with their windows.</summary>
    public static SubcharterPlan Plan(
        Trip trip, IdleAircraft aircraft, DateTime now, string seed,
        OperatorOptions operators, SubcharterOptions o)
    {
        var style = Rivals.StyleOf(aircraft.Operator.Id, operators.Rivals);
        var styleName = style.ToString();
        var itinerary = Itinerary.Of(trip);
        // setsOff starts at now and can only move later. ready is when the aircraft is free for
        // the next leg on planned times, while legEarliest also carries each leg's early and delay
        // minutes forward.
        var setsOff = now;
        var ready = aircraft.AtUtc;
        var legEarliest = aircraft.AtUtc;
        var legs = new List<SubcharterLeg>();
        var comfort = new List<double>();
        var tardiness = operators.Rivals.LatePercent.GetValueOrDefault(styleName);
        // Exactly two values are needed for a lateness range; anything else falls back to 20–90
        // minutes.
        var late = o.LateMinutes is { Length: 2 }
                       ? (Min: o.LateMinutes[0], Max: o.LateMinutes[1])
                       : (Min: 20.0, Max: 90.0);
        // Each style's comfort is a mean and a jitter, with 3.9 ± 0.3 when the style has no valid
        // pair.
        var profile = o.ComfortByStyle.TryGetValue(styleName, out var c) && c is { Length: 2 }
                          ? (C: c[0], J: c[1])
                          : (C: 3.9, J: 0.3);
        var mean = profile.C;
        var jitter = profile.J;
        // A class-up raises the mean for every leg before the draws.
        if (aircraft.ClassUp(trip.MinClass))
        {
            mean += o.ClassUpComfort;
        }

        for (var i = 0; i < itinerary.Count; i++)
        {
            var leg = itinerary[i];
            // A leg departs at its window start or when the aircraft is ready, whichever comes
            // later.
            var earliest = leg.WindowStartUtc > ready ? leg.WindowStartUtc : ready;
            // Block time is never taken as under 0.25 h, so every leg spans at least 15 minutes.
            var latest = earliest.AddHours(Math.Max(0.25, leg.BlockHours));
            var legWindow = leg.WindowStartUtc > legEarliest ? leg.WindowStartUtc : legEarliest;
            // This counts the minutes by which the window start, or the shift carried over from
            // earlier legs, runs past this leg's planned departure. It is never below zero and is
            // rounded to two places.
            var early = Math.Round(Math.Max(0, (legWindow - earliest).TotalMinutes), 2);
            // The leg index is part of every key, so each leg draws on its own. A draw under the
            // style's late percent makes the leg late by a point within the range, for example
            // 20–90 with a draw of 0.5 gives 55 minutes.
            var delay = (double)Seeded.Unit($"{seed}:late:{i}") * 100 < tardiness
                            ? Math.Round(late.Min + (double)Seeded.Unit($"{seed}:by:{i}") * (late.Max - late.Min))
                            : 0;
            legs.Add(new SubcharterLeg(i, leg.FromIcao, leg.ToIcao, earliest, latest, delay, early));
            // The draw is spread to −1..1 and applied as mean ± jitter, then clamped to 0–5 at one
            // decimal, for example 3.9 + 1 × 0.3 = 4.2.
            comfort.Add(Math.Round(Math.Clamp(
                mean + ((double)Seeded.Unit($"{seed}:comfort:{i}") * 2 - 1) * jitter, 0, 5), 1));
            // Each leg leaves a 45-minute turn before the next can depart, and legEarliest adds
            // the early and delay minutes on top of that.
            ready = latest.AddMinutes(45);
            legEarliest = latest.AddMinutes(early + delay + 45);
        }

        if (legs.Count > 0)
        {
            // The aircraft sets off its positioning time plus one hour before the first leg
            // departs, but never before now.
            var willSetOff = legs[0].DepartsUtc.AddHours(-aircraft.PositioningHours - 1);
            if (willSetOff > setsOff)
            {
                setsOff = willSetOff;
            }
        }

        // A style with no fail percent reads 0, so its plans never fail.
        var failed = (double)Seeded.Unit(seed + ":fail") * 100
                     < o.FailPercent.GetValueOrDefault(styleName);
        // The agreed notice comes FailNoticeHours before setting off and is held no earlier than
        // now.
        var agreed = setsOff.AddHours(-o.FailNoticeHours);
        return new SubcharterPlan(setsOff, legs, failed, agreed < now ? now : agreed, comfort);
    }

    /// <summary>
    ///     Until when is an interest worth waiting for: a day after the last landing, plus the most a leg can run late for
    ///     every leg.
    /// </summary>
    public static DateTime ExpiresUtc(SubcharterPlan plan, SubcharterOptions o)
    {
        // With no legs, the set-off time stands in for the last landing.
        var last = plan.Legs.Count == 0 ? plan.SetsOffUtc : plan.Legs.Max(l => l.LandsUtc);
        // For example, three legs with a 90-minute top lateness give the last landing plus one day
        // plus 270 minutes. Max(1, …) means a plan without legs still gets one allowance.
        return last.AddDays(1).AddMinutes(MostLateMinutes(o) * Math.Max(1, plan.Legs.Count));
    }

    /// <summary>
    ///     Until when a booking is handed off and the aircraft held for them: the last landing, with every leg taking the
    ///     most it can run late, and two hours on top.
    /// </summary>
    public static DateTime HoldsUntilUtc(SubcharterPlan plan, SubcharterOptions o)
    {
        // The last landing, or the set-off time when there are no legs, is the base for the hold.
        var last = plan.Legs.Count == 0 ? plan.SetsOffUtc : plan.Legs.Max(l => l.LandsUtc);
        // For example, two legs at 90 minutes add 180 minutes; with no legs one allowance is still
        // added.
        last = last.AddMinutes(MostLateMinutes(o) * Math.Max(1, plan.Legs.Count));
        return last.AddHours(2);
    }

    /// <summary>How many minutes late a leg of this fleet goes: the top of the range, 90 when none is set.</summary>
    /// <returns>The latest a leg goes, in minutes.</returns>
    public static double MostLateMinutes(SubcharterOptions o) => o?.LateMinutes is { Length: 2 } late
           ? late[1] : 90;

    /// <summary>
    ///     The loyalty a client gains from the notice they had: the band for the longest notice they reach, or the
    ///     upgrade's when flown a class up.
    /// </summary>
    public static double NoticeLoyalty(double hoursOut, bool classUp, SubcharterOptions o) =>
        classUp
            ? o.UpgradeLoyalty
            : (o.NoticeLoyalty.OrderByDescending(b => b.FromHoursOut)
                   .FirstOrDefault(b => hoursOut >= b.FromHoursOut)?.Loyalty ?? 0);

    /// <summary>How much of a delta counts for a sub-charter: gains and losses each scaled by their own factor.</summary>
    public static double Scale(double delta, double gainFactor, double lossFactor) =>
        delta >= 0 ? delta * gainFactor : delta * lossFactor;

    /// <summary>What the client thinks of the flying, by their end: their own mark, then the scaling.</summary>
    public static SubcharterStanding Standing(
        TripOutcome outcome, IReadOnlyList<double> comfort,
        double noticeLoyalty, bool nervousOnBudget, ReputationOptions reputation, SubcharterOptions o,
        RequestEffects? requests = null)
    {
        // A plan with no comfort marks is taken as 3.9; otherwise the mean is rounded to one
        // place.
        var average = comfort.Count == 0 ? 3.9 : Math.Round(comfort.Average(), 1);
        // The average is flipped onto 6 − average before going to PassengerComfort.Reward, so 4.2
        // becomes 1.8.
        var tardiness = new ComfortRating(6 - average, "", []);
        var (comfortRep, comfortLoyalty) = PassengerComfort.Reward(tardiness, reputation.Comfort);
        // Outcome deltas are looked up by the outcome's name, with a missing one reading 0. The
        // outcome, comfort and request parts are summed before scaling, so the gain or loss factor
        // applies to their net.
        var rep = Scale(reputation.OutcomeDelta.GetValueOrDefault(outcome.ToString()) + comfortRep
                      + (requests?.Reputation ?? 0),
            o.ReputationGainFactor, o.ReputationLossFactor);
        // Notice loyalty and the nervous-on-budget bonus are added after scaling, so the loyalty
        // factors never touch them.
        var loyal = Scale(reputation.LoyaltyDelta.GetValueOrDefault(outcome.ToString()) + comfortLoyalty
                        + (requests?.Loyalty ?? 0),
                   o.LoyaltyGainFactor, o.LoyaltyLossFactor)
                  + noticeLoyalty
                  + (nervousOnBudget ? o.NervousBudgetLoyalty : 0);
        // Reputation and loyalty are kept to two places, and the note quotes the same one-decimal
        // average used above.
        return new SubcharterStanding(Math.Round(rep, 2), Math.Round(loyal, 2), average,
            $"flown by another operator, passengers found it {average:0.0} of 5");
    }

    /// <summary>What an operator of this style puts aboard.</summary>
    public static StyleCabin CabinOf(OperatorStyle style, SubcharterOptions o) =>
        o.CabinByStyle.TryGetValue(style.ToString(), out var cabin) ? cabin : new StyleCabin();

    /// <summary>What this tail says it carries — what the operator has standing for on it, never the fit.</summary>
    public static TailCabin Cabin(AircraftType type, string registration, StyleCabin style, CabinOptions cabin) =>
        new(registration, null, style.Wifi,
            CabinRules.GalleyIncluded(type.Class, cabin)
            || style.Galley && CabinRules.CanHaveGalley(type.Class, cabin),
            CabinRules.HasExecutiveCabin(type, style.ExecutiveLayout && CabinRules.CanHaveLayout(type.Class, cabin)),
            type.StandUpCabin);

    /// <summary>
    ///     What goes on aboard a leg flown by another operator: the airports of this leg, the tail's cabin and the
    ///     operator's catering.
    /// </summary>
    public static LegFacts Aboard(LegFacts airports, TailCabin tail, StyleCabin style) => airports with
    {
        Wifi = tail.Wifi,
        Galley = tail.Galley,
        ExecutiveCabin = tail.ExecutiveCabin,
        StandUpCabin = tail.StandUpCabin,
        Catering = style.Catering,
        Champagne = style.Champagne,
        Car = airports.CarOffered,
        Customs = airports.CustomsOffered,
    };

    /// <summary>The cabin requests an operator is held to: the booking's own, with Wi-Fi put first for a working flight.</summary>
    public static IReadOnlyList<CabinRequest> Requests(Trip trip)
    {
        // The requests are copied to a list so that inserting Wi-Fi leaves the booking's own list
        // untouched.
        var requests = CabinRequests.Of(trip).ToList();
        // Wi-Fi goes to the front only when it is missing; if the booking already asks for it, it
        // keeps its place.
        if (trip.IsWorkingFlight && !requests.Contains(CabinRequest.Wifi))
        {
            requests.Insert(0, CabinRequest.Wifi);
        }

        return requests;
    }

    /// <summary>
    ///     What a client boarding a leg flown by another operator finds missing — and which of those they asked for. On a
    ///     working flight, Wi-Fi gets a warning of its own, first.
    /// </summary>
    public static IReadOnlyList<string> CabinWarnings(
        IReadOnlyList<ScoredRequest> results, bool workingFlight)
    {
        var warnings = new List<string>();
        // The results are copied so that taking out the Wi-Fi result does not change the caller's
        // list.
        var pending = results.ToList();
        if (workingFlight)
        {
                // Only the first Wi-Fi result is taken out and warned on here. Any other result
                // for it adds nothing, and a second Wi-Fi entry falls through to the general lists
                // below.
                var first = pending.FirstOrDefault(r => r.Request == CabinRequest.Wifi);
                if (first is not null)
                {
                    pending.Remove(first);
                    if (first.Result == RequestResult.Missed)
                    {
                warnings.Add("No Wi-Fi aboard: the client's working flight goes without it.");
                    }
                    else if (first.Result == RequestResult.Part)
                    {
                        warnings.Add("Wi-Fi for part of the way (" + first.Why + "): the client's working flight is short of it.");
                    }
                }
        }

        // The request text is lower-cased at its first letter to read inside a sentence, except
        // Wi-Fi, which keeps its capital.
        static string Named(ScoredRequest r)
        {
            var text = CabinRequests.Text(r.Request);
            var wordFirst = text.StartsWith("Wi-Fi", StringComparison.Ordinal)
                                ? text
                                : char.ToLowerInvariant(text[0]) + text[1..];
            return wordFirst + " (" + r.Why + ")";
        }

        // All missed requests share one sentence, listed in input order, and come before the
        // partly met ones.
        var missed = pending.Where(r => r.Result == RequestResult.Missed).Select(Named).ToList();
        if (missed.Count > 0)
        {
            warnings.Add("Misses what the client asked: " + string.Join(", ", missed) + ".");
        }

        // Partly met requests get a sentence of their own, after the missed ones.
        var partly = pending.Where(r => r.Result == RequestResult.Part).Select(Named).ToList();
        if (partly.Count > 0)
        {
            warnings.Add("Only partly: " + string.Join(", ", partly) + ".");
        }

        return warnings;
    }

    /// <summary>What comes back when the flying runs late: a share of the quote, never more than the quote less what was received.</summary>
    public static decimal LateRefund(decimal quote, decimal received, SubcharterOptions o) =>
        Math.Max(0m, Math.Min(
            Math.Round(quote * (decimal)(o.LateRefundPercent / 100), 0, MidpointRounding.AwayFromZero),
            quote - received));

    /// <summary>A leg not flown is a fare not owed: the whole quote comes back.</summary>
    /// <param name="quote">The operator's price.</param>
    /// <param name="o">The sub-charter options.</param>
    /// <returns>The amount given back to the client.</returns>
    public static decimal FailRefund(decimal quote, SubcharterOptions o) => quote;

    /// <summary>A goodwill credit for a client left stranded: a share of the quote, never below nothing.</summary>
    /// <param name="quote">The operator's price.</param>
    /// <param name="o">The sub-charter options.</param>
    /// <returns>The goodwill credit.</returns>
    public static decimal FailGoodwill(decimal quote, SubcharterOptions o) =>
        Math.Round(quote * (decimal)(Math.Max(0, o.FailGoodwillPercent) / 100),
            0, MidpointRounding.AwayFromZero);

    /// <summary>
    ///     Whether the company flew the booking itself: not handed to an operator, ended in one of the flown outcomes, and
    ///     with a leg flown.
    /// </summary>
    public static bool FlownByTheCompany(Trip trip, TripOutcome outcome) =>
        trip.SubcharterId is null && outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate or TripOutcome.Cancelled or TripOutcome.Stranded
        && trip.Legs.Any(l => l.Actual is not null);

    /// <summary>Why no more bookings can be handed to operators this week; null when they can.</summary>
    public static string? WeeklyBlocker(int handedThisWeek, SubcharterOptions o) =>
        o.MaxPerWeek <= 0 || handedThisWeek < o.MaxPerWeek
            ? null
            : $"You've handed {handedThisWeek} bookings to operators in the last 7 days: {o.MaxPerWeek} is the most. "
              + "Sub-charters are a rescue, not a business.";

    /// <summary>What recalling a handed booking costs: the share of the quote that cancelling at this notice would.</summary>
    public static decimal RecallFee(decimal quote, double hoursOut, PenaltyOptions penalties) =>
        Math.Round(quote * TripRules.CancellationFeePercent(hoursOut, penalties) / 100,
            0, MidpointRounding.AwayFromZero);

    /// <summary>How punctual an operator of this style is, in words.</summary>
    public static string Punctuality(OperatorStyle style, RivalOptions rivals)
    {
        // A style with no late percent reads 0 and shows "Usually on time". At 15 or more it shows
        // "Often late", and from 5 up to 15 "Sometimes late".
        var late = rivals.LatePercent.GetValueOrDefault(style.ToString());
        return late >= 15
            ? "Often late"
            : late >= 5 ? "Sometimes late" : "Usually on time";
    }
}
