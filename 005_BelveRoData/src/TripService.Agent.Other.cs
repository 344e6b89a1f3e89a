/*
 * Another version's rider board and squawk report, moved out of TripService.Agent.cs and left out
 * of the build: RidersAsync, SetRidersAsync and FreeRidersAsync over crew Airborne* marks and a
 * PassengerPlanning this version has not (TripService.Riders.cs's RidersAsync and TripService.SetRiders.cs's
 * SetRidersAsync are this version's), and SquawkProblemsAsync over a squawk simulation
 * (TripService.SquawkProblems.cs's LegSquawkProblems is this version's).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Management;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService
{
    /// <summary>The charter's rider roster in turn order: who rides on which leg.</summary>
    public async Task<IReadOnlyList<LegRiders>> RidersAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        if (trip is null) return [];

        // Rider ids come from booked tickets, but a leg lists a rider only while that crew
        // member's AirborneLegId points at it, so a ticketed rider not placed on any leg shows on
        // none.
        var riding = await RidersOfAsync(db, trip, ct);
        var crew = await db.Crew.AsNoTracking().ToDictionaryAsync(m => m.Id, ct);
        // Legs are listed in departure order with names sorted within each; ids with no crew
        // record are skipped.
        return trip.Legs.OrderBy(l => l.BlockOutUtc).Select(leg => new LegRiders(leg,
            riding.Where(id => crew.TryGetValue(id, out var m) && m.AirborneLegId == leg.Id)
                  .Select(id => crew[id].Name).Order().ToList())).ToList();
    }

    /// <summary>Rider travel that didn't transport riders: one leg in total, left flying
    /// (stranded riders are brought in by hand), or a flight to a charter base from the next move.</summary>
    private async Task<List<CrewMember>> FreeRidersAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // A crew member counts when airborne on some leg and at least one listed case holds: left
        // the aircraft, no airborne trip, on a leg other than this trip's last, or headed to a
        // base field. The results are tracked, so leg changes made to them are saved by the
        // caller.
        var bases = await FleetService.BaseIcaosAsync(db, ct);
        return await db.Crew.Where(m => m.AirborneLegId != null
                 && (m.AirborneLefAircraft || m.AirborneTripId == null
                     || m.AirborneLegId != trip.Legs.Last().Id
                     || bases.Contains(m.AirborneTo!))).ToListAsync(ct);
    }

    /// <summary>
    /// Sets who rides on one leg of the player's charter, by legs alone (no payment: the tickets
    /// already record who paid, or who flies on the house). Booked riders only, standing at the
    /// leg's field, capped by the jet fitted for the trip; a read-back names names. Available to
    /// the owner's own flights and to the charter agent (crewing): the roster is the charter's
    /// either way. Returns the board after the change; empty means the change didn't take.
    /// </summary>
    public async Task<IReadOnlyList<string>> SetRidersAsync(Guid legId, IReadOnlyList<Guid> crewIds,
        CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        var leg = trip is null ? null : LegFor(trip, legId);
        // An unknown leg, no active trip, or a leg past Flown returns the empty board without
        // saving.
        if (trip is null || leg is null || leg.Status > LegStatus.Flown) return [];

        // When the trip has no aircraft, the fleet aircraft with the earliest purchase date stands
        // in; with no fleet at all, jet stays null.
        var jet = await AircraftForAsync(db, trip, ct) ?? await EffectiveFleet(db, ct)
            .OrderBy(a => a.PurchaseDate).FirstOrDefaultAsync(ct);
        var now = Now;

        // Free seats for travellers are always fitted ones (a cabin turned to cargo carries no
        // riders); with the cabin report off, the empty tail has them all, as before.
        var tail = jet is null ? null : await TailFor(db, jet, ct);
        var plans = new PassengerPlanning(appearanceOptions, _crewTime, _cabinRules, _charter).Plans.Value;
        int free;
        // With the cabin report on, free seats are the tail's passenger capacity, or 0 when there
        // is no tail.
        if (_cabinRules is { Enabled: true })
            free = tail?.PaxCapacity ?? 0;
        else
        {
            // No cabin report: an aboard minder sits in a seat, so those seats are taken.
            int? minders = jet is null ? null
                : await db.Crew.AsNoTracking().CountAsync(m => (m.Duty == CrewDuty.AircraftMinder
                    || m.Duty == CrewDuty.RoleplayPassenger) && m.AirborneLegId == leg.Id
                    && (m.AirborneTripId == null || m.AirborneTripId == trip.Id)
                    && (m.AirborneFlight == null || (m.AirborneFlight.Purpose != FlightPurpose.Company && m.AirborneFlight.Purpose != FlightPurpose.Company)), ct);
            // Minders on positioning flights are not counted. Example: capacity 8, 2 occupants and
            // 1 minder on this leg leave 5 free; no jet leaves 0.
            free = jet is null ? 0 : jet.PaxCapacity - jet.Occupants - (minders ?? 0);
        }

        // A plan that can't be flown on this aircraft leaves the board closed.
        var option = LiveLegOptions.NotStoppedOptions(trip, (await ScrubbedIds(db, trip.CompanyId)).ToHashSet(),
                jet?.Type, free, plans, now).FirstOrDefault(o => o.Leg.Id == leg.Id && o.Available);
        // Only an Available option for this very leg opens the board; its RiderRoom caps how many
        // requests are honoured.
        if (option is null) return [];

        // Tracked, so the acknowledgement and status changes below are saved.
        var booked = await db.TravelTickets.Where(t => t.TripLegId == leg.Id && t.CrewMemberId != null
            && t.Kind == TravelTicketKind.RiderOnTrip && t.Status == TicketStatus.Booked).ToListAsync(ct);
        // Served in order, up to the seats; whoever is asked for but isn't travelling right then
        // just doesn't board.
        var want = crewIds.Distinct().Take(option.RiderRoom).ToHashSet();
        // Untracked copies, used only to check where each requested crew member stands and whether
        // they can travel now.
        var wanted = (await db.Crew.Where(m => want.Contains(m.Id)).AsNoTracking().ToListAsync(ct))
            .ToDictionary(m => m.Id);
        var names = new List<string>();
        // Qualifying free riders are moved onto this leg and their names are added to the
        // read-back.
        foreach (var m in await FreeRidersAsync(db, trip, ct))
        {
            if (!wanted.TryGetValue(m.Id, out var mate)
                || mate.LocationIcao != leg.FromIcao || !mate.IsAcross(now)
                || crewIds.Take(option.RiderRoom).Contains(m.Id)) continue;
            m.AirborneLegId = leg.Id;
            names.Add(mate.Name);
        }
        // A booked ticket boards when RiderBoards returns a crew record for this departure field
        // and time; the ticket is marked acknowledged and its passenger name is reported.
        foreach (var g in booked.Where(t => want.Contains(t.CrewMemberId!.Value)))
        {
            if (RiderBoards(wanted.GetValueOrDefault(g.CrewMemberId!.Value), leg.FromIcao, now) is not { } ride)
                continue;
            ride.AirborneLegId = leg.Id;
            g.RideAcknowledged = true;
            names.Add(g.PassengerName);
        }
        // A rider earlier legs dropped off rejoins this one, where asked and where they stand.
        foreach (var g in booked.Where(t => t.RideAcknowledged
                                     && want.Contains(t.CrewMemberId!.Value)))
        {
            // Rejoining needs an acknowledged ticket and a requested member who is Available, not
            // airborne on any leg, at the departure field, and travelling now.
            if (wanted.GetValueOrDefault(g.CrewMemberId!.Value) is not { } mate
                || mate.Status != CrewStatus.Candidate
                || mate.AirborneLegId is not null || mate.LocationIcao != leg.FromIcao || !mate.IsAcross(now))
                continue;
            if (RiderBoards(mate, leg.FromIcao, now) is not { } ride) continue;
            ride.AirborneLegId = leg.Id;
            g.Status = TicketStatus.Booked;
            names.Add(g.PassengerName);
        }
        // Requested crew whose names made the read-back are passed to LeftBehind for this trip and
        // leg.
        foreach (var m in (await db.Crew.Where(m => crewIds.Contains(m.Id))
                               .AsNoTracking().ToListAsync(ct)).Where(m => names.Contains(m.Name)))
            LeftBehind(db, trip, leg, m);
        // One save commits the leg moves and ticket changes together.
        await db.SaveChangesAsync(ct);
        return names;
    }

    /// <summary>Squawks that matter in a report for this leg: the grounding drop with a No-Go,
    /// and one that most limits the jet below the technical floor otherwise.</summary>
    private async Task<IReadOnlyList<SquawkProblem>> SquawkProblemsAsync(Trip trip, TripLeg leg, Aircraft jet,
        IReadOnlyList<Squawk> squawks, OfpSummary ofp, CancellationToken ct)
    {
        // If the random source, dispatch options, squawk options or the graph's MinWait is
        // missing, no problems are reported.
        if (rng is null || dispatchOptions is not { Enabled: true }
            || squawkOptions is not { Enabled: true, Graph.MinWait: not null }) return [];
        // The span looks back from now by SimulateOptions.MaxDuration, the same window passed on
        // below.
        var span = TripSpan.Of(trip, await CompletedIdsAsync(ct), Now - SimulateOptions.MaxDuration);
        return SquawkProblems.Of(leg, jet.Type, span, EndemicFor(jet.Type, ct), squawkOptions.MeanHoursOf(jet.Type),
            rng, squawkOptions.Services, SimulateOptions.MaxDuration, squawks, dispatchOptions, route, ofp.Totals);
    }
}
