/*
 * Builds the views an operator-profile page shows, all read through the `world` context and mostly
 * finished in memory. Open trips are filtered to the ones `TripOffers` admits for the operator,
 * then pass through one shared assignment so each picker row can name an aircraft. Each operator
 * aircraft is matched against its booked trip and its located position, and marked parked, idle or
 * flying. Standings from two relation sources decide which operators in current or visited regions
 * are listed. Fleet locations are grouped into bases and the fleet size is ranked against every
 * other operator.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Trips;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>What the operator-profile page needs, gathered. A profile is ABOUT an operator; the player profile is
/// about you.</summary>
public sealed partial class OperatorService : IOperatorService
{
    /// <summary>The current, non-expired match for an operator search.</summary>
    private sealed partial record Kept;

    public async Task<ActionResult<IReadOnlyList<PickerTrip>>> PickerTripsAsync(Guid operatorId, Guid? sandboxCompanyId, CancellationToken ct)
    {
        var trips = await Trips(sandboxCompanyId)
            .Where(x => x.Trip.Status == TripStatus.Open).ToListAsync(ct);
        // Eligibility is checked only after the open trips are loaded, because `EligibleFor` runs
        // as ordinary C# over each trip.
        var all = trips.Select(x => x.Trip).Where(t => TripOffers.EligibleFor(t, operatorId)).ToList();
        // When a trip's id equals the given id, the list shrinks to that trip alone, and its row
        // is later labelled "Selected route".
        var one = all.FirstOrDefault(t => t.Id == operatorId);
        if (one is not null) all = [one];
        else if (TripDeskController.Execution(operatorId) is { } e) { one = e.Trip; all = [e.Trip]; }
        if (all.Count == 0) return ActionResult<IReadOnlyList<PickerTrip>>.Fail("No authorized execution route is open to that operator.");
        var offers = all.Select(t => (t, offer: TripOffers.For(t, operatorId, all))).ToList();
        // All lots are assigned together so that trips compete for the same aircraft routes. The
        // offer ids that won an assignment make up `free`, and trips left with no assignment
        // contribute nothing.
        var free = new HashSet<Guid>(TripOffers.Assign(offers.Select(o => new OfferLot(o.t.Id,
            o.offer.Eligible.Select(i => new OfferRoute(i.Offer.Id, i.Route.FromAircraftId, i.Route.FromAir, i.Route.ReturnAir)).ToList())).ToList()).Values.Where(o => o is not null).Cast<Guid>());
        var picker = new PickerTrip[offers.Count];
        for (var i = 0; i < offers.Count; i++)
        {
            var (t, offer) = offers[i];
            // An offer that won the assignment is preferred, then the first eligible offer. With
            // neither, the row reads "Uses qualified aircraft".
            var aircraft = offer.Eligible.FirstOrDefault(o => free.Contains(o.Offer.Id))?.Offer.Aircraft
                ?? offer.Eligible.FirstOrDefault()?.Offer.Aircraft;
            picker[i] = new PickerTrip(t.CompanyId!.Value, t.Id,
                $"{t.OriginIcao} \u2192 {t.DestinationIcao} \u00B7 ${t.Price:N0}",
                t.Id == one?.Id ? "Selected route" : $"{t.OriginIcao} \u2192 {t.DestinationIcao}",
                "Uses " + (aircraft?.Registration ?? aircraft?.Type.Name ?? "qualified aircraft"));
        }
        return ActionResult<IReadOnlyList<PickerTrip>>.Ok(picker);
    }

    /// <summary>An operator's work, for the sim's cockpit bridge \u2014 from the box alone. A rented aircraft carries no
    /// trip of its own; its work is the run that hangs off it, which is also what its own revenue watches.</summary>
    public async Task<IReadOnlyList<Work>> WorkAsync(World world, Guid operatorId, CancellationToken ct)
    {
        var trips = await Trips(operatorId).ToListAsync(ct);
        var op = trips.FirstOrDefault(x => ((Trip)x.Trip).CompanyId == operatorId);
        // A trip owned by the operator itself narrows the list to that trip's aircraft, and the
        // fleet query is skipped.
        var aircraft = op is not null ? [op.Aircraft]
            : await world.OperatorAircraft.AsNoTracking().Where(a => a.OperatorId == operatorId).ToListAsync(ct);
        // Trips are keyed by their booked aircraft, so an aircraft that no trip has booked gets no
        // run and shows "Between runs".
        var byAircraft = trips.GroupBy(x => ((Trip)x.Trip).BookedAircraftId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Trip).ToList());
        var from = await Fbo.FromMapAsync(world.Fbos, ct);
        var pos = Locate.Of(world, aircraft, o => o, from);
        var now = world.Clock.Now;
        return [.. aircraft.Select(a =>
        {
            var run = byAircraft.GetValueOrDefault(a.Id);
            // The checks run in order, so an aircraft with no run is reported as parked even when
            // `Idle.On` would hold for it.
            if (run is null) return new WorkParked(a.Id, a.Type.Name, "Between runs");
            if (Idle.On(a)) return new WorkIdle(a.Id, a.Type.Name, "Repair shop");
            var live = LiveFlights.Airborne(run, now);
            if (live is not null)
                return new WorkFlying(a.Id, a.Type.Name, live.Leg.FromIcao, live.Leg.ToIcao, live.Connection, now);
            var legs = Itinerary.Of(run);
            var stare = pos.GetValueOrDefault(a.Id) ?? (legs.Count > 0 ? legs[0].FromIcao : null);
            // Example: an aircraft located at KTEB whose first leg leaves KJFK later is "Booked
            // out of KJFK". If it is already at KJFK, or the departure has passed, it falls back
            // to its position or to "Between runs".
            var headed = legs.Count > 0
                && LiveFlights.Times(run, legs[0], 0).Dep > now
                && !string.Equals(stare, legs[0].FromIcao, StringComparison.OrdinalIgnoreCase);
            var why = headed ? $"Booked out of {legs[0].FromIcao}"
                : pos.TryGetValue(a.Id, out var p) && !string.IsNullOrWhiteSpace(p) ? $"At {p}" : "Between runs";
            return (WorkState)new WorkParked(a.Id, a.Type.Name, why);
        })];
    }

    /// <summary>Who is on the path you have walked, with which standing, and what each has written. The relationship is
    /// one set of facts read here as two questions. Named after you, per operator.</summary>
    public async Task<ActionResult<IReadOnlyList<OperatorSummary>>> RelationAsync(SimState save, CancellationToken ct)
    {
        var mine = await Authority.DescribedRelationsAsync(world, world.CompanyId, ct);
        // Relation rows can hold the company on either side, so each row is keyed by the other
        // party.
        var own = await world.RelationViews.AsNoTracking().Where(r => r.A == world.CompanyId || r.B == world.CompanyId)
            .ToDictionaryAsync(r => r.A == world.CompanyId ? r.B : r.A, r => r.Standing, ct);
        var ours = mine.ToDictionary(e => e.Key, e => e.Value.Standing);
        // An operator is listed only if either relation source knows it and it is in the current
        // region or a visited one.
        var ops = await world.Operators.AsNoTracking()
            .Where(o => (ours.ContainsKey(o.Id) || own.ContainsKey(o.Id))
                && (o.RegionId == save.Memory.RegionId || save.Memory.VisitedRegions.Contains(o.RegionId)))
            .ToListAsync(ct);
        var regions = await world.Regions.AsNoTracking()
            .ToDictionaryAsync(r => r.Id, r => r.Name, ct);
        // Standing is taken only from the relation views, so an operator known only through `mine`
        // gets a null standing.
        var write = (Operator o) => Summary(o) with { Standing = own.TryGetValue(o.Id, out var s) ? s.ToString() : null };
        // Standings are ordered by their string form, highest first, and ties are broken by name.
        return ActionResult<IReadOnlyList<OperatorSummary>>.Ok(ops
            .Select(write).OrderByDescending(s => s.Standing).ThenBy(s => s.Name).ToList());
    }

    public async Task<ActionResult<OperatorBase?>> OperatorHomeAsync(Guid operatorId, CancellationToken ct)
    {
        var op = await world.Operators.AsNoTracking().FirstOrDefaultAsync(o => o.Id == operatorId, ct);
        if (op is null) return ActionResult<OperatorBase?>.Fail("Unknown operator.");
        var others = await world.Operators.AsNoTracking().Where(o => o.Id != operatorId).Select(o => o.Fleet.Count).ToListAsync(ct);
        var total = others.Count;
        // Operators whose fleet is the same size count as at least as large, so ties lower the
        // rank.
        var richer = others.Count(f => f >= op.Fleet.Count);
        // Aircraft with no location are left out. The home base sorts first, then larger bases,
        // then by ICAO.
        var home = op.Fleet.Where(a => a.LocationIcao.Length > 0).GroupBy(a => a.LocationIcao).Select(g => new OperatorBase(g.Key, g.Count(),
            string.Equals(g.Key, op.HomeIcao, StringComparison.OrdinalIgnoreCase), false)).OrderByDescending(b => b.IsHome).ThenByDescending(b => b.Aircraft).ThenBy(b => b.Icao).ToList();
        // With no located aircraft, the home airport still appears as the only base, with zero
        // aircraft.
        if (home.Count == 0) home = [new(op.HomeIcao, 0, true, false)];
        // Example: with 9 other operators, 2 of them with fleets at least as large,
        // (2+1)/(9+1)*100 gives 30. With no other operators the value is 100, and the result is
        // clamped to 1–100.
        return ActionResult<OperatorBase?>.Ok(new(home, Math.Clamp((int)Math.Ceiling(total == 0 ? 100d : (richer + 1d) / (total + 1) * 100), 1, 100)));
    }
}
