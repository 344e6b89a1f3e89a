/*
 * Assembles the planner board in one pass. It loads bookings, the held trip, fleet, hired crew,
 * live crew trips, the operator's location, agreed ids and positioning plans, then turns queued
 * bookings and the held trip into lane legs. Each aircraft's legs are fed with maintenance and
 * rental holds to ChainAsync, and the resulting chain is both drawn as blocks and returned keyed
 * by aircraft id. Pilot lanes copy trip blocks out of the aircraft lanes, so the aircraft loop
 * must run first.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class PlannerService : IPlannerService
{
    /// <summary>
    /// A non-null without drops that booking id from the bookings and clears the held trip if it
    /// matches, so the board is computed as if that trip were gone.
    /// </summary>
    internal async Task<(PlannerView, IReadOnlyDictionary<Guid, LaneChain>)> LanesCoreAsync(Guid? without = null, CancellationToken ct = default)
    {
        // Read once so every comparison and chain in this pass uses the same instant.
        var now = Now;

        var (bookings, held) = await _trips.PlannerAsync(ct);
        if (without is { } skip)
        {
            bookings = bookings.Where(b => b.Trip.Id != skip).ToList();
            if (held?.Id == skip) held = null;
        }

        var fleet = await _fleet.FleetAsync(ct);
        var crew  = await _crew.HiredAsync(ct);
        // Crew trips whose duty has already ended are dropped and never reach any lane.
        var trips = (await _crewFlights.TripsAsync(ct)).Where(x => x.Legs.Any(l => (l.BlockInUtc ?? l.PlannedBlockInUtc) > now)).ToList();
        string? here;
        // Reads the pilot location of the first company row; with no row, here stays null, the
        // operator lane shows no location and its chain starts from null.
        await using (var db = await _saves.CreateDbContextAsync(ct))
            here = await db.Companies.AsNoTracking().Select(c => c.PilotLocationIcao).FirstOrDefaultAsync(ct);
        // The held trip's id joins the booking ids only when a trip is held.
        var agreed = await ProposedPointsAsync(
            bookings.Select(b => b.Trip.Id).Concat(held is { } h ? [h.Id] : Array.Empty<Guid>()).ToList(), ct);
        var positioning = await PositioningPlansAsync(ct);
        var legs = new List<(Guid? AircraftId, LaneLeg Leg, string What, string? Clash, LegTimesRow Rec)>();
        // Only queued bookings become legs.
        foreach (var b in bookings.Where(Queued))
        {
            var what = Surname(b.Trip.ClientName) + b.Kind switch
            {
                BookingKind.Return => "'s return",
                BookingKind.Contract => " · contract",
                BookingKind.Tender => " · tender",
                _ => " · booked"
            };
            foreach (var (l, rec) in LanePlan.LegsOf(b.Trip, now, _economy.Penalties, _charters.Itineraries.MaxWaitHours))
                legs.Add((b.AircraftId, l, what, b.Clash, rec));
        }
        if (held is not null)
        {
            // The held trip takes the first non-null aircraft id among its legs; with none, its
            // legs match no aircraft lane and can appear only in the operator lane.
            var aircraftId = held.Legs.Select(x => (Guid?)x.AircraftId).FirstOrDefault(x => x is not null);
            var what = held.IsFerry ? "positioning · in hand" : Surname(held.ClientName) + " · trip in hand";
            foreach (var (l, rec) in LanePlan.LegsOf(held, now, _economy.Penalties, _charters.Itineraries.MaxWaitHours))
                legs.Add((aircraftId, l, what, null, rec));
        }
        var crewLegs = trips.SelectMany(t => t.Legs.Select(leg => (Crew: t, Leg: CrewLeg(t, leg)))).ToList();
        var lanes = new List<PlanLane>();
        var chains = new Dictionary<Guid, LaneChain>();

        var queued = bookings.Where(Queued)
            .ToDictionary(b => b.Trip.Id, b => b.Trip);
        foreach (var f in fleet)
        {
            var a = f.Aircraft;

            var holds = new List<LaneSpan>();
            var grey  = new List<PlanBlock>();
            // A maintenance hold runs from now until the return time, at the aircraft's current
            // airport.
            if (a.InMaintenanceUntilUtc is { } until && until > now)
            {
                holds.Add(new("the shop", now, until, a.LocationIcao));
                grey.Add(new("shop", now, until, "In the shop", "back " + Day(until)));
            }
            if (a.RentedOutUntilUtc is { } rentFrom && rentFrom > now)
            {
                // When the rental start is unknown the hold starts now.
                holds.Add(new("a rental", a.RentedOutSinceUtc ?? now, rentFrom, a.LocationIcao));
                grey.Add(new("rented", a.RentedOutSinceUtc ?? now, rentFrom, "Rented out",
                    $"{a.RentedOutTo}, until {Day(rentFrom)}"));
            }

            var legsHere = legs.Where(x => x.AircraftId == a.Id).ToList();
            var ferries = positioning.Where(p => p.AircraftId == a.Id).Select(PositioningLeg).ToList();
            grey.AddRange(positioning.Where(p => p.AircraftId == a.Id)
                .Select(PositioningBlock));
            var flown = crewLegs.Where(x => x.Crew.AircraftId == a.Id).ToList();
            // The chain starts at the aircraft's current airport at now and takes booked legs,
            // then crew-flown legs, then positioning legs, against the shop and rental holds.
            var chain = await ChainAsync(a.LocationIcao, now,
                legsHere.Select(x => x.Leg).Concat(flown.Select(x => x.Leg)).Concat(ferries), holds,
                (code, name) => AirportLookup(a, code, name));
            chains[a.Id] = chain;

            grey.AddRange(Blocks(chain, legsHere, flown, agreed));
            grey.AddRange(chain.Hops.Select(HopBlock));
            // With no leg in progress this is the default tuple, whose Crew is null.
            var flying = flown.FirstOrDefault(x => x.Leg.StartUtc <= now && x.Leg.EndUtc > now);
            // The status line checks rental first, then shop, then on the ground, then in the air
            // with or without a known captain.
            lanes.Add(new("aircraft", a.Id, a.Registration, a.Type?.DisplayName ?? a.Type?.JetCardName ?? "",
                a.RentedOutUntilUtc > now ? $"rented to {a.RentedOutTo}"
                : a.InMaintenanceUntilUtc > now ? $"in the shop at {a.LocationIcao}"
                : a.InFlightSinceUtc is null ? $"at {a.LocationIcao}"
                : flying.Crew is not null ? "in the air, Capt. " + Surname(flying.Crew.CaptainName) : "in the air",
                flying.Crew is not null ? "Info" : "Accent", grey.OrderBy(x => x.FromUtc).ToList()));
        }

        var unassigned = positioning.Where(p => p.AircraftId == Guid.Empty).ToList();
        // The operator lane takes only legs leaving the operator's own airport plus positioning
        // with no aircraft, with no holds and no operator id for airport lookups.
        var yours = await ChainAsync(here, now,
            legs.Where(x => x.Leg.FromIcao == here).Select(x => x.Leg).Concat(unassigned.Select(PositioningLeg)),
            Array.Empty<LaneSpan>(),
            (code, name) => AirportLookup(null, code, name));
        var blocks = Blocks(yours, legs, [], agreed).ToList();
        blocks.AddRange(unassigned.Select(PositioningBlock));
        blocks.AddRange(yours.Hops.Select(HopBlock));
        lanes.Add(new("pilot", null, "You", "Every booking", here is null ? "" : "at " + here,
                      "Accent", blocks.OrderBy(x => x.FromUtc).ToList()));

        foreach (var c in crew)
        {
            var ownLegs = crewLegs.Where(x => x.Crew.CaptainId == c.Pilot.Id || x.Crew.FirstOfficerId == c.Pilot.Id).ToList();
            var own = ownLegs
                .Select(x => new PlanBlock("trip", x.Leg.StartUtc, x.Leg.EndUtc, x.Crew.ClientName))
                .ToList();
            // A queued trip belongs to this pilot when it names the pilot as captain.
            var mineQueued = queued.Values.Where(t => t.CaptainId == c.Pilot.Id)
                .Select(t => t.Id).ToHashSet();
            // The aircraft lanes' booked-leg blocks of those trips join the pilot's lane.
            if (mineQueued.Count > 0)
                own.AddRange(lanes.Where(l => l.Kind == "aircraft").SelectMany(l => l.Blocks).Where(b =>
                    b.Kind == "mine" && b.TripId is { } key && mineQueued.Contains(key)));
            // Rest opens at the latest end of any block already started, or now; blocks started
            // before now that end at 09:00 and 11:00 give 11:00.
            var opens = own.Where(bk => bk.FromUtc <= now)
                .Select(bk => bk.ToUtc).DefaultIfEmpty(now).Max();
            if (c.Duty?.RestedFromUtc is { } rested && rested > opens)
                own.Add(new("rest", opens, rested, "Rest", "until " + Day(rested)));
            if (c.Duty?.ArrivesUtc is { } reports && reports > now)
                own.Add(new("airline", now, reports, "by airline to " + c.Pilot.LocationIcao, "lands " + Day(reports)));
            var role = c.Role == CrewRole.FirstOfficer ? "First officer" : "Captain";
            // Crew here is the crew trip whose leg is in progress, or null.
            var app = ownLegs.FirstOrDefault(
                x => x.Leg.StartUtc <= now && x.Leg.EndUtc > now).Crew;
            var moving = app is not null ? "flying " + app.Registration
                : c.Duty is { ArrivesUtc: { } landing } && landing > now ? "travelling to " + c.Pilot.LocationIcao
                : "at " + c.Pilot.LocationIcao;
            // The subtitle lists at most three of the types the pilot can fly after the role.
            lanes.Add(new("pilot", c.Pilot.Id, c.Pilot.Name, c.CanFly.Count > 0 ? $"{role} · " + string.Join(", ", c.CanFly.Take(3)) : role, moving,
                "Info", own.OrderBy(x => x.FromUtc).ToList()));
        }

        return (new PlannerView(lanes, now), chains);
    }

    /// <summary>A standing booking not yet under way: one the board lays out as legs.</summary>
    private static bool Queued(PlannerBooking b) => b.Trip.Status == TripStatus.Booked && b.Trip.FirstBlockOutUtc == null;

    /// <summary>A crew trip's leg on the board, at its actual times where it has them.</summary>
    private static LaneLeg CrewLeg(CrewTripView trip, CrewLegView leg) => new(trip.TripId, leg.Sequence,
        leg.FromIcao, leg.ToIcao, leg.BlockOutUtc ?? leg.PlannedBlockOutUtc, leg.BlockInUtc ?? leg.PlannedBlockInUtc,
        "crew", leg.PlannedBlockOutUtc, leg.PlannedBlockInUtc, leg.BlockInUtc is not null);

    /// <summary>A planned positioning move as a lane leg, from its planned time for its block hours.</summary>
    private static LaneLeg PositioningLeg(PositioningPlan p) => new(null, 0, p.FromIcao, p.ToIcao,
        p.PlannedUtc, p.PlannedUtc.AddHours(p.BlockHours), "positioning", p.PlannedUtc, p.PlannedUtc);

    /// <summary>A planned positioning move drawn on its lane.</summary>
    private static PlanBlock PositioningBlock(PositioningPlan p) => new("rest", p.PlannedUtc,
        p.PlannedUtc.AddHours(p.BlockHours), $"Positioning {p.FromIcao} → {p.ToIcao}");

    /// <summary>A positioning hop the chain needs, drawn on its lane.</summary>
    private static PlanBlock HopBlock(LaneHop h) => new("positioning", h.FromUtc, h.ToUtc,
        $"Positioning {h.FromIcao} → {h.ToIcao}", h.Late ? "late" : "");

    /// <summary>
    /// A positioning hop's distance and block hours on the aircraft (by its cruise speed, one hour
    /// without one, as a drafted plan), or null when the board knows no distance.
    /// </summary>
    private async Task<(double distanceNm, double hours)?> AirportLookup(Aircraft? jet, string fromIcao, string toIcao)
    {
        if (await _board.DistanceNmAsync(fromIcao, toIcao) is not { } nm) return null;
        var ktas = jet?.Type?.MaxCruiseKtas ?? jet?.Type?.JetCardCruiseKtas ?? 0;
        return (nm, ktas > 0 ? CharterPricing.EstimateBlockHours(nm, ktas, _economy.BlockTime) : 1.0);
    }
}
