/*
 * Validates and dispatches the next leg of the active trip, then commits it with one save. Each
 * check (range, aircraft position and flight state, open squawks, and cabin wifi on working
 * flights) appends to one OfpCheck, so every error is reported at once. The method returns before
 * any save if errors remain. When the aircraft type needs a first officer, one is kept or found,
 * and flown in by airline if elsewhere, with the ledger, ticket and duty rows added to the same
 * context. The arrival FBO and the OFP figures are set next, and the fuel order is placed only
 * after the save succeeds.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Cabin;
using BelveRo.Core.Crew;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Charters;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Dispatches the active trip's next leg on the given plan, with no seat loads and no aircraft change.</summary>
    public Task<OfpCheck> DispatchAsync(OfpSummary ofp, CancellationToken ct = default, bool fillToPlan = true) =>
        DispatchTripAsync(null, null, ofp, fillToPlan, ct);

    public async Task<OfpCheck> DispatchTripAsync(Dictionary<string, int>? loads, Guid? changeAircraftId,
        OfpSummary? ofp = null, bool fillToPlan = false, CancellationToken ct = default)
    {
        // The handle from EnterAsync is held until the method returns, so it covers every read,
        // the save and the fuel order.
        using var _ = await _game.EnterAsync(ct);
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct)
                   ?? throw new InvalidOperationException("No active trip.");
        var leg = TripRules.NextLeg(trip)
                   ?? throw new InvalidOperationException("No leg left to fly.");

        var jet = await AircraftForAsync(db, trip, ct)
                  ?? throw new InvalidOperationException("No aircraft for this trip.");
        if (ofp is null) return new OfpCheck(["No OFP for this leg: plan it in SimBrief and fetch the OFP."], []);

        // The leg's planned block is swapped to the OFP figure only while relief is sized, then
        // put back; the leg receives its OFP figures for good further down.
        var plannedBlock = leg.OfpPlannedBlockMinutes;
        leg.OfpPlannedBlockMinutes = ofp!.PlannedBlockMinutes ?? plannedBlock;
        var involuntary = await ReliefNeededAsync(db, trip, leg, jet.Type, ct);
        // A negative relief figure is clamped to zero before it reaches the OFP check.
        var involuntaryMinutes = Math.Max(0, involuntary.Needed);
        leg.OfpPlannedBlockMinutes = plannedBlock;
        var check = OfpCheck.For(ofp, leg, trip, jet, jet.Type,
            bagsLeft: null, luggage: null, courierTo: null, involuntaryMinutes);
        var beyond = await BeyondReachAsync(leg, jet.Type, ct);
        if (beyond is not null)
            check = check with { Errors = [.. check.Errors, beyond] };
        // Freelance trips skip the position, in-flight, maintenance, cabin and FBO steps, because
        // the operator runs its own aircraft.
        if (!trip.IsFreelance && jet.LocationIcao != leg.FromIcao)
        {
            check = check with { Errors = [.. check.Errors,
                $"{jet.Registration} is at {jet.LocationIcao}; this leg departs {leg.FromIcao}."] };
        }

        if (!trip.IsFreelance && jet.InFlightSinceUtc is not null)
        {
            check = check with { Errors = [.. check.Errors,
                $"{jet.Registration} is flying: dispatch the next leg once it's parked."] };
        }

        if (!trip.IsFreelance && _maintenance is not null)
        {
            // Only squawks with no FixedUtc count; they feed both the fly blockers and the per-leg
            // problems, which split into errors (Blocks) and warnings.
            var squawks = await db.Squawks.AsNoTracking()
                .Where(s => s.AircraftId == jet.Id && s.FixedUtc == null)
                .ToListAsync(ct);
            var blockers = MaintenanceRules.FlyBlockers(jet, squawks, Now, _maintenance);
            if (blockers.Count > 0)
                check = check with { Errors = [.. check.Errors, .. blockers] };
            var problems = await LegSquawkProblems(trip, leg, jet, squawks, ofp, ct);
            if (problems.Count > 0)
            {
                check = check with
                {
                    Errors = [.. check.Errors, .. problems.Where(p => p.Blocks).Select(p => p.Text)],
                    Warnings = [.. check.Warnings, .. problems.Where(p => !p.Blocks).Select(p => p.Text)],
                };
            }
        }

        if (!trip.IsFreelance && trip.IsWorkingFlight && leg.IsOccupied
            && _cabinRules is { Enabled: true })
        {
            // A working flight only leaves on a tail whose cabin wifi covers
            // what the trip needs.
            var fitted = await CabinFitted.FittedToAsync(db, jet, ct);
            var ran = await WithSquawksAsync(db, jet,
                CabinRules.Tail(jet, fitted, _cabinRules), ct);
            var blocker = CabinRules.WorkingFlightBlocker(
                ran.Wifi, trip.WifiCoveredPercent, jet.Registration, _cabinRules);
            if (blocker is not null)
                check = check with { Errors = [.. check.Errors, blocker] };
        }

        // Nothing has been saved yet, so returning here leaves the trip and leg unchanged in the
        // store.
        if (!check.Ok) return check;

        var company = await db.Companies.SingleAsync(ct);

        // A jet that needs a first officer gets one: the trip's own if free,
        // else one is called in, and without anyone the leg doesn't start.
        if (!trip.IsFreelance && !company.IsSandbox && jet.Type is not null
            && CrewRules.NeedsFirstOfficer(jet.Type))
        {
            // Relief is sized on this leg's OFP block.
            leg.OfpPlannedBlockMinutes = ofp.PlannedBlockMinutes
                                         ?? leg.OfpPlannedBlockMinutes;
            // Crew already riding, plus this trip's relief, can't be picked.
            var busy = await RidingAsync(db, trip, ct);
            // Holds the ids that can't be chosen: crew already riding plus this trip's relief.
            var pickable = new HashSet<Guid>(busy);
            pickable.UnionWith(await ReliefIdsAsync(db, trip.Id, ct));
            CrewMember? fo = null;
            if (trip.CopilotId is { } foId)
                fo = await db.Crew.SingleOrDefaultAsync(
                    c => c.Id == foId && c.Status == CrewStatus.Hired, ct);
            // The trip's own copilot is kept only if active, available and not in that set;
            // otherwise a replacement is searched from the departure airport.
            if (fo is null || !CrewRules.Available(fo, _crewTime, Now)
                || pickable.Contains(fo.Id))
            {
                var vacancy = await ReliefNeededAsync(db, trip, leg, jet.Type, ct);
                fo = await FirstOfficerForAsync(db, jet.Type, ct,
                    leg.FromIcao, riding: pickable,
                    captainsLast: vacancy.Needed > 0);
                // Errors was empty at this point because check passed, so this message becomes the
                // only error.
                if (fo is null)
                    return check with { Errors = [
                        await NoFirstOfficerAsync(db, jet.Type, jet.Registration,
                            busy, leg.FromIcao, ct)] };
            }

            var foId_ = fo.Id;
            // The queued-pilot caution is raised only when the first officer is newly assigned to
            // this trip.
            if (trip.CopilotId != foId_)
            {
                if ((await QueuedPilotsAsync(db, ct))
                        .GetValueOrDefault(foId_) is { } queued)
                    check = check with { Warnings = [.. check.Warnings,
                        QueuedCaution(fo.Name, queued)] };
            }

            if (fo.LocationIcao != leg.FromIcao)
            {
                // A missing distance counts as 0 nm. The rounded miles drive the ticket price, the
                // travel time and the ledger text.
                var miles = Math.Round(
                    await DistanceNmAsync(fo.LocationIcao, leg.FromIcao, ct) ?? 0);
                var ticket = Travel.TicketUsd(miles, _charter.Freelance);
                // Travel starts at the later of now or the first officer's current arrival.
                // Example: now 12:00, arriving 14:00, 3 h travel gives foDone 17:00.
                var arrives = fo.ArrivesUtc is { } l && l > Now ? l : Now;
                var foDone = arrives.AddHours(
                    Travel.Hours(miles, _charter.Freelance, false));
                // The ticket is booked as a negative amount, an expense, against this trip.
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = company.Id,
                    OccurredUtc = Now,
                    Category = LedgerCategory.CrewTravel,
                    Amount = -ticket,
                    TripId = trip.Id,
                    Description = $"Airline ticket for {fo.Name}: " +
                                  $"{fo.LocationIcao}→{leg.FromIcao} ({miles:N0} nm)"
                });
                // A check-ride duty period covering the travel is recorded only when checkRide is
                // set.
                if (_crewTime is not null)
                    db.CrewDuties.Add(new CrewDutyPeriod
                    {
                        CompanyId = company.Id,
                        CrewMemberId = fo.Id,
                        StartUtc = arrives,
                        EndUtc = foDone,
                        Kind = CrewDutyKind.BesidePlayer,
                        TripId = trip.Id,
                    });
                db.TravelTickets.Add(TravelTickets.New(
                    company.Id, fo.Id, fo.Name, TicketKind.Airline,
                    fo.LocationIcao, leg.FromIcao, arrives, foDone, ticket));
                check = check with { Warnings = [.. check.Warnings,
                    FirstOfficerArrives(fo.Name, fo.LocationIcao,
                        leg.FromIcao, miles, ticket, foDone)] };
                // The first officer is moved to the departure airport with a future ArrivesUtc, so
                // a later dispatch takes the "still on their way" branch below instead of buying
                // another ticket.
                fo.LocationIcao = leg.FromIcao;
                fo.ArrivesUtc = foDone;
            }
            else if (fo.ArrivesUtc is { } foa && foa > Now)
            {
                // Still on their way here by airline: leave once they've landed.
                check = check with { Warnings = [..check.Warnings,
                    string.Create(CultureInfo.InvariantCulture,
                        $"{fo.Name} lands at {leg.FromIcao} {foa:ddd dd MMM HH:mm}Z by airline: leave after that, with them aboard.")] };
            }

            // CreateLegAsync may add errors; returning then skips the save, so the ledger, ticket
            // and crew changes above are never written.
            trip.CopilotId = fo.Id;
            check = await CreateLegAsync(db, trip, leg, jet.Type,
                company, check, ofp.PlannedBlockMinutes, ct);
            if (!check.Ok)
                return check;
        }

        // Riders leaving with this leg go on as warnings.
        var riders = await RidersAwayAsync(db, leg, ct);
        if (riders is { Count: > 0 })
            check = check with { Warnings = [.. check.Warnings, .. riders] };

        // Arrive at the FBO from an earlier stop when it also sells fuel here.
        if (!trip.IsFreelance && leg.ArrivalFboId is null && _fuel is not null)
        {
            // The FBO from an earlier stop is reused only when it quotes a price at this leg's
            // destination.
            var stopFbo = StopFboBefore(trip, leg);
            if (stopFbo is not null
                && (await _fuel.QuoteAsync(leg.ToIcao, ct)).Prices.Any(
                    p => p.Fbo.Id == stopFbo))
                leg.ArrivalFboId = stopFbo;
        }

        // The fuel tape note is only advisory and never blocks dispatch.
        if (_slots is not null)
        {
            var note = await _slots.DispatchNoteAsync(
                db, trip, leg, ofp.PlannedBlockMinutes, ct,
                flownIn: jet.Type?.Class);
            if (note is not null)
                check = check with { Warnings = [.. check.Warnings, note] };
        }

        // No FBO yet: the default one here for this aircraft's fuel grade.
        if (!trip.IsFreelance && leg.ArrivalFboId is null && _fuel is not null)
        {
            leg.ArrivalFboId = await _fuel.DefaultFboAsync(leg.ToIcao, null, grade: FuelGrades.For(jet.Type, _money.Fuel), ct: ct);
        }

        // Past this point the leg is committed to flying. The OFP figures overwrite the block
        // value restored earlier.
        leg.Status = LegStatus.Dispatched;
        leg.OfpGeneratedUtc = ofp!.GeneratedUtc;
        leg.OfpAlternateIcao = ofp.AlternateIcao;
        leg.OfpPlannedRampFuelLb = ofp.PlannedRampFuelLb;
        leg.OfpPlannedBlockMinutes = ofp.PlannedBlockMinutes;
        leg.OfpRoute = ofp.Route;
        leg.OfpDetailsJson = ofp.Details?.ToJson();
        // A non-null result from PostBeforeDepartureAsync becomes a warning only.
        var posted = await PostBeforeDepartureAsync(db, trip, leg, jet, ct);
        if (posted is not null)
            check = check with { Warnings = [.. check.Warnings, posted] };

        // Courier work this leg can take along.
        if (!trip.IsFreelance && jet.Type is { } flea)
        {
            // Courier work is sized on the pilots aboard this leg and the OFP takeoff fuel, with
            // the extra passenger seats still open.
            var sent = await CourierAsync(db, trip, leg, flea,
                PilotsOn(trip, leg, flea), OfpTakeoffFuelLb(ofp),
                company.Id, Now, ct,
                await ExtraPaxOpenAsync(db, leg, ct));
            if (sent is not null)
                check = check with { Warnings = [.. check.Warnings, sent] };
        }

        // One save writes the leg status, OFP fields, crew moves, ledger entries, tickets, duties
        // and courier changes together.
        await db.SaveChangesAsync(ct);
        _log.LogInformation(
            "Dispatched leg {Seq} {From}->{To} (alternate {Alt}, ramp fuel {Fuel} lb)",
            leg.Sequence, leg.FromIcao, leg.ToIcao, ofp.AlternateIcao ?? "-",
            ofp.PlannedRampFuelLb);

        // The Fuel message reports how fuel was handled. An order is placed only for non-freelance
        // trips with fillToPlan set and suppliers present.
        if (trip.IsFreelance)
            return check with { Fuel = "The operator fuels its own aircraft." };
        if (!fillToPlan)
            return check with
            {
                Fuel = "The fuel order is left as it is: change it on the Fuel page."
            };
        if (_fuel is null)
            return check;

        // Ordering happens after the save, so an order failure doesn't undo the dispatch. The
        // amount ordered is the OFP planned ramp fuel.
        var fuelNote = await _fuel.AutoOrderFuelFromLegPlansAsync(
            jet.Id, ofp!.PlannedRampFuelLb, ct);
        return check with { Fuel = fuelNote };
    }
}
