/*
 * Assembles the planner board in one pass. It loads bookings, the held trip, fleet, hired crew,
 * live crew trips, the operator's location, agreed ids and positioning plans, then turns queued
 * bookings and the held trip into lane legs. Each aircraft's legs are fed with maintenance and
 * rental holds to ChainAsync, and the resulting chain is both drawn as blocks and returned keyed
 * by aircraft id. Pilot lanes copy trip blocks out of the aircraft lanes, so the aircraft loop
 * must run first.
 */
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
        // Read once so every comparison, cache key and chain in this pass uses the same instant.
        var now = Now;

        var (bookings, held) = await _trips.PlannerBookingsAsync(ct);
        if (without is { } skip)
        {
            bookings = bookings.Where(b => b.Id != skip).ToList();
            if (held?.Id == skip) held = null;
        }

        var fleet = await _fleet.FleetAsync(ct);
        var crew  = await _crew.HiredAsync(ct);
        // Crew trips whose duty has already ended are dropped and never reach any lane.
        var trips = (await _crewFlights.TripsAsync(ct)).Where(x => x.Duty.EndsUtc > now).ToList();
        string? here;
        // Reads the pilot location of the first company row; with no row, here stays null, the
        // operator lane shows no location and its chain starts from null.
        await using (var db = await _saves.CreateDbContextAsync(ct))
            here = await db.Companies.AsNoTracking().Select(c => c.PilotLocationIcao).FirstOrDefaultAsync(ct);
        // The held trip's id joins the booking ids only when a trip is held.
        var agreed = await AgreedAsync(
            bookings.Select(b => b.Id).Concat(held is { } h ? [h.Id] : Array.Empty<Guid>()).ToList(), ct);
        var positioning = await PositioningPlansAsync(ct);
        var legs = new List<(Guid? AircraftId, LaneLeg Leg, string What, string? Clash, LegTimesRow Rec)>();
        // Only queued bookings become legs, while timings below covers every booking's trip.
        foreach (var b in bookings.Where(b => b.Queued))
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
        // Maps each non-ferry trip id to today's cached lane result, or null when nothing is
        // cached; ToDictionary throws if the held trip repeats a booking's trip id.
        var timings = bookings.Select(b => b.Trip).Where(t => !t.IsFerry)
            .Concat(held is { IsFerry: false } ? [held] : [])
            .ToDictionary(t => t.Id,
                          t => LaneCache.TryGet(new LaneKey(t.Id, now.Date), out var cached, out _) ? cached : null);
        var crewLegs = trips.SelectMany(t => t.Legs.Select(leg => (Crew: t, Leg: leg))).ToList();
        var lanes = new List<PlanLane>();
        var chains = new Dictionary<Guid, LaneChain>();

        var queued = bookings.Where(b => b.Queued)
            .ToDictionary(b => b.Id, b => b.Trip);
        var crewNames = crew.ToDictionary(c => c.Pilot.Id, c => c.Pilot.Name);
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
            var ferries = positioning.Where(p => p.AircraftId == a.Id).Select(p => p.Leg).ToList();
            grey.AddRange(positioning.Where(p => p.AircraftId == a.Id)
                .Select(p => new PlanBlock("rest", p.Span.Start, p.Span.End, p.Title)));
            var flown = crewLegs.Where(x => x.Crew.AircraftId == a.Id).ToList();
            // The chain starts at the aircraft's current airport at now and takes booked legs,
            // then crew-flown legs, then positioning legs, against the shop and rental holds.
            var chain = await ChainAsync(a.LocationIcao, now,
                legsHere.Select(x => x.Leg).Concat(flown.Select(x => x.Leg)).Concat(ferries), holds,
                (code, name) => AirportLookup(a.OperatorId, code, name), now, Timed);
            chains[a.Id] = chain;

            grey.AddRange(Blocks(chain, legsHere, flown, agreed).Select(Named));
            grey.AddRange(chain.Hops.Select(h => new PlanBlock("trip", h.Span.Start, h.Span.End, h.Title)));
            // With no leg in progress this is the default tuple, whose Crew is null.
            var flying = flown.FirstOrDefault(x => x.Leg.Span.Start <= now && x.Leg.Span.End > now);
            // The status line checks rental first, then shop, then on the ground, then in the air
            // with or without a known captain.
            lanes.Add(new("aircraft", a.Id, a.Registration, a.Type?.DisplayName ?? a.Type?.JetCardName ?? "",
                a.RentedOutUntilUtc > now ? $"rented to {a.RentedOutTo}"
                : a.InMaintenanceUntilUtc > now ? $"in the shop at {a.LocationIcao}"
                : a.InFlightSinceUtc is null ? $"at {a.LocationIcao}"
                : flying.Crew is not null ? "in the air, Capt. " + Surname(flying.Crew.CaptainName) : "in the air",
                flying.Crew is not null ? "Info" : "Accent", grey.OrderBy(x => x.Start).ToList()));
        }

        var unassigned = positioning.Where(p => p.AircraftId is null).ToList();
        // The operator lane takes only legs leaving the operator's own airport plus positioning
        // with no aircraft, with no holds and no operator id for airport lookups.
        var yours = await ChainAsync(here, now,
            legs.Where(x => x.Leg.FromIcao == here).Select(x => x.Leg).Concat(unassigned.Select(p => p.Leg)),
            Array.Empty<LaneSpan>(),
            (code, name) => AirportLookup(operatorId: null, code, name), now, Timed);
        var blocks = Blocks(yours, legs, [], agreed).ToList();
        blocks.AddRange(unassigned.Select(p => new PlanBlock("rest", p.Span.Start, p.Span.End, p.Title)));
        blocks.AddRange(yours.Hops.Select(h => new PlanBlock("trip", h.Span.Start, h.Span.End, h.Title)));
        lanes.Add(new("pilot", null, "You", "Every booking", here is null ? "" : "at " + here,
                      "Accent", blocks.OrderBy(x => x.Start).ToList()));

        foreach (var c in crew)
        {
            var ownLegs = crewLegs.Where(x => x.Crew.Pilot.Id == c.Pilot.Id).ToList();
            var own = ownLegs
                .Select(x => new PlanBlock("trip", x.Leg.Span.Start, x.Leg.Span.End, x.Crew.ClientName))
                .ToList();
            // A queued trip belongs to this pilot when any of its legs names the pilot.
            var mineQueued = queued.Values.Where(t => t.Legs.Any(l => l.PilotId == c.Pilot.Id))
                .Select(t => t.Id).ToHashSet();
            // Any aircraft-lane trip block that has a hint must hold a Guid string, or Guid.Parse
            // throws.
            if (mineQueued.Count > 0)
                own.AddRange(lanes.Where(l => l.Kind == "aircraft").SelectMany(l => l.Blocks).Where(b =>
                    b.Kind == "trip" && b.Hint is { } key && mineQueued.Contains(Guid.Parse(key))));
            // Rest opens at the latest end of any block already started, or now; blocks started
            // before now that end at 09:00 and 11:00 give 11:00.
            var opens = own.Where(bk => bk.Start <= now)
                .Select(bk => bk.End).DefaultIfEmpty(now).Max();
            if (c.Duty?.RestedFromUtc is { } rested && rested > opens)
                own.Add(new("rest", opens, rested, "Rest", "until " + Day(rested)));
            if (c.Duty?.ArrivesUtc is { } reports && reports > now)
                own.Add(new("airline", now, reports, "by airline to " + c.Pilot.LocationIcao, "lands " + Day(reports)));
            var role = c.Role == CrewRole.First_officer ? "First officer" : "Captain";
            // Crew here is the crew trip whose leg is in progress, or null.
            var app = ownLegs.FirstOrDefault(
                x => x.Leg.Span.Start <= now && x.Leg.Span.End > now).Crew;
            var moving = app is not null ? "flying " + app.Registration
                : c.Duty is { ArrivesUtc: { } landing } && landing > now ? "travelling to " + c.Pilot.LocationIcao
                : "at " + c.Pilot.LocationIcao;
            // The subtitle lists at most three of the types the pilot can fly after the role.
            lanes.Add(new("pilot", c.Pilot.Id, c.Pilot.Name, c.CanFly.Count > 0 ? $"{role} · " + string.Join(", ", c.CanFly.Take(3)) : role, moving,
                "Info", own.OrderBy(x => x.Start).ToList()));
        }

        return (new PlannerView(lanes, now), chains);

        // The leg id is ignored; a trip with no cached timing gives null, otherwise WithinSpec
        // decides.
        bool? Timed(Guid trip, Guid leg) =>
            timings.TryGetValue(trip, out var timing) && timing is not null ? WithinSpec(timing) : null;

        // Fills in the pilot's name only when the block's pilot id is a hired pilot.
        PlanBlock Named(PlanBlock block) =>
            block.PilotId is { } id && crewNames.TryGetValue(id, out var name) ? block with { Pilot = name } : block;
    }
}
