/*
 * Builds the status rows of an air leg's cabin and client card from snapshots of the leg's state
 * (CabinFacts, ClientMessageFacts, LateCard) and the current UTC time. Each method walks its
 * checks in a fixed order and returns at the first case that fits, with a state (Inactive,
 * Ongoing, Available or Concluded), a note and optionally a time, a CanPress flag and a tone of
 * "Warn" or "Bad". Cabin puts the five cabin rows together, and Service reuses ServeBlocker for
 * its blocked case. The methods keep no state of their own, so the same inputs always give the
 * same rows.
 */
using System.Globalization;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;

namespace BelveRo.Core.Inflight;

/// <summary>
/// The client and call actions of an air leg's card.
/// </summary>
public static class MidFlightActions
{
    /// <summary>The seatbelt-sign toggle.</summary>
    public const string SignOn = "sign-on";
    /// <summary>The seatbelt-sign toggle (one handler flips between them).</summary>
    public const string SignOff = "sign-off";
    /// <summary>The drinks service.</summary>
    public const string Drinks = "serve-drinks";
    /// <summary>The meal service.</summary>
    public const string Meal = "serve-meal";
    /// <summary>The turbulence announcement.</summary>
    public const string Turbulence = "announce";
    /// <summary>The descent call.</summary>
    public const string Descent = "call-descent";
    /// <summary>The client-message card.</summary>
    public const string ClientMessageId = "client-message";
    /// <summary>The late-call card.</summary>
    public const string LateCall = "late-call";

    /// <summary>
    /// Every number and clock time here is formatted with the invariant culture, so the notes read
    /// the same whatever culture the server runs under.
    /// </summary>
    private static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>Zulu HHmm for a moment: the cards' clock notation.</summary>
    public static string Zulu(DateTime utc) => utc.ToString("HHmm", Inv) + "Z";

    /// <summary>
    /// Why a serve cannot start now, or null when it can. The one rule set,
    /// shared by the card rows and the commands so the page and the request
    /// handler cannot disagree. <paramref name="kind"/> names the service
    /// asked for; <paramref name="serving"/> is the service already under
    /// way, which excludes the other.
    /// </summary>
    public static string? ServeBlocker(
        InflightServing kind,
        CabinLeg leg,
        InflightServing serving,
        bool signOff,
        bool cruising,
        bool airborne)
    {
        // The checks run in order and the first one that fails gives the reason. For a meal asked
        // for on a leg with no catering, the catering note wins over the galley note.
        if (!leg.Passengers)
        {
            return "No passengers aboard to serve.";
        }
        // A leg with no catering level set can still take drinks; only the meal is refused here.
        if (kind == InflightServing.Meal)
        {
            if (!leg.Catering.HasValue)
            {
                return "No catering is booked for this leg: drinks only.";
            }
        }
        // Catering is known to be set by this point, so Level names the booked level rather than
        // falling back to "light".
        if (kind == InflightServing.Meal
            && !InflightRules.CanServeMeal(leg.Catering, leg.Galley))
        {
            return "A " + Level(leg.Catering) + " meal needs a galley, and this aircraft has none.";
        }
        // A service of the same kind already under way does not block itself; only the other kind
        // does.
        if (serving != InflightServing.None && serving != kind)
        {
            // The verb is "is" only when the meal is the service under way, and "are" otherwise.
            return CabinController.Name(serving) + (serving == InflightServing.Meal ? " is" : " are")
                + " under way: one service at a time.";
        }
        // Both airborne and cruising must hold; the aircraft on the ground or in climb or descent
        // gives the same note.
        if (!airborne || !cruising)
        {
            return "Services start in cruise, once the aircraft is level.";
        }
        if (!signOff)
        {
            return "Turn the seatbelt sign off first: nobody serves with it on.";
        }
        return null;
    }

    /// <summary>Every action row of an air leg's cabin section.</summary>
    public static IReadOnlyList<ActionStatus> Cabin(
        CabinFacts f,
        InflightOptions o,
        double callCoversMinutes,
        DateTime nowUtc)
    {
        // The rows come back in this fixed order: sign, drinks, meal, turbulence, descent.
        return
        [
            Sign(f),
            Service(f, InflightServing.Drinks, o),
            Service(f, InflightServing.Meal, o),
            Call(f, callCoversMinutes, nowUtc),
            DescentCall(f, o),
        ];
    }

    /// <summary>The seatbelt-sign toggle.</summary>
    public static ActionStatus Sign(CabinFacts f)
    {
        // The id names what pressing the toggle would do: with the sign off it is SignOn, with the
        // sign on it is SignOff.
        string id = f.SignOff ? SignOn : SignOff;
        // A blocked sign is always Inactive, and its note begins with the sign's present state.
        if (f.SignBlocked is { } blocked)
        {
            return new ActionStatus(id, "Seatbelt sign", ActionState.Inactive,
                (f.SignOff ? "Off. " : "On. ") + blocked);
        }
        if (!f.SignOff)
        {
            // The first matching reason is used: a service waiting, then taxi, then rough air,
            // then cruise, then the plain case.
            string note = f.Serving != InflightServing.None
                ? "On: the service waits until it's off."
                : f.Taxiing ? "On for the taxi."
                : f.RoughAir ? "On in the rough air."
                : f.Cruising ? "On: services need it off, in cruise."
                : "On: the belts fastened.";
            // A lit sign shows as Ongoing but stays signable so it can be switched off.
            return new ActionStatus(id, "Seatbelt sign", ActionState.Ongoing, note, CanPress: true);
        }
        // Taxi is checked before rough air, so a sign that is off while taxiing in rough air shows
        // the "Warn" taxi note, not the "Bad" one.
        if (f.Taxiing)
        {
            return new ActionStatus(id, "Seatbelt sign", ActionState.Available,
                "Off while the aircraft taxis: the passengers notice it.", CanPress: true, Tone: "Warn");
        }
        if (f.RoughAir)
        {
            return new ActionStatus(id, "Seatbelt sign", ActionState.Available,
                "Off in rough air: put it on.", CanPress: true, Tone: "Bad");
        }
        return new ActionStatus(id, "Seatbelt sign", ActionState.Available,
            "Off: the passengers can move about and be served.", CanPress: true);
    }

    /// <summary>One service's row: idle, under way, done.</summary>
    public static ActionStatus Service(CabinFacts f, InflightServing kind, InflightOptions o)
    {
        (string id, string title, bool over, DateTime? ended) =
            kind == InflightServing.Meal
                ? (Meal, "Serve the meal", f.MealOver, f.MealEndedUtc)
                : (Drinks, "Serve drinks", f.DrinksOver, f.DrinksEndedUtc);

        // A service under way shows its progress. ServedMinutes is floored, so 12.7 of 20 reads
        // "12 of 20 min". A lit sign is named as the pause reason before being out of cruise, and
        // any pause turns the tone to "Warn".
        if (f.Serving == kind)
        {
            string paused = !f.SignOff ? ", paused while the sign is on"
                : !f.Cruising || !f.Airborne ? ", paused out of cruise" : "";
            return new ActionStatus(id, title, ActionState.Ongoing,
                string.Format(Inv, "{0:0} of {1:0} min{2}", Math.Floor(f.ServedMinutes), f.NeededMinutes, paused),
                Tone: paused.Length > 0 ? "Warn" : "");
        }

        string name = CabinController.Name(kind);
        // The settled item is found by the name CabinController gives the kind; it is null when no
        // item carries that name.
        InflightItem? item = f.Items.FirstOrDefault(i => i.Name == name);
        if (over)
        {
            // With no item found the row reads "Served."; a positive Effect marks the outcome as
            // poor.
            string settled = item?.Result ?? "served";
            bool poor = item is { Effect: > 0 };
            return new ActionStatus(id, title, ActionState.Concluded,
                Sentence(settled), ended, Tone: poor ? "Bad" : "");
        }
        // Blocking is checked only when the service is neither under way nor over.
        if (ServeBlocker(kind, f.Leg, f.Serving, f.SignOff, f.Cruising, f.Airborne) is { } blocker)
        {
            return new ActionStatus(id, title, ActionState.Inactive, blocker);
        }

        // The minutes come from InflightRules.RequiredMinutes for this kind, catering level and
        // passenger count; with no attendant the note says the passengers help themselves.
        double needed = InflightRules.RequiredMinutes(kind, f.Leg.Catering, f.Leg.Pax, o);
        return new ActionStatus(id, title, ActionState.Available,
            string.Format(
                Inv, "{0:0} min of cruise with the sign off{1}.",
                needed, f.Leg.Attendant ? "" : ", the passengers helping themselves"),
            CanPress: true);
    }

    /// <summary>The turbulence announcement.</summary>
    public static ActionStatus Call(CabinFacts f, double callCoversMinutes, DateTime nowUtc)
    {
        // A coverage of zero or less, or no calls allowed per flight, switches the row off before
        // any other check.
        if (callCoversMinutes <= 0 || f.CallsPerFlight <= 0)
        {
            return new ActionStatus(Turbulence, "Announce turbulence", ActionState.Inactive,
                "Turbulence calls are off.");
        }
        // CallsLeft is clamped at zero for display, so a negative count reads "0 of N".
        string left = string.Format(
            Inv, "{0} of {1} calls left",
            Math.Max(0, f.CallsLeft), f.CallsPerFlight);
        // A call covers a window from the last call. A call at 1400Z that covers 30 minutes shows
        // Ongoing until 1430Z, and stays signable while calls remain and the aircraft is airborne.
        if (f.LastCallUtc is { } last)
        {
            DateTime until = last.AddMinutes(callCoversMinutes);
            if (until > nowUtc)
            {
                return new ActionStatus(Turbulence, "Announce turbulence", ActionState.Ongoing,
                    $"Told to expect turbulence until {Zulu(until)}; {left}.",
                    until, CanPress: f.CallsLeft > 0 && f.Airborne);
            }
        }
        // Reached only once any window has lapsed, so a last call still in force shows as Ongoing
        // even with no calls left.
        if (f.CallsLeft <= 0)
        {
            return new ActionStatus(Turbulence, "Announce turbulence", ActionState.Concluded,
                string.Format(
                    Inv, "All {0} calls made on this flight{1}.",
                    f.CallsPerFlight,
                    f.LastCallUtc is { } note ? ", the last at " + Zulu(note) : ""),
                f.LastCallUtc);
        }
        if (!f.Airborne)
        {
            return new ActionStatus(Turbulence, "Announce turbulence", ActionState.Inactive,
                "Calls are made in the air.");
        }
        return new ActionStatus(Turbulence, "Announce turbulence", ActionState.Available,
            left + ": keep them for turbulence you expect.", CanPress: true);
    }

    /// <summary>The descent call: counted at the landing.</summary>
    public static ActionStatus DescentCall(CabinFacts f, InflightOptions o)
    {
        // A call already made is shown as Concluded before any other check, even once the aircraft
        // is on the ground.
        if (f.DescentCalled)
        {
            return new ActionStatus(Descent, "Starting our descent", ActionState.Concluded,
                "Made: judged at the landing.", f.DescentCallUtc);
        }
        if (!f.Leg.Passengers)
        {
            return new ActionStatus(Descent, "Starting our descent", ActionState.Inactive,
                "No passengers aboard to tell.");
        }
        if (!f.Airborne)
        {
            return new ActionStatus(Descent, "Starting our descent", ActionState.Inactive,
                "The descent call is made in the air.");
        }
        return new ActionStatus(Descent, "Starting our descent", ActionState.Available,
            string.Format(
                Inv, "Once a leg: it counts if the descent begins within {0:0} minutes.",
                o.DescentCallBeforeMinutes),
            CanPress: true);
    }

    /// <summary>
    /// A client message's row: open with its answer window, or settled.
    /// <paramref name="tabletAnswers"/> is the airborne-tablet setting: a live
    /// letter is then answered from the cabin panel itself.
    /// </summary>
    public static ActionStatus? ClientMessage(ClientMessageFacts? m, DateTime nowUtc, bool tabletAnswers = false)
    {
        if (m is null)
        {
            return null;
        }
        if (m.Open)
        {
            // The remaining time goes negative once the deadline passes, and any value under one
            // minute, negative included, reads "under a minute". A remainder of 4.2 minutes rounds
            // up to "5 min".
            TimeSpan remaining = m.AnswerByUtc - nowUtc;
            string left = remaining.TotalMinutes < 1
                ? "under a minute"
                : string.Format(Inv, "{0:0} min", Math.Ceiling(remaining.TotalMinutes));
            // Trim drops the trailing space when DefaultText is empty.
            string note = (left + " to answer. " + m.DefaultText).Trim();
            // Without the tablet setting the note points to the Trip page and the row cannot be
            // signed here. Under two minutes left, the tone turns to "Warn".
            return new ActionStatus(ClientMessageId, m.Title, ActionState.Ongoing,
                tabletAnswers ? note : OnTripPage(note), m.AnswerByUtc,
                CanPress: tabletAnswers,
                Tone: remaining.TotalMinutes < 2 ? "Warn" : "");
        }
        return new ActionStatus(ClientMessageId, m.Title, ActionState.Concluded,
            string.IsNullOrEmpty(m.Answer) ? "Settled." : Sentence(m.Answer), m.ConcludedUtc);
    }

    /// <summary>Where a live letter is worked out when the panel won't do it.</summary>
    public static string OnTripPage(string note) => "Trip page: " + note;

    /// <summary>
    /// "Tell them we're late" during a leg: offered here
    /// once the aircraft is airborne. Null when there is no late card.
    /// </summary>
    public static ActionStatus? LateCallStatus(LateCard? card, bool airborne, DateTime nowUtc)
    {
        if (card is null)
        {
            return null;
        }
        // A notice already sent for the stop that is now late settles the row, whatever the other
        // checks would say.
        if (card.Late is { } stop)
        {
            var sent = card.Sent.FirstOrDefault(n => n.Stop == stop.Stop);
            if (sent is not null)
            {
                return new ActionStatus(
                    LateCall, "Tell them we're late", ActionState.Concluded,
                    $"{sent.ToName} told {Zulu(sent.AnnouncedUtc)} at {sent.ToIcao}.",
                    sent.SentUtc);
            }
        }
        // When nothing is late, the most recent notice sent is shown first, then the first stop's
        // due and forecast times.
        if (card.Late is null)
        {
            if (card.Sent.Count > 0)
            {
                return new ActionStatus(
                    LateCall, "Tell them we're late", ActionState.Concluded,
                    card.Sent[^1].ToName + " told " + Zulu(card.Sent[^1].AnnouncedUtc) + ".",
                    card.Sent[^1].SentUtc);
            }
            return new ActionStatus(
                LateCall, "Tell them we're late", ActionState.Inactive,
                card.Stops.Count > 0
                    ? $"On time: due {Zulu(card.Stops[0].DueUtc)}, forecast {Zulu(card.Stops[0].ForecastUtc)}."
                    : "On time.");
        }
        // Reached only with a late stop and no notice sent for it.
        if (!airborne)
        {
            return new ActionStatus(
                LateCall, "Tell them we're late", ActionState.Inactive,
                "Before the leg leaves, tell them from the Trip page, with a remedy if you like.");
        }
        if (card.Blocked is { } blocked)
        {
            return new ActionStatus(LateCall, "Tell them we're late", ActionState.Inactive, blocked);
        }
        // A default time on the card overrides the late stop's forecast as the time told.
        DateTime eta = card.DefaultUtc ?? card.Late.ForecastUtc;
        string text = string.Format(
            Inv, "Forecast {0} min late at {1}: the captain tells {2} {3}, {4}.",
            card.Late.MinutesLate, card.Late.ToIcao, card.TellName, Zulu(eta), card.LeadName.ToLowerInvariant());
        return new ActionStatus(LateCall, "Tell them we're late", ActionState.Available, text, CanPress: true, Tone: "Warn");
    }

    /// <summary>A settled text, written as a sentence.</summary>
    private static string Sentence(string text)
    {
        // Text that is empty after trimming is returned empty. Otherwise the first letter is
        // raised and a full stop is added unless the text already ends in '.', '!' or '?', so
        // "served" becomes "Served.".
        string s = text.Trim();
        if (s.Length == 0)
        {
            return s;
        }
        s = char.ToUpperInvariant(s[0]) + s[1..];
        return s.EndsWith('.') || s.EndsWith('!') || s.EndsWith('?') ? s : s + ".";
    }

    /// <summary>
    /// A null level and any level not listed both read as "light".
    /// </summary>
    private static string Level(BelveRo.Core.Cabin.CateringLevel? level) => level switch
    {
        BelveRo.Core.Cabin.CateringLevel.Hot => "hot",
        BelveRo.Core.Cabin.CateringLevel.Full => "full",
        _ => "light",
    };
}
