/*
 * Works out, for one client relation and one of the three card plays, whether the play is open,
 * the client's yes percentage and a yes or no drawn for it, then the words of their reply and the
 * trip they offer. Each play keeps its own last-played time on the ClientRelation. LastPlayed
 * reads that time and MarkPlayed writes it. The wait check and the keys of both the yes draw and
 * the reply words are built from it, so a draw or reply made after MarkPlayed uses a different key
 * from one made before it. Fits lists the events a client cares about, OfferTrip prices one of
 * them into a Trip for the asking company only, and the remaining methods build the text shown
 * around it.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>What the rolodex makes possible. The business card is the gate; after that, each of the three plays asks this client, and what you are told is their own answer and their own reason. Nobody is picked for the player.</summary>
public static class CardPlays
{
    /// <summary>When this card was last played at all. Independent of the others, so a refusal, a vouch, and an introduction do not wait on each other.</summary>
    public static DateTime? LastPlayed(ClientRelation r, CardPlay play) => play switch
    {
        CardPlay.OfferTrip => r.CardOfferUtc,
        CardPlay.Introduction => r.CardIntroductionUtc,
        _ => r.CardVouchUtc,
    };

    /// <summary>
    /// Stamps only the given play's time, so the other two waits are untouched; any value other
    /// than OfferTrip or Introduction lands on the vouch time, the same as LastPlayed's default
    /// branch.
    /// </summary>
    public static void MarkPlayed(ClientRelation r, CardPlay play, DateTime nowUtc)
    {
        switch (play)
        {
            case CardPlay.OfferTrip: r.CardOfferUtc = nowUtc; break;
            case CardPlay.Introduction: r.CardIntroductionUtc = nowUtc; break;
            default: r.CardVouchUtc = nowUtc; break;
        }
    }

    /// <summary>When this card next comes out, or none. The wait is per card, so asking for a vouch does not stop an offer.</summary>
    public static DateTime? WaitsUntil(ClientRelation r, CardPlay play, DateTime nowUtc, CardPlaysOptions o)
    {
        // The wait runs from this play's last use: with WaitDays 14 and a last play on the 1st at
        // noon, the card stays closed until the 15th at noon. Null is returned from that moment
        // on, and also when the play was never made.
        if (LastPlayed(r, play) is { } last && last.AddDays(o.Of(play).WaitDays) is var until && until > nowUtc) return until;
        return null;
    }

    /// <summary>The reason a play is closed, shown before it rather than explained afterwards; null when it is open. The order is: plays have to be open, there has to be a business card from them, a client who will not fly again says no even to this, and only then do loyalty and the wait come in.</summary>
    public static string? Blocked(ClientRelation r, CardPlay play, DateTime nowUtc, CardPlaysOptions o)
    {
        if (!o.Enabled) return "Not open now";
        // The null-conditional lets a missing relation read as having no card instead of throwing,
        // and every later check depends on r being non-null past this point.
        if (r?.CardCollectedUtc is null) return "No business card from them";
        if (r.IsDormant) return "They won't fly with you";
        double minimum = o.Of(play).MinLoyalty;
        // The floor keeps the shown loyalty from rounding up to the bar: MinLoyalty 40 and loyalty
        // 39.8 read "Needs loyalty 40 (now 39)" rather than "(now 40)".
        if (r.Loyalty < minimum) return $"Needs loyalty {minimum:0} (now {Math.Floor(r.Loyalty):0})";
        // WaitsUntil already returns null for a play never made, so LastPlayed is read here only
        // to give the "asked ... ago" text.
        if (LastPlayed(r, play) is { } last && WaitsUntil(r, play, nowUtc, o) is { } until)
            return $"Asked {Ago(last, nowUtc)}: again {In(until, nowUtc)}";
        return null;
    }

    /// <summary>How agreeable this client is. Several points either way, so two clients at the same loyalty are not interchangeable, while the loyalty (which carries the rest) stays the thing worked on.</summary>
    public static double Temperament(Guid clientId, CardPlaysOptions o)
        => (ClientLife.Roll(clientId, "card-temperament").NextDouble() * 2 - 1) * o.TemperamentPoints;

    /// <summary>The percentage this client would give, shown before the player decides. Changes as their loyalty does.</summary>
    public static double YesPercent(ClientRelation r, CardPlay play, CardPlaysOptions o)
    {
        CardPlayOptions p = o.Of(play);
        // Loyalty below the bar adds nothing rather than subtracting. Temperament is drawn with
        // the client id and a key that never changes with the play or time, and it lies between
        // minus and plus TemperamentPoints. Example with the defaults: loyalty 55 and temperament
        // -6 give 50 + 15 × 1 - 6 = 59, which is inside 10 to 95 and so is kept.
        return Math.Clamp(p.BaseYesPercent + Math.Max(0, r.Loyalty - p.MinLoyalty) * p.YesPerLoyaltyPoint
            + Temperament(r.ClientId, o), o.MinYesPercent, o.MaxYesPercent);
    }

    /// <summary>
    /// Likely is tested first. With the defaults, 70 and above reads Likely, under 40 reads
    /// Unlikely, and 40 up to just under 70 reads Maybe, so the 59 above is Maybe.
    /// </summary>
    public static CardOdds Odds(double yesPercent, CardPlaysOptions o) => yesPercent >= o.LikelyFromPercent
        ? CardOdds.Likely : yesPercent < o.UnlikelyUnderPercent ? CardOdds.Unlikely : CardOdds.Maybe;

    /// <summary>The draw for this question. It includes the last time it was asked, so asking again tomorrow is not the same draw.</summary>
    public static Random Roll(ClientRelation r, CardPlay play)
        => ClientLife.Roll(r.ClientId, $"card:{r.CompanyId:N}:{play}:{LastPlayed(r, play)?.Ticks ?? 0}");

    /// <summary>Whether this one says yes.</summary>
    public static bool SaysYes(ClientRelation r, CardPlay play, CardPlaysOptions o, Random random = null)
        => (random ?? Roll(r, play)).NextDouble() * 100 < YesPercent(r, play, o);

    /// <summary>The events this client would go to, in date order, each with the words that say why: a team they follow first, otherwise one of their interests.
    ///
    /// Built once and read by both the offers the player is shown and the ones they ask for, so what is on offer is the same either way.</summary>
    public static IReadOnlyList<EventFit> Fits(Client c,
                                               IEnumerable<Events.RealEvent> events,
                                               IReadOnlyList<Team> teams,
                                               Events.EventOptions eventOptions,
                                               bool leisureInterests = false)
    {
        // Leisure interests are included only when the caller asks for them.
        var interests = ClientInterests.Followed(c.Profile, leisureInterests);
        // Team keys that match no known team are dropped by OfType, and the profile's order is
        // kept, so when both sides of a game are followed the team listed first is the one named.
        var followed = c.Profile.Teams.Select(k => teams.FirstOrDefault(t => t.Key == k)).OfType<Team>().ToList();
        var fits = new List<EventFit>();
        // The events are materialised once because they are enumerated twice: by TeamGames.Of and
        // by the ordering below.
        IReadOnlyList<Events.RealEvent> all = events as IReadOnlyList<Events.RealEvent> ?? events.ToList();
        Events.TeamGames games = Events.TeamGames.Of(all, teams);
        // Sorting by start time gives the date order the result promises, and each event adds at
        // most one fit.
        foreach (Events.RealEvent e in all.OrderBy(x => x.StartUtc))
        {
            (string homeKey, string awayKey) = games.KeysOf(e);
            Team team = followed.FirstOrDefault(t => homeKey == t.Key || awayKey == t.Key);
            // A followed team takes precedence over any interest, and continue keeps the same
            // event from being added a second time through an interest.
            if (team is not null) { fits.Add(new EventFit(e, $"{c.Name} follows the {team.Name}")); continue; }
            // The first interest in the profile's order that the event rules accept is the one
            // given as the reason.
            string interest = interests.FirstOrDefault(i => Events.EventRules.IsOfInterest(e, i, eventOptions));
            if (interest is not null) fits.Add(new EventFit(e, $"{c.Name} {Is(ClientInterests.Label(interest))}"));
        }
        return fits;
    }

    /// <summary>The words that follow the client's name for an interest: a label starting with "Speaks" or "Follows" as it is, lower-cased; any other one after "is a" or "is an".</summary>
    private static string Is(string label)
    {
        // Expects a non-empty label, since label[0] throws on an empty one. For example, "Speaks
        // French" becomes "speaks French", and "Art collector" becomes "is an art collector".
        string lower = char.ToLowerInvariant(label[0]) + label[1..];
        if (label.StartsWith("Speaks", StringComparison.Ordinal) || label.StartsWith("Follows", StringComparison.Ordinal)) return lower;
        // Only the first letter is checked against lower-case vowels, so the article follows the
        // spelling and not the sound.
        return ("aeiou".Contains(lower[0]) ? "is an " : "is a ") + lower;
    }

    /// <summary>The line shown for an offer: event, how soon it is, and why. Who is travelling is the heading, not this. The why is their reasoning, so it is the line a player can read out, not a score.</summary>
    public static string OfferRow(EventFit fit, DateTime nowUtc)
        => $"{fit.Event.Name} is {Countdown(fit.Event.StartUtc, nowUtc)}, and {fit.Why}";

    /// <summary>The trip they suggest: for that event, within that client's own class and party size, from the chosen airport to the event's.
    ///
    /// Null when their aircraft cannot fly that range, no crew can fly it, or it would depart too soon: a trip they could not take is better not offered at all. Nothing about it is random, so offering the same event again gives the same trip.</summary>
    public static Trip OfferTrip(Client c, EventFit fit, DestinationAirport from, DestinationAirport to,
                                 ClassProfile profile, Guid companyId, CharterOptions charters, EconomyOptions economy,
                                 Events.EventOptions eventOptions, DateTime nowUtc)
    {
        var e = fit.Event;
        var ev = charters.Clients.EventTrips;
        // The distance is in nautical miles between the two airports' coordinates, and the
        // unrounded value is the one priced.
        double distanceNm = Tracking.GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
        // A factor of zero or less turns the range check off. Otherwise, with factor 1.1 and 2,000
        // nm, the class needs at least 2,200 nm of range.
        if (charters.RangeDistanceFactor > 0 && distanceNm * charters.RangeDistanceFactor > profile.RangeNm) return null;
        // The party is the client's minimum party held between 1 and the class's group cap; a cap
        // of zero or less still allows one passenger.
        int pax = Math.Clamp(c.Profile.PartyMin, 1, Math.Max(1, profile.GroupCap));
        DateTime arriveBy = Events.EventTrips.ArriveBy(e, ev);
        var quote = CharterPricing.Quote(c.PreferredClass, distanceNm, profile, arriveBy, economy, from.Country, pax);
        // The crew the flight is priced with is the crew it will fly with:
        // a trip too far for one cockpit on this class is offered for a second crew, or not at all.
        CharterQuote augmented = CharterPricing.WithCrewOn(quote, c.PreferredClass, [distanceNm], profile, charters.LongHaul.AugmentedCrew, economy);
        // A null result here is the case where no crew can fly the distance, so the whole offer is
        // dropped rather than priced without the crew it would need.
        if (augmented is null) return null;
        quote = augmented;
        // An event with a tier that carries a premium adds it to the price.
        Events.EventTier tier = Events.EventRules.Tier(e, eventOptions);
        // A premium is added only when the event has a tier and that tier's premium is positive.
        if (tier is not null && tier.PremiumPercent > 0)
            quote = CharterPricing.WithEventPremium(quote, tier.PremiumPercent, $"{e.Name} ({tier.Name}-tier)");
        // The departure is worked back from the arrival time by the block hours and then rounded
        // down, so the planned arrival never falls after arriveBy.
        DateTime start = TimeRounding.Down(arriveBy.AddHours(-quote.EstimatedBlockHours), TimeRounding.Quarter);
        // Expiry is set ExpiryBeforeDepartureHours before the start, and this check keeps at least
        // one hour of open time before it. With 6 hours, for example, a start less than 7 hours
        // from now is dropped.
        if (start < nowUtc.AddHours(charters.ExpiryBeforeDepartureHours + 1)) return null;
        // A two-element StayAfterHours gives its midpoint, so 6 and 18 give 12. Any other shape,
        // including null, falls back to 12 hours.
        double stayAfter = ev.StayAfterHours is { Length: 2 } range ? (range[0] + range[1]) / 2 : 12;
        // The window, expiry and earliest departure all derive from the rounded start, so they
        // stay consistent with the priced block hours.
        var trip = new Trip
        {
            Type = Events.EventTrips.TypeFor(e),
            Status = TripStatus.Open,
            RegionId = c.RegionId,
            OriginIcao = from.Icao,
            DestinationIcao = to.Icao,
            Pax = pax,
            DepartureWindowStartUtc = start,
            DepartureWindowEndUtc = start.AddHours(charters.DepartureWindowHours),
            ExpiresUtc = start.AddHours(-charters.ExpiryBeforeDepartureHours),
            PostedUtc = nowUtc,
            MinClass = c.PreferredClass,
            DistanceNm = Math.Round(distanceNm),
            EstimatedBlockHours = quote.EstimatedBlockHours,
            HourlyRate = quote.HourlyRate,
            BaseAmount = quote.BaseAmount,
            Fees = quote.Fees,
            PeakSurcharge = quote.PeakSurcharge,
            PeakName = quote.PeakName,
            LongRangeSurcharge = quote.LongRangeSurcharge,
            AugmentedCrewAmount = quote.AugmentedCrewAmount,
            Price = quote.Total,
            PayoutPercent = 100,
            // Who they are, and the event it is for, dated by that event.
            ClientId = c.Id,
            ClientName = c.Name,
            ClientCompany = c.Company,
            ClientGroup = c.Group,
            EventId = e.Id,
            EventName = e.Name,
            EventTier = tier?.Name,
            DatedBy = DateTie.Event,
            EarliestDepartureUtc = charters.EarliestFor(start),
            // Who is asking. Only the company whose postings board this goes on is told, and only they can take it.
            DirectToPlayer = true,
            OfferedToCompanyId = companyId,
            // The runway at the destination.
            DestinationRunwayFt = to.LongestHardRunwayFt,
        };
        // A client who goes there is still to come back, when the event trip settings say so.
        if (ev.ReturnAsOwnJob)
            trip.ClientReturnUtc = TimeRounding.Up(Events.EventTrips.LastDayStart(e, ev).AddHours(ev.EventHours + stayAfter), TimeRounding.Quarter);
        // ClientReturnUtc, when set, is the last event day's start plus the event hours and the
        // stay, rounded up where the departure was rounded down, so the time at the event is not
        // cut short.
        return trip;
    }

    /// <summary>What they say back, in their words. It does not change anything: the yes is
    /// SaysYes's already, and this only phrases it kindly, the way the customer cards at the desk are phrased already.</summary>
    public static string Answer(ClientRelation r, CardPlay play, bool yes, string clientName, string eventName = null)
    {
        // Keyed like Roll by play and last-played time but with its own prefix, so the choice of
        // wording is drawn separately from the yes and changes once MarkPlayed moves that time.
        var roll = ClientLife.Roll(r.ClientId, $"card-words:{play}:{LastPlayed(r, play)?.Ticks ?? 0}");
        // With no event name the offer lines use "it" in place of the event.
        string what = string.IsNullOrEmpty(eventName) ? "it" : eventName;
        // The default branch serves Vouch, and any value reaching it that is not Vouch gets the
        // refusal lines even when yes is true.
        string words = play switch
        {
            CardPlay.OfferTrip => yes ? Pick(roll,
                    $"{what}? Count me in. Send the details.", $"I'd love to go to {what}. Book it.", $"You know me too well. {what} it is.")
                : Pick(roll, "Not this time, I'm afraid.", $"Tempting, but I can't make {what}.", "Ask me again another time."),
            CardPlay.Introduction => yes ? Pick(roll,
                    "I know just the person. I'll pass your name on.", "Happy to. A friend of mine flies a lot.", "Consider it done. Expect a call.")
                : Pick(roll, "I'd rather keep my contacts to myself for now.", "Nobody comes to mind just now.", "Let me think about it."),
            _ => yes && play == CardPlay.Vouch ? Pick(roll, "I'll put in a word for you.", "Of course. They'll hear good things.", "Gladly. You've earned it.")
                : Pick(roll, "I don't know them well enough to say.", "I'd rather stay out of that one.", "Not this time, sorry."),
        };
        // The result reads as the client's name, a colon, and the chosen words in double quotes.
        return $"{clientName}: \"{words}\"";
    }

    /// <summary>The line for what coming to them does: one trip, on the charter board, only yours.</summary>
    public static string OfferLine(string clientName, Trip trip)
        => $"{clientName} accepted your offer: {Itinerary.Route(trip, " → ")} for {trip.EventName}. It's on your Charter board, Direct bookings.";

    public static string IntroductionLine(string clientName)
        => $"{clientName} will recommend you to someone new: their trip comes to you only, on the Charter board, when one is posted.";

    /// <summary>
    /// tender.ClientName is the client who posted the tender, while clientName is the client doing
    /// the vouching.
    /// </summary>
    public static string VouchLine(string clientName, Trip tender)
        => $"{clientName} vouches for your bid on {tender.ClientName}'s tender, {Itinerary.Route(tender, " → ")}.";

    public static string Countdown(DateTime atUtc, DateTime nowUtc)
    {
        // Calendar dates are compared, not elapsed hours: an event at 01:00 seen at 23:00 the day
        // before reads "tomorrow". A past date reads "today" as well.
        int days = (atUtc.Date - nowUtc.Date).Days;
        return days > 0 ? days == 1 ? "tomorrow" : $"in {days} days" : "today";
    }

    private static string Ago(DateTime atUtc, DateTime nowUtc)
    {
        // Whole elapsed days are counted, rounded down, so a play 47 hours ago reads "yesterday"
        // and one 20 hours ago reads "today".
        int days = (int)Math.Floor((nowUtc - atUtc).TotalDays);
        return days > 0 ? days == 1 ? "yesterday" : $"{days} days ago" : "today";
    }

    private static string In(DateTime atUtc, DateTime nowUtc)
    {
        // The days are rounded up, so 25 hours ahead reads "in 2 days" and anything up to 24 hours
        // reads "tomorrow", even when it is later the same day.
        int days = (int)Math.Ceiling((atUtc - nowUtc).TotalDays);
        return days > 1 ? $"in {days} days" : "tomorrow";
    }

    /// <summary>
    /// Each line is equally likely, and the list index comes from the Random passed in.
    /// </summary>
    private static string Pick(Random rand, params string[] lines) => lines[rand.Next(lines.Length)];
}
