/*
 * Decides whether and when a client's trip may be confirmed, simulates the client's reply and any
 * change of party, judges the flown trip against its sheet, and words the reply and the ledger
 * line. Every chance value comes from a Random seeded by Seed from the trip's Guid, so one trip
 * always gets the same reply time, kind, party change and wording. PartyChange and ReplyWords XOR
 * that seed with their own constants so their streams stay apart from Reply's. Nothing is kept
 * between calls: callers pass the sent flag, times and options each time, typically calling
 * Blocker before sending, Reply and PartyChange for the answer, then Judge and Line after the
 * flight.
 */
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>
/// Confirmations with the client (5.7), and their echo in the loyalty ledger.
/// </summary>
/// <remarks>
/// <para>
/// Agreeing the itinerary is only half of it: the trip still has to be
/// confirmed with the person it is flown for, a few hours before they leave.
/// </para>
/// <para>
/// <b>Memoryless.</b> Every figure is recomputed from the facts rather than
/// stored: the reply from the trip's identifier by seeded arithmetic, the roll
/// for a change of party from that same identifier, the outcome of the flight
/// judged from its sheet. Nothing here touches storage.
/// </para>
/// <para>
/// <b>Invariant culture only.</b> Times and figures in the messages are
/// formatted with the invariant culture.
/// </para>
/// </remarks>
public static partial class Confirmations
{
    /// <summary>Whether the trip is under way: it has blocked out, or one of its legs has left.</summary>
    public static bool UnderWay(Trip t) => t.FirstBlockOutUtc is not null || t.Legs.Any(Trips.LegProgress.HasLeft);

    // The outcomes and reply kinds, as plain strings.

    /// <summary>The trip was flown other than as confirmed.</summary>
    public const string Changed = "changed";

    /// <summary>The reply came back with a wish.</summary>
    public const string Wish = "wish";

    /// <summary>The reply came back with a change of party.</summary>
    public const string Party = "party";

    /// <summary>Confirmed as the programme had it.</summary>
    public const string AllSet = "all-set";

    /// <summary>Confirmations are open for the trip.</summary>
    public const string Open = "open";

    /// <summary>The confirmation was sent and the client has not answered yet.</summary>
    public const string Waiting = "waiting";

    /// <summary>The client has answered.</summary>
    public const string Replied = "replied";

    /// <summary>Too late to confirm.</summary>
    public const string Closed = "closed";

    /// <summary>
    /// Shared by every string.Create here so times and figures never follow the machine's culture.
    /// </summary>
    private static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>
    /// Whether the trip is the kind a client confirms: accepted or booked, not a
    /// ferry or freelance work, with a client and passengers aboard, and not
    /// subchartered.
    /// </summary>
    public static bool Takes(Trip t) =>
        (t.Status == TripStatus.Accepted || t.Status == TripStatus.Booked)
        && !t.IsFerry && !t.IsFreelance
        && t.ClientId is not null && t.Pax > 0

        // A subcharter flies the agreed itinerary on the operator's own plan:
        // there is nothing to confirm.
        && t.SubcharterId is null;

    /// <summary>
    /// When to open confirmations: the trip's departure minus the hours the
    /// options set.
    /// </summary>
    public static DateTime OpensUtc(DateTime departsUtc, ConfirmationOptions o) =>
        departsUtc.AddHours(-o.OpensHours);

    /// <summary>The latest a confirmation is still taken.</summary>
    public static DateTime ClosesUtc(DateTime departsUtc, ConfirmationOptions o) =>
        departsUtc.AddHours(-o.ClosesHours);

    /// <summary>
    /// Whether a trip can be confirmed now, returning the reason it cannot or
    /// null when it can be: flown by an operator, not a trip a client confirms,
    /// answered already, under way, too early, or too late.
    /// </summary>
    public static string? Blocker(Trip t, DateTime departsUtc, bool sent, DateTime nowUtc, ConfirmationOptions o)
    {
        // Checked before Takes, which also fails on a subcharter, so an operator's trip gets its
        // own message rather than the generic one.
        if (t.SubcharterId is not null) return OperatorFliesIt;
        if (!Takes(t)) return "Only a client's trip is confirmed: not a ferry or freelance flying.";
        if (sent) return "Confirmed already.";
        if (UnderWay(t)) return "They're under way.";
        // Both bounds are inclusive: a now exactly at the opening or closing time passes. Example:
        // departs 14:00Z with OpensHours 24 and ClosesHours 2, so 13:59Z the day before is too
        // early and 12:01Z is too late.
        if (nowUtc < OpensUtc(departsUtc, o))
        {
            // OpensHours is formatted with no decimals, so a fractional value is rounded in the
            // message while the check itself uses the exact time.
            return string.Create(Inv, $"Opens {OpensUtc(departsUtc, o):ddd dd MMM HH:mm}Z, {o.OpensHours:0} h before they leave.");
        }

        if (nowUtc > ClosesUtc(departsUtc, o))
        {
            return string.Create(Inv, $"Too close to departure: confirmations close {o.ClosesHours:0.#} h before.");
        }

        // Null is the only answer that means the trip may be confirmed now.
        return null;
    }

    /// <summary>The message shown where the trip is flown by an operator.</summary>
    public const string OperatorFliesIt = "An operator flies this trip for you, on its own plan: there's nothing to confirm from here.";

    /// <summary>
    /// What comes back, the kind of it and when: a single roll gives a wish
    /// (where there is one) under the wish share, a change of party within the
    /// next share, and "all set" otherwise.
    /// </summary>
    /// <remarks>
    /// The reply delay is drawn from the options' span of minutes, low first,
    /// or from 10 to 60 minutes when the span is not given as two numbers.
    /// </remarks>
    public static (string Kind, DateTime ReplyUtc) Reply(Guid id, DateTime sentUtc, bool hasWish, ConfirmationOptions o)
    {
        // The draws below must stay in this order, delay first and roll second: reordering them
        // changes the outcome of every existing trip.
        var r = new Random(Seed(id));
        // The list pattern matches exactly two numbers, and they are sorted, so [60, 10] gives the
        // same span as [10, 60]; any other length falls back to 10 to 60.
        var span = o.ReplyMinutes is [int lo, int hi] ? new[] { Math.Min(lo, hi), Math.Max(lo, hi) } : new[] { 10, 60 };
        // Next(n) returns 0 to n-1, so the +1 makes the high end reachable: span 10 to 60 gives
        // delays of 10 to 60 minutes.
        var reply = sentUtc.AddMinutes(span[0] + r.Next(span[1] - span[0] + 1));
        var roll = r.NextDouble() * 100;
        // The wish band is [0, WishPercent) and the party band starts at WishPercent, so without a
        // wish a roll in the wish band gives AllSet, not Party. Example with WishPercent 20 and
        // PartyPercent 10: roll 5 is Wish only if hasWish, roll 25 is Party, roll 40 is AllSet.
        var kind = hasWish && roll < o.WishPercent
            ? Wish
            : roll >= o.WishPercent && roll < o.WishPercent + o.PartyPercent ? Party : AllSet;
        return (kind, reply);
    }

    /// <summary>
    /// The change of party rolled for a trip: one more person, or one fewer.
    /// The party grows six times in ten unless the seats are full; a party of
    /// one cannot shrink and grows instead where seats allow.
    /// </summary>
    public static int PartyChange(Guid id, int pax, int? seats)
    {
        // The XOR gives this roll its own stream, apart from the one Reply draws from for the same
        // trip.
        var r = new Random(Seed(id) ^ 0x5bd1);
        var more = r.NextDouble() < 0.6;
        // A full party cannot grow: with pax 4 and seats 4 a roll for more still yields -1.
        if (more && seats is { } s && pax >= s) more = false;
        // With no seat count known, a party of one always grows.
        if (!more && pax <= 1) more = seats is not { } s2 || pax < s2;
        return more ? +1 : -1;
    }

    /// <summary>
    /// How a flight confirmed with the client is judged, returning
    /// <see cref="Changed"/> for one flown other than as confirmed, and
    /// otherwise saying the trip is kept: flown on another aircraft than the
    /// sheeted one, to another FBO, or departed later than the kept-within
    /// minutes allow without notice given.
    /// </summary>
    public static string Judge(TripSheet sheet, string? flownRegistration, string? arrivalFbo,
        DateTime? departedUtc, DateTime? noticeUtc, ConfirmationOptions o)
    {
        // Each test applies only when both the sheet and the flown value are known; a null flown
        // registration or FBO counts as kept.
        if (sheet.Registration is { } reg && flownRegistration is not null && flownRegistration != reg) return Changed;
        if (sheet.ArrivalFbo is { } fbo && arrivalFbo is not null && arrivalFbo != fbo) return Changed;
        // Lateness counts only without notice, and exactly at the limit is kept. Example: sheet
        // 10:00Z and KeptWithinMinutes 15, so 10:15Z is kept and 10:16Z is Changed unless notice
        // was given.
        if (departedUtc is { } dep && dep > sheet.DepartsUtc.AddMinutes(o.KeptWithinMinutes) && noticeUtc is null)
        {
            return Changed;
        }

        // Line compares against this same literal to choose its kept wording.
        return "kept";
    }

    /// <summary>
    /// The client's reply, said as they said it: a wish spoken of, or that
    /// someone is joining or dropping out.
    /// </summary>
    public static string ReplyWords(Guid id, string toName, string kind, string? wish, int? party)
    {
        // A stream of its own per trip, apart from the one the roll uses.
        var r = new Random(Seed(id) ^ 0x2f3);
        // A Wish kind with a null wish falls to the default lines, and a Party kind whose change
        // is null, zero or negative takes the one-fewer lines.
        string kept = kind switch
        {
            Wish when wish is not null => Pick(r, new[]
            {
                $"All set. One thing: they'll want {Lower(wish)}.",
                $"Thank you. They always appreciate {Lower(wish)}, if you can.",
                $"Perfect. If there's any way, {Lower(wish)} would make their day.",
            }),
            Party when party is { } p && p > 0 => Pick(r, new[]
            {
                "One more is coming along: there'll be a guest.",
                "Thank you. Their partner will join them, so one more.",
                "Confirmed, with one more passenger, if that's all right.",
            }),
            Party => Pick(r, new[]
            {
                "One fewer: a colleague can't make it.",
                "Confirmed, but one of the party dropped out.",
                "Thank you. There'll be one fewer aboard.",
            }),
            _ => Pick(r, new[] { "All set, thank you.", "Confirmed. Thank you for sending it.", "Perfect, see you then." }),
        };
        return $"{toName}: \"{kept}\"";
    }

    /// <summary>
    /// The ledger's line for a trip confirmed and then flown or altered.
    /// </summary>
    public static string Line(string result, string toName, TripSheet sheet, double loyalty) =>
        result == "kept"
            ? string.Create(Inv, $"Flown as confirmed with {toName}: {sheet.Registration ?? "the aircraft"} at {sheet.DepartsUtc:HH:mm}Z (+{loyalty:0.#} loyalty).")
            : string.Create(Inv, $"Changed after it was confirmed with {toName} ({loyalty:0.#} loyalty).");

    // The first letter put down, the rest of the wish's text untouched.
    private static string Lower(string s) =>
        s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>
    /// Folding by XOR makes the seed depend on all sixteen bytes of the Guid.
    /// </summary>
    private static int Seed(Guid id)
    {
        // A Guid has four 32-bit words; they are folded into one int.
        var bytes = id.ToByteArray();
        return BitConverter.ToInt32(bytes, 0) ^ BitConverter.ToInt32(bytes, 4)
            ^ BitConverter.ToInt32(bytes, 8) ^ BitConverter.ToInt32(bytes, 12);
    }

    /// <summary>
    /// Each call draws once from r; ReplyWords makes a single Pick, so its wording depends only on
    /// the trip's seed.
    /// </summary>
    private static string Pick(Random r, string[] lines) => lines[r.Next(lines.Length)];
}
