/*
 * Builds the readiness list for the next leg of the active trip by reading the trip, its aircraft,
 * the company, crew and squawks from one short-lived context and adding one ReadinessCheck per
 * concern. Freelance trips get a single operator note instead of the position, stand, maintenance,
 * crew, fuel and bag checks. Range, diversion and schedule checks apply to every trip. Each check
 * carries a label, text and two flags, and the list is returned with the leg id, registration,
 * type and current location.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Trips;
using Trip = BelveRo.Core.Domain.Trip;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// What stands between the aircraft and the next leg of the active trip:
    /// where it is, its stand, open squawks, first officer and relief crew,
    /// fuel, bags, range, a diversion and the client's schedule. Null when
    /// there is no active trip, no next leg or no aircraft for it.
    /// </summary>
    public async Task<AircraftReadiness?> ReadinessAsync(double? rampFuelLb = null, CancellationToken ct = default)
    {
        // Each call opens and disposes its own context, and every query uses AsNoTracking because
        // nothing here is saved.
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
        // Returns null before any aircraft lookup when there is no active trip or
        // TripRules.NextLeg yields no leg.
        if (trip is null || TripRules.NextLeg(trip) is not { } leg) return null;

        var jet = await AircraftForAsync(db, trip, ct);
        // Also null when there is no aircraft or its type is unset, since the crew, fuel and range
        // checks below all need the type.
        if (jet?.Type is not { } type) return null;

        // Now is read once so every check in this call compares against the same instant.
        var now = Now;
        var checks = new List<ReadinessCheck>();
        if (trip.IsFreelance)
        {
            checks.Add(new ReadinessCheck("Operator",
                $"{trip.OperatorName} fuels, crews and maintains {jet.Registration}: it waits for you at {leg.FromIcao}.",
                true, false));
        }
        else
        {
            checks.Add(WhereCheck(jet, leg, now));
            // A stand is considered only when the aircraft is at the leg's departure airport, the
            // stand is at that airport and the leg has not left. A stand saved for another airport
            // adds nothing.
            if (jet.LocationIcao == leg.FromIcao)
            {
                var stand = ChosenStand.FromJson(jet.StandJson);
                if (stand is not null && stand.IsAt(leg.FromIcao) && !LegProgress.HasLeft(leg))
                    checks.Add(new ReadinessCheck("Stand",
                        $"Load your sim flight at {leg.FromIcao}, {stand.Label} ({stand.Kind.ToLowerInvariant()}), the stand picked for it.",
                        true, false));
            }

            // Without a maintenance store, no maintenance or deferred-squawk checks are added at
            // all.
            if (_maintenance is not null)
            {
                // Open squawks are those with no FixedUtc. The same list feeds both the
                // maintenance checks and the deferred problems, and each problem sets the second
                // flag from its own Blocks value.
                var open = await db.Squawks.AsNoTracking()
                    .Where(s => s.AircraftId == jet.Id && s.FixedUtc == null)
                    .ToListAsync(ct);
                checks.AddRange(MaintenanceChecks(jet, open, now, _maintenance));
                checks.AddRange((await LegSquawkProblems(trip, leg, jet, open, null, ct))
                    .Select(p => new ReadinessCheck("Deferred", p.Text, false, p.Blocks)));
            }

            // SingleAsync throws unless exactly one company row exists. A sandbox company skips
            // every first officer and relief check.
            var company = await db.Companies.AsNoTracking().SingleAsync(ct);
            Guid? firstOfficerId = null;
            // On a planned leg the trip's copilot is only checked for being at the departure
            // airport, and only until the leg has left. A reason from FirstOfficerNotAboard gives
            // a failing check.
            if (!company.IsSandbox && CrewRules.NeedsFirstOfficer(type) && leg.Status == LegStatus.Pending)
            {
                if (!LegProgress.HasLeft(leg))
                {
                    var aboard = trip.CopilotId is Guid id
                        ? await db.Crew.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct)
                        : null;
                    var notAboard = CrewRules.FirstOfficerNotAboard(aboard, leg.FromIcao, now, _crewTime!);
                    checks.Add(notAboard != null
                        ? new ReadinessCheck("First officer", notAboard, false, true)
                        : new ReadinessCheck("First officer", aboard!.Name + ", at " + leg.FromIcao + ".", true, false));
                }
            }
            else if (!company.IsSandbox && CrewRules.NeedsFirstOfficer(type))
            {
                // On other leg statuses, crew already riding and relief crew on this trip are
                // counted as busy so they are not picked again.
                var riding = await RidingAsync(db, trip, ct);
                var busy = new HashSet<Guid>(riding);
                busy.UnionWith(await ReliefIdsAsync(db, trip.Id, ct));

                var assigned = trip.CopilotId is Guid cid
                    ? await db.Crew.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid && c.Status == CrewStatus.Hired, ct)
                    : null;
                // The assigned copilot is kept if active, available and not busy. Otherwise
                // FirstOfficerForAsync picks one and is told whether relief is needed, which is
                // when the first item from ReliefNeededAsync is above zero.
                var firstOfficer = assigned is not null && CrewRules.Available(assigned, _crewTime!, now) && !busy.Contains(assigned.Id)
                    ? assigned
                    : await FirstOfficerForAsync(db, type, ct, leg.FromIcao, busy,
                        (await ReliefNeededAsync(db, trip, leg, type, ct)).Item1 > 0);

                checks.Add(firstOfficer is null
                    ? new ReadinessCheck("First officer",
                        await NoFirstOfficerAsync(db, type, jet.Registration, riding, leg.FromIcao, ct), false, true)
                    : await FirstOfficerCheckAsync(firstOfficer, leg.FromIcao, now, ct));
                // Passed on to ReliefChecksAsync. It stays null on a planned leg.
                firstOfficerId = firstOfficer?.Id;
            }

            if (!company.IsSandbox && CrewRules.NeedsFirstOfficer(type))
                checks.AddRange(await ReliefChecksAsync(db, trip, leg, type, now, ct, firstOfficerId));

            // The caller's ramp fuel wins. Otherwise a planned leg uses its OFP ramp fuel, and any
            // other status has none.
            double? plannedRamp = rampFuelLb ?? (leg.Status == LegStatus.Pending ? leg.OfpPlannedRampFuelLb : null);
            // An open fuel order counts only if it is for the departure airport. For example, a
            // 200 gal order placed at another airport adds 0.
            checks.Add(Readiness.Fuel(
                jet.FuelOnBoardGal,
                jet.FuelOrderAirportIcao == leg.FromIcao ? jet.FuelOrderGal : 0d,
                plannedRamp,
                FuelGrades.For(type, _money.Fuel),
                FuelGrades.TankGallons(type, _money.Fuel),
                _money.Fuel,
                rampFuelLb is null && leg.Status == LegStatus.Pending));

            if (!LegProgress.HasLeft(leg) && await BagsCheckAsync(db, trip, leg, type, rampFuelLb, ct) is { } bags)
                checks.Add(bags);
        }

        // Range is checked only for pending legs, and a reason from BeyondReachAsync always gives
        // a failing check.
        if (leg.Status == LegStatus.Pending && await BeyondReachAsync(leg, type, ct) is { } reach)
            checks.Add(new ReadinessCheck("Range", reach, false, true));

        // While a diversion is open, the schedule is not checked. The schedule check is added only
        // when now is before ReadyFromUtc.
        if (trip.DivertedAtIcao != null)
        {
            checks.Add(new ReadinessCheck("Diversion",
                "You landed at " + trip.DivertedAtIcao + ": decide what happens next first.", false, true));
        }
        else if (TripRules.ReadyFromUtc(trip, leg) is DateTime readyFrom && now < readyFrom)
        {
            checks.Add(new ReadinessCheck("Schedule",
                $"The client is at {leg.FromIcao} until {readyFrom:ddd dd MMM HH:mm}Z: the leg can't leave before then.",
                false, false));
        }

        return new AircraftReadiness(leg.Id, jet.Registration, type.JetCardName, jet.LocationIcao,
            trip.IsFreelance, checks, type.Class);
    }
}
