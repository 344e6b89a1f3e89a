/*
 * Carries a charter trip through its life as static rules over a mutable Trip and its TripLeg
 * list. Checks return blocker messages, with null or an empty list meaning allowed, and mutators
 * accept, book, send back, re-plan, shift and record flights. Legs run in Sequence order, and
 * client legs also carry Stop, the 1-based index into Itinerary.Of(trip); every insert or removal
 * renumbers the later Sequences so that order holds. Landing, diversion decisions, cancellation,
 * cut-off and no-show all end in Settle, which writes the outcome, closes the trip and voids the
 * legs still to fly. Money is rounded to whole units through Percent and PaidShare.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Economy;
using BelveRo.Core.Management;

namespace BelveRo.Core.Trips;

/// <summary>What a played trip is worth.</summary>
public static partial class TripRules
{
    /// <summary>
    /// Returned by MoveBlocker before any other check whenever the trip has a SubcharterId.
    /// </summary>
    public const string SubcharteredMove = "An operator flies it for you: call it off on the Booked tab first.";

    /// <summary>Blockers preventing <paramref name="job"/> from being accepted right now.</summary>
    public static IReadOnlyList<string> AcceptBlockers(Trip job, Aircraft jet, AircraftType jetType,
        bool hasActiveTrip, DateTime nowUtc, CharterOptions options, EconomyOptions economy,
        TailCabin? tail = null, CabinOptions? cabin = null,
        ManagedCharterCheck? managed = null, ManagementOptions? management = null)
    {
        // Every reason that applies is collected, not just the first, so the caller can show them
        // all; an empty list means the job can be taken.
        var blockers = new List<string>();
        if (hasActiveTrip) blockers.Add("Finish your trip in hand first. Or send it back to bookings, or cancel it (Trip page).");
        // A Booked job can still be taken. SendBack and Shift set a booking's ExpiresUtc to the
        // no-show limit, so it stays takeable until then.
        if (job.Status is not (TripStatus.Open or TripStatus.Booked) || job.ExpiresUtc <= nowUtc)
            blockers.Add("This job is no longer on the board.");

        // A job with RepositionFromIcao wants the jet there, but a jet already at the origin
        // passes too. Accept compares only with the origin when deciding whether to add a
        // positioning leg.
        var wantedIcao = job.RepositionFromIcao ?? job.OriginIcao;
        if (jet.LocationIcao != wantedIcao && jet.LocationIcao != job.OriginIcao)
            blockers.Add($"Your jet is at {jet.LocationIcao}, not {wantedIcao}.");

        // What the job asks of the aircraft and its cabin.
        blockers.AddRange(CharterEligibility.Evaluate(job, jetType, options,
            economy.UpgradeBonus.MaxPercent, tail, cabin, managed, management).Blockers);
        return blockers;
    }

    /// <summary>When a trip <b>goes</b>.</summary>
    /// <remarks>
    /// A deadline job leaves its block time (at least half an hour) before the deadline;
    /// any other job at the start of its departure window.
    /// </remarks>
    public static DateTime DepartsUtc(Trip job)
        => job.IsDeadlineJob && job.DeadlineUtc is { } deadline
            ? deadline.AddHours(-Math.Max(0.5, job.EstimatedBlockHours))
            : job.DepartureWindowStartUtc;

    /// <summary>Why this <paramref name="job"/> can't be booked for later just now, if it can't.</summary>
    /// <remarks>
    /// Booking is committing to the job without committing the aircraft: no dispatch,
    /// no fuel, no jet.
    /// </remarks>
    public static string? BookBlocker(Trip job, DateTime nowUtc, BookingOptions options)
    {
        // The checks run in order and only the first failing reason is returned.
        if (!options.Enabled)
            return "Booking for later is paused in this world: take the job now.";
        if (job.Status != TripStatus.Open)
            return job.Status == TripStatus.Booked ? "It's booked already." : "This job is no longer on the board.";
        // Lead time is measured to DepartsUtc, so a deadline job counts from its computed
        // departure, not its window start. For example, with MinLeadHours 6, a job leaving 5.5 h
        // from now is refused.
        if ((DepartsUtc(job) - nowUtc).TotalHours < options.MinLeadHours)
            return $"Leaves within {options.MinLeadHours:0.#} h: too soon to book. Take it now.";
        return null;
    }

    /// <summary>What a no-show costs: the fee with no notice at all.</summary>
    public static decimal MissFeePercent(EconomyOptions economy)
        => CancellationFeePercent(0, economy.Penalties);

    /// <summary>Whether two trips' mission windows overlap, so one jet can't do both.</summary>
    public static bool Overlaps(Trip a, Trip b)
        => DepartsUtc(a) < Itinerary.EndsUtc(b) && Itinerary.EndsUtc(a) > DepartsUtc(b);

    /// <summary>Whether <paramref name="job"/>'s client has another trip running over its time.</summary>
    /// <remarks>Contract trips don't count.</remarks>
    public static bool ClientBusy(Trip job, IEnumerable<Trip> theirTrips)
        => theirTrips.Any(b => b.Id != job.Id
            && b.ContractId is null && b.ClientId == job.ClientId
            && Overlaps(job, b));

    /// <summary>Takes a trip on for <paramref name="companyId"/> with <paramref name="jet"/>.
    /// <paramref name="jetType"/> is the jet's kind, to work out the class bonus.</summary>
    /// <remarks>
    /// A fresh trip gets its plan built: a positioning leg when the jet isn't at the origin,
    /// then one leg per client leg of the itinerary.
    /// </remarks>
    public static void Accept(Trip trip, Guid companyId, Aircraft jet, AircraftType jetType,
        DateTime nowUtc, EconomyOptions economy)
    {
        // Accept checks nothing itself; refusal belongs to AcceptBlockers. Status, company and
        // acceptance time are overwritten either way, and AcceptedUtc starts the free-cancel
        // period read by IsFreeCancel.
        trip.Status = TripStatus.Accepted;
        trip.CompanyId = companyId;
        trip.AcceptedUtc = nowUtc;
        // The class bonus is fixed from the jet this trip is engaged on, and travels with it.
        trip.UpgradeBonusAmount = CharterPricing.UpgradeBonus(trip.Price, trip.MinClass, jetType.Class,
            trip.UpgradeBonusPercentPerClass, economy.UpgradeBonus.MaxPercent);

        // A trip that already has client legs to fly (sent back and taken again) keeps its
        // history: only what is still to fly moves to this jet.
        if (trip.Legs.Any(l => l.IsOccupied && l.Status is LegStatus.Pending or LegStatus.Dispatched))
        {
            // Restart keeps the flown and voided legs and their order, so the old plan is not
            // rebuilt.
            Restart(trip, jet);
            return;
        }

        // A fresh trip's plan is built from scratch, and any earlier legs are dropped.
        trip.Legs.Clear();

        // The positioning leg flies empty from wherever the jet is and takes Sequence 1, so the
        // client legs follow it.
        if (jet.LocationIcao != trip.OriginIcao)
            trip.Legs.Add(NewLeg(trip, 1, jet.LocationIcao, trip.OriginIcao,
                occupied: false, jet.Id));

        // stop counts client legs only. With a positioning leg, the first client leg has Sequence
        // 2 but Stop 1, and Stop is what the itinerary, fees and moves index by.
        var stop = 0;
        foreach (var leg in Itinerary.Of(trip))
        {
            var planned = NewLeg(trip, trip.Legs.Count + 1, leg.FromIcao, leg.ToIcao,
                occupied: true, jet.Id);
            planned.Stop = ++stop;
            // A deadline job's legs carry no windows of their own.
            if (!trip.IsDeadlineJob)
            {
                // Deadline jobs are timed from DeadlineUtc instead. Their legs keep null windows,
                // and ReadyFromUtc holds them only by HoldUntilUtc.
                planned.WindowStartUtc = leg.WindowStartUtc;
                planned.WindowEndUtc = leg.WindowEndUtc;
            }
            trip.Legs.Add(planned);
        }

        // A pre-planned trip's fuel stops become legs right from the accept.
        if (trip.SuggestedFuelStops is not null) SplitAtPlannedStops(trip);
    }

    /// <summary>Whether a trip's first client leg can still be re-cut to match new stops: none of it
    /// has left or landed.</summary>
    public static bool StopsChangeable(Trip trip)
        => trip.Legs.Where(l => l.IsOccupied && l.Stop == 1).All(l =>
            l.BlockOutUtc is null && l.Status is LegStatus.Pending or LegStatus.Dispatched);

    /// <summary>Divides a trip into one leg per flight, along its planned stops (<see cref="Trip.SuggestedFuelStops"/>).
    /// Returns the legs taken out while joining each client leg back into one.</summary>
    /// <remarks>
    /// A client leg that has flights already flown or voided is left as it is.
    /// </remarks>
    public static IReadOnlyList<TripLeg> SplitAtPlannedStops(Trip trip)
    {
        // added collects the extra pieces removed when a client leg is joined back into one, so
        // the caller can deal with them. The new fuel-stop legs are not in it.
        var added = new List<TripLeg>();
        // The route is read once and used in both directions.
        var route = Itinerary.FuelStops(trip);
        // When stops apply each way, client stop 2 is treated as the return and re-split with the
        // route reversed; otherwise only stop 1 is split.
        var segments = Itinerary.StopsEachWay(trip) ? new[] { 1, 2 } : new[] { 1 };

        for (var n = 0; n < segments.Length; n++)
        {
            var segment = segments[n];
            var legs = trip.Legs.Where(l => l.IsOccupied && l.Stop == segment).OrderBy(l => l.Sequence).ToList();
            // A segment with no client legs, such as stop 2 on a one-way trip, is skipped.
            if (legs.Count == 0) continue;
            // A flown or voided piece means part of the leg has already happened, and joining it
            // would lose that history, so the whole segment stays as it is.
            if (legs.Any(l => l.Status is LegStatus.Flown or LegStatus.Voided)) continue;

            // The first piece becomes the whole client leg again. It keeps its origin and Sequence
            // and takes the last piece's destination, so pieces A–B and B–C become A–C.
            var leg = legs[0];
            leg.ToIcao = legs[^1].ToIcao;
            // Dispatched pieces lose their plan and go back to Pending, because the route they
            // were planned for changes and AddFuelStop accepts only a Pending leg.
            foreach (var flight in legs)
                if (flight.Status == LegStatus.Dispatched)
                {
                    flight.Status = LegStatus.Pending;
                    flight.OfpGeneratedUtc = null;
                    flight.OfpAlternateIcao = null;
                    flight.OfpPlannedRampFuelLb = null;
                    flight.OfpPlannedBlockMinutes = null;
                    flight.OfpRoute = null;
                    flight.OfpDetailsJson = null;
                }
            // Each removed piece pulls every later Sequence down by one, so the order stays
            // gapless after the join.
            foreach (var second in legs.Skip(1))
            {
                trip.Legs.Remove(second);
                added.Add(second);
                foreach (var later in trip.Legs.Where(l => l.Sequence > second.Sequence))
                    later.Sequence--;
            }

            // Each planned stop becomes a leg of its own, inserted after the one before it:
            // the outbound takes the stops in route order, the return in reverse.
            if (trip.SuggestedFuelStops is not null)
            {
                // AddFuelStop returns the leg on from the stop, and using it as the next anchor
                // chains the stops in order. A–C with stops X then Y becomes A–X, X–Y, Y–C.
                var anchor = leg;
                foreach (var stopIcao in segment == 1 ? route : route.AsEnumerable().Reverse())
                    anchor = AddFuelStop(trip, anchor, stopIcao);
            }
        }
        // Empty when nothing had to be joined, as on a fresh accept where each client leg is still
        // a single piece.
        return added;
    }

    /// <summary>Re-accepts a trip that already has legs: what was flown or voided stays, every
    /// leg still to fly goes to <paramref name="jet"/>, with a positioning leg in front when the
    /// jet isn't where the next leg starts.</summary>
    private static void Restart(Trip trip, Aircraft jet)
    {
        // Positioning legs not yet flown belong to the old plan.
        trip.Legs.RemoveAll(l => !l.IsOccupied && l.Status is LegStatus.Pending or LegStatus.Dispatched);

        // What has already happened stays first, in its old order, and that includes flown
        // positioning legs.
        var onJet = trip.Legs.Where(l => l.Status is LegStatus.Flown or LegStatus.Voided)
            .OrderBy(l => l.Sequence).ToList();
        // Only client legs can remain here, since unflown positioning legs were just removed.
        // Accept calls Restart only when one exists, so this list is never empty.
        var toComplete = trip.Legs.Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched)
            .OrderBy(l => l.Sequence).ToList();
        // Every leg still to fly moves to the new jet, even one dispatched for the old one.
        foreach (var leg in toComplete) leg.AircraftId = jet.Id;

        var ordered = new List<TripLeg>(onJet);
        // The comparison is with where the next leg to fly departs, which may be a stop in
        // mid-itinerary rather than the trip origin.
        if (jet.LocationIcao != toComplete[0].FromIcao)
        {
            // Sequence 0 is a placeholder; the loop below numbers everything from 1.
            var reposition = NewLeg(trip, 0, jet.LocationIcao, toComplete[0].FromIcao,
                occupied: false, jet.Id);
            trip.Legs.Add(reposition);
            ordered.Add(reposition);
        }
        ordered.AddRange(toComplete);
        // Renumbers the whole plan in this order: history, then the positioning leg, then the legs
        // to fly.
        for (var i = 0; i < ordered.Count; i++) ordered[i].Sequence = i + 1;
    }

    /// <summary>Why a trip can't be sent back to bookings just now, if it can't.</summary>
    public static string? SendBackBlocker(Trip trip, DateTime nowUtc, PenaltyOptions penalties)
    {
        // Checks run in order and the first reason found is returned; null means SendBack may be
        // called.
        if (trip.Status != TripStatus.Accepted)
            return "There's no trip in hand to send back.";
        if (trip.IsFerry)
            return "A positioning flight isn't a booking: cancel it instead.";
        if (trip.IsCrewTrip)
            return "A crew's trip isn't yours to send back.";
        // Once the client has flown, the trip can only finish or be cancelled.
        if (trip.FirstBlockOutUtc.HasValue ||
            trip.Legs.Any(l => l.IsOccupied && l.Status is LegStatus.Flown or LegStatus.Voided))
            return "The client has flown: the trip is under way, so it can only be finished or cancelled.";
        // This is reached only while no client leg has left, so a dispatched client leg here holds
        // a plan that must be flown or dropped first.
        if (trip.Legs.Any(l => l.IsOccupied && l.Status == LegStatus.Dispatched))
            return "A flight of this trip is under way: land and park first.";
        if (trip.DivertedAtIcao is not null)
            return "Decide what happens after the diversion first.";
        // At or after NoShowLimitUtc the client's departure counts as missed for sending back.
        if (nowUtc >= NoShowLimitUtc(trip, penalties))
            return "Too late to send it back: the client's departure has been missed.";
        return null;
    }

    /// <summary>Takes an accepted trip back to bookings, keeping its jet when it has one.</summary>
    public static void SendBack(Trip trip, PenaltyOptions penalties)
    {
        // Crew and queue choices belong to the accepted run. They are cleared so a later Accept
        // starts without them.
        trip.BookedCaptainId = null;
        trip.BookedFirstOfficerId = null;
        trip.QueueProblem = null;

        // Dispatched plans are pulled: those legs go back to pending.
        foreach (var l in trip.Legs.Where(l => l.Status == LegStatus.Dispatched))
        {
            // Dispatched legs drop every OFP field along with the status, so any later dispatch
            // has to plan them afresh.
            l.Status = LegStatus.Pending;
            l.OfpGeneratedUtc = null;
            l.OfpAlternateIcao = null;
            l.OfpPlannedRampFuelLb = null;
            l.OfpPlannedBlockMinutes = null;
            l.OfpRoute = null;
            l.OfpDetailsJson = null;
        }
        // Planned block minutes are also cleared on pending legs that never left, so no estimate
        // from the old run survives.
        foreach (var l in trip.Legs.Where(l => l.Status == LegStatus.Pending && l.BlockOutUtc is null))
            l.OfpPlannedBlockMinutes = null;
        // Holds on legs not yet left are dropped, and ReadyFromUtc then falls back to the windows
        // and the earliest departure.
        foreach (var l in trip.Legs.Where(l => l.BlockOutUtc is null)) l.HoldUntilUtc = null;

        // A freelance booking keeps no jet. Otherwise the aircraft of the first pending client leg
        // is remembered as BookedAircraftId.
        if (!trip.IsFreelance)
        {
            var aircraftId = trip.Legs
                .Where(l => l.IsOccupied && l.Status == LegStatus.Pending)
                .Select(l => l.AircraftId).FirstOrDefault();
            // BookedAircraftId is left unchanged when no pending client leg has an aircraft.
            if (aircraftId is { } a) trip.BookedAircraftId = a;
        }
        trip.CopilotId = null;
        trip.Status = TripStatus.Booked;
        // The booking stays valid until the no-show limit; after that AcceptBlockers reports the
        // job as off the board.
        trip.ExpiresUtc = NoShowLimitUtc(trip, penalties);
    }

    /// <summary>The next leg to fly, in plan order.</summary>
    public static TripLeg? NextLeg(Trip trip)
        => trip.Legs.Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched)
            .OrderBy(l => l.Sequence).FirstOrDefault();

    /// <summary>Why this flight can't go just now: it isn't dispatched, the trip awaits a
    /// diversion decision, or its client isn't ready yet (<see cref="ReadyFromUtc"/>).</summary>
    public static IReadOnlyList<string> StartBlockers(Trip trip, TripLeg leg, DateTime nowUtc)
    {
        // All reasons are gathered; an empty list means the leg may start.
        var blockers = new List<string>();
        if (leg.Status != LegStatus.Dispatched) blockers.Add("Dispatch this leg with a matching SimBrief OFP first.");
        if (trip.DivertedAtIcao is not null) blockers.Add("Decide what happens after the diversion first.");
        // The hold blocks only while now is strictly before it. For example, with a hold to
        // 14:00Z, a start at 13:59Z is refused and one at 14:00Z is allowed.
        if (ReadyFromUtc(trip, leg) is { } holdStart && nowUtc < holdStart)
            blockers.Add($"The client is at {leg.FromIcao} until {holdStart:ddd dd MMM HH:mm}Z; their next leg can't leave before then.");
        return blockers;
    }

    /// <summary>When this leg's client can first leave. Null when the leg has already left or
    /// nothing holds it.</summary>
    /// <remarks>
    /// A client leg of a trip not yet under way is held to the trip's earliest departure (a
    /// return trip to the leg's own window); once the trip is under way, to the leg's window.
    /// A later hold on the leg wins over either.
    /// </remarks>
    public static DateTime? ReadyFromUtc(Trip trip, TripLeg leg)
    {
        // Once the leg has a block-out, its client has left and no hold applies.
        if (leg.BlockOutUtc is not null) return null;
        // Positioning legs and deadline-job legs get no base hold. Before the trip's first
        // block-out the base is EarliestDepartureUtc, unless this is a return trip; afterwards, or
        // on a return trip, it is the leg's own window start.
        DateTime? held = leg.IsOccupied && !trip.IsDeadlineJob
            ? (trip.FirstBlockOutUtc is null && trip.ReturnOfTripId is null
                ? trip.EarliestDepartureUtc
                : leg.WindowStartUtc)
            : null;
        var dayStart = held;
        // HoldUntilUtc replaces the base only on a client leg, and only when it is later or there
        // is no base. With a 09:00 base, a hold to 11:00 gives 11:00, while a hold to 08:00 leaves
        // 09:00.
        if (leg.HoldUntilUtc is { } blockOut && leg.IsOccupied
            && (dayStart is null || blockOut > dayStart.Value))
            held = blockOut;
        return held is { } h ? new DateTime?(h) : null;
    }

    /// <summary>Moves the rest of a quick-stop trip's schedule by how far this leg's block-in was
    /// off its plan. Returns the shift (zero when there was none).</summary>
    public static TimeSpan FollowQuickStop(Trip trip, TripLeg leg, DateTime blockInUtc)
    {
        // The shift is non-zero only on a client leg before the last of a quick-stop trip. It is
        // positive when the leg landed late and negative when it landed early.
        TimeSpan by = QuickStopShift(trip, leg, blockInUtc);
        if (by == TimeSpan.Zero) return by;

        // The itinerary entries for later stops move by the shift.
        var legs = Itinerary.Of(trip);
        // Stop is non-null here, because QuickStopShift returns zero for a leg without one.
        var stop = leg.Stop!.Value;
        Itinerary.Set(trip, legs.Select((l, i) => i < stop
            ? l
            : l with { WindowStartUtc = l.WindowStartUtc + by, WindowEndUtc = l.WindowEndUtc + by }).ToList());

        // Trip legs of later stops that are still to fly move too, including fuel-stop pieces,
        // since they share their stop number; legs already flown keep their windows.
        foreach (var later in trip.Legs.Where(l => l.Stop > stop
            && l.Status is LegStatus.Pending or LegStatus.Dispatched))
        {
            if (later.WindowStartUtc is { } s) later.WindowStartUtc = s + by;
            if (later.WindowEndUtc is { } e) later.WindowEndUtc = e + by;
        }
        return by;
    }

    /// <summary>How far this client leg's block-in is from its planned arrival (window start plus
    /// block time) on a quick-stop trip. Zero for the last leg, a positioning leg, or any other trip.</summary>
    public static TimeSpan QuickStopShift(Trip trip, TripLeg leg, DateTime landsUtc)
    {
        var legs = Itinerary.Of(trip);
        // Returns zero on a trip without quick stops, on a positioning leg, and on the last client
        // leg, which has nothing after it to shift.
        if (!trip.QuickStops || !leg.IsOccupied || leg.Stop is not { } stop ||
            stop < 1 || stop >= legs.Count) return TimeSpan.Zero;

        // Planned arrival is the itinerary window start plus BlockHours. With a 10:00 window and a
        // 2 h block, a block-in at 12:30 gives +30 min and one at 11:45 gives −15 min.
        return landsUtc - legs[stop - 1].WindowStartUtc.AddHours(legs[stop - 1].BlockHours);
    }

    /// <summary>When a flexible trip's first client leg leaves before its window, moves the later
    /// legs earlier by the same amount. Returns the shift (zero when nothing moved).</summary>
    public static TimeSpan FollowFirstLeg(Trip trip, TripLeg leg, DateTime blockOutUtc)
    {
        // Only flexible trips whose first leg is timed by a window follow an early departure;
        // quick-stop and deadline trips never do.
        if (!trip.IsFlexible || trip.QuickStops || trip.IsDeadlineJob) return TimeSpan.Zero;
        // A return leg is flown when its passengers are.
        if (trip.ReturnOfTripId is not null
            || !leg.IsOccupied || leg.Stop != 1 || leg.WindowStartUtc is not { } must
            || blockOutUtc >= must)
            return TimeSpan.Zero;

        // early is positive because the leg left before its window start. A 14:00 window and a
        // 13:20 block-out give 40 min.
        var early = must - blockOutUtc;
        // Later client legs still to fly move earlier by the same amount, while the first leg's
        // own window is left as it was.
        foreach (var later in trip.Legs.Where(l => l.Sequence > leg.Sequence && l.IsOccupied
            && l.Status is LegStatus.Pending or LegStatus.Dispatched))
        {
            if (later.WindowStartUtc is { } s) later.WindowStartUtc = s - early;
            if (later.WindowEndUtc is { } e) later.WindowEndUtc = e - early;
        }
        // The itinerary moves too, except its first entry.
        if (Itinerary.IsMultiLeg(trip))
            Itinerary.Set(trip, Itinerary.Of(trip).Select((l, i) => i == 0
                ? l
                : l with { WindowStartUtc = l.WindowStartUtc - early, WindowEndUtc = l.WindowEndUtc - early }).ToList());
        return early;
    }

    /// <summary>Moves a flexible booking earlier by <paramref name="by"/>, all of its legs with it.</summary>
    public static void MoveEarlier(Trip booking, TimeSpan by, PenaltyOptions penalties)
    {
        // Does nothing for a zero or negative amount or for a trip that isn't flexible. The shift
        // is applied from stop 1 with the default scope, so the whole booking moves.
        if (by <= TimeSpan.Zero || !booking.IsFlexible) return;

        Shift(booking, 1, -by, penalties);
    }

    /// <summary>Moves a client leg to start at <paramref name="newStartUtc"/>. Returns the shift.</summary>
    /// <remarks>
    /// <paramref name="scope"/> picks the reach. <see cref="MoveScope.FromHere"/> moves the
    /// stop and everything later with it; <see cref="MoveScope.ThisLeg"/> moves the one
    /// stop and lets the rest stand where they are (<see cref="MoveBlocker"/>).
    /// </remarks>
    public static TimeSpan MoveSlot(Trip trip, int stop, DateTime newStartUtc,
        PenaltyOptions penalties, MoveScope scope = MoveScope.FromHere)
    {
        // stop counts client legs from 1 against the itinerary, not against trip Sequence.
        var legs = Itinerary.Of(trip);
        if (stop < 1 || stop > legs.Count)
            throw new ArgumentOutOfRangeException(nameof(stop), stop, $"The trip has {legs.Count} client legs.");
        // The check covers the reach that the scope names, through HasLeft.
        if (HasLeft(trip, stop, scope))
            throw new InvalidOperationException("A leg that has left can't move.");

        // The shift is relative to the leg's current start. A leg starting at 10:00 moved to 12:30
        // shifts by +2 h 30 min, and that same amount is applied to every part that moves.
        var moved = newStartUtc - LegStartUtc(trip, stop);
        // A zero shift leaves the trip untouched, including the booking's expiry.
        if (moved == TimeSpan.Zero) return moved;

        Shift(trip, stop, moved, penalties, scope);
        return moved;
    }

    /// <summary>The time a leg currently leaves: a deadline job's first leg at <see cref="DepartsUtc"/>,
    /// any other at its window's start.</summary>
    public static DateTime LegStartUtc(Trip trip, int stop)
    {
        // A deadline job's first leg starts at DepartsUtc, which is worked back from the deadline.
        if (stop == 1 && trip.IsDeadlineJob) return DepartsUtc(trip);
        // Clamp keeps an out-of-range stop inside the itinerary: 0 reads the first leg and a
        // number that is too large reads the last.
        return Itinerary.Of(trip)[Math.Clamp(stop, 1, Itinerary.Of(trip).Count) - 1].WindowStartUtc;
    }

    /// <summary>Why this leg can't be moved to start at <paramref name="newStartUtc"/>, if it can't:
    /// it is flown by an operator, has left, the time has passed, it would leave before the client
    /// lands from the leg before and the aircraft turns, or (moving one leg alone) it would land
    /// after the next leg is due to leave.</summary>
    /// <remarks>
    /// The setting <paramref name="turnMinutes"/> is the world's, passed by the caller.
    /// </remarks>
    public static string? MoveBlocker(Trip trip, int stop, DateTime newStartUtc, DateTime nowUtc,
        double turnMinutes, MoveScope scope = MoveScope.FromHere)
    {
        // Checks run in order and the first reason found is returned, starting with subchartered
        // trips.
        if (trip.SubcharterId is not null) return SubcharteredMove;
        var legs = Itinerary.Of(trip);
        if (stop < 1 || stop > legs.Count) return "The trip has no such leg.";
        if (HasLeft(trip, stop, scope)) return "That leg has left.";
        // A move into the past is refused, but a move to exactly now is allowed.
        if (newStartUtc < nowUtc) return "That time has passed.";

        // turnMinutes is the ground time required between a landing and the next departure.
        var turn = TimeSpan.FromMinutes(turnMinutes);
        if (stop > 1)
        {
            // legs is 0-based, so stop − 2 is the previous client leg.
            var previous = legs[stop - 2];
            // The previous leg lands at its current start plus its block time. For example, it
            // starts at 09:00 with a 1.5 h block, so with a 45-minute turn this leg cannot start
            // before 11:15.
            var landsUtc = LegStartUtc(trip, stop - 1).AddHours(previous.BlockHours);
            if (newStartUtc < landsUtc + turn)
                return $"It would leave before the client lands at {previous.ToIcao} ({landsUtc.ToString("ddd HH:mm", CultureInfo.InvariantCulture)}Z) and the aircraft turns.";
        }

        // Only the one leg moves under this scope, so only it can outrun the leg it turns onto.
        if (scope == MoveScope.ThisLeg && stop < legs.Count)
        {
            // Since stop is 1-based, legs[stop] is the next client leg.
            var next = legs[stop];
            // With this leg's 2 h block, a 30-minute turn and the next leg due at 15:00, the
            // latest allowed start is 12:30.
            var landsBy = newStartUtc.AddHours(legs[stop - 1].BlockHours) + turn;
            // Landing plus turn exactly at the next window start is allowed.
            if (landsBy > next.WindowStartUtc)
                return $"It would land after the client's next leg is due to leave {next.FromIcao} ({next.WindowStartUtc.ToString("ddd HH:mm", CultureInfo.InvariantCulture)}Z).";
        }
        return null;
    }

    /// <summary>The legs a move carries: the tapped stop's, alone, or it and everything
    /// downstream (<see cref="MoveScope"/>).</summary>
    private static IEnumerable<TripLeg> Moved(Trip trip, int stop, MoveScope scope)
        => trip.Legs.Where(l => l.Stop is { } s && (scope == MoveScope.ThisLeg ? s == stop : s >= stop));

    /// <summary>Shifts a trip's schedule from <paramref name="stop"/> by <paramref name="by"/>
    /// (negative = earlier): the itinerary, the departure window when the first leg moves, the
    /// deadline when the last leg moves, and the windows of the legs not yet flown.</summary>
    private static void Shift(Trip trip, int stop, TimeSpan by, PenaltyOptions penalties,
        MoveScope scope = MoveScope.FromHere)
    {
        // Moves decides by client stop number which parts of the schedule a scope carries, and the
        // same rule applies to the itinerary, the trip fields and the legs.
        bool Moves(int s) => scope == MoveScope.ThisLeg ? s == stop : s >= stop;

        // legs.Count is the last client stop. A FromHere move therefore always carries the
        // deadline, and a ThisLeg move carries it only when it moves the last stop.
        var legs = Itinerary.Of(trip);
        // Only a multi-leg itinerary is rewritten here; otherwise only the trip fields and legs
        // below move.
        if (Itinerary.IsMultiLeg(trip))
            Itinerary.Set(trip, legs.Select((l, i) => Moves(i + 1) ? l with
            {
                WindowStartUtc = l.WindowStartUtc + by,
                WindowEndUtc = l.WindowEndUtc + by,
            } : l).ToList());

        // The departure window and earliest departure follow only when stop 1 is moved, under
        // either scope.
        if (stop == 1)
        {
            trip.DepartureWindowStartUtc += by;
            trip.DepartureWindowEndUtc += by;
            if (trip.EarliestDepartureUtc is { } d) trip.EarliestDepartureUtc = d + by;
        }
        // The deadline moves with the last leg.
        if (trip.DeadlineUtc is { } bounded && Moves(legs.Count))
            trip.DeadlineUtc = bounded + by;

        // Pending and dispatched legs of the moved stops shift, including fuel-stop pieces. Flown
        // and voided legs keep their windows.
        foreach (var moved in Moved(trip, stop, scope).Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched))
        {
            if (moved.WindowStartUtc is { } s) moved.WindowStartUtc = s + by;
            if (moved.WindowEndUtc is { } e) moved.WindowEndUtc = e + by;
        }
        // A booking's expiry tracks NoShowLimitUtc, which depends on the windows and deadline just
        // moved.
        if (trip.Status == TripStatus.Booked)
            trip.ExpiresUtc = NoShowLimitUtc(trip, penalties);
    }

    /// <summary>The stop of a client leg landed at <paramref name="landedUtc"/> whose client would
    /// wait more than <paramref name="maxWaitHours"/> for their next leg, if any.</summary>
    public static int? LongWaitAt(Trip trip, TripLeg leg, DateTime landedUtc, double maxWaitHours)
    {
        // A zero or negative limit turns the check off. Positioning legs and legs without a stop
        // are never reported.
        if (maxWaitHours <= 0 || !leg.IsOccupied || leg.Stop is not { } stop) return null;

        // next is the leg right after this one in plan order that is still to fly.
        var next = trip.Legs.Where(l => l.Sequence > leg.Sequence && l.Status is LegStatus.Pending or LegStatus.Dispatched)
            .MinBy(l => l.Sequence);
        // Only a leg of a later client stop counts, so a fuel-stop piece of the same stop doesn't;
        // WaitsForClient must also hold for it.
        if (next is null || !(next.Stop > stop) || !WaitsForClient(trip, next)) return null;

        // The wait runs from landing to the next leg's window start. A landing at 10:00 with the
        // next window at 18:00 is an 8 h wait, which is reported when the limit is 6 h.
        return (next.WindowStartUtc!.Value - landedUtc).TotalHours > maxWaitHours ? stop : null;
    }

    /// <summary>Records a leg's block-out; the trip's first client block-out is kept on the trip.</summary>
    public static void RecordBlockOut(Trip trip, TripLeg leg, DateTime blockOutUtc)
    {
        // The block-out is always stored on the leg. The trip's first block-out is set once, by
        // the first client leg, and positioning legs never set it.
        leg.BlockOutUtc = blockOutUtc;
        if (!leg.IsOccupied || trip.FirstBlockOutUtc.HasValue) return;
        trip.FirstBlockOutUtc = blockOutUtc;
    }

    /// <summary>Whether the trip arrived late with no weather to excuse it.</summary>
    public static bool LateWithoutReason(Trip trip)
        => trip.ArrivedLate && trip.WeatherDelayUntilUtc is null && !trip.WeatherDiversionWaived;

    /// <summary>
    /// Gives the lateness phrase for a delivery note: empty when on time, the stop-1 arrive-by time
    /// on a single-leg trip, and a general phrase otherwise.
    /// </summary>
    private static string LateNote(Trip trip)
    {
        if (!trip.ArrivedLate) return "";
        if (!Itinerary.IsMultiLeg(trip))
            return $", after the {Itinerary.ArriveByUtc(trip, 1):HH:mm}Z deadline";
        return ", late at a stop";
    }

    /// <summary>Whether an accepted trip's jet has missed its departure altogether.</summary>
    public static bool IsNoShow(Trip trip, DateTime nowUtc, PenaltyOptions penalties)
        => trip.Status == TripStatus.Accepted && trip.FirstBlockOutUtc is null
            && nowUtc > NoShowLimitUtc(trip, penalties);

    /// <summary>The last moment the trip can still leave: the deadline, else the later of the first
    /// arrival and the departure window's end plus grace; a weather delay pushes it further.</summary>
    public static DateTime NoShowLimitUtc(Trip trip, PenaltyOptions penalties)
    {
        // With a window ending at 12:00 and 2 h of grace, the limit is 14:00. If the first arrival
        // is due at 13:30 it stays 14:00; if due at 15:00 it becomes 15:00. A DeadlineUtc replaces
        // both, and a later weather delay replaces whatever results.
        var grace = trip.DepartureWindowEndUtc.AddHours(penalties.NoShowGraceHours);
        var arriveBy = Itinerary.ArriveByUtc(trip, 1);
        var limit = trip.DeadlineUtc ?? (arriveBy > grace ? arriveBy : grace);
        return trip.WeatherDelayUntilUtc is { } weather && weather > limit ? weather : limit;
    }

    /// <summary>Whether a trip under way has sat on the ground past its stop's deadline plus the
    /// cut-off. A flight in the air never is.</summary>
    public static bool IsPastCutoff(Trip trip, DateTime nowUtc, PenaltyOptions penalties, bool aircraftInFlight = false)
    {
        // Only an accepted, non-ferry trip whose client has left, and whose next leg is a client
        // leg, can be past its cut-off.
        if (trip.Status != TripStatus.Accepted || trip.IsFerry || trip.FirstBlockOutUtc is null
            || HeadingFor(trip) is not { } stop)
            return false;

        // Without a diversion, a jet in flight or a next leg that has already left suspends the
        // check. While a diversion awaits a decision, the check runs even when the jet is flying.
        if (trip.DivertedAtIcao is null)
        {
            if (aircraftInFlight) return false;
            if (NextLeg(trip) is { Status: LegStatus.Dispatched, BlockOutUtc: not null }) return false;
        }

        // With a stop due at 16:00 and a 3 h cut-off, the trip is past its cut-off just after
        // 19:00, unless a weather delay runs later.
        var cutoff = Itinerary.ArriveByUtc(trip, stop).AddHours(penalties.DeadlineCutoffHours);
        if (trip.WeatherDelayUntilUtc is { } weather && weather > cutoff) cutoff = weather;
        return nowUtc > cutoff;
    }

    /// <summary>Settles a trip that missed its cut-off: the client is stranded where they are.</summary>
    public static TripSettlement Cutoff(Trip trip, EconomyOptions economy)
    {
        // Falls back to stop 1 when no client stop is being worked on.
        var deadline = Itinerary.ArriveByUtc(trip, HeadingFor(trip) ?? 1);
        // Where the client stands: the diversion airport, else where the next leg starts, else the
        // destination.
        var at = trip.DivertedAtIcao ?? NextLeg(trip)?.FromIcao ?? trip.DestinationIcao;
        return Strand(trip, at, economy,
            $"Not in the air {economy.Penalties.DeadlineCutoffHours:0} h after the {deadline:ddd dd MMM HH:mm}Z deadline. ");
    }

    /// <summary>The client stop the trip is working on: the next client leg's, or after a diversion
    /// the last one flown. Null when the next leg is a positioning one or there is none.</summary>
    private static int? HeadingFor(Trip trip)
    {
        // Without a diversion, the next leg to fly decides, and a client leg with no stop counts
        // as stop 1.
        if (trip.DivertedAtIcao is null)
        {
            var next = NextLeg(trip);
            if (next is null || !next.IsOccupied) return null;
            return next.Stop ?? 1;
        }
        // With a diversion pending, the stop of the last flown client leg is used, or stop 1 when
        // none is found.
        return trip.Legs.Where(l => l.IsOccupied && l.Status == LegStatus.Flown)
            .MaxBy(l => l.Sequence)?.Stop ?? 1;
    }

    /// <summary>The fee for client legs that landed more than the cut-off past their deadline,
    /// each stop counted once. Weather and ferries pay none.</summary>
    private static decimal CutoffFee(Trip trip, PenaltyOptions p, TripLeg? atAlternate = null)
    {
        // No fee when the percent is not positive, and none for ferries or trips excused by
        // weather.
        if (p.LateBeyondCutoffPercent <= 0 || trip.IsFerry || trip.WeatherDelayUntilUtc.HasValue || trip.WeatherDiversionWaived)
            return 0m;

        // A flown client leg counts only if its stop is in the itinerary, it landed at that stop's
        // booked destination or is the alternate leg passed in, and it landed after arrive-by plus
        // the cut-off. Distinct charges each stop once: 20% of a 4,000 stop is 800, however many
        // pieces qualify.
        var booked = Itinerary.Of(trip);
        return trip.Legs
            .Where(l => l.IsOccupied && l.Status == LegStatus.Flown && l.CompletedUtc is { } landed
                && booked.ElementAtOrDefault((l.Stop ?? 1) - 1) is { } planned
                && (l.ArrivalIcao == planned.ToIcao || ReferenceEquals(l, atAlternate))
                && landed > Itinerary.ArriveByUtc(trip, l.Stop ?? 1).AddHours(p.DeadlineCutoffHours))
            .Select(l => l.Stop ?? 1)
            .Distinct()
            .Sum(s => Percent(booked[s - 1].Price, p.LateBeyondCutoffPercent));
    }

    /// <summary>
    /// Empty when no fee applies, so a caller can append it unconditionally.
    /// </summary>
    private static string CutoffNote(decimal fee, PenaltyOptions p)
        => fee > 0
            ? $" Over {p.DeadlineCutoffHours:0} h past the deadline: paid minus a {p.LateBeyondCutoffPercent:0}% fee to compensate the client."
            : "";

    /// <summary>Records a leg's landing at <paramref name="arrivalIcao"/> and works out what follows:
    /// the next leg, a settlement, or a diversion decision.</summary>
    public static (LegResult, TripSettlement?) Land(Trip trip, TripLeg leg, string arrivalIcao, bool flightValid,
        string? voidReason, DateTime blockInUtc, EconomyOptions economy)
    {
        // Arrival airport and time are written first, so even a voided flight keeps them.
        leg.ArrivalIcao = arrivalIcao;
        leg.CompletedUtc = blockInUtc;
        // An invalid flight voids the leg and settles the whole trip at once, with no pay and no
        // penalty. Settle then voids the rest of the plan.
        if (!flightValid)
        {
            leg.Status = LegStatus.Voided;
            return (LegResult.Settled, Settle(trip, new TripSettlement(TripOutcome.Voided, 0m, 0m,
                "Flight voided: " + (voidReason ?? "invalid flight") + ". No pay.")));
        }
        leg.Status = LegStatus.Flown;

        // Landing somewhere else before a fuel stop re-routes the flight after it.
        if (arrivalIcao != leg.ToIcao && OnFromFuelStop(trip, leg) is { } onward)
        {
            // Reached when the next leg is the onward piece of this leg's fuel stop. Landing at
            // its destination voids it, and landing elsewhere makes it start from there. Rewriting
            // ToIcao makes the checks below treat this landing as on plan.
            if (arrivalIcao == onward.ToIcao) onward.Status = LegStatus.Voided;
            else onward.FromIcao = arrivalIcao;
            leg.ToIcao = arrivalIcao;
        }

        // Positioning legs earn nothing and never settle the trip; they only let the plan
        // continue.
        if (!leg.IsOccupied)
        {
            // A positioning leg that landed elsewhere gets another one on to the origin.
            if (arrivalIcao != leg.ToIcao)
            {
                // A positioning leg that landed elsewhere, with no fuel-stop piece to re-route,
                // gets a new empty leg from there to the origin, inserted right after it, and
                // later Sequences move up to make room.
                foreach (var later in trip.Legs.Where(l => l.Sequence > leg.Sequence))
                    later.Sequence++;
                trip.Legs.Add(NewLeg(trip, leg.Sequence + 1, arrivalIcao, trip.OriginIcao,
                    occupied: false, leg.AircraftId));
            }
            return (LegResult.Continue, null);
        }

        // Lateness is flagged only at the stop's booked destination, never at a fuel stop or
        // elsewhere, and never on a ferry.
        var stop = leg.Stop ?? 1;
        if (!trip.IsFerry && Itinerary.Of(trip).ElementAtOrDefault(stop - 1)?.ToIcao == arrivalIcao
            && blockInUtc > Itinerary.ArriveByUtc(trip, stop))
            trip.ArrivedLate = true;

        // pay includes the upgrade bonus, while penalties are worked on the base Price.
        var pay = trip.PricePlusBonus;
        var penalties = economy.Penalties;
        // Positioning legs are ignored here: only client legs still to fly keep this landing from
        // settling the trip.
        var moreToFly = trip.Legs.Any(l => l.IsOccupied && l.Sequence > leg.Sequence
            && l.Status is LegStatus.Pending or LegStatus.Dispatched);

        if (arrivalIcao == leg.ToIcao)
        {
            // An on-plan landing with more client legs to fly continues with no settlement.
            if (moreToFly) return (LegResult.Continue, null);

            var lateFee = CutoffFee(trip, penalties);
            // After a continued diversion, the alternate penalty plus any cut-off fee applies, and
            // a weather waiver removes both. Otherwise it is a plain delivery with only the
            // cut-off fee.
            var settlement = trip.ContinuedAfterDiversion
                ? trip.WeatherDiversionWaived
                    ? new TripSettlement(TripOutcome.DeliveredLate, pay, 0m,
                        "Delivered to " + arrivalIcao + " after a weather diversion: paid in full (waived).")
                    : new TripSettlement(TripOutcome.DeliveredLate, pay, Percent(trip.Price, penalties.AlternatePercent) + lateFee,
                        $"Delivered to {arrivalIcao} after a diversion: paid minus the {penalties.AlternatePercent:0}% alternate penalty."
                        + CutoffNote(lateFee, penalties))
                : new TripSettlement(TripOutcome.Delivered, pay, lateFee,
                    "Delivered to " + arrivalIcao + LateNote(trip) + "."
                    + (lateFee > 0 ? CutoffNote(lateFee, penalties) : " Paid in full."));
            return (LegResult.Settled, Settle(trip, settlement));
        }

        // The filed alternate settles the trip only on the last client leg; a landing there at any
        // other point is a diversion.
        if (!moreToFly && leg.OfpAlternateIcao is { } alternate && arrivalIcao == alternate)
        {
            // This leg is passed in so its landing at the alternate can count toward the cut-off
            // fee.
            var lateFee = CutoffFee(trip, penalties, leg);
            return (LegResult.Settled, Settle(trip, trip.WeatherDiversionWaived
                ? new TripSettlement(TripOutcome.Alternate, pay, 0m,
                    "Landed at the filed alternate " + arrivalIcao + " for weather: paid in full (waived).")
                : new TripSettlement(TripOutcome.Alternate, pay, Percent(trip.Price, penalties.AlternatePercent) + lateFee,
                    $"Landed at the filed alternate {arrivalIcao}: paid minus the {penalties.AlternatePercent:0}% alternate penalty."
                    + CutoffNote(lateFee, penalties))));
        }

        // Any other landing waits for Decide. Meanwhile StartBlockers stops the next leg and
        // IsPastCutoff keeps running.
        trip.DivertedAtIcao = arrivalIcao;
        return (LegResult.AwaitingDecision, null);
    }

    /// <summary>Acts on the player's choice after a diversion. Null when the trip goes on.</summary>
    public static TripSettlement? Decide(Trip trip, DiversionChoice choice, EconomyOptions economy)
    {
        // The trip must be waiting on a diversion. The marker is cleared before acting, so every
        // choice leaves it off.
        var at = trip.DivertedAtIcao ?? throw new InvalidOperationException("The trip isn't waiting for a diversion decision.");
        var penalties = economy.Penalties;
        trip.DivertedAtIcao = null;
        // The diverted leg is the last flown client leg by Sequence.
        var diverted = trip.Legs.Where(l => l.IsOccupied && l.Status == LegStatus.Flown).MaxBy(l => l.Sequence)
            ?? throw new InvalidOperationException("No client leg has landed.");

        switch (choice)
        {
            case DiversionChoice.EndHere:
            {
                var stop = diverted.Stop ?? 1;
                // The flown part covers stops completed as booked plus the diverted leg's stop. A
                // 10,000 price with stops of 6,000 and 4,000, diverted on stop 1, gives 6,000
                // flown and 4,000 left.
                var flown = StopsPrice(trip, CompletedStops(trip).Append(stop));
                var rest = trip.Price - trip.StandbyAmount - flown;
                // When nothing is left after standby, the whole price counts as flown.
                if (rest <= 0) flown = trip.Price;
                var feePercent = CancellationFeePercent(0, penalties);
                // The penalty is the diversion percent of the flown part plus the no-notice fee on
                // the rest. With 10% and 100% in the example above, that is 600 + 4,000.
                var penalty = Percent(flown, penalties.DiversionPercent) + (rest > 0 ? Percent(rest, feePercent) : 0m);
                // A weather waiver keeps the pay for the legs flown but drops the whole penalty.
                if (trip.WeatherDiversionWaived)
                    return Settle(trip, new TripSettlement(TripOutcome.Diverted, PaidShare(trip, flown), 0m,
                        $"Trip ended at {at} instead of {diverted.ToIcao} for weather: the legs flown are paid, no penalty (waived)."));
                return Settle(trip, new TripSettlement(TripOutcome.Diverted, PaidShare(trip, flown), penalty, rest > 0
                    ? $"Trip ended at {at} instead of {diverted.ToIcao}: the legs flown are paid minus the {penalties.DiversionPercent:0}% diversion penalty. The rest of the itinerary is cancelled ({feePercent:0}% fee)."
                    : $"Trip ended at {at} instead of {diverted.ToIcao}: paid minus the {penalties.DiversionPercent:0}% diversion penalty."));
            }
            case DiversionChoice.ContinueToDestination:
            {
                // This flag makes the final delivery in Land settle as a delivery after a
                // diversion.
                trip.ContinuedAfterDiversion = true;
                foreach (var later in trip.Legs.Where(l => l.Sequence > diverted.Sequence))
                    later.Sequence++;
                // The new leg takes the client from the diversion airport to the diverted leg's
                // destination. It is inserted right after the diverted leg and keeps its stop
                // number, so fees and lateness are judged against that stop.
                var onward = NewLeg(trip, diverted.Sequence + 1, at, diverted.ToIcao,
                    occupied: true, diverted.AircraftId);
                onward.Stop = diverted.Stop;
                trip.Legs.Add(onward);
                // Null tells the caller the trip goes on and nothing is settled.
                return null;
            }
            case DiversionChoice.StrandClient:
                // Stranding charges the intermediate-landing and recovery percents.
                return Strand(trip, at, economy);
            default:
                throw new ArgumentOutOfRangeException(nameof(choice));
        }
    }

    /// <summary>Why the trip can't be cancelled just now, if it can't.</summary>
    public static string? CancelBlocker(Trip trip)
        => trip.Legs.Any(l => l.Status == LegStatus.Dispatched && l.BlockOutUtc is not null)
            ? "A flight of this trip is under way: land and park first, then cancel."
            : null;

    /// <summary>Cancels a trip: a client already flown is stranded, otherwise the notice decides the fee.</summary>
    public static TripSettlement Cancel(Trip trip, DateTime nowUtc, EconomyOptions economy)
    {
        // Once any client leg has flown, cancelling strands the client instead of charging a
        // notice fee.
        if (trip.Legs.Any(l => l.IsOccupied && l.Status == LegStatus.Flown))
        {
            // The client is stranded at the diversion airport if one is pending, else at the last
            // flown client leg's arrival, with "?" when none is recorded.
            var at = trip.DivertedAtIcao
                ?? trip.Legs.Where(l => l.IsOccupied && l.Status == LegStatus.Flown)
                    .MaxBy(l => l.Sequence)!.ArrivalIcao
                ?? "?";
            return Strand(trip, at, economy);
        }
        // A free cancel takes precedence over the notice fee.
        if (IsFreeCancel(trip, nowUtc, economy))
            return Settle(trip, new TripSettlement(TripOutcome.Cancelled, 0m, 0m,
                $"Cancelled within {economy.Penalties.FreeCancelMinutes:0} minutes of accepting: no fee."));

        // Notice is measured to NoticeReference. It goes negative once that time has passed, and
        // the note then shows 0.
        var notice = (NoticeReference(trip) - nowUtc).TotalHours;
        // With tiers at 0, 24 and 72 h, 30 h of notice takes the 24 h tier's percent.
        var feePercent = CancellationFeePercent(notice, economy.Penalties);
        return Settle(trip, new TripSettlement(TripOutcome.Cancelled, 0m, Percent(FeeBase(trip), feePercent),
            $"Cancelled with {Math.Max(0d, notice):0} h notice: {feePercent:0}% cancellation fee."));
    }

    /// <summary>Whether the trip was accepted recently enough to cancel free, with nothing flown.</summary>
    public static bool IsFreeCancel(Trip trip, DateTime nowUtc, EconomyOptions economy)
        => trip.AcceptedUtc is { } accepted
            && (nowUtc - accepted).TotalMinutes <= economy.Penalties.FreeCancelMinutes
            && trip.Legs.All(l => l.Status != LegStatus.Flown);

    /// <summary>The fee percent a cancellation would cost right now.</summary>
    public static decimal CancelNowFeePercent(Trip trip, DateTime nowUtc, EconomyOptions economy)
        => IsFreeCancel(trip, nowUtc, economy)
            ? 0m
            : CancellationFeePercent((NoticeReference(trip) - nowUtc).TotalHours, economy.Penalties);

    /// <summary>Settles a trip whose jet never left: the late cancellation fee.</summary>
    public static TripSettlement NoShow(Trip trip, EconomyOptions economy)
    {
        // A no-show is charged as a cancellation with zero notice, on FeeBase.
        var feePercent = CancellationFeePercent(0, economy.Penalties);
        return Settle(trip, new TripSettlement(TripOutcome.NoShow, 0m, Percent(FeeBase(trip), feePercent),
            $"No-show: the jet didn't depart in time. Charged the {feePercent:0}% late cancellation fee."));
    }

    /// <summary>The fee percent of the highest tier the notice reaches; below all tiers, the lowest tier's.</summary>
    public static decimal CancellationFeePercent(double hoursNotice, PenaltyOptions penalties)
        => penalties.CancellationFees.OrderByDescending(t => t.MinHoursNotice)
               .FirstOrDefault(t => hoursNotice >= t.MinHoursNotice)?.FeePercent
           ?? penalties.CancellationFees.OrderBy(t => t.MinHoursNotice).First().FeePercent;

    /// <summary>What fees are worked from: the market price for an owner's trip, else price plus time credit.</summary>
    public static decimal FeeBase(Trip trip)
        => trip.IsOwnerTrip ? trip.MarketPrice : trip.Price + trip.TimeCreditAmount;

    /// <summary>
    /// Notice counts to the window's end for a deadline job and to the window's start otherwise.
    /// </summary>
    private static DateTime NoticeReference(Trip trip)
        => trip.IsDeadlineJob ? trip.DepartureWindowEndUtc : trip.DepartureWindowStartUtc;

    /// <summary>
    /// Charges two percents of the base Price and pays only the stops completed as booked, scaled
    /// by PaidShare. The optional why text is placed in front of the note.
    /// </summary>
    private static TripSettlement Strand(Trip trip, string at, EconomyOptions economy, string why = "")
    {
        var penalties = economy.Penalties;
        // A 10,000 price with 25% and 10% gives a 3,500 penalty.
        var penalty = Percent(trip.Price, penalties.CancelAfterIntermediateLandingPercent)
            + Percent(trip.Price, penalties.RecoveryCostPercent);
        // PaidShare scales by price plus bonus over price: with a 10,000 price that is 11,000 with
        // its bonus, 6,000 worth of stops pays 6,600.
        var paid = PaidShare(trip, StopsPrice(trip, CompletedStops(trip)));
        return Settle(trip, new TripSettlement(TripOutcome.Stranded, paid, penalty,
            $"{why}Client stranded at {at}: {penalties.CancelAfterIntermediateLandingPercent:0}% of the price plus {penalties.RecoveryCostPercent:0}% recovery cost."
            + (paid > 0 ? " The legs flown are paid (" + Usd.Text(paid) + ")." : "")));
    }

    /// <summary>The client stops flown to where they were booked to.</summary>
    private static IEnumerable<int> CompletedStops(Trip trip)
    {
        // A leg counts when it landed where it was routed, and that route is its stop's booked
        // destination if the stop is in the itinerary. A fuel-stop piece ending short of the
        // destination doesn't count.
        var booked = Itinerary.Of(trip);
        return trip.Legs
            .Where(l => l.IsOccupied && l.Status == LegStatus.Flown && l.ArrivalIcao == l.ToIcao
                && (booked.ElementAtOrDefault((l.Stop ?? 1) - 1) is not { } planned || planned.ToIcao == l.ToIcao))
            .Select(l => l.Stop ?? 1);
    }

    /// <summary>Puts a fuel stop at <paramref name="stopIcao"/> into a leg not yet dispatched. Returns
    /// the leg on from the stop.</summary>
    public static TripLeg AddFuelStop(Trip trip, TripLeg leg, string stopIcao)
    {
        // Only a Pending leg can take a stop; SplitAtPlannedStops resets dispatched legs to
        // Pending before calling this.
        if (leg.Status != LegStatus.Pending)
            throw new InvalidOperationException("Only a leg not yet dispatched can stop for fuel.");

        // Later legs move up one place, which opens the slot right after this leg.
        foreach (var later in trip.Legs.Where(l => l.Sequence > leg.Sequence))
            later.Sequence++;
        // The onward piece copies occupancy, aircraft and stop, so both halves count as the same
        // client stop.
        var onward = NewLeg(trip, leg.Sequence + 1, stopIcao, leg.ToIcao, leg.IsOccupied, leg.AircraftId);
        onward.Stop = leg.Stop;
        // This leg now ends at the stop: A–C with stop X becomes A–X, then X–C.
        leg.ToIcao = stopIcao;
        trip.Legs.Add(onward);
        return onward;
    }

    /// <summary>The leg on from this one's fuel stop, if the next leg to fly is one.</summary>
    private static TripLeg? OnFromFuelStop(Trip trip, TripLeg leg)
    {
        // Only the very next leg still to fly is tested.
        var next = trip.Legs.Where(l => l.Sequence > leg.Sequence && l.Status is LegStatus.Pending or LegStatus.Dispatched)
            .MinBy(l => l.Sequence);
        // It counts as the onward piece when it starts where this leg was routed and has the same
        // occupancy and stop.
        return next is not null && next.FromIcao == leg.ToIcao && next.IsOccupied == leg.IsOccupied
            && next.Stop == leg.Stop
            ? next
            : null;
    }

    /// <summary>
    /// Sums each stop's itinerary price once, ignoring duplicates and stops outside the itinerary.
    /// </summary>
    private static decimal StopsPrice(Trip trip, IEnumerable<int> stops)
    {
        var legs = Itinerary.Of(trip);
        return stops.Distinct().Where(s => s >= 1 && s <= legs.Count).Sum(s => legs[s - 1].Price);
    }

    /// <summary>The share of the pay (bonus included) that <paramref name="part"/> of the price earns.</summary>
    private static decimal PaidShare(Trip trip, decimal part)
        => trip.Price <= 0 || part <= 0
            ? 0m
            : Math.Round(trip.PricePlusBonus * part / trip.Price, 0, MidpointRounding.AwayFromZero);

    /// <summary>Writes a settlement onto the trip, closes it, and voids the legs left to fly.</summary>
    internal static TripSettlement Settle(Trip trip, TripSettlement s)
    {
        trip.Outcome = s.Outcome;
        trip.Revenue = s.Revenue;
        trip.PenaltyAmount = s.Penalty;
        trip.OutcomeNote = s.Note;
        trip.DivertedAtIcao = null;
        // Cancelled, no-show and stranded outcomes close the trip as Cancelled, Voided as Voided,
        // and every other outcome as Completed.
        trip.Status = s.Outcome switch
        {
            TripOutcome.Cancelled or TripOutcome.NoShow or TripOutcome.Stranded => TripStatus.Cancelled,
            TripOutcome.Voided => TripStatus.Voided,
            _ => TripStatus.Completed,
        };
        // Every leg still to fly is voided, so NextLeg returns null afterwards.
        foreach (var l in trip.Legs.Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched))
            l.Status = LegStatus.Voided;
        return s;
    }

    /// <summary>
    /// Rounds to whole units with halves away from zero: 1,250 at 1% is 12.5, which becomes 13.
    /// </summary>
    private static decimal Percent(decimal amount, decimal percent)
        => Math.Round(amount * percent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A new leg always starts Pending and takes the trip's id and company.
    /// </summary>
    private static TripLeg NewLeg(Trip trip, int sequence, string from, string to, bool occupied, Guid? aircraftId)
        => new()
        {
            TripId = trip.Id,
            CompanyId = trip.CompanyId ?? Guid.Empty,
            Sequence = sequence,
            FromIcao = from,
            ToIcao = to,
            IsOccupied = occupied,
            AircraftId = aircraftId,
            Status = LegStatus.Pending,
        };

    /// <summary>Whether any leg a move of <paramref name="stop"/> would carry under
    /// <paramref name="scope"/> has left already.</summary>
    private static bool HasLeft(Trip trip, int stop, MoveScope scope)
        => Moved(trip, stop, scope).Any(LegProgress.HasLeft);

    /// <summary>Whether this leg leaves when its client is ready at the leg's own window: a client
    /// leg still on the ground with a window of its own (a deadline job's legs and the onward piece
    /// of a fuel stop have none).</summary>
    public static bool WaitsForClient(this Trip trip, TripLeg leg)
        => leg.IsOccupied && !trip.IsDeadlineJob && leg.WindowStartUtc is not null && !LegProgress.HasLeft(leg);
}
