/*
 * Crews a charter trip in three gated stages, each of which can return a list of problems before
 * anything changes: aircraft checks, then crew preparation, then a clash check over the plan's
 * span. Once all three pass, the prepared result drives every write. Its tickets become ledger,
 * duty and travel rows. Its pilots are updated in place, and its built legs become crew legs. The
 * trip, its legs and the aircraft are changed in memory and the new rows are added to the context.
 * Bookings, a company notice and a log line follow, and an empty list signals success.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>
    /// Puts a captain, and an optional first officer, on a trip in the given aircraft once the
    /// aircraft checks, the crew checks and the clash check against what is already booked have
    /// passed. It then plans each crew leg, books the airline tickets that position the pilots,
    /// and announces the crewing. Otherwise the problems found are returned and nothing is written.
    /// </summary>
    private async Task<IReadOnlyList<string>> TakeAsync(
        SaveDbContext db, Trip trip, Aircraft jet, Guid captainId, Guid? foId, CrewTakeKind kind, CancellationToken ct)
    {
        var problems = (await BlockersAsync(db, jet, trip, Now, ct)).ToList();
        if (problems.Count > 0) return problems;                            // the aircraft is checked before the crew
        var prep = await PrepareAsync(db, trip, jet, captainId, foId, commit: true, ct);   // the crew checks against the trip as it now stands
        if (prep.Problems.Count > 0) return prep.Problems;                  // stop before anything is written
        // With no problems but no plan or captain, the still empty list is returned and nothing is
        // touched.
        if (prep.Plan is not { } plan || prep.Captain is not { } captain) return prep.Problems;
        // The plan's span, with the relief pilots it brings in, is checked against duties already
        // booked before anything is written.
        if (PlanSpan(prep) is { } span
            && await Problem(jet.Id, trip, span, kind, captainId, foId,
                   prep.ReliefPilots.Select(r => r.Id), PlanEnd(prep), db, ct) is { Count: > 0 } clashes)
            return clashes.Select(c => c.Text).ToList();
        var copilot = prep.FirstOfficer;
        // Now is read once here so every ledger entry and the notice carry the same timestamp.
        var now = Now;
        trip.CaptainId = captain.Id;
        trip.CopilotId = copilot?.Id;
        // Relief rows from any earlier crewing of this trip are dropped; the relief pilots chosen
        // now travel on each crew leg instead.
        db.TripReliefPilots.RemoveRange(await db.TripReliefPilots.Where(r => r.TripId == trip.Id).ToListAsync(ct));
        trip.BookedAircraftId = jet.Id;
        CrewQueues.Clear(trip);

        // Every leg still to fly goes to this aircraft. A leg that was ready to fly but has not
        // blocked out goes back to planned, with its flight plan cleared so it is cut again.
        foreach (var leg in trip.Legs.Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched))
        {
            // Legs in any other status keep whatever aircraft they already had.
            leg.AircraftId = jet.Id;
            if (leg.Status == LegStatus.Dispatched && leg.BlockOutUtc is null)
            {
                leg.Status = LegStatus.Pending;
                // Only a ReadyToFly leg that has not blocked out loses its flight plan; one
                // already off blocks keeps its status and plan untouched.
                leg.OfpGeneratedUtc = null;                     // a build again means a plan cut again
                leg.OfpAlternateIcao = null;
                leg.OfpPlannedRampFuelLb = null;
                leg.OfpPlannedBlockMinutes = null;
                leg.OfpRoute = null;
                leg.OfpDetailsJson = null;
            }
            else if (leg.Status == LegStatus.Pending && leg.BlockOutUtc is null)
                leg.OfpPlannedBlockMinutes = null;              // earlier planned times don't map onto this build's block
        }

        // Any fuel order left on the aircraft is dropped.
        jet.FuelOrderFboId = null;
        jet.FuelOrderAirportIcao = null;
        // The gallons are zeroed rather than nulled, unlike the FBO and airport fields.
        jet.FuelOrderGal = 0;

        // The airline ticket that puts each pilot on the aircraft: a cost booked to the trip, a
        // positioning duty, and a travel ticket on the pilot's record.
        foreach (var t in prep.Tickets)
        {
            // The cost is negated, so a 450 USD ticket is booked as -450 against the trip's
            // company.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = trip.CompanyId!.Value,
                OccurredUtc = now,
                Category = LedgerCategory.CrewTravel,
                Amount = -t.Usd,
                TripId = trip.Id,
                Description = string.Create(Inv, $"Airline ticket for {t.Pilot.Name}: {t.FromIcao}→{t.ToIcao} ({t.Nm:N0} nm), to the aircraft"),
            });
            // The ticket's flight time is recorded as a Ferry duty tied to this trip, so later
            // clash checks see the pilot as busy then.
            db.CrewDuties.Add(new CrewDutyPeriod
            {
                CompanyId = trip.CompanyId!.Value,
                CrewMemberId = t.Pilot.Id,
                StartUtc = t.StartUtc,
                EndUtc = t.LandsUtc,
                Kind = CrewDutyKind.CrewTrip,
                TripId = trip.Id,
            });
            // The ticket is built from the same fields and price as the ledger entry above.
            db.TravelTickets.Add(TravelTickets.New(trip.CompanyId!.Value, t.Pilot.Id, t.Pilot.Name, TicketKind.Airline, t.FromIcao, t.ToIcao, t.StartUtc, t.LandsUtc, t.Usd, "", null));
            // The pilot has been flown there.
            (t.Pilot.LocationIcao, t.Pilot.ArrivesUtc) = (t.ToIcao, t.LandsUtc);
        }

        foreach (var crew in prep.Pilots)
        {
            // A Handling of zero is treated as unset and filled in; any nonzero value is kept.
            if (crew.Handling == 0)
                crew.Handling = CrewService.Handling(crew);
            // This is cleared for every pilot on the plan, ticketed or not.
            crew.NightsAwayFromUtc = null;
        }

        // One crew leg for each planned leg, with the planned times and fuel.
        var cruise = jet.Type.MaxCruiseKtas ?? jet.Type.JetCardCruiseKtas.GetValueOrDefault();
        foreach (var built in plan.Legs)
        {
            // Each crew leg starts in the Reported phase, with its next moment at the planned
            // report time.
            db.CrewLegs.Add(new CrewLeg
            {
                CompanyId = trip.CompanyId!.Value,
                TripId = trip.Id,
                TripLegId = built.Leg.TripLegId,
                Sequence = built.Leg.Sequence,
                AircraftId = jet.Id,
                CaptainId = captain.Id,
                FirstOfficerId = copilot?.Id,
                Seed = CrewDraws.NewSeed(),
                Phase = CrewLegPhase.Reported,
                NextMomentUtc = built.Times.ReportUtc,
                ReliefPilotId = prep.ReliefPilots.ElementAtOrDefault(0)?.Id,
                ReliefPilot2Id = prep.ReliefPilots.ElementAtOrDefault(1)?.Id,  // the second reliever, when there are two
                FromIcao = built.Leg.FromIcao,
                ToIcao = built.Leg.ToIcao,
                AlternateIcao = built.Leg.AlternateIcao,
                DistanceNm = Math.Round(built.Leg.DistanceNm, 1),
                AlternateNm = built.Leg.AlternateNm,
                CruiseKtas = cruise,                            // the speed the planned times were worked out with
                PlannedReportUtc = built.Times.ReportUtc,
                PlannedBlockOutUtc = built.Times.BlockOutUtc,
                PlannedTakeoffUtc = built.Times.TakeoffUtc,
                PlannedLandingUtc = built.Times.LandingUtc,
                PlannedBlockInUtc = built.Times.BlockInUtc,
                PlannedFuelGal = built.FuelGal,
                PlannedBurnGal = built.BurnGal,
            });
        }

        // Bookings run only when that dependency is present; otherwise this step is skipped.
        if (cabin is not null) await cabin.BookAllForAsync(db, trip, ct);

        // The first built leg supplies the report time and airport used in the notice.
        var first = plan.Legs[0];
        var team = NewsText.And(prep.Pilots.Select(p => p.Name));
        // Times are formatted with the invariant culture and marked Z, so a report at 14:05 reads
        // like "Tue 03 Mar 14:05Z".
        Tell(trip.CompanyId!.Value, string.Create(Inv, $"{team} take {Itinerary.Route(trip, " → ")} in {jet.Registration}, reporting {first.Times.ReportUtc:ddd dd MMM HH:mm}Z at {first.Leg.FromIcao}."), now);
        QueueChanged(trip.CompanyId);
        // The first officer part is empty when there is none, so the line reads "Smith in N123" or
        // "Smith and Jones in N123".
        logger.LogInformation("Crew trip {Route}: {Captain}{Fo} in {Registration}, {Legs} legs, leaving {Out:u}",
            Itinerary.Route(trip, " → "), captain.Name, copilot is null ? "" : $" and {copilot.Name}", jet.Registration, plan.Legs.Count,
            first.Times.BlockOutUtc);
        // An empty list tells the caller the crewing went through.
        return Array.Empty<string>();
    }
}
