/*
 * Works out how far a client lets each leg of a trip move and answers requests to move legs.
 * GiveHours turns the options and the client's traits into hours of leeway. Reach widens a leg's
 * own window by that leeway, then narrows it by now, commitments, the neighbouring legs and the
 * span bound, keeping a reason for each end. Zones paints that range as free, credit and refused
 * blocks, and Answer with CreditFor prices a single ask against it. Apply answers a set of asks in
 * a fixed order, rebuilding the rows before each ask and calling TripRules.MoveSlot on accepts, so
 * it changes the Trip passed in; ZonesAsProposed replays that same order to paint each stop.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.Trips;

/// <summary>
/// Chapter 140b: what the client will give about each flight, and the time each timetable
/// request answers in.
/// </summary>
/// <remarks>
/// <para>
/// Same bargained shape as the price talks. <see cref="GiveHours"/> is how far the client lets a
/// leg move past its own window, by patience, loyalty, a firm taste and how often the client has
/// already been moved. <see cref="Reach"/> is where a leg can land; <see cref="Zones"/> paints that
/// answer onto the timeline, and <see cref="Apply"/> answers a whole request, moving the plan as
/// the asks are accepted.
/// </para>
/// <para>
/// The scope is explicit (<see cref="MoveScope"/>): one leg may go earlier or later, or the rest
/// of the tour shifts as a block from that leg on.
/// </para>
/// </remarks>
public static class TimeTalks
{
    /// <summary>
    /// The tier strings Zones writes into each TalkZone: Free inside the leg's own window, Credit
    /// for the extra room the client gives, No for refused time.
    /// </summary>
    public const string Free = "free";
    public const string Credit = "credit";
    public const string No = "no";

    // The three reasons outside the pool — named, so the bargain, the asks and the timeline
    // all say the same thing.
    public const string Passed = "That time has passed";
    /// <summary>
    /// Further is the reason Reach puts on both ends when nothing locks the trip and no notice tier
    /// refuses, so an end set only by the plain leeway reads as this text.
    /// </summary>
    public const string Further = "Further than they'll move";
    /// <summary>
    /// Used for ends cut by the client's FreeAfterUtc or BusyFromUtc.
    /// </summary>
    public const string Commitment = "Another commitment";

    // Too little notice to paper a bulletin over — the only place a date stops through notice alone.
    public const string RunningLate = "Too close to their departure to move: tell them you're running late instead";

    /// <summary>
    /// What fixes when this trip flies — empty when someone could still ask for its time.
    /// One place, so "can they have their time back" reads the same everywhere: the talk, the offers.
    /// </summary>
    public static string Locked(Trip trip, TalkClient client)
    {
        // MustGo wins over everything else. Otherwise a client-level lock text wins over the
        // trip's own lock. A null from both means the time is open, and any non-null text is both
        // the lock and its reason.
        if (client.MustGo) return "A date they won't miss: it can't move";
        return client.LockedBy ?? TripLock(trip);
    }

    /// <summary>What fixes the trip's own time.</summary>
    public static string TripLock(Trip trip)
    {
        // The checks run in order and the first match gives the reason, so a trip that is both a
        // roadshow and an event reads as a roadshow. The result is null only when none of them
        // applies.
        if (trip.RoadshowId != null) return "A roadshow's meetings are fixed";
        if (trip.IsOwnerTrip) return "The owner's own trip: their time";
        if (trip.IsJetCardCall) return "Their jet card: the time is theirs";
        if (trip.PassedOnById != null) return "Its operator promised these times to its client: they can't move.";
        if (trip.DatedBy == DateTie.Event) return trip.EventName is { } e ? $"{e}: it can't move" : "An event's trip: it can't move";
        if (trip.IsTender || trip.DatedBy == DateTie.Tender) return "A tender's dates were bid: they can't move";
        if (trip.IsContract || trip.DatedBy == DateTie.Contract) return "A contract's flight keeps its contract's terms";
        if (trip.DatedBy == DateTie.Weather) return "Stranded travellers: it can't wait";
        if (trip.DatedBy == DateTie.EmptyLeg) return "An owner's empty leg: its date is theirs";
        if (trip.IsPremium) return "Short notice is what they pay for";
        return null;
    }

    /// <summary>
    /// Hours of leeway this trip's client will give.
    /// Zero means nothing. <paramref name="booked"/> marks a trip whose notice is already part
    /// of the deal (<see cref="TimeTalkOptions.RebookGiveFactor"/>).
    /// </summary>
    public static double GiveHours(Trip trip, TalkClient client, TimeTalkOptions o, bool booked)
    {
        // A locked trip gives nothing, so none of the multipliers below runs.
        if (Locked(trip, client) != null) return 0;

        // The base hours come from the trip type's name. A type missing from the table starts at
        // 0, and because every later step multiplies, that trip ends with no give at all. The
        // archetype factor defaults to 1.0.
        double give = o.GiveHoursByTripType.GetValueOrDefault(trip.Type.ToString());
        give *= o.ArchetypeFactor.GetValueOrDefault(client.ArchetypeId, 1.0);

        // This scales by the client's lateness (1 − Punctuality) relative to the reference
        // lateness, clamped to the min and max factors. For example, a reference of 0.8 leaves a
        // spare of 0.2, and a client at 0.9 gives 0.1 / 0.2 = 0.5 before the clamp. A reference of
        // 1 or more makes spare ≤ 0, and the step is skipped rather than dividing by zero or a
        // negative.
        double spare = 1.0 - o.PunctualityReference;
        if (spare > 0) give *= Math.Clamp((1.0 - client.Punctuality) / spare, o.PunctualityMinFactor, o.PunctualityMaxFactor);

        // Loyalty is clamped to 0–100 and adds a proportional share of LoyaltyFactorPer100. For
        // example, loyalty 50 with a factor of 0.4 multiplies the give by 1.2.
        give *= 1.0 + Math.Clamp(client.Loyalty, 0.0, 100.0) * o.LoyaltyFactorPer100 / 100.0;
        if (client.FirmPreferred) give *= o.FirmFactor;
        // Each recent move multiplies the give by PatienceFactor once more. With a factor of 0.8
        // and three moves, the give shrinks to 0.512 of itself. A negative count is treated as
        // zero.
        give *= Math.Pow(o.PatienceFactor, Math.Max(0, client.RecentMoves));
        if (booked) give *= o.RebookGiveFactor;

        // Their own agenda caps the rest.
        if (client.AgendaFlexDays is { } days) give = Math.Min(give, days * 24.0);
        // The floor at zero keeps the result non-negative whatever signs the factors carry.
        return Math.Max(0, give);
    }

    /// <summary>
    /// The leg's own window: ready no earlier than now, and never past its latest time.
    /// </summary>
    public static (DateTime Ready, DateTime Arrive) Leeway(LegTimesRow row, DateTime nowUtc)
    {
        // Ready is raised to now, so a leg whose ready time has passed is measured from now.
        // Earlier then keeps Ready at or before LatestUtc, so once now is past LatestUtc both ends
        // equal LatestUtc and the window never inverts.
        var ready = row.ReadyUtc > nowUtc ? row.ReadyUtc : nowUtc;
        return (Earlier(ready, row.LatestUtc), row.LatestUtc);
    }

    /// <summary>
    /// The dates one leg can be moved to: its own window widened by what the client will give,
    /// cut by now, their commitments, the legs around it and the stretch bound — each end with
    /// its reason.
    /// </summary>
    /// <remarks>
    /// <paramref name="booked"/> lights the rebook give; <paramref name="hoursNotice"/> is the
    /// trip's notice, whose tier can refuse any move.
    /// </remarks>
    public static (DateTime Low, string LowWhy, DateTime High, string HighWhy, DateTime Ready, DateTime Arrive)
        Reach(
            Trip trip, LegTimesRow row, MoveScope scope, TalkClient client, TimeTalkOptions o,
            bool booked, double? hoursNotice, DateTime nowUtc, TalkBounds bounds = null)
    {
        var (ready, arrive) = Leeway(row, nowUtc);

        string locked = Locked(trip, client);
        // Too close to their departure, a booked trip's notice tier refuses any move.
        bool mumsTheWord = booked && hoursNotice is { } notice && MoveNotice.Factor(notice, o.RebookNoticeFactors) == null;
        // A lock or a refusing notice tier zeroes the give, so the range starts as just the leg's
        // own window before the cuts below. The notice tier refuses only when the trip is booked,
        // hoursNotice has a value and the factor lookup returns null.
        var give = locked != null || mumsTheWord ? TimeSpan.Zero : TimeSpan.FromHours(GiveHours(trip, client, o, booked));
        // From here, locked is the reason carried by both ends until a cut replaces it: the lock
        // text, the running-late message, or Further.
        locked ??= mumsTheWord ? RunningLate : Further;

        var rows = Itinerary.Of(trip);
        // The row number is clamped into 1..rows.Count, so the indexing below (rows[n - 2],
        // rows[n]) stays within the list.
        var n = Math.Clamp(row.Number, 1, rows.Count);
        var turn = TimeSpan.FromMinutes(o.TurnMinutes);
        var legStart = TripRules.LegStartUtc(trip, n);

        // The range starts as the window widened by the give on both sides. Low and High only ever
        // tighten it, replacing the reason whenever they move an end. Their comparisons are
        // strict, so on a tie the earlier cut keeps its reason.
        var lo = ready - give;
        var loWhy = locked;
        var hi = arrive + give;
        var hiWhy = locked;

        void Low(DateTime t, string why) { if (t > lo) { lo = t; loWhy = why; } }
        void High(DateTime t, string why) { if (t < hi) { hi = t; hiWhy = why; } }

        Low(nowUtc, Passed);
        // The NotBeforeUtc floor applies only to leg 1, and only when it lies after now, since the
        // Passed floor above already covers anything earlier.
        if (n == 1 && bounds?.NotBeforeUtc is { } notBefore && notBefore > nowUtc)
            Low(notBefore, "Too soon to book: a booking leaves at least a few hours ahead");
        if (client.FreeAfterUtc is { } freeAfter) Low(freeAfter, Commitment);

        // A later leg can't leave before the previous one lands and the aircraft turns.
        if (n > 1)
        {
            // rows is zero-based, so rows[n - 2] is the previous leg. It lands at its current
            // start plus its block hours, and the turn is added after that.
            var before = rows[n - 2];
            var off = TripRules.LegStartUtc(trip, n - 1).AddHours(before.BlockHours);
            Low(off + turn, $"It would leave before the client lands at {before.ToIcao} ({Day(off)}) and the aircraft turns");
        }

        // stretch runs from this leg's start to the landing of the last leg that moves with it:
        // the rest of the tour for FromHere, or this leg alone for ThisLeg. For example, with leg
        // 2 of 3 starting at 10:00 and leg 3 starting at 15:00 with 2 block hours, FromHere gives
        // a stretch of 7 h.
        var last = scope == MoveScope.FromHere ? rows.Count : n;
        var stretch = TripRules.LegStartUtc(trip, last).AddHours(rows[last - 1].BlockHours) - legStart;

        // The moved block must land before the client's busy time, so this leg can start no later
        // than busy minus stretch.
        if (client.BusyFromUtc is { } busy) High(busy - stretch, Commitment);

        // The client's next leg is the hard cap: land past its departure and they miss it.
        if (scope == MoveScope.ThisLeg && n < rows.Count)
        {
            // rows[n] is the next leg. This leg must leave early enough to fly its block and turn
            // before the next leg's window opens. The cut applies only to ThisLeg, because
            // FromHere moves the next leg too.
            var nextOut = rows[n];
            High(nextOut.WindowStartUtc - TimeSpan.FromHours(row.BlockHours) - turn,
                $"It would land after the client's next leg is due to leave {nextOut.FromIcao} ({Day(nextOut.WindowStartUtc)})");
        }

        // The bargained stretch bound — a hard ceiling on how long the tour may run.
        if (bounds is { MaxSpanHours: > 0 } && rows.Count > 1)
        {
            // The span is measured from the first leg's start to the last leg's start, not to its
            // landing. For FromHere with a 48 h bound and 30 h between those starts, this leg can
            // start at most 18 h past its current start. Later and Earlier against arrive and
            // ready keep the bound from ever cutting into the leg's own window. A FromHere ask on
            // leg 1, or a ThisLeg ask on a middle leg, gets no span cut.
            var span = TimeSpan.FromHours(bounds.MaxSpanHours);
            var tourEnd = TripRules.LegStartUtc(trip, rows.Count);
            var tourStart = TripRules.LegStartUtc(trip, 1);
            var why = string.Create(CultureInfo.InvariantCulture, $"It would stretch the tour past {bounds.MaxSpanHours:0} h");
            // The rest of the tour moving as a block can only go so far past its first take-off.
            if (scope == MoveScope.FromHere && n > 1)
                High(Later(arrive, legStart + span - (tourEnd - tourStart)), why);
            // A single leg's departure must leave the rest room to stay inside the bound.
            else if (scope == MoveScope.ThisLeg && n == 1)
                Low(Earlier(ready, tourEnd - span), why);
            // A single later leg can only land so much past the tour's first take-off.
            else if (scope == MoveScope.ThisLeg && n == rows.Count)
                High(Later(arrive, tourStart + span), why);
        }

        // The ends can cross (lo > hi), which means no time works. Answer and Zones both test for
        // that case.
        return (lo, loWhy, hi, hiWhy, ready, arrive);
    }

    /// <summary>
    /// The timeline for one row: free inside their own window, credit for the room the client
    /// will give beyond it, No outside with its reason.
    /// </summary>
    /// <remarks>
    /// When the row has moved since the talk began (<paramref name="original"/> is the row
    /// before), the timeline also stays inside what the original row allowed.
    /// </remarks>
    public static IReadOnlyList<TalkZone> Zones(
        Trip trip, LegTimesRow row, TalkClient client, TimeTalkOptions o,
        bool booked, DateTime nowUtc, DateTime fromUtc, DateTime toUtc,
        MoveScope scope = MoveScope.FromHere, double? hoursNotice = null, TalkBounds bounds = null,
        LegTimesRow original = null)
    {
        var (low, lowWhy, high, highWhy, ready, arrive) =
            Reach(trip, row, scope, client, o, booked, hoursNotice, nowUtc, bounds);

        // Both ranges bind: free and credit sit inside both, and the blocks outside carry the
        // reason of whichever range cut them.
        var (oLow, oLowWhy, oHigh, oHighWhy, _, _) = original == null || original == row
            ? (DateTime.MinValue, "", DateTime.MaxValue, "", ready, arrive)
            : Reach(trip, original, scope, client, o, booked, hoursNotice, nowUtc, bounds);
        // favours flags the credit blocks as ones a favour could pay for.
        var favours = Favours(client, o);
        var zones = new List<TalkZone>();
        // fill clips each block to the view [fromUtc, toUtc] and drops blocks that end up empty or
        // inverted. So the calls below may pass ranges outside the view or ranges that have
        // collapsed, and nothing is added for them. With no original row, oLow and oHigh are
        // MinValue and MaxValue, so the outer blocks are clipped away.
        void fill(DateTime a, DateTime b, string tier, string reason = "", bool fav = false)
        {
            if (a < fromUtc) a = fromUtc;
            if (b > toUtc) b = toUtc;
            if (b > a) zones.Add(new(a, b, tier, fav, reason));
        }

        // When the original range is itself empty, the whole view becomes a single No block
        // carrying the original's low reason.
        if (oLow > oHigh) { fill(fromUtc, toUtc, No, oLowWhy); return zones; }

        // The allowed range is the intersection of the current range and the original one.
        var left = Later(low, oLow);
        var right = Earlier(high, oHigh);
        if (left > right)
        {
            fill(fromUtc, oLow, No, oLowWhy);                    // the early block
            // The middle block takes the current low reason if the current range is itself empty
            // or its low end lies past the original low; otherwise it takes the current high
            // reason.
            fill(oLow, oHigh, No, low > high ? lowWhy : low > oLow ? lowWhy : highWhy); // the stalemate gap
            fill(oHigh, toUtc, No, oHighWhy);                    // the late block
            return zones;
        }

        // Seven blocks in time order. ready and arrive split [left, right] into credit before the
        // window, free inside it and credit after it. When the whole allowed range lies inside the
        // window, only the Free block survives.
        fill(fromUtc, oLow, No, oLowWhy);                        // before the original range
        fill(oLow, left, No, lowWhy);                            // the early block
        fill(left, Earlier(right, ready), Credit, fav: favours); // earlier than they left off: paper
        fill(Later(left, ready), Earlier(right, arrive), Free);  // their original window: free
        fill(Later(left, arrive), right, Credit, fav: favours);  // later than they left off: paper
        fill(right, oHigh, No, highWhy);                         // the late block
        fill(oHigh, toUtc, No, oHighWhy);                        // past the original range
        return zones;
    }

    /// <summary>
    /// Every stop's timeline for a set of asks, built in the order <see cref="Apply"/> answers
    /// them: each stop's ask is tried as its timeline is painted, and after the first refusal
    /// the rest are only painted.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<TalkZone>> ZonesAsProposed(
        Trip trip, IReadOnlyList<TalkAsk> asks, TalkClient client, TimeTalkOptions o,
        PenaltyOptions penalties, double maxWaitHours, DateTime nowUtc, bool booked, DateTime fromUtc, DateTime toUtc,
        TalkBounds bounds = null, IReadOnlyList<LegTimesRow> originalRows = null)
    {
        // The original rows are read once, before any ask moves the trip, so every stop is painted
        // against the plan as it stood.
        var original = originalRows ?? LegSchedule.Rows(trip, nowUtc, penalties, maxWaitHours);
        var zones = new IReadOnlyList<TalkZone>[original.Count];
        var refused = false;

        void one(int stop)
        {
            // The rows are rebuilt for each stop because Apply calls earlier in this pass may
            // already have moved the trip.
            var rows = LegSchedule.Rows(trip, nowUtc, penalties, maxWaitHours);
            // When moves leave fewer rows than the original count, the stops past the end get an
            // empty timeline.
            if (stop > rows.Count) { zones[stop - 1] = Array.Empty<TalkZone>(); return; } // the legs in between have gone
            double? hoursNotice = !booked ? null : MoveNotice.HoursNotice(trip, nowUtc, stop);
            // Leg 1 is painted with FromHere scope and later legs with ThisLeg scope, whatever
            // scope their asks carry.
            zones[stop - 1] = trip.IsDeadlineJob && stop > 1
                // A deadline job's later legs leave as the operator's day takes them: no time to move.
                ? new[] { new TalkZone(fromUtc, toUtc, No, false, "It moves with the first leg") }
                : Zones(trip, rows[stop - 1], client, o, booked, nowUtc, fromUtc, toUtc,
                    scope: stop == 1 ? MoveScope.FromHere : MoveScope.ThisLeg,
                    hoursNotice, bounds, original: original[stop - 1]);
            // A stop's ask, if it has one, is applied on its own after that stop is painted, so
            // later stops see the plan it produced. After the first refusal, refused stays true
            // and the remaining stops are painted on an unchanged plan. Passing the original rows
            // keeps Apply's Yes or No tied to them.
            if (!refused && FirstAsk(stop) is { } ask)
                refused = !Apply(trip, new[] { ask }, client, o, penalties, maxWaitHours, nowUtc, booked,
                    bounds, originalRows: original).Yes;
        }

        // Only the first ask for a stop is used. Any duplicates are ignored here, though Apply
        // refuses them.
        TalkAsk FirstAsk(int stop) =>
            asks.FirstOrDefault(a => a.Stop == stop);

        var stops = Enumerable.Range(1, original.Count).ToList();

        // Whole-rest asks go first, and the first stop when nobody asks about it.
        var earlier = stops.Where(s =>
        {
            // A stop with no ask falls in this first group only when it is stop 1. Any ask whose
            // scope is not ThisLeg falls here.
            var ask = FirstAsk(s);
            return ask == null ? s == 1 : ask.Scope != MoveScope.ThisLeg;
        }).ToList();
        foreach (var s in earlier) one(s);

        // Then single-leg asks that go later, from the bottom, then the rest.
        var laterOnly = stops.Where(s =>
        {
            var ask = FirstAsk(s);
            // GoesLater reads the trip's starts at this point, after the whole-rest asks above
            // have moved it. These stops are painted from the last stop upward.
            return ask is { Scope: MoveScope.ThisLeg } && GoesLater(trip, ask);
        }).OrderByDescending(s => s).ToList();
        foreach (var s in laterOnly) one(s);
        // The three groups never overlap, so every stop is painted exactly once. This last group
        // holds ThisLeg asks that do not go later and unasked stops after the first, in ascending
        // order.
        foreach (var s in stops.Except(earlier).Except(laterOnly)) one(s);
        return zones;
    }

    /// <summary>
    /// An out-of-range stop is never counted as later. The comparison is against the leg's current
    /// start, so the result depends on when it is called.
    /// </summary>
    private static bool GoesLater(Trip trip, TalkAsk a) =>
        a.Stop >= 1 && a.Stop <= Itinerary.Of(trip).Count && a.StartUtc > TripRules.LegStartUtc(trip, a.Stop);

    /// <summary>
    /// Answer one ask against that leg's current window: Yes with the credit its distance
    /// costs, No with why — and the time that would have worked.
    /// </summary>
    /// <remarks>
    /// <paramref name="hoursNotice"/> is the trip's notice when it is booked, whose tier can
    /// refuse any move; <see langword="null"/> for a trip not yet booked.
    /// </remarks>
    public static TalkAnswer Answer(Trip trip, LegTimesRow row, TalkAsk ask, TalkClient client, TimeTalkOptions o,
        DateTime nowUtc, double? hoursNotice = null, TalkBounds bounds = null)
    {
        // The trip counts as booked exactly when a notice value is given.
        bool booked = hoursNotice != null;
        var (low, lowWhy, high, highWhy, ready, arrive) =
            Reach(trip, row, ask.Scope, client, o, booked, hoursNotice, nowUtc, bounds);
        var asked = ask.StartUtc;
        // beyond is signed: positive past arrive, negative before ready, zero inside the window.
        // For example, with ready at 08:00 and arrive at 12:00, an ask for 14:30 gives +2.5 h and
        // an ask for 06:00 gives −2 h.
        var beyond = asked > arrive ? asked - arrive : asked < ready ? asked - ready : TimeSpan.Zero;

        // The ask is refused when the range is empty or the ask falls outside it. The counter is
        // the nearer end, or the leg's current departure when the range is empty. The reason is
        // the low end's when the ask is early or the range is empty, and the high end's otherwise.
        if (high < low || asked < low || asked > high)
        {
            // The counter is the nearest time that would work, or the leg's own time when none would.
            var counter = high < low ? row.LeavesUtc : asked < low ? low : high;
            return new TalkAnswer(ask.Stop, ask.Scope, asked, beyond, false, 0,
                null, asked < low || high < low ? lowWhy : highWhy, counter);
        }
        // An ask inside the leg's own window is accepted at no credit, and its counter is the
        // asked time itself.
        if (beyond == TimeSpan.Zero) return new TalkAnswer(ask.Stop, ask.Scope, asked, TimeSpan.Zero, true, 0, null, "Within their own time", asked);

        var (p, frac) = CreditFor(trip, ask, beyond, client, o, hoursNotice);
        // A client who still holds a favour answers on the favour band, by the same fraction.
        double? favour = Favours(client, o)
            && o.FavourLoyalty is [var lo, var hi] ? Math.Round(lo + (hi - lo) * frac, 1) : null;
        return new(ask.Stop, ask.Scope, asked, beyond, true, p, favour,
            beyond > TimeSpan.Zero ? "Later than they asked" : "Earlier than they asked", asked);
    }

    /// <summary>Credit for a dating this far beyond their leeway — the slider plus the option multipliers, one formula for both sides.</summary>
    private static (double Percent, double Frac) CreditFor(Trip trip, TalkAsk ask, TimeSpan beyond,
        TalkClient client, TimeTalkOptions o, double? hoursNotice)
    {
        // frac is the share of the give the move uses, capped at 1; no give at all means the full
        // rate. For example, a give of 10 h and a beyond of −4 h gives frac 0.4, and with a min of
        // 2 and a full rate of 12 that makes p = 6.
        var give = GiveHours(trip, client, o, booked: hoursNotice != null);
        var frac = give > 0 ? Math.Clamp(Math.Abs(beyond.TotalHours) / give, 0.0, 1.0) : 1.0;
        double p = o.MinCreditPercent + (o.FullGiveCreditPercent - o.MinCreditPercent) * frac;
        // The multiplier is SensitivityLean minus the client's PriceSensitivity, floored at zero,
        // so a client at or above the lean is owed no credit.
        p *= Math.Max(0.0, o.SensitivityLean - client.PriceSensitivity);
        int stops = Itinerary.Of(trip).Count;
        // ShortenStayFactor applies when a single leg moves into a stay: a later leg moving
        // earlier, or a leg before the last moving later.
        if (ask.Scope == MoveScope.ThisLeg && (ask.Stop > 1 && beyond < TimeSpan.Zero || ask.Stop < stops && beyond > TimeSpan.Zero))
            p *= o.ShortenStayFactor;
        if (hoursNotice is { } notice)
            // The trip's notice tier scales the credit.
            p *= MoveNotice.Factor(notice, o.RebookNoticeFactors) ?? 1.0;
        // The credit is capped at MaxCreditPercent first and then rounded to one decimal.
        return (Math.Round(Math.Min(p, o.MaxCreditPercent), 1), frac);
    }

    /// <summary>
    /// A whole timetable request (chapter 140b): their asks answered leg by leg, in the order
    /// that gives each one the freshest plan — whole-rest asks first, then single legs going
    /// later from the bottom so a downstream answer lands on a settled plan, then the rest.
    /// The first refusal ends the request; the accepts move the plan.
    /// </summary>
    public static TalkQuote Apply(Trip trip, IReadOnlyList<TalkAsk> asks, TalkClient client, TimeTalkOptions o,
        PenaltyOptions penalties, double maxWaitHours, DateTime nowUtc, bool booked,
        TalkBounds bounds = null, IReadOnlyList<LegTimesRow> originalRows = null)
    {
        // Answers are added in the order they are answered, and the quote sorts them by stop.
        var answers = new List<TalkAnswer>();
        // The original rows are captured before any move, and every Yes or No is judged against
        // them.
        var original = originalRows ?? LegSchedule.Rows(trip, nowUtc, penalties, maxWaitHours);

        bool answerOne(TalkAsk ask)
        {
            // The rows are rebuilt for each ask, because earlier accepts in this request may have
            // moved slots.
            var rows = LegSchedule.Rows(trip, nowUtc, penalties, maxWaitHours);
            // An ask for a stop outside the current legs is refused, with its own time as the
            // counter.
            if (ask.Stop < 1 || ask.Stop > rows.Count)
            {
                answers.Add(new TalkAnswer(ask.Stop, ask.Scope, ask.StartUtc, TimeSpan.Zero, false, 0,
                    null, "The trip has no such leg", ask.StartUtc));
                return false;
            }
            if (trip.IsDeadlineJob && ask.Stop > 1)
            {
                // A deadline job's later legs leave when the operator's day takes them: there's
                // no time to move, only the deadline behind the chain.
                answers.Add(new TalkAnswer(ask.Stop, ask.Scope, ask.StartUtc, TimeSpan.Zero, false, 0,
                    null, "A deadline job's later legs leave when you're ready: move its deadline with the first leg",
                    rows[ask.Stop - 1].LeavesUtc));
                return false;
            }
            var row = rows[ask.Stop - 1];
            double? hoursNotice = !booked ? null : MoveNotice.HoursNotice(trip, nowUtc, ask.Stop);
            // The original row decides Yes or No; the current one prices the move.
            var whole = Answer(trip, original[ask.Stop - 1], ask, client, o, nowUtc, hoursNotice, bounds);
            var answer = Answer(trip, row, ask, client, o, nowUtc, hoursNotice, bounds) with
            {
                WholeCreditPercent = whole.Yes ? WholeCreditFor(ask, whole, hoursNotice) : 0,
            };
            if (!whole.Yes) answer = answer with { Yes = false, CreditPercent = 0, FavourLoyalty = null, Reason = whole.Reason, CounterUtc = whole.CounterUtc };
            // Only a move outside the leg's own window touches the plan. An ask accepted inside
            // the window is recorded without calling MoveSlot.
            if (answer.Yes && answer.BeyondLeeway != TimeSpan.Zero)
            {
                var start = WindowStartFor(trip, row, answer);
                // A leg still to leave can't be moved to before now.
                var offFloor = row.Kind == "leaves" ? nowUtc : DateTime.MinValue;
                // A non-null blocker text turns the accept into a refusal, countered with the
                // leg's current departure, and the trip is left unmoved.
                var blocker = TripRules.MoveBlocker(trip, ask.Stop, start, offFloor, o.TurnMinutes, ask.Scope);
                if (blocker != null)
                    answer = answer with { Yes = false, CreditPercent = 0, FavourLoyalty = null,
                        Reason = blocker, CounterUtc = row.LeavesUtc };
                else
                {
                    TripRules.MoveSlot(trip, ask.Stop, start, penalties, ask.Scope);
                    // EarliestDepartureUtc is updated only when it already holds a value and the
                    // ask moves a leg 1 that still leaves.
                    if (ask.Stop == 1 && row.Kind == "leaves" && trip.EarliestDepartureUtc is not null)
                        trip.EarliestDepartureUtc = start; // the stay moves with the leg
                }
            }
            answers.Add(answer);
            return answer.Yes;
        }

        // A single leg's credit against its original window, carried along by however far the
        // first leg has moved since.
        double WholeCreditFor(TalkAsk ask, TalkAnswer whole, double? notice)
        {
            // For FromHere asks and for leg 1, the original answer's credit is used as it is.
            if (ask.Scope != MoveScope.ThisLeg || ask.Stop == 1) return whole.CreditPercent;
            // The original row is slid by however far leg 1 has moved and then re-measured through
            // Leeway. For example, if leg 1 has moved 3 h later, a window of 10:00–14:00 becomes
            // 13:00–17:00, and an ask for 18:00 is priced as 1 h beyond.
            var shift = TripRules.LegStartUtc(trip, 1) - original[0].LeavesUtc;
            var was = original[ask.Stop - 1];
            var (ready, arrive) = Leeway(was with
            {
                ReadyUtc = was.ReadyUtc + shift,
                LeavesUtc = was.LeavesUtc + shift,
                LatestUtc = was.LatestUtc + shift,
                ArriveByUtc = was.ArriveByUtc + shift,
            }, nowUtc);
            var asked = ask.StartUtc;
            var beyond = asked > arrive ? asked - arrive : asked < ready ? asked - ready : TimeSpan.Zero;
            return beyond == TimeSpan.Zero ? 0 : CreditFor(trip, ask, beyond, client, o, notice).Percent;
        }

        // A request with more asks than legs, or with a stop asked twice, is refused outright with
        // no answers.
        if (asks.Count > original.Count || asks.Select(a => a.Stop).Distinct().Count() != asks.Count)
            return new TalkQuote([], false, 0, null, "Ask each leg once");
        // Whole-rest asks first, from the top; then single legs going later, from the bottom;
        // then the rest of the single legs.
        var earlier = asks.Where(a => a.Scope != MoveScope.ThisLeg).OrderBy(a => a.Stop).ToList();
        var laterOnly = asks.Where(a => a.Scope == MoveScope.ThisLeg).ToList();
        // The first refusal returns at once with the answers so far, and its reason comes from
        // that last answer. Asks not yet reached get no answer at all.
        foreach (var ask in earlier) if (!answerOne(ask)) return new TalkQuote([.. answers.OrderBy(a => a.Stop)], false, 0, null, answers[^1].Reason);
        // Whether an ask goes later is read from the trip after the whole-rest asks have moved it.
        var goingLater = laterOnly.Where(a => GoesLater(trip, a)).OrderByDescending(a => a.Stop).ToList();
        foreach (var ask in goingLater.Concat(laterOnly.Except(goingLater).OrderBy(a => a.Stop))) if (!answerOne(ask)) return new TalkQuote([.. answers.OrderBy(a => a.Stop)], false, 0, null, answers[^1].Reason);

        // Only accepts outside the leg's own window count toward the credit and the favour.
        var accepts = answers.Where(a => a.Yes && a.BeyondLeeway != TimeSpan.Zero).OrderBy(a => a.Stop).ToList();
        // A favour total is given only when every such accept carries a favour figure. It is the
        // rounded sum, but never below the band's upper value: with a band of [2, 5], accepts of
        // 3.0 and 1.5 sum to 4.5 and give 5.
        double? favour = accepts.Count > 0 && accepts.All(a => a.FavourLoyalty.HasValue) && o.FavourLoyalty is [_, var hi] // the good end
            ? Math.Max(hi, Math.Round(accepts.Sum(a => a.FavourLoyalty!.Value), 1))
            : null;
        return new TalkQuote(
            [.. answers.OrderBy(a => a.Stop)],
            true,
            TotalCreditPercent(accepts, o),
            favour,
            null);
    }

    /// <summary>Where a leg's window starts after an accepted answer — the time that would have worked; the stay slides behind a leg 1 that's still on the ground.</summary>
    public static DateTime WindowStartFor(Trip trip, LegTimesRow row, TalkAnswer answer)
    {
        // For leg 1 of kind "until" or "due", the start moves by the signed beyond from leg 1's
        // current start. For example, a leg starting at 09:00 with an ask 2 h past its window
        // starts at 11:00. Every other row starts at the asked time.
        bool stayMoves = row.Number == 1 && row.Kind is "until" or "due";
        return stayMoves
            ? TripRules.LegStartUtc(trip, 1) + answer.BeyondLeeway
            : answer.StartUtc;
    }


    /// <summary>Accepted legs' credit, capped at the option maximum.</summary>
    public static double TotalCreditPercent(IEnumerable<TalkAnswer> answers, TimeTalkOptions o) =>
        Math.Min(o.MaxCreditPercent, answers.Where(a => a.Yes).Sum(a => a.CreditPercent));

    /// <summary>Chapter 140b: the leg credit in dollars at a given price, rounded to whole dollars.</summary>
    public static decimal CreditUsd(decimal price, double percent) =>
        Math.Round(price * (decimal)percent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The plain word for the leeway (chapter 124), for asks and the timeline. "Fixed" when the time is locked.
    /// </summary>
    public static string GiveWord(double giveHours, string locked, TimeTalkOptions o) => locked != null
        ? "Fixed"
        : o.GiveWordHours is [var tight, var flexible] ? giveHours < tight ? "Tight" : giveHours < flexible ? "Some room" : "Flexible" : "Flexible";

    /// <summary>
    /// All three conditions must hold. The length check also guarantees the two-value band that
    /// Answer and Apply read.
    /// </summary>
    private static bool Favours(TalkClient client, TimeTalkOptions o) =>
        client.Loyalty >= o.FavourFromLoyalty && !client.FavourUsed && o.FavourLoyalty.Length == 2;

    private static DateTime Later(DateTime a, DateTime b) => a > b ? a : b;
    private static DateTime Earlier(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>
    /// Shows the weekday and 24-hour time in the invariant culture with a Z suffix, so reason texts
    /// read the same in every locale.
    /// </summary>
    private static string Day(DateTime t) => t.ToString("ddd HH:mm", CultureInfo.InvariantCulture) + "Z";
}
