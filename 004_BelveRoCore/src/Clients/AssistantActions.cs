/*
 * Builds the status rows for the five assistant tasks on the Clients board and the text and
 * numbers behind them: reply times, day-before draws, weekly quote asks, price bounds, acceptance
 * odds, gift sizes and rapport points. The caller passes in `AssistantFacts` for one client and
 * the current `AssistantOptions`, and `Rows` turns them into one `ActionStatus` per kind, in the
 * order of `Kinds`. Each row method checks its cases from the most pressing down, so an unanswered
 * ask outranks a cooldown, and a cooldown outranks a rapport or loyalty block. Per-task details
 * such as deadlines, quoted prices and gift amounts travel as JSON in each record's `DataJson`,
 * written by `Write` and read back by `Read`. Random choices come from `LivesRoll.Mixed`, keyed by
 * a trip or client id and a fixed salt.
 */
using System.Globalization;
using System.Text.Json;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>
/// The Assistant, the third and last door in the Clients room. When the client has one and it's on
/// your shift, you deal with the assistant instead, usually fast. Select a trip, or an available
/// date on the Next page, and the room doesn't move. The Clients board lists the assistant rows
/// with the trips, you choose.
///
/// Each action fires when the client's own state says it should: planning ahead, in her plans and
/// not asked again inside the window, a booking due inside the window, the live quote window.
/// Pure: the caller reads the planning record from the client's leg, whatever is open to you and
/// her rapport. A client's invitation lapses once unanswered, costing the loyalty a no would.
/// A booking change left unanswered reads Bad; a quote's verdict stays what she said.
///
/// The day-before roll happens once, when the trip is booked: the seed, a per-trip salt, a
/// chance, a position between the windows, and a party change may ride along.
///
/// Everything time-shifted is a parameter, so tests don't wait on the clock.
/// </summary>
public static class AssistantActions
{
    // The five kinds a Chartering client's assistant works.
    public const string Plans = "plans";
    public const string Prefers = "prefers";
    public const string DayBefore = "day-before";
    public const string Quote = "quote";
    public const string Thanks = "thanks";

    /// <summary>
    /// Same order that `Rows` builds its rows in, so the two lists line up by position.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds = new[] { Plans, Prefers, DayBefore, Quote, Thanks };

    /// <summary>
    /// The choices a player can send back on a row, unlike the outcome words below, which record
    /// what came of them.
    /// </summary>
    public const string BookIt = "book";
    public const string Agree = "agree";
    public const string Decline = "decline";
    public const string Send = "send";

    // How a client's answer, once not given in time, costs the loyalty a no would: unread after the
    // window. A quote asks nothing of the assistant, so none lapses. `Accepted` and `Declined`
    // carry their timestamp; it is not a lapse.
    public const string Agreed = "agreed";
    public const string Declined = "declined";
    public const string Accepted = "accepted";
    public const string Lapsed = "lapsed";

    // An ask sent, that the client comes back on: one round trip, not a dismissal and not a choice.
    public const string Sent = "sent";

    /// <summary>
    /// Invariant culture keeps day and month names and number formats the same whatever the
    /// machine's culture is.
    /// </summary>
    private static CultureInfo Inv => CultureInfo.InvariantCulture;

    // To the claim's provenance and the row's note, both read by eye from the same answer.
    private const string CoolNote = "Not while the rapport is Cool.";
    /// <summary>
    /// Used on both day-before lapse paths, so the row explains itself the same way whether the
    /// deadline has just passed or the lapse is already recorded.
    /// </summary>
    private const string LapseWhy = "Left unanswered, it costs the loyalty a no would.";

    /// <summary>How an action rides to the Charter world inside its own result, once served.</summary>
    public static string Write(AssistantData d) => JsonSerializer.Serialize(d, Json);

    /// <summary>The result's fields, or none while there is no result.</summary>
    public static AssistantData Read(string? json)
    {
        // Null or empty input, or JSON that does not parse, gives null, so callers read fields
        // with `?.`, as the thanks row does when it falls back to a 0 gift.
        if (json == null || json.Length == 0) return null!;
        try { return JsonSerializer.Deserialize<AssistantData>(json, Json)!; }
        catch (JsonException) { return null!; }
    }

    /// <summary>When, in the trip's own words their locals read: "Fri 21 May 14:30Z".</summary>
    public static string Time(DateTime utc) => utc.ToString("ddd d MMM HH:mm", Inv) + "Z";

    /// <summary>The date alone: "May 30".</summary>
    public static string Day(DateTime utc) => utc.ToString("MMM d", Inv);

    /// <summary>A clock reading to the minute: "14:07Z".</summary>
    public static string Clock(DateTime utc) => utc.ToString("HH:mm", Inv) + "Z";

    // A client whose assistant takes the calls, while the rapport reads Cool.
    private static bool Cool(AssistantFacts f) => f is { ToAssistant: true, Rapport.Word: "Cool" };

    /// <summary>Five ask-the-client tasks on the Clients board, built from <see cref="AssistantFacts"/>. The rooms and the clients rail where the trips are, the row's Open names the room.</summary>
    public static IReadOnlyList<ActionStatus> Rows(AssistantFacts f, AssistantOptions o) =>
        new[] { PlansRow(f, o), PrefersRow(f, o), DayBeforeRow(f, o), QuoteRow(f, o), ThanksRow(f, o) };

    /// <summary>
    /// The ask. Waiting on her answer: ongoing. Inside the cooldown after the last ask: concluded,
    /// her answer showing, available again after it. Cool rapport: no ask. Otherwise available.
    /// </summary>
    public static ActionStatus PlansRow(AssistantFacts f, AssistantOptions o)
    {
        // A record with no reply yet always shows as Ongoing, whatever the cooldown or rapport.
        if (f.Plans is { Reply: null } p)
            return new ActionStatus(Plans, "Ask for their plans", ActionState.Ongoing, Waiting(f.Name, p.SentUtc), p.SentUtc, false, "", null, null);
        // The cooldown runs from when the ask was sent, not from when she replied. With a 7-day
        // cooldown, an ask sent on May 1 reads "Ask again from May 8". This check comes before the
        // Cool check, so a client who has gone Cool still shows her last answer until the cooldown
        // ends.
        if (f.Plans is { Reply: { } r } a && f.NowUtc < a.SentUtc.AddDays(o.Plans.CooldownDays))
            return new ActionStatus(Plans, "Ask for their plans", ActionState.Concluded, $"Ask again from {Day(a.SentUtc.AddDays(o.Plans.CooldownDays))}.", a.ReplyUtc ?? a.SentUtc, false, "", null, r);
        // `Cool` is only true when an assistant takes the calls, so a client without one is never
        // blocked here.
        if (Cool(f))
            return new ActionStatus(Plans, "Ask for their plans", ActionState.Inactive, CoolNote, null, false, "", $"{f.Name} shares their plans once your word has held: a Steady rapport or better.", null);
        return new ActionStatus(Plans, "Ask for their plans", ActionState.Available,
            $"What's coming up in their next {o.Plans.HorizonDays} days.", null, true, "",
            string.Create(Inv, $"A date they tell you can be booked at once. Its job is yours alone for {o.Plans.FirstCallHours:0.#} h, then the open board's."), null);
    }

    /// <summary>
    /// The ask. Waiting on her answer: ongoing. Inside the cooldown after the last ask: concluded.
    /// Known everything they say: unavailable. Cool rapport: unavailable. Otherwise available.
    /// </summary>
    public static ActionStatus PrefersRow(AssistantFacts f, AssistantOptions o)
    {
        // Same precedence as the plans row: a pending ask, then the cooldown, then the blocks.
        if (f.Prefers is { Reply: null } p)
            return new ActionStatus(Prefers, "Ask what they prefer", ActionState.Ongoing, Waiting(f.Name, p.SentUtc), p.SentUtc, false, "", null, null);
        if (f.Prefers is { Reply: { } r } a && f.NowUtc < a.SentUtc.AddDays(o.Prefers.CooldownDays))
            return new ActionStatus(Prefers, "Ask what they prefer", ActionState.Concluded, $"Ask again from {Day(a.SentUtc.AddDays(o.Prefers.CooldownDays))}.", a.ReplyUtc ?? a.SentUtc, false, "", null, r);
        // Running out of preferences is checked before rapport, so a Cool client who has nothing
        // left to tell reads as fully known, not as Cool.
        if (!f.PreferencesLeft)
            return new ActionStatus(Prefers, "Ask what they prefer", ActionState.Inactive, "You know everything they've let on about what they like.", null, false, "", null, null);
        if (Cool(f))
            return new ActionStatus(Prefers, "Ask what they prefer", ActionState.Inactive, CoolNote, null, false, "", $"{f.Name} says what they like once your word has held: a Steady rapport or better.", null);
        return new ActionStatus(Prefers, "Ask what they prefer", ActionState.Available,
            "One thing they like aboard that's new to you.", null, true, "", null, null);
    }

    /// <summary>
    /// Shared by the plans and preferences rows while a reply is pending. The time shown is when
    /// the ask was sent, not when the reply is due.
    /// </summary>
    private static string Waiting(string name, DateTime sentUtc) =>
        $"Asked at {Clock(sentUtc)}: {name} will come back shortly.";

    /// <summary>
    /// The day-before change. Drawn and unanswered inside the window: available. Past its answer
    /// time: concluded, it stays as booked. Judged: concluded for two days with the outcome.
    /// Undrawn: unavailable with the window.
    /// </summary>
    public static ActionStatus DayBeforeRow(AssistantFacts f, AssistantOptions o)
    {
        if (f.DayBefore is { Result: null } d)
        {
            // If the data can't be read, or it has no deadline, the record has no answer window.
            // It then falls through to the undrawn, unavailable row below.
            var s = Read(d.DataJson);
            if (s is { AnswerByUtc: { } by })
            {
                // At or after the deadline with no result yet, the row reads as lapsed at once,
                // without waiting for anything to record the result.
                if (f.NowUtc >= by)
                    return new ActionStatus(DayBefore, "The day-before change", ActionState.Concluded, "Not answered in time: it stays as booked.", by, false, "Bad", LapseWhy, null);
                return new ActionStatus(DayBefore, "The day-before change", ActionState.Available, $"Answer by {Time(by)}: agree or decline below.", by, true, "Warn", null, null);
            }
        }
        // Only a record with a result gets here. The outcome shows for two days from when it was
        // judged, or from when it was sent if no judged time was kept. After that the row goes
        // back to the undrawn description.
        if (f.DayBefore is { Result: { } result } db && f.NowUtc < (db.JudgedUtc ?? db.SentUtc).AddDays(2))
            return new ActionStatus(DayBefore, "The day-before change", ActionState.Concluded, db.Line ?? "",
                db.JudgedUtc ?? db.SentUtc, false, result == Lapsed ? "Bad" : "", result == Lapsed ? LapseWhy : null, null);
        return new ActionStatus(DayBefore, "The day-before change", ActionState.Inactive,
            string.Create(Inv, $"They may ask a change {o.DayBefore.ToHours:0} to {o.DayBefore.FromHours:0} h before departure."), null, false, "",
            $"{f.Name} may ask to move a booking's time or change its party. You'll agree or decline here.", null);
    }

    /// <summary>
    /// A quote. Priced: ongoing, the answer coming. Asked and unpriced inside the window: available.
    /// Concluded: the verdict for a week. Below the loyalty bar: unavailable. None open:
    /// unavailable, the each-week cap.
    /// </summary>
    public static ActionStatus QuoteRow(AssistantFacts f, AssistantOptions o)
    {
        // Cases run in order: a price already sent, then an open ask still inside its window, then
        // a recent verdict, then the loyalty bar, then the weekly cap.
        if (f.Quote is { Result: null } qa)
        {
            var ask = Read(qa.DataJson);
            // Once a price is set, the row stays Ongoing whatever the clock says, because the
            // answer window no longer applies.
            if (ask is { QuotedUsd: { } quoted })
                return new ActionStatus(Quote, "A quote request", ActionState.Ongoing,
                    string.Create(Inv, $"You quoted {Usd.Text(quoted)} ({Percent(quoted, ask.MarketUsd):0}% of market) for {ask.Route}: answer coming."),
                    qa.SentUtc, false, "", "A yes puts their trip on your Charter board, at your price.", null);
            // An open ask past its deadline with no price and no result fails this check. Since it
            // has no result either, it drops through to the loyalty or weekly-cap row.
            if (ask is { AnswerByUtc: { } by } && f.NowUtc < by)
                return new ActionStatus(Quote, "A quote request", ActionState.Available, $"Asked for a quote: answer below by {Time(by)}.", by, true, "Warn", null, null);
        }
        // The verdict shows for seven days. Only Accepted is marked Good and only Lapsed is marked
        // Bad. Her reply is passed on only for an accept or a decline, since a lapse has no words
        // of hers.
        if (f.Quote is { Result: { } verdict } q && f.NowUtc < (q.JudgedUtc ?? q.SentUtc).AddDays(7))
            return new ActionStatus(Quote, "A quote request", ActionState.Concluded, q.Line ?? "",
                q.JudgedUtc ?? q.SentUtc, false, verdict == Lapsed ? "Bad" : verdict == Accepted ? "Good" : "",
                verdict == Accepted ? "Their trip is on your Charter board, yours alone until then, then the open board's." : null,
                verdict == Accepted || verdict == Declined ? q.Reply : null);
        // Loyalty is checked only when no quote is open or recent, so a client who falls below the
        // bar still sees a quote she already has running.
        if (f.Loyalty < o.Quote.LoyaltyFrom)
            return new ActionStatus(Quote, "A quote request", ActionState.Inactive, string.Create(Inv, $"They ask for quotes from loyalty {o.Quote.LoyaltyFrom:0}: {f.Loyalty:0} now."), null, false, "", null, null);
        return new ActionStatus(Quote, "A quote request", ActionState.Inactive, "None open: they ask at most once a week.", null, false, "",
            $"{f.Name} asks you to price one of their trips. A yes puts it on your Charter board at your price.", null);
    }

    /// <summary>
    /// Thanks is a gift to the assistant, warming the assistant's rapport only; the client's
    /// loyalty doesn't move. Without an assistant, or with the rapport off, it is inactive.
    /// Sent, it rests for the cooldown and shows what came back.
    /// </summary>
    public static ActionStatus ThanksRow(AssistantFacts f, AssistantOptions o)
    {
        // The assistant check comes first, and the rapport switch second, so a client without an
        // assistant never gets the rapport-off message.
        if (!f.ToAssistant)
            return new ActionStatus(Thanks, "Thank the assistant", ActionState.Inactive, "No assistant to thank: mark their news under Their life.", null, false, "", null, null);
        if (!f.RapportOn)
            return new ActionStatus(Thanks, "Thank the assistant", ActionState.Inactive, "The assistants' rapport is off in this world.", null, false, "", null, null);
        // A sent gift shows its amount, read back from its own data, until the cooldown from its
        // send time ends.
        if (f.Thanks is { } t && f.NowUtc < t.SentUtc.AddDays(o.Thanks.CooldownDays))
            return new ActionStatus(Thanks, "Thank the assistant", ActionState.Concluded,
                $"Sent a {Usd.Text(Read(t.DataJson)?.Usd ?? 0m)} gift on {Day(t.SentUtc)}. Again from {Day(t.SentUtc.AddDays(o.Thanks.CooldownDays))}.",
                t.SentUtc, false, "Good", null, t.Reply);
        return new ActionStatus(Thanks, "Thank the assistant", ActionState.Available,
            $"A {Usd.Text(f.ThanksUsd)} gift warms their rapport a step.", null, true, "",
            "It warms the assistant's rapport only: the client's loyalty doesn't move.", null);
    }

    /// <summary>
    /// When the client's answer comes: a whole minute between the two bounds after the ask,
    /// picked by the roll.
    /// </summary>
    public static DateTime ReplyAt(DateTime sentUtc, double roll, AssistantOptions o)
    {
        // Takes the two configured bounds when exactly two are given, otherwise 10 and 60 minutes.
        // They are swapped if given in reverse order.
        var (lo, hi) = (o.ReplyMinutes is { Length: 2 } r ? (Min: r[0], Max: r[1]) : (Min: 10, Max: 60));
        var (from, to) = (Math.Min(lo, hi), Math.Max(lo, hi));
        // Both bounds are included. With 10 and 60 there are 51 whole minutes, and a roll of 0.5
        // gives floor(25.5) = 25, so the answer comes 35 minutes after the ask. Clamping the roll
        // below 1 means a roll of 1 gives 50 rather than 51, keeping the result at 60 minutes at
        // most.
        return sentUtc.AddMinutes(from + Math.Floor(Math.Clamp(roll, 0, 0.999999) * (to - from + 1)));
    }

    // What the next pick serves when there is a choice: in her plans, her booking, due soonest.
    /// <summary>The earliest-starting available date inside the horizon ahead whose last moment is still ahead; null when there is none.</summary>
    public static ClientAgendaEntry? PickDate(IEnumerable<ClientAgendaEntry> dates, DateTime nowUtc, PlansAskOptions o) =>
        dates.Where(d => d.Status == AgendaStatus.Planned
                      && d.StartUtc > nowUtc && d.StartUtc <= nowUtc.AddDays(o.HorizonDays)
                      && d.LastMomentUtc > nowUtc)
             .OrderBy(d => d.StartUtc).FirstOrDefault();

    // Whose diary, in the reply: "Next up for me" when she's the one asking about her own diary,
    // the client's first name otherwise.
    /// <summary>Her answer to "what's planned?": a date of her own to plan around, and the live state to put in the room. Only the line is her own voice: this is what she said.</summary>
    public static string PlansReply(string name, string clientName, AssistantData? date, bool self = false, string? state = null)
    {
        // When the date has a title and a start, she names it, and the ICAO code is added only
        // when it is not empty. Otherwise she says there is nothing to share. Either way the
        // quotation is left open so the state can go inside it.
        var showing = date?.Title is { } t && date.StartUtc is { } start
            ? $"{name}: \"Next up for {(self ? "me" : First(clientName))}: {t}, {Day(start)}{(date.PlaceIcao is { Length: > 0 } icao ? $" ({icao})" : "")}."
            : $"{name}: \"Nothing in the next few weeks I can share yet.";
        // The live state, if there is any, goes inside the same quotation as a second sentence.
        // The closing quote mark is always added once, on one path or the other.
        return showing + (state is { Length: > 0 } s ? $" {(self ? "Right now" : "For " + First(clientName) + ", right now")}: {Lowered(s)}.\"" : "\"");
    }

    // Second sentence onward reads as plain prose: "I've a full day" is English, "I've A full day" is not.
    private static string Lowered(string words)
    {
        // Only the first word is inspected. The caller has already made sure `words` is not empty.
        var first = words.Split(' ', 2)[0];
        // A first word ending in "'s", or one whose second letter is a capital, such as an
        // all-capitals code, is treated as a name and left alone. Anything else has its first
        // letter lowered.
        return first.EndsWith("'s", StringComparison.Ordinal) || (first.Length > 1 && char.IsUpper(first[1]))
            ? words
            : char.ToLowerInvariant(words[0]) + words[1..];
    }

    /// <summary>Her reply: what she likes, first person where the ask was hers. The client's own voice: this is what she said.</summary>
    public static string PrefersReply(string name, string clientName, KeptPreference p, bool self = false) =>
        p is null
            ? $"{name}: \"Nothing you don't know already.\""
            : self
                ? $"{name}: \"I {(p.Always ? "always" : "often")} like {Lower(p.Request)}.\""
                : $"{name}: \"{First(clientName)} {(p.Always ? "always" : "often")} likes {Lower(p.Request)}.\"";

    /// <summary>
    /// The occasional day-before change the client made herself: drawn once when the trip is
    /// booked, from a per-trip salt and the seed.
    /// </summary>
    public static DayBeforeDraw? Draw(Guid tripId, DateTime departsUtc, DayBeforeOptions o)
    {
        // All five values are drawn before any early return, so each one keeps the same place in
        // the sequence whichever branch is taken.
        var r = LivesRoll.Mixed(tripId, "assistant-day-before");
        var (chance, pos, ask, shift, moves) = (r.NextDouble(), r.NextDouble(), r.NextDouble(), r.NextDouble(), r.NextDouble() < 0.5);
        // The percent is compared to a 0–1 draw scaled to 100. A 10% setting draws a change only
        // when `chance` falls below 0.1.
        if (chance * 100 >= o.Percent) return null;
        // The ask's deadline falls between `FromHours` before departure and `ToHours +
        // AnswerHours` before it. With 36, 12 and 6 the window runs from 36 h to 18 h out, and
        // `pos` 0.5 puts `answerBy` 27 h out and `agreeBy` 21 h out.
        var early = departsUtc.AddHours(-o.FromHours);
        var latest = departsUtc.AddHours(-(o.ToHours + o.AnswerHours));
        if (latest <= early) return null; // the answer window wouldn't fit the drawn one
        var answerBy = early + TimeSpan.FromTicks((long)((latest - early).Ticks * pos));
        var agreeBy = answerBy.AddHours(o.AnswerHours);
        // A party change takes the place of a time move. The same `moves` coin decides its sign:
        // heads means one fewer aboard, tails one more.
        if (ask * 100 < o.PartyPercent) return new DayBeforeDraw(answerBy, agreeBy, null, moves ? -1 : 1);
        // The shift bounds default to 15–120 minutes and are swapped if reversed, as in `ReplyAt`.
        var (lo, hi) = (o.ShiftMinutes is { Length: 2 } s ? (Min: s[0], Max: s[1]) : (Min: 15, Max: 120));
        var (from, to) = (Math.Min(lo, hi), Math.Max(lo, hi));
        // The shift is rounded to whole quarter hours and is never less than one. With 15–120 and
        // a shift of 0.5, 67.5 / 15 = 4.5, which rounds to even as 4, giving 60 minutes.
        var span = TimeSpan.FromMinutes(15.0 * Math.Max(1, (int)Math.Round((from + shift * (to - from)) / 15)));
        // An earlier departure is kept only if it leaves at least an hour after the agree-by time.
        // Otherwise the move goes later by the same span.
        var toUtc = moves && departsUtc - span >= agreeBy.AddHours(1) ? departsUtc - span : departsUtc + span;
        return new DayBeforeDraw(answerBy, agreeBy, toUtc, null);
    }

    /// <summary>Where a booked change asks the trip to go, in the trip's own words: the route and its time, then the move and the new time, or who's aboard.</summary>
    public static string DayBeforeChange(string route, AssistantData d)
    {
        // Without a start time, only the route is shown. A move needs both ends. Without a move, a
        // party change is shown if there is one, and otherwise just the route.
        var at = d?.FromUtc is { } start ? route + ", " + Time(start) : route;
        // The new time is given as a bare clock when it falls on the same UTC day, and with the
        // full date and time when it does not.
        return (d?.ToUtc is { } to && d.FromUtc is { } from) ? $"{at}: {Trips.ClientMoves.Words(to - from)}, to {(to.Date == from.Date ? to.ToString("HH:mm", Inv) + "Z" : Time(to))}"
            : d?.PartyChange is > 0 ? $"{at}: one more aboard"
            : d?.PartyChange is < 0 ? $"{at}: one fewer aboard"
            : at;
    }

    /// <summary>
    /// Her words asking for the change: the client's own voice, said as she'd say it.
    /// </summary>
    public static string DayBeforeWords(string name, string route, DateTime fromUtc, AssistantData d) =>
        (d?.ToUtc is { } to) ? $"{name} asks to move {route}, {Time(fromUtc)}, {Trips.ClientMoves.Words(to - fromUtc)}, to {to.ToString("HH:mm", Inv)}Z."
        : d?.PartyChange is > 0 ? $"{name} asks for one more aboard {route}, {Time(fromUtc)}."
        : $"{name} says one fewer will fly {route}, {Time(fromUtc)}.";

    /// <summary>The week a time falls in: whole weeks since the Unix epoch, in UTC.</summary>
    public static long Week(DateTime utc) => (long)Math.Floor((utc - DateTime.UnixEpoch).TotalDays / 7);

    /// <summary>
    /// The week's quote ask, when this client has one: a seed salt for the asking and a point in
    /// the week. One week at most, so the ask ends with it.
    /// </summary>
    public static DateTime? QuoteAskUtc(Guid clientId, DateTime nowUtc, QuoteAskOptions o)
    {
        // The week number is part of the salt, so each week gets a fresh draw while a given client
        // and week always use the same salt.
        var week = Week(nowUtc);
        var r = LivesRoll.Mixed(clientId, string.Create(Inv, $"assistant-quote:{week}"));
        var (chance, slot) = (r.NextDouble(), r.NextDouble());
        if (chance * 100 >= o.WeeklyPercent) return null;
        // The slot places the ask anywhere within the week, counted from the epoch. The weeks run
        // Thursday to Thursday, because the Unix epoch fell on a Thursday. The time returned can
        // lie before `nowUtc`, anywhere earlier in the same week.
        return DateTime.UnixEpoch.AddDays(week * 7).AddDays(7 * slot);
    }

    /// <summary>A trip they'd see: open, within the window, not yet booking time.</summary>
    public static ClientAgendaEntry? QuoteDate(IEnumerable<ClientAgendaEntry> dates, DateTime nowUtc, QuoteAskOptions o)
    {
        // The lead window defaults to 3 to 21 days ahead and is swapped if reversed. Both ends are
        // included, unlike `PickDate`, which only needs a start later than now.
        var (lead, span) = (o.LeadDays is { Length: 2 } l ? (Min: l[0], Max: l[1]) : (Min: 3, Max: 21));
        var (from, to) = (Math.Min(lead, span), Math.Max(lead, span));
        // The earliest date that fits is taken. If none fits, the result is null and there is
        // nothing to ask about.
        return dates.Where(d => d.Status == AgendaStatus.Planned
                             && d.StartUtc >= nowUtc.AddDays(from) && d.StartUtc <= nowUtc.AddDays(to)
                             && d.LastMomentUtc > nowUtc)
                    .OrderBy(d => d.StartUtc).FirstOrDefault();
    }

    /// <summary>The prices she'd consider, inside the stated bounds, rounded inward to whole hundreds.</summary>
    public static (decimal Min, decimal Max) Bounds(decimal marketUsd, QuoteAskOptions o) =>
        (Math.Ceiling(marketUsd * (decimal)o.MinPercent / 100 / 100) * 100,
         Math.Floor(marketUsd * (decimal)o.MaxPercent / 100 / 100) * 100);

    /// <summary>Why a price can't be sent: below the floor it undercuts, above the cap it reads as a no. Null when it can.</summary>
    public static string? QuoteBlocker(decimal priceUsd, decimal marketUsd, QuoteAskOptions o)
    {
        // With a market of 12,345, a 80% floor gives 9,876 rounded up to 9,900, and a 130% cap
        // gives 16,048.5 rounded down to 16,000. A price exactly on either bound can be sent.
        var (min, max) = Bounds(marketUsd, o);
        // The floor is checked first, so if rounding inward leaves the floor above the cap, every
        // price reports the undercut reason.
        if (priceUsd < min) return $"Under {Usd.Text(min)}, {o.MinPercent:0}% of the market, it isn't sent: it undercuts everyone.";
        if (priceUsd > max) return $"Over {Usd.Text(max)}, {o.MaxPercent:0}% of the market, they'd take it as a no.";
        return null;
    }

    /// <summary>A priced trip against its market price, in percent.</summary>
    public static double Percent(decimal priceUsd, decimal marketUsd) =>
        marketUsd <= 0 ? 100 : (double)(priceUsd / marketUsd * 100);

    /// <summary>
    /// The gradient: odds at market for 100%, sloping to the least-odds at the floor side and the
    /// most-odds at the cap side, the price clamped to the bounds.
    /// </summary>
    public static double Odds(double pricePercent, QuoteAskOptions o)
    {
        // Two straight lines meet at market price. Below 100% the odds slide toward `OddsAtLeast`
        // at the floor, and above 100% toward `OddsAtMost` at the cap. With bounds 80–130 and odds
        // 90/50/10, a 90% price gets 50 + 40 × 10 / 20 = 70.
        var p = Math.Clamp(pricePercent, o.MinPercent, o.MaxPercent);
        // The tiny divisor guards against a floor or cap of exactly 100%, which would otherwise
        // divide by zero.
        return p <= 100
            ? o.OddsAtMarket + (o.OddsAtLeast - o.OddsAtMarket) * (100 - p) / Math.Max(1e-9, 100 - o.MinPercent)
            : o.OddsAtMarket + (o.OddsAtMost - o.OddsAtMarket) * (p - 100) / Math.Max(1e-9, o.MaxPercent - 100);
    }

    /// <summary>Two prices marking the odds bands: likely, even, unlikely.</summary>
    public static string OddsLine(decimal marketUsd, QuoteAskOptions o)
    {
        // Runs `Odds` in reverse: for a given odds value it finds the price percent that gives it,
        // then rounds to the nearest hundred dollars and clamps to `Bounds`.
        decimal PriceAt(double odds)
        {
            // Odds at or above market's lie on the floor side, and lower odds on the cap side.
            // With the numbers above, odds of 70 give 90% and odds of 30 give 115%.
            var pct = odds >= o.OddsAtMarket
                ? 100 - (odds - o.OddsAtMarket) / Math.Max(1e-9, o.OddsAtLeast - o.OddsAtMarket) * (100 - o.MinPercent)
                : 100 + (o.OddsAtMarket - odds) / Math.Max(1e-9, o.OddsAtMarket - o.OddsAtMost) * (o.MaxPercent - 100);
            var (min, max) = Bounds(marketUsd, o);
            return Math.Clamp(Math.Round(marketUsd * (decimal)pct / 100 / 100) * 100, min, max);
        }
        // The likely and unlikely thresholds are odds values, not price percents. On a 12,000
        // market with the numbers above, the line reads likely up to 10,800 and even to 13,800.
        return $"A yes is likely up to {Usd.Text(PriceAt(o.LikelyFromPercent))}, even to {Usd.Text(PriceAt(o.UnlikelyUnderPercent))}, unlikely above.";
    }

    /// <summary>The odds-line word for a price the odds say: likely, even, or unlikely.</summary>
    public static string OddsWord(double odds, QuoteAskOptions o) =>
        odds >= o.LikelyFromPercent ? "likely" : odds < o.UnlikelyUnderPercent ? "unlikely" : "even";

    /// <summary>
    /// The invariant culture keeps the date text and the party count culture-free.
    /// </summary>
    public static string QuoteAskWords(string name, string route, DateTime departsUtc, int pax) =>
        string.Create(Inv, $"{name} asks for a quote: {route}, {Time(departsUtc)}, {pax} aboard.");

    /// <summary>The gift, set by the client's band; the smallest configured gift when the band has none.</summary>
    public static decimal ThanksUsd(int? band, ThanksOptions o)
    {
        // No band, or a band of 1 or less, counts as Budget, and 3 or more as Premium.
        var word = band is null or <= 1 ? "Budget" : band == 2 ? "Standard" : "Premium";
        // A band with no configured gift falls back to the smallest configured amount. With no
        // amounts configured at all, the gift is 0.
        return o.UsdByBand.TryGetValue(word, out var usd) ? usd : o.UsdByBand.Values.DefaultIfEmpty(0m).Min();
    }

    /// <summary>The rapport move the gift earns, in rapport's own terms: Cool lifts to its bar, Steady to Warm's, Warm a point; at least a point and at most the gift's cap.</summary>
    public static int ThanksPoints(IReadOnlyList<RapportEntry> record, RapportOptions r, ThanksOptions o)
    {
        var reading = Rapport.Of(record, r);
        // The sum covers the newest `Window - 1` entries. With a window of 1 or less it is zero.
        var sum = record.OrderByDescending(e => e.AtUtc).Take(Math.Max(1, r.Window) - 1).Sum(e => e.Points);
        // Cool and Steady aim at the point total that reaches the next word. Any other reading
        // aims one point above the current sum, which comes to exactly one point.
        var target = reading.Word == "Cool" ? r.CoolUnder : reading.Word == "Steady" ? r.WarmFrom : sum + 1;
        // With `WarmFrom` at 6, a Steady recent sum of 2 and `MaxPoints` at 3, the target gap is
        // 4, which is clamped to 3. The result is always at least one point.
        return Math.Clamp(target - sum, 1, Math.Max(1, o.MaxPoints));
    }

    /// <summary>
    /// Splits on single spaces and skips empty pieces. A name that is empty or only spaces comes
    /// back unchanged.
    /// </summary>
    private static string First(string name) => name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;

    /// <summary>
    /// Lowers the first letter only when the second letter is not a capital, so an all-capitals
    /// code at the start is left alone. Text of one character or less is returned as it stands.
    /// </summary>
    private static string Lower(string text) => text.Length > 1 && char.IsUpper(text[0]) && !char.IsUpper(text[1])
        ? char.ToLowerInvariant(text[0]) + text[1..]
        : text;

    /// <summary>
    /// Default options, shared by `Write` and `Read` so that what one writes the other reads under
    /// the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();
}
