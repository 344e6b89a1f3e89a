/*
 * Builds what a client will expect from their next booking, out of their past trips. Recall sorts
 * the trips newest first. Once there are enough delivered trips, it counts repeat asks over a
 * recent window: a tail (falling back to aircraft type), a captain, and at most one usual extra.
 * It then takes a bad moment from the latest trip that actually took place. Honours tests one ask
 * against a planned trip, Line renders that ask as preview or comparison text, and Score adds up
 * the loyalty adjustments over every ask. Disabled options or an empty history give
 * ClientMemory.None.
 */
using System.Globalization;
using System.Linq;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The client who remembers you: what comes back on the NEXT booking, from the
/// shape of the trips before it - the tail, type, captain or extras they keep asking for,
/// and the last trip that went badly.</summary>
public static class ClientMemories
{
    /// <summary>Delivered - and only delivered. A trip that never flew taught the client
    /// nothing except that they didn't fly.</summary>
    public static bool Delivered(TripOutcome o) => o is
        TripOutcome.Delivered or TripOutcome.DeliveredLate or TripOutcome.Alternate;

    /// <summary>A client's own charter - no ferry, freelance or contract trip - is one a memory takes.</summary>
    public static bool Takes(Trip trip) => !trip.IsFerry && !trip.IsFreelance && trip.ContractId is null;

    /// <summary>What this client's past trips say about the next one.</summary>
    public static ClientMemory Recall(
        IReadOnlyList<PastTrip> past, IReadOnlySet<Guid> fleet, IReadOnlySet<Guid> payroll, ClientMemoryOptions o)
    {
        // Returns before fleet or payroll are read, so neither is used for an empty or disabled
        // memory.
        if (!o.Enabled || past.Count == 0)
        {
            return ClientMemory.None;
        }

        // Newest first: index 0 of the window is the latest trip, which the tail and type
        // tie-breaks depend on, and the bad moment comes from the head of this list.
        var ordered = past.OrderByDescending(p => p.SettledUtc).ToList();
        var delivered = ordered.Where(p => Delivered(p.Outcome)).ToList();
        var asks = new List<MemoryAsk>();

        // MinTrips counts delivered trips only, and values below 1 act as 1. For example, MinTrips
        // 3 with two delivered and four cancelled trips gives no asks, though a bad moment can
        // still be found.
        if (delivered.Count >= Math.Max(1, o.MinTrips))
        {
            // The window is the latest LookBackTrips delivered trips, at least one.
            var recent = delivered.Take(Math.Max(1, o.LookBackTrips)).ToList();
            // An ask must show up in at least this many trips of the window.
            var need = Math.Max(1, o.MinRepeats);

            // The favourite tail: asked for, among tails still in the fleet.
            var tail = recent
                .SelectMany((p, i) => p.Tails.DistinctBy(t => t.Id).Select(t => (Tail: t, Index: i)))
                .GroupBy(x => x.Tail.Id)
                .Select(g => (Tail: g.First().Tail, Asks: g.Count(), Last: g.Min(x => x.Index)))
                .OrderByDescending(x => x.Asks).ThenBy(x => x.Last)
                .FirstOrDefault(x => x.Asks >= need && fleet.Contains(x.Tail.Id));
            // Each trip counts a tail once, so two legs on one tail make one ask. Equal counts go
            // to the tail seen most recently. With need 2, a tail in trips 0 and 3 beats one in
            // trips 1 and 2. A tail left out of the fleet is passed over for the next candidate.
            // When nothing qualifies, the default tuple has a null Tail.
            if (tail.Tail is not null)
            {
                asks.Add(new(MemoryAskKind.Aircraft,
                    $"Asks for {tail.Tail.Registration} again",
                    tail.Tail.Registration, tail.Tail.Id, tail.Tail.TypeName));
            }
            else
            {
                // No single tail; fall back to the type.
                var type = recent
                    .SelectMany((p, i) => p.Tails.Select(t => t.TypeName).Where(n => n.Length > 0).Distinct().Select(n => (Type: n, Index: i)))
                    .GroupBy(x => x.Type)
                    .Select(g => (Type: g.Key, Asks: g.Count(), Last: g.Min(x => x.Index)))
                    .OrderByDescending(x => x.Asks).ThenBy(x => x.Last)
                    .FirstOrDefault(x => x.Asks >= need);
                // Type is tried only when no tail qualified. Empty type names are ignored, each
                // type counts once per trip, and there is no fleet check.
                if (type.Type is not null)
                {
                    // The subject carries its article, so a type named "Heavy jet" reads "a Heavy
                    // jet".
                    asks.Add(new(MemoryAskKind.Type,
                        $"Asks for {Article(type.Type)} {type.Type} again", Article(type.Type) + " " + type.Type, null, type.Type));
                }
            }

            // The favourite captain, the same way. Only among captains still on the
            // payroll.
            var captain = recent.Where(p => p.CaptainId is not null)
                .GroupBy(p => p.CaptainId!.Value)
                .Select(g => (Id: g.Key, Name: g.First().CaptainName, Asks: g.Count(), Last: g.Max(p => p.SettledUtc)))
                .OrderByDescending(x => x.Asks).ThenByDescending(x => x.Last)
                .FirstOrDefault(x => x.Asks >= need && payroll.Contains(x.Id));
            // Captains count once per trip. Equal counts go to the latest SettledUtc, and the name
            // comes from the newest trip in the group.
            if (captain.Name is not null)
            {
                // Only CaptainId is set; the aircraft id and type stay at their defaults.
                asks.Add(new(MemoryAskKind.Captain,
                    $"Asks for Captain {captain.Name} again", "Captain " + captain.Name,
                    CaptainId: captain.Id));
            }

            // The usual extras. Described as "the usual", never as LegService.Catering -
            // that's our word for it, not theirs.
            foreach (var kind in new[] { LegServiceKind.Catering, LegServiceKind.Car })
            {
                // Trips with null Services never count. Catering is checked before Car and the
                // loop breaks, so there is at most one usual, and catering wins when both qualify.
                if (recent.Count(p => p.Services is not null && p.Services.Contains(kind)) >= need)
                {
                    asks.Add(new(MemoryAskKind.Usual,
                        $"The usual: {Usual(kind)}", Usual(kind), Service: kind));
                    break;
                }
            }
        }

        // The last trip that actually happened, remembered on its own terms - not gated by
        // MinTrips: one bad trip is enough to be remembered.
        var led = ordered.FirstOrDefault(p => p.Outcome is not (TripOutcome.None or TripOutcome.Cancelled or TripOutcome.Voided));
        // Searches every trip, not just delivered ones, so NoShow, Stranded and Diverted trips can
        // be remembered; only None, Cancelled and Voided are skipped.
        return new(asks, led is null ? null : BadMoment(led, o), null);
    }

    /// <summary>What the client remembers from a trip that ended badly, or null if nothing
    /// about it stands out.</summary>
    public static string? BadMoment(PastTrip p, ClientMemoryOptions o)
    {
        // Checks run in order and the first match wins, so a trip that both bounced and spilled is
        // remembered only for the bounce.
        if (p.Outcome == TripOutcome.NoShow)
        {
            // Before LateWithoutReason - a trip we never flew is not "a delay".
            return "Last time you didn't turn up for us.";
        }

        if (p.Outcome == TripOutcome.Stranded)
        {
            return "Last time we were left partway.";
        }

        // What a divert is remembered as is the divert itself.
        if (p.Outcome == TripOutcome.Diverted)
        {
            // A null or empty DivertedAtIcao falls back to the generic wording.
            return p.DivertedAtIcao is { Length: > 0 } at
                ? $"Last time we ended up at {at} instead."
                : "Last time we ended up somewhere else.";
        }

        // A late trip: the promised and actual times if we gave a time and broke it, the
        // warning if we gave one early, otherwise just that we were late.
        if (p.LateWithoutReason || p.Outcome == TripOutcome.DeliveredLate)
        {
            // A broken notice with both times prints them invariant, e.g. told 14:05 and landed
            // 14:50 gives "you said 14:05Z and landed at 14:50Z". A broken notice missing either
            // time reads as plain late, and an early warning counts only when the notice is not
            // broken.
            return p.Notice is { Broken: true } notice
                ? notice is { ToldUtc: { } t, LandedUtc: { } l }
                    ? string.Create(Us, $"Last time you said {t:HH:mm}Z and landed at {l:HH:mm}Z.")
                    : "Last time we landed late."
                : p.Notice is { Early: true }
                    ? "Last time you warned us you'd be late."
                    : "Last time we landed late.";
        }

        // Values below 1 act as 1, so a single bounce is enough and zero bounces never match.
        if (p.Bounces >= Math.Max(1, o.BouncesRemembered))
        {
            return "Last time we bounced on landing.";
        }

        // Compares the magnitude, so -650 against a FirmLandingFpm of 600 counts as hard. A null
        // rate skips this check.
        if (p.TouchdownFpm is { } fpm && Math.Abs(fpm) >= o.FirmLandingFpm)
        {
            return "Last time the landing was a hard one.";
        }

        if (p.Spilled)
        {
            return "Last time the drinks went over.";
        }

        // Only the first missed request is named, lower-cased so it can follow the colon.
        return p.Missed is { Count: > 0 } missed
            ? "Last time we didn't get what we asked for: " + Lower(CabinRequests.Text(missed[0])) + "."
            : null;
    }

    /// <summary>Did this trip keep the promise?</summary>
    public static bool Honours(MemoryAsk ask, MemoryTrip trip) => ask.Kind switch
    {
        MemoryAskKind.Aircraft => trip.Tails.Count > 0 && trip.Tails.All(t => t.Id == ask.AircraftId),
        MemoryAskKind.Type => trip.Tails.Count > 0 && trip.Tails.All(t => t.TypeName == ask.TypeName),
        // No captain on the trip is "isn't flying with them", not an error.
        MemoryAskKind.Captain => trip.CaptainId is not null && trip.CaptainId == ask.CaptainId,
        _ => ask.Service is { } s && trip.Services.Contains(s),
    };

    /// <summary>One remembered ask, whether it came off or not, with what it will move
    /// loyalty by. <c>trip</c> null is the preview, before we know what will fly - plain
    /// consequence text, no comparison either way.</summary>
    public static string Line(MemoryAsk ask, MemoryTrip? trip, ClientMemoryOptions o)
    {
        // Preview: the ask text alone, with no loyalty figure.
        if (trip is null)
        {
            return $"{ask.Text}.";
        }

        if (Honours(ask, trip))
        {
            // Effect ends in ")", which [..^1] strips so the clause can be appended: 2 gives " (+2
            // loyalty when it settles)". A zero adjustment adds nothing.
            var effect = o.HonouredLoyalty == 0 ? "" : Effect(o.HonouredLoyalty)[..^1] + " when it settles)";
            return $"{ask.Text}{Sep(ask)}{(ask.Kind == MemoryAskKind.Usual ? "booked for this trip" : ask.Kind == MemoryAskKind.Captain ? "captain of this trip" : "it's on this trip")}{effect}.";
        }

        // The aircraft wording lists the trip's distinct registrations joined by "and".
        var got = ask.Kind switch
        {
            MemoryAskKind.Aircraft or MemoryAskKind.Type => trip.Tails.Count == 0 ? "no aircraft chosen yet" : "this trip is on " + string.Join(" and ", trip.Tails.Select(t => t.Registration).Distinct()),
            MemoryAskKind.Captain => "you or another captain fly this trip",
            _ => "not booked for this trip",
        };
        // A missed ask shows its adjustment without "when it settles".
        return $"{ask.Text}{Sep(ask)}{got}{(o.NotHonouredLoyalty == 0 ? "" : Effect(o.NotHonouredLoyalty))}.";
    }

    /// <summary>The whole thing: line by line, and the adjustment. What the settle result
    /// shows, where the planner shows the same lines as a preview.</summary>
    public static MemoryScore Score(string clientName, ClientMemory memory, MemoryTrip trip, ClientMemoryOptions o)
    {
        // An empty name reads as "The client".
        var who = clientName.Length > 0 ? clientName : "The client";
        var lines = new List<string>();
        var total = 0d;
        foreach (var ask in memory.Asks)
        {
            var honoured = Honours(ask, trip);
            var d = honoured ? o.HonouredLoyalty : o.NotHonouredLoyalty;
            total += d;
            // A zero adjustment leaves no line, so there can be fewer lines than asks while the
            // total still covers them all.
            if (d == 0)
            {
                continue;
            }

            // Honours passes an Aircraft ask only when the trip has at least one tail and every
            // tail has the asked id, so Tails[0] exists and is that tail.
            lines.Add((honoured, ask.Kind) switch
            {
                (true, MemoryAskKind.Aircraft) => $"{who} had {trip.Tails[0].Registration} again, as they asked",
                (true, MemoryAskKind.Type) => $"{who} had {ask.Subject} again, as they asked",
                (true, MemoryAskKind.Captain) => $"{who} flew with {ask.Subject} again, as they asked",
                (true, _) => $"{who} had the usual, {ask.Subject}",
                (false, MemoryAskKind.Usual) => $"{who} missed the usual, {ask.Subject}",
                _ => $"{who} asked for {ask.Subject} and didn't get it",
            } + Effect(d) + ".");
        }
        return new(total, lines);
    }

    /// <summary>
    /// At most one decimal, and the sign comes from the number itself: 1.5 gives " (+1.5 loyalty)",
    /// -2 gives " (-2 loyalty)".
    /// </summary>
    private static string Effect(double d) => d == 0
        ? ""
        : (d > 0 ? " (+" : " (") + d.ToString("0.#", Us) + " loyalty)";

    /// <summary>
    /// A usual reads "The usual: catering, booked...", while other asks take a colon before the
    /// outcome.
    /// </summary>
    private static string Sep(MemoryAsk ask) => ask.Kind == MemoryAskKind.Usual ? ", " : ": ";

    /// <summary>
    /// Any kind other than Catering is worded as the car.
    /// </summary>
    private static string Usual(LegServiceKind kind) => kind switch
    {
        LegServiceKind.Catering => "catering",
        _ => "a car at the other end",
    };

    /// <summary>"a" or "an", by the first letter of the type name.</summary>
    private static string Article(string name) =>
        name.Length > 0 && "AEIOU".Contains(char.ToUpperInvariant(name[0])) ? "an" : "a";

    /// <summary>Lower-cases the first letter so the text can run on mid-sentence; left alone
    /// when it starts with an acronym.</summary>
    private static string Lower(string s) =>
        s.Length > 1 && char.IsUpper(s[0]) && !char.IsUpper(s[1]) ? char.ToLowerInvariant(s[0]) + s[1..] : s;

    /// <summary>
    /// Invariant culture keeps the decimal separators and times the same on every machine.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;
}
