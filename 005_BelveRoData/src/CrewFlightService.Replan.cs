/*
 * Re-plans a trip's crew legs after a change, in one pass. It loads the trip's crew legs,
 * supersedes the ones whose trip leg has dropped out, and builds planner inputs from airports,
 * alternates and client waits. It then gathers each crew member's recent duty and asks
 * CrewLegPlanner for new timings. The planned times, fuel and phase are written onto the tracked
 * crew legs, and one save at the end commits them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Crew;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task ReplanAsync(SaveDbContext db, Trip trip, Aircraft jet, DateTime availableUtc,
        CancellationToken ct)
    {
        // The crew legs are loaded tracked, so the phase and time changes below are picked up by
        // the final SaveChangesAsync.
        var all = await db.CrewLegs.Where(l => l.TripId == trip.Id).ToListAsync(ct);
        // Only Off or Waiting crew legs are re-worked; every other phase is left untouched.
        var crews = all.Where(l => l.Phase is CrewLegPhase.Waiting).ToList();
        var pending = trip.Legs.Where(l => crews.Any(c => c.TripLegId == l.Id)
                || l.Status is LegStatus.Pending && !l.BlockOutUtc.HasValue && all.All(c => c.TripLegId != l.Id))
            .OrderBy(l => l.Sequence).ToList();
        // pending holds trip legs that still have a re-workable crew leg, or are still to fly and
        // have no crew leg yet, so this catches crew legs whose trip leg is no longer on the trip.
        foreach (var crew in crews.Where(l => pending.All(p => p.Id != l.TripLegId)))
        {
            crew.Phase = CrewLegPhase.Cancelled;
            crew.NextMomentUtc = null;
        }
        if (pending.Count == 0 || trip.CaptainId is not { } captain) return;

        var type = jet.Type;
        // Both ends of every leg are looked up in one call, keyed by ICAO code.
        var points = await PointsAsync(pending.SelectMany(l => new[] { l.FromIcao, l.ToIcao }), ct);
        var inputs = new List<CrewLegInput>();
        foreach (var leg in pending)
        {
            // A single unknown airport stops the whole re-plan, rather than planning around the
            // gap.
            if (!points.TryGetValue(leg.FromIcao, out var p) || !points.TryGetValue(leg.ToIcao, out var d))
                return;
            // A re-plan reads the alternate the existing crew leg was picked against; only a
            // leg being worked out for the first time is priced against the leg's own destination.
            var crew = crews.FirstOrDefault(c => c.TripLegId == leg.Id);
            var (alternate, alternateNm) = crew is not null
                ? (crew.AlternateIcao, crew.AlternateNm)
                : await DestinationAsync(type, leg.ToIcao, ct);
            inputs.Add(new CrewLegInput(leg.Id, leg.Sequence, leg.FromIcao, leg.ToIcao,
                Nm(p, d), alternate, alternateNm, trip.WaitsForClient(leg) ? leg.WindowStartUtc : null,
                null, leg.IsOccupied));
        }

        // Both relief pilot ids are taken from the first crew leg that has either one, so they
        // always come from the same leg.
        var (savedReliefIcao, savedReliefIcao2) = all.Select(l => (l.ReliefPilotId, l.ReliefPilot2Id))
            .FirstOrDefault(p => p.ReliefPilotId is not null || p.ReliefPilot2Id is not null);
        // OfType drops the null ids, such as a missing copilot, and the captain stays first in the
        // list.
        var crewIds = new[] { captain, trip.CopilotId, savedReliefIcao, savedReliefIcao2 }
            .OfType<Guid>().ToList();
        var worn = new List<IReadOnlyList<DutySpan>>();
        DutySpan? latest = null;
        foreach (var id in crewIds)
        {
            var spans = (await DutySpansAsync(id, trip.Id, availableUtc, db, ct)).ToList();
            var last = await db.CrewDuties.AsNoTracking()
                .Where(d => d.CrewMemberId == id && d.Kind == CrewDutyKind.CrewTrip && d.TripId == trip.Id)
                .OrderByDescending(d => d.EndUtc)
                .FirstOrDefaultAsync(ct);
            // This applies when the last leg flown on this trip ended short of the minimum rest
            // before availableUtc and within the duty-hour window, so duty is still running. For
            // example, a leg that ended 2 hours before availableUtc meets the rest test whenever
            // MinRestHours is above 2.
            if (last is not null && (availableUtc - last.EndUtc).TotalHours < Ai.Duty.MinRestHours
                && last.EndUtc >= availableUtc.AddHours(-Ai.Duty.MaxDutyHours))
            {
                // Spans that ended before that flown leg began are dropped. Only the captain's
                // last flown leg is passed on as the continuing duty.
                spans.RemoveAll(d => d.EndUtc <= last.StartUtc);
                if (id == captain) latest = DutySpan.Of(last);
            }
            worn.Add(spans);
        }

        var costs = economy.CostsFor(type.JetCardName);
        // A missing cruise speed or cost record falls back to 0 rather than failing.
        var plan = CrewLegPlanner.PlanTrip(inputs, availableUtc, type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0,
            costs?.FuelBurnGalPerBlockHour ?? 0, FuelGrades.TankGallons(type, economy.Fuel),
            worn, economy.BlockTime, Ai, crew.ReportMinutesBeforeDeparture,
            latest);
        if (plan.Legs.Count == 0)
        {
            // the rotation can't be worked out. Replacing the crew legs with nothing would
            // leave every leg without a crew, so they stay as they were.
            logger.LogWarning("Crew trip {Route}: the rest can't be planned ({Problems}); its legs stay as they were",
                Itinerary.Route(trip), string.Join(" ", plan.Problems));
            return;
        }

        var freshness = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0;
        foreach (var planned in plan.Legs)
        {
            // Planned legs are matched back to their crew legs by trip leg id.
            var crew = crews.FirstOrDefault(c => c.TripLegId == planned.Leg.TripLegId);
            if (crew is null)
            {
                crew = new CrewLeg
                {
                    CompanyId = trip.CompanyId!.Value, TripId = trip.Id, TripLegId = planned.Leg.TripLegId,
                    AircraftId = jet.Id, CaptainId = captain, FirstOfficerId = trip.CopilotId,
                    ReliefPilotId = savedReliefIcao, ReliefPilot2Id = savedReliefIcao2,
                    Seed = CrewDraws.NewSeed(), FromIcao = planned.Leg.FromIcao,
                    ToIcao = planned.Leg.ToIcao, CruiseKtas = freshness,
                };
                db.CrewLegs.Add(crew);
            }
            crew.Sequence = planned.Leg.Sequence;
            crew.FromIcao = planned.Leg.FromIcao;
            crew.ToIcao = planned.Leg.ToIcao;
            // The distance is stored to one decimal, so 412.36 becomes 412.4.
            crew.DistanceNm = Math.Round(planned.Leg.DistanceNm, 1);
            crew.AlternateIcao = planned.Leg.AlternateIcao;
            crew.AlternateNm = planned.Leg.AlternateNm;
            crew.PlannedReportUtc = planned.Times.ReportUtc;
            crew.PlannedBlockOutUtc = planned.Times.BlockOutUtc;
            crew.PlannedTakeoffUtc = planned.Times.TakeoffUtc;
            crew.PlannedLandingUtc = planned.Times.LandingUtc;
            crew.PlannedBlockInUtc = planned.Times.BlockInUtc;
            crew.PlannedFuelGal = planned.FuelGal;
            crew.PlannedBurnGal = planned.BurnGal;
            // Each re-planned leg starts over as Off, with its next moment at the new report time.
            crew.Phase = CrewLegPhase.Waiting;
            crew.NextMomentUtc = planned.Times.ReportUtc;
        }
        // This single save commits the superseded legs, the new legs and the updated timings
        // together.
        await db.SaveChangesAsync(ct);
    }
}
