/*
 * Another version's relief crewing, moved out of TripService.Relief.cs and left out of the build: a
 * ReliefForAsync over hired-seat caps and chartered hire offers, a SeatReliefAsync and BringInAsync
 * over ops messages, duty days and land-time entries, and a SetReliefPilotAsync over freelance
 * seats, none of which this version has. TripService.LegRelief.cs's CreateLegAsync and TripService.CrewReady.cs's
 * EnsureCrewReadyAsync seat and bring in relief pilots in this version.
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

public sealed partial class TripService
{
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
