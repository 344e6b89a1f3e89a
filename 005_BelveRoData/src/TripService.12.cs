/*
 * Decides how many relief pilots a trip leg needs, finds pilots to fill those seats, and turns the
 * result into readiness checks or dispatch bookings. ReliefNeededAsync supplies the seat count and
 * flight hours. The readiness path walks each seat, keeping a rostered relief pilot where possible
 * and otherwise searching via ReliefForAsync. The dispatch path for landed legs books pilots
 * through BringInAsync and writes ops messages, duty days and ledger costs. StretchDay and
 * PayStretchAsync lengthen a quick hire's day and pay for extra hours. Every path reads the shared
 * _crewTime field, so it must be loaded first, as SetReliefPilotAsync does with LoadCrewOptionsAsync.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Fleet;
using BelveRo.Core.Crew;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    // How many relief pilots the leg needs, with its flight hours.
    internal async Task<(int Needed, double Hours)> ReliefNeededAsync(
        SaveDbContext db, Trip trip, TripLeg leg, AircraftType type, CancellationToken ct)
    {
        // Returns no relief when _crewTime is not loaded, when the trip is freelance, or when the type
        // needs no first officer.
        if (_crewTime is null || trip.IsFreelance || !CrewRules.NeedsFirstOfficer(type)) return (0, 0);
        // Sandbox companies never need relief. SingleAsync throws unless exactly one company row
        // exists.
        if ((await db.Companies.AsNoTracking().SingleAsync(ct)).IsSandbox) return (0, 0);
        // With no known flight hours for the leg, no seat count can be worked out.
        if (await LegFlightHoursAsync(leg, type, ct) is not { } hours) return (0, 0);
        // The count can be negative, meaning no crew covers the leg. ReliefChecksAsync turns that
        // into a failing check.
        return (CrewRules.ReliefPilotsNeeded(hours, type, _crewTime.Ai.Duty), hours);
    }


    // A trip's relief-pilot rows in seat order, each with its pilot when active
    // (or in any status when asked).
    internal static async Task<List<(TripReliefPilot Row, CrewMember? Pilot)>> ReliefOfAsync(
        SaveDbContext db, Guid tripId, CancellationToken ct, bool anyStatus = false)
    {
        // Rows come back in seat order, so callers can look up a seat directly.
        var rows = await db.TripReliefPilots.Where(r => r.TripId == tripId).OrderBy(r => r.Seat).ToListAsync(ct);
        var ids = rows.Select(r => r.CrewMemberId).ToList();
        // All the trip's pilots are loaded in one query. A row whose crew id has no Crew record
        // gets a null pilot.
        var pilots = await db.Crew.Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        return rows.Select(r =>
        {
            var pilot = pilots.GetValueOrDefault(r.CrewMemberId);
            // The row is kept even when its pilot is dropped, so an empty seat stays visible. Only
            // active pilots count unless anyStatus is set.
            return (r, pilot is not null && (anyStatus || pilot.Status == CrewStatus.Hired) ? pilot : null);
        }).ToList();
    }

    /// <summary>
    /// Collects the ids of every pilot committed to a live company trip (booked, in progress or
    /// bench queued). It covers the trip-level captain and copilot and each leg's captain, copilot
    /// and engine pilot. exceptTripId keeps the calling trip from counting its own crew.
    /// </summary>
    internal static async Task<HashSet<Guid>> WithPlayerAsync(
        SaveDbContext db, CancellationToken ct, Guid? exceptTripId = null)
    {
        var trips = await db.Trips
            .Where(t => t.CompanyId != null && (t.Status == TripStatus.Booked
                || t.Status == TripStatus.Accepted || t.Status == TripStatus.Booked)).ToListAsync(ct);
        // The excluded trip is dropped before its legs are loaded, so its leg crews never reach
        // the set.
        var ids = trips.Where(t => t.Id != exceptTripId).Select(t => t.Id).ToList();
        var legs = await db.TripLegs.Where(l => ids.Contains(l.TripId)).ToListAsync(ct);
        // Null seats are filtered out before unwrapping, so unassigned seats add nothing.
        return trips.Where(t => t.Id != exceptTripId)
            .SelectMany(t => new[] { t.CaptainId, t.CopilotId })
            .Concat(legs.SelectMany(l => new Guid?[] { l.CaptainId, l.CopilotId, l.EnginePilotId })
                .Where(id => id is not null))
            .Where(id => id is not null).Select(id => id!.Value).ToHashSet();
    }

    // Just the relief pilots.
    internal static async Task<HashSet<Guid>> ReliefIdsAsync(
        SaveDbContext db, Guid tripId, CancellationToken ct) =>
        (await db.TripReliefPilots.Where(r => r.TripId == tripId)
            .Select(r => r.CrewMemberId).ToListAsync(ct)).ToHashSet();

    /// <summary>
    /// Gathers pilots on booked, in-progress or complete company trips, including each trip's
    /// booked captain and first officer, and adds the relief pilots on those trips.
    /// </summary>
    internal static async Task<HashSet<Guid>> OnCrewTripsAsync(SaveDbContext db, CancellationToken ct)
    {
        var trips = await db.Trips
            .Where(t => t.CompanyId != null && (t.Status == TripStatus.Booked
                || t.Status == TripStatus.Accepted || t.Status == TripStatus.Completed)).ToListAsync(ct);
        var onCrew = trips.SelectMany(t => new[] { t.CaptainId, t.CopilotId, t.BookedCaptainId, t.BookedFirstOfficerId })
            .Where(id => id is not null).Select(id => id!.Value).ToHashSet();
        // When no trip names anyone, this returns early and relief rows are not queried at all.
        if (onCrew.Count == 0) return onCrew;
        var relief = await db.TripReliefPilots.Where(r => trips.Select(t => t.Id).Contains(r.TripId))
            .Select(r => r.CrewMemberId).ToListAsync(ct);
        var hit = onCrew.Concat(relief).ToHashSet();
        return hit;
    }

    // People queued in the bench queue, each with the earliest queued booking that names them.
    internal static async Task<Dictionary<Guid, Trip>> QueuedPilotsAsync(
        SaveDbContext db, CancellationToken ct)
    {
        // Reads bench-queued bookings that have a booked captain, without tracking, because the
        // result is only used for lookups.
        var queued = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .Where(t => t.Status == TripStatus.Booked
                && t.BookedCaptainId != null)
            .ToListAsync(ct);
        var ids = queued.Select(t => t.Id).ToList();
        var relief = (await db.TripReliefPilots.AsNoTracking().Where(r => ids.Contains(r.TripId))
            .ToListAsync(ct)).ToLookup(r => r.TripId, r => r.CrewMemberId);
        var byPilot = new Dictionary<Guid, Trip>();
        // Bookings are walked in departure order, so TryAdd keeps the earliest one per pilot. A
        // pilot on 09:00Z and 14:00Z bookings maps to the 09:00Z booking.
        foreach (var booking in queued.OrderBy(TripRules.DepartsUtc))
            foreach (var id in new Guid?[] { booking.BookedCaptainId, booking.BookedFirstOfficerId }
                         .OfType<Guid>().Concat(relief[booking.Id]))
                byPilot.TryAdd(id, booking);
        return byPilot;
    }

    // The queued bookings departing within the queue lead time plus a day of `now`.
    internal static Dictionary<Guid, Trip> NearQueued(
        Dictionary<Guid, Trip> queued, DateTime now, CrewOptions? options) =>
        queued.Where(q => TripRules.DepartsUtc(q.Value) <
                          now.AddHours((options?.Ai.QueueLeadHours ?? 12) + 24))
              .ToDictionary(q => q.Key, q => q.Value);

    /// <summary>
    /// Formats with the invariant culture so day names and times read the same on every machine.
    /// </summary>
    internal static string QueuedCaution(string name, Trip booking) => string.Create(
        CultureInfo.InvariantCulture,
        $"{name} is queued for {Itinerary.Route(booking, " → ")} on {TripRules.DepartsUtc(booking):ddd HH:mm}Z.");


    /// <summary>
    /// Picks one pilot for a relief seat at atIcao, skipping anyone in exclude. Returns null when
    /// _crewTime is not loaded or nobody fits.
    /// </summary>
    private async Task<CrewMember?> ReliefForAsync(
        SaveDbContext db, AircraftType type, string atIcao,
        IReadOnlySet<Guid> exclude, CancellationToken ct)
    {
        if (_crewTime is null) return null;
        // The hired-seat cap decides the path. A positive cap allows rostered pilots and hire
        // offers, zero allows only quick hire, and a negative cap finds no one.
        int seats = CrewRules.HiredSeatCap(_crewTime.Ai.Duty, type);
        // Rostered pilots are tried only when the bound seat is zero. They must be unretired
        // pilots in seats 1 to the cap, with a granted ICAO, qualified on the type and not
        // excluded, and the highest SubOnFor score wins.
        if (seats > 0 && CrewRules.BoundSeat(type, _crewTime.Ai.Duty) == 0)
        {
            var onCrew = (await db.Crew.Where(c =>
                    !c.Retired && c.Kind == CrewKind.Pilot && c.Seat >= 1 && c.Seat <= seats && c.GrantedIcao != null)
                .ToListAsync(ct))
                .Where(c => CrewRules.CrewQuals(c).Contains(type) && !exclude.Contains(Current(c)))
                .OrderByDescending(c => CrewRules.SubOnFor(c, type, _crewTime.Ai)).FirstOrDefault();
            if (onCrew is not null) return onCrew;
        }
        // Falls back to offers near the crew bases for atIcao. Only one kind of offer is ever
        // tried: a hire offer when the cap is positive, a quick hire when it is zero.
        var bases = CrewRules.CrewBasesFor(atIcao);
        return (seats > 0 ? await Chartered.HireOfferAsync(db, type, bases, _crewTime, ct, exclude) : null)
            ?? (seats == 0 ? await Chartered.QuickHireOfferAsync(db, type, bases, _crewTime, ct, exclude) : null);
    }

    // Everyone riding the trip, plus its copilot.
    private static async Task<HashSet<Guid>> NotReliefAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // Used as the exclusion set for relief searches, so nobody already riding, and not the
        // copilot either, is proposed as relief.
        var riding = await RidingAsync(db, trip, ct);
        if (trip.CopilotId is { } copilot) riding.Add(copilot);
        return riding;
    }

    private async Task<List<ReadinessCheck>> ReliefChecksAsync(
        SaveDbContext db, Trip trip, TripLeg leg, AircraftType type, DateTime now,
        CancellationToken ct, Guid? previewedFo = null)
    {
        var (needed, hours) = await ReliefNeededAsync(db, trip, leg, type, ct);
        // No checks when no relief is needed or the leg has already left.
        if (needed == 0 || LegProgress.HasLeft(leg)) return [];
        // A negative count yields a single failing check that asks for a fuel stop.
        if (needed < 0) return [new ReadinessCheck("Relief pilot", NoCrewCovers(hours), false, false)];
        var checks = new List<ReadinessCheck>();
        var seats = await ReliefOfAsync(db, trip.Id, ct);
        var not = await NotReliefAsync(db, trip, ct);
        var busy = await OnCrewTripsAsync(db, ct);
        // previewed grows as seats are filled, so later seats never propose a pilot already placed
        // in this run or the previewed first officer.
        var previewed = new HashSet<Guid>(not);
        if (previewedFo is { } f) previewed.Add(f);
        for (var seat = 1; seat <= needed; seat++)
        {
            // A seat with no row gives a default tuple, so its pilot is null.
            var p = seats.FirstOrDefault(s => s.Row.Seat == seat).Pilot;
            // For a done leg, the seat passes only when ReliefPilotNotAboard gives no reason, and
            // the passing line names the pilot at the leg's origin.
            if (leg.Status == LegStatus.Flown)
                checks.Add(CrewRules.ReliefPilotNotAboard(p, seat, leg.FromIcao, now, _crewTime!) is { } why
                    ? new ReadinessCheck("Relief pilot", why, false, true)
                    : new ReadinessCheck("Relief pilot", p!.Name + ", at " + leg.FromIcao + ".", true));
            else
            {
                // Each seat avoids everyone previewed so far plus the pilots held in other seats.
                // Its own rostered pilot stays eligible.
                var avoid = new HashSet<Guid>(previewed);
                avoid.UnionWith(seats.Where(s => s.Row.Seat != seat && s.Pilot is not null)
                    .Select(s => s.Pilot!.Id));
                // The rostered pilot is kept only if available now, not avoided and not on any
                // crew trip. Otherwise a fresh search runs for this seat.
                var named = p is not null && CrewRules.Available(p, _crewTime!, now)
                    && !avoid.Contains(p.Id) && !busy.Contains(p.Id)
                    ? p : await ReliefForAsync(db, type, leg.FromIcao, avoid, ct);
                // Recording the chosen pilot stops seat 2 from picking the same person found for
                // seat 1.
                if (named is not null) previewed.Add(named.Id);
                checks.Add(named is null
                    ? new ReadinessCheck("Relief pilot", NeedsRelief(hours, seat), false, true)
                    : await CrewLineAsync("Relief pilot", named, leg.FromIcao, now, ct));
            }
        }
        return checks;
    }

    /// <summary>
    /// The 0.# format drops a zero fraction: 14.0 hours prints as "14 h" and 13.5 as "13.5 h".
    /// </summary>
    internal static string NoCrewCovers(double hours) => string.Create(CultureInfo.InvariantCulture,
        $"{hours:0.#} h nonstop: past any crew's limit. Plan a fuel stop.");

    /// <summary>
    /// Seat 1 asks for a captain rated on the type; any later seat asks for a second rated captain.
    /// </summary>
    internal static string NeedsRelief(double hours, int seat) => string.Create(CultureInfo.InvariantCulture,
        $"{hours:0.#} h nonstop: hire or quick hire {(seat <= 1 ? "a captain rated on it" : "a second rated captain")}.");

    /// <summary>
    /// Fills relief seats for a landed leg. It books pilots, flags or blocks the OFP check, and
    /// records messages and quick-hire costs.
    /// </summary>
    private async Task<OfpCheck> SeatReliefAsync(
        SaveDbContext db, Trip trip, TripLeg leg, AircraftType type, Company company,
        double? blockMinutes, OfpCheck check, CancellationToken ct)
    {
        // Proceeds only for done legs that RelianceRules says need relief.
        if (leg.Status != LegStatus.Flown || !RelianceRules.ReliefNeeded(leg, type)) return check;
        var onboard = await CrewRules.OnboardSeat(db, leg, type);
        // Stops when hiring is capped below one seat or OnboardSeat returns zero.
        if (_crewTime!.Ai.Duty.HiredSeatCap < 1 || onboard == 0) return check;
        var (needed, _) = await ReliefNeededAsync(db, trip, leg, type, ct);
        var brief = new List<(CrewMember Pilot, string Role)>();
        // Walks from the onboard seat up to the needed count, so the seats already covered aboard
        // are skipped.
        for (var seat = onboard; seat <= needed; seat++)
        {
            // A relief row's pilot, in any status, is used only for the seat
            // DispatchSafeReliefSeat picks.
            var p = leg.Status == LegStatus.Flown && CrewRules.DispatchSafeReliefSeat(leg, type, _crewTime.Ai.Duty) == seat
                ? (await ReliefOfAsync(db, trip.Id, ct, anyStatus: true))
                    .FirstOrDefault(s => s.Row.Seat == seat).Pilot
                : null;
            var role = onboard == 0 ? "second-in-command" : "relief pilot";
            if (p is null)
            {
                check = leg.Status == LegStatus.Flown ? check : await BringInAsync(
                    db, trip, leg, company, await ReliefForAsync(db, type, leg.FromIcao,
                        await NotReliefAsync(db, trip, ct), ct), role, check, ct);
            }
            else if (blockMinutes is null)
            {
                // A pilot on leave past departure blocks the check, unless it is already blocked.
                // A pilot still resting at departure flags it, but only while nobody has been
                // briefed yet.
                if (check.BlockedBy is null && p.Status == CrewStatus.Hired && p.LeaveEndsUtc > trip.DepartureWindowStartUtc)
                    check = Blocked(check, p.Name + " is on leave until " + p.LeaveEndsUtc!.Value.ToString(
                        "ddd d MMM HH:mm", CultureInfo.InvariantCulture) + "Z — the leg can't fly without them.");
                else if (CrewRules.RestUntilUtc(p, _crewTime!) is { } rested && brief.Count == 0 && rested > trip.DepartureWindowStartUtc)
                    check = Flag(check, p.Name + " is resting until " + rested.ToString("ddd HH:mm", CultureInfo.InvariantCulture)
                        + "Z after a long flight, and the desk can't fly the leg without them.");
                else
                {
                    // Briefed pilots are later named in the ops message and summed into the ledger
                    // entry.
                    brief.Add((p, role));
                    StretchDay(p, trip.DepartureWindowStartUtc, null);
                }
            }
            else
            {
                brief.Add((p, role));
                // Passing the block minutes lets StretchDay cover the whole flight, not just
                // report and release.
                StretchDay(p, trip.DepartureWindowStartUtc, blockMinutes);
                if (leg.Status == LegStatus.Flown)
                {
                    // Rest starts at block-in plus the release minutes.
                    await CrewRules.ApplyRestAsync(p, trip.Id, leg.FlightLog!.BlockInUtc!.Value.AddMinutes(_crewTime.Ai.Duty.ReleaseMinutes), db, ct);
                    // Extra pay for a long leg is settled here, after the day has been stretched.
                    await PayStretchAsync(
                        db, trip, leg.FlightLog, p, ct);
                }
                else p.DayEndsUtc ??= trip.DepartureWindowStartUtc.AddMinutes(_crewTime.ReportMinutesBeforeDeparture + (blockMinutes ?? 0) + _crewTime.Ai.Duty.ReleaseMinutes);
            }
        }
        // One briefed pilot gives a hire note. Several, or none, give a summoned note that joins
        // the names with "and".
        if (leg.Status != LegStatus.Flown) db.OpsMessages.Add(Note(trip, leg.Sequence,
            brief.Count == 1 ? brief[0].Pilot.Name + " is booked in as " + brief[0].Role + "."
                : "The crew is short today — we've committed to bringing in " + string.Join(" and ",
                    brief.Select(b => b.Pilot.Name)) + ".",
            brief.Count == 1 ? OpsMessageKind.CrewHired : OpsMessageKind.CrewSummoned));
        // One ledger entry covers all briefed pilots, pricing the sum of their day rates through
        // QuickHireTotal and recording the first pilot as the crew member.
        if (brief.Count > 0 && leg.Status != LegStatus.Flown)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = trip.CompanyId!.Value,
                OccurredUtc = trip.DepartureWindowStartUtc,
                Category = LedgerCategory.CrewPay,
                Amount = -Chartered.QuickHireTotal(brief.Select(b => b.Pilot.DayRate).Sum(), _crewTime),
                TripId = trip.Id,
                LegId = leg.Id,
                CrewMemberId = brief[0].Pilot.Id,
                AircraftId = leg.AircraftId,
                Description = ("Quick-hire " + brief[0].Pilot.Name
                    + (brief.Count == 1 ? " — the day's second-in-command" : " — the day's relief pilot")
                    + " for the " + Itinerary.Route(leg) + " leg"),
            });
        // Returns the check as updated by any flag or block above.
        return check;
    }

    /// <summary>
    /// Tries to book p into a leg's seat. Flags the check when p is bookable, blocks it when not,
    /// and for a done leg with no captain records duty, rest, pay and positioning time.
    /// </summary>
    private async Task<OfpCheck> BringInAsync(
        SaveDbContext db, Trip trip, TripLeg leg, Company company, CrewMember p, string role,
        OfpCheck check, CancellationToken ct)
    {
        // Bookable means all of these hold: no earlier block (unless the leg is done), available
        // at departure, not already on duty that day unless a done leg's pilot is in use within
        // three hours of takeoff, and rested by departure.
        var bookable = (check.BlockedBy is null || leg.Status == LegStatus.Flown)
            && CrewRules.Available(p, _crewTime!, trip.DepartureWindowStartUtc)
            && (await CrewRules.OnDutyToday(db, p, trip.DepartureWindowStartUtc, _crewTime!) is null
                || leg.Status == LegStatus.Flown && await CrewRules.InUseBetween(db, p, leg.FlightLog.TakeoffUtc,
                    leg.FlightLog.TakeoffUtc!.Value.AddHours(3), trip.CompanyId!.Value))
            && (CrewRules.RestUntilUtc(p, _crewTime!) is not { } rest || rest <= trip.DepartureWindowStartUtc);
        // The blocking text changes with p's state: a retirement reason starting with the deserted
        // marker, a sick streak at the retirement threshold, or otherwise already being at the
        // desk.
        var method = p.Status == CrewStatus.Released && p.RetiredReason is { } r
            && r.StartsWith(CrewStrings.DesertedMarker, StringComparison.Ordinal) ? "went quiet at" :
            _crewTime!.Ai.RetireAfterSick > 0 && p.SickStreak >= _crewTime.Ai.RetireAfterSick
                ? "handed in their notice at" : "is already at";
        // Done legs leave the check untouched. Otherwise the check is flagged with a booking note
        // or blocked.
        check = leg.Status == LegStatus.Flown ? check : bookable
            ? Flag(check, leg.Status == LegStatus.Pending
                    ? " The captain's request on the way in brings " + p.Name + " in as " + role + " at " + leg.FromIcao + "."
                    : p.Name + " signed on with the desk with a seat free to fill on paper after your landing, and is the day's " + role + ".")
            : Blocked(check, p.Name + " " + method
                + (p.Status == CrewStatus.Released ? " " + company.HomeBaseIcao : " the desk")
                + " and the desk can't fly the leg without them.");
        if (bookable)
        {
            // A handoff note is written only when the pilot is not already at the leg's origin.
            if (p.GrantedIcao != leg.FromIcao)
                db.OpsMessages.Add(Note(trip, leg.Sequence,
                        leg.Status == LegStatus.Pending
                            ? p.Name + " is on approach to " + leg.FromIcao + "."
                            : p.Name + " signed on with the desk; there's no seat free to fill here, so they run empty to " + trip.OriginIcao
                              + (leg.FromIcao == trip.OriginIcao ? "." : " and out to " + leg.FromIcao + "."),
                        OpsMessageKind.PilotHandoff));
            // The pilot moves to the leg's origin for done legs, or to the trip's departure
            // airport otherwise.
            p.GrantedIcao = leg.Status == LegStatus.Flown ? leg.FromIcao : trip.OriginIcao;
            StretchDay(p, trip.DepartureWindowStartUtc, null);
            if (leg.Status == LegStatus.Flown && leg.CaptainId is null)
            {
                // Duty starts at block-out plus preflight and boarding minutes. If those were 45
                // and 30, a 10:00Z block-out would start duty at 11:15Z.
                var hold = leg.FlightLog!.BlockOutUtc!.Value.AddMinutes(_crewTime.Ai.Duty.PreflightMinutes + _crewTime.BoardMinutes);
                var arrives = leg.FlightLog.BlockInUtc!.Value.AddMinutes(_crewTime.Ai.Duty.ReleaseMinutes);
                await CrewRules.ApplyRestAsync(p, trip.Id, arrives, db, ct);
                // Minutes is the duty span cut down to whole minutes.
                db.CrewDutyDays.Add(new CrewDutyDay { CrewMemberId = p.Id,
                    Kind = CrewDutyKind.BesidePlayer, StartsUtc = hold, EndsUtc = arrives, Minutes = (int)((arrives - hold).TotalMinutes),
                    AircraftId = leg.AircraftId, TripId = trip.Id, LegId = leg.Id });
                await PayStretchAsync(
                    db, trip, leg.FlightLog, p, ct);
                // When the trip has a frame ICAO and this leg ends elsewhere, the pilot gets a
                // land-time entry starting at arrival and lasting OffDutyMinutes.
                if (trip.FrameIcao is not null && leg.ToIcao != trip.FrameIcao)
                    db.LandTimeEntries.Add(new LandTimeEntry { CompanyId = trip.CompanyId!.Value,
                        CrewMemberId = p.Id, Code = "Office", LeaveType = TimeOffType.Sick,
                        StartUtc = arrives, EndUtc = arrives.AddMinutes(_crewTime.Ai.Duty.OffDutyMinutes),
                        Source = LandEntrySource.Offset, Notes = "Positioning home — heading office", TripId = trip.Id });
            }
        }
        return check;
    }

    // A quick hire's day ends no earlier than report, block time and release after `now`.
    private void StretchDay(CrewMember p, DateTime now, double? blockMinutes)
    {
        // Only quick-contract pilots with a known quick-hire end are changed.
        if (_crewTime is null || p.Contract != CrewContract.QuickHire
            || CrewRules.QuickHireEndsUtc(p, _crewTime) is not { } ends) return;
        // With 60 report minutes, 300 block minutes and 30 release minutes, departure at 08:00Z
        // gives 14:30Z.
        var stretched = now.AddMinutes(_crewTime.ReportMinutesBeforeDeparture + (blockMinutes ?? 0) + _crewTime.Ai.Duty.ReleaseMinutes);
        // The day is only ever lengthened, never shortened.
        if (stretched > ends) p.DayEndsUtc = stretched;
    }

    // A quick hire whose landed leg runs past their paid hours is paid the extra, once per trip.
    private async Task PayStretchAsync(
        SaveDbContext db, Trip trip, FlightLog log, CrewMember p, CancellationToken ct)
    {
        // Pays only quick hires with a hire time, on a landed flight with both block times.
        if (_crewTime is null || p.Contract != CrewContract.QuickHire || p.HiredUtc is not { } hired
            || log.Outcome != FlightOutcome.Valid || log.BlockOutUtc is not { } off
            || log.BlockInUtc is not { } on) return;
        var paidLine = "Day pilot " + p.Name + ": ";
        // Once per trip: an existing crew entry with the same prefix and suffix, dated no later
        // than block-out, means this pilot was already paid.
        if (await db.LedgerEntries.AnyAsync(e => e.TripId == trip.Id
            && e.Category == LedgerCategory.CrewPay && e.Description.StartsWith(paidLine)
            && e.Description.EndsWith("h more for the long leg") && e.OccurredUtc <= off, ct)) return;
        var release = on.AddMinutes(_crewTime.Ai.Duty.ReleaseMinutes);
        // Paid time runs to hire time plus QuickHireHours. A later DayEndsUtc that falls no later
        // than block-out extends the paid time.
        var oldRelease = hired.AddHours(_crewTime.QuickHireHours);
        if (p.DayEndsUtc is { } d && d <= off && d > oldRelease) oldRelease = d;
        if (release <= oldRelease) return;
        // Extra hours round up to the next tenth: 67 minutes is 1.1167 h, which becomes 1.2 h.
        var hours = Math.Ceiling((release - oldRelease).TotalHours * 10) / 10.0;
        // Pay rounds to whole units, away from zero. At an hourly 85, 1.2 h gives 102.
        var pay = decimal.Round(CrewRules.QuickHireHourly(p.DayRate, _crewTime) * (decimal)hours, 0, MidpointRounding.AwayFromZero);
        // The day end moves to block-in even when pay comes out at zero.
        p.DayEndsUtc = on;
        if (pay > 0) db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = trip.CompanyId!.Value,
            OccurredUtc = on,
            Category = LedgerCategory.CrewPay,
            Amount = -pay,
            TripId = trip.Id,
            AircraftId = log.AircraftId,
            Description = FormattableString.Invariant($"Day pilot {p.Name}: {hours:0.0} h more for the long leg"),
        });
    }

    /// <summary>
    /// Loads _crewTime first, so every helper called later sees the crew options. SingleAsync expects
    /// exactly one company trip.
    /// </summary>
    public async Task<(bool Ok, string Message)> SetReliefPilotAsync(CancellationToken ct = default)
    {
        using var db = await _saves.CreateDbContextAsync(ct);
        _crewTime = await LoadCrewOptionsAsync(db, ct);
        var trip = await db.Trips.SingleAsync(t => t.CompanyId != null, ct);
        if (trip.Status is TripStatus.Accepted or TripStatus.Completed)
            return (false, "Take the seat before this leg flies.");
        var legs = await db.TripLegs.Where(l => l.TripId == trip.Id).OrderBy(l => l.Sequence).ToListAsync(ct);
        // Once any leg has a start moment, the seat can no longer be taken.
        if (legs.Any(l => l.StartMoment.HasValue))
            return (false, "Take the seat before " + (legs.Count > 1 ? "a leg flies" : "this flight starts") + ".");
        // Works on the first leg that is not done. When every leg is done, nothing changes.
        var next = legs.FirstOrDefault(l => l.Status != LegStatus.Flown);
        if (next is null) return (false, "Everyone's down.");
        // Clearing the first leg's captain also clears the trip-level captain, so the two stay in
        // step.
        if (next.Sequence == 1) trip.CaptainId = null;
        next.CaptainId = null;
        // A trip with one or two freelance seats drops to one, and its legs are wiped via
        // WipeFromForAbreast.
        if (trip.FreelanceSeats is 1 or 2)
        {
            trip.FreelanceSeats = 1;
            WipeFromForAbreast(legs);
        }
        db.OpsMessages.Add(Note(trip, next.Sequence, next.Sequence == 1
            ? "We've brought " + Pilot(trip.CopilotId, true) + " aboard as captain."
            : "We've brought " + Pilot(trip.CopilotId, true) + " aboard as your point pilot."));
        // Changes are saved before the reply is built. The reply names the copilot when one is
        // set.
        await db.SaveChangesAsync(ct);
        return (true, trip.CopilotId is null ? "Brought someone in."
            : "Done \u2014 " + Pilot(trip.CopilotId, false) + " offers a hand for the second leg.");
    }
}
