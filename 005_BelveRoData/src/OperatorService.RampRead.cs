/*
 * Assembles, in one database context, everything an airport page shows: the AI operators based at
 * an airport, the aircraft on or near its ramp, today's movements, and the handler's expected
 * arrival count. AI operator trips and parked operator aircraft are read first, then player
 * aircraft, booked trips and today's flight logs, each turned into ramp rows or movement rows
 * tagged with the owning company id (null for AI operators). Company rows are skipped when the
 * company is unknown or has RankingsHidden set. After the context closes, ramp rows are cut to one
 * per registration, both lists are ordered, and the company ids are realigned to the ordered
 * lists.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class OperatorService : IOperatorService
{
    /// <summary>
    /// rampCompanies and moveCompanies run parallel to the aircraft and movement lists returned
    /// inside AirportRamp, index for index; controlled holds the ids of sandbox companies among
    /// those seen here.
    /// </summary>
    public async Task<(AirportRamp ramp, IReadOnlyList<Guid?> rampCompanies, IReadOnlySet<Guid> controlled,
                       IReadOnlyList<Guid?> moveCompanies)> OperatorAsync(
        string icao, DateTime? asOf = null, CancellationToken ct = default)
    {
        var clock = asOf ?? Now;
        // Midnight after the clock's date; every "today" window below ends here, exclusive.
        var tomorrow = clock.Date.AddDays(1);
        // Each row carries its company id so ordering can later be realigned; operator rows use
        // null.
        var ramp = new List<(RampAircraft, Guid?)>();
        var moves = new List<(RampMovement, Guid?)>();
        var controlled = new HashSet<Guid>();
        List<RampOperator> operators;
        int promised;

        await using (var db = await saveFactory.CreateDbContextAsync(ct))
        {
            // The operators based at this airport, biggest fleet first.
            var all = await db.Operators.AsNoTracking()
                .Include(o => o.Fleet)
                    .Where(o => o.HomeIcao == icao && o.FoldedUtc == null)
                .ToListAsync(ct);

            // Ties in fleet size fall back to an ordinal name compare, so the order is stable
            // between calls.
            operators = all.OrderByDescending(o => o.Fleet.Count)
                           .ThenBy(o => o.Name, System.StringComparer.Ordinal)
                           .Select(o => new RampOperator(o.Id, o.Name, o.Fleet.Count, OperatorPages.StyleText(Rivals.StyleOf(o.Id, options.Rivals)), o.BaseFboId)).ToList();

            // Work the AI operators have taken that touches this airport today.
            var trips = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.Status == TripStatus.Taken
                            && t.DepartureWindowStartUtc < tomorrow
                            && (t.OriginIcao == icao || t.DestinationIcao == icao || t.ItineraryJson != null))
                .ToListAsync(ct);
            // The query admits any trip with itinerary JSON because an intermediate leg may touch
            // this airport without matching origin or destination; this in-memory pass keeps only
            // trips with a leg from or to icao.
            trips = trips.Where(t => Itinerary.Of(t).Any(l => l.FromIcao == icao || l.ToIcao == icao)).ToList();

            var parked = await db.OperatorAircraft.AsNoTracking()
                .Where(a => a.LocationIcao == icao)
                .ToListAsync(ct);

            // Aircraft on trips may be elsewhere, so ids from trips and from parked aircraft are
            // merged and loaded together.
            var aircraftIds = trips.Select(t => t.OperatorAircraftId)
                .OfType<Guid>()
                .Concat(parked.Select(a => a.Id))
                .Distinct().ToList();

            var opsForFleet = await db.OperatorAircraft.AsNoTracking()
                .Where(a => aircraftIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, ct);

            var opIds = opsForFleet.Values.Select(a => a.OperatorId).Distinct().ToList();
            // Folded operators are loaded too; FoldedUtc is kept so the parked loop can skip them.
            var ops = await db.Operators.AsNoTracking()
                .Where(o => opIds.Contains(o.Id))
                .Select(o => new { o.Id, o.Name, o.FoldedUtc })
                .ToDictionaryAsync(o => o.Id, ct);

            // Aircraft with a trip airborne now are left out of the parked rows, so one tail is
            // not shown both flying and standing.
            var busy = new HashSet<Guid>();
            foreach (var trip in trips)
            {
                var legs = Itinerary.Of(trip);
                var jet = trip.OperatorAircraftId is Guid jetId ? opsForFleet.GetValueOrDefault(jetId) : null;
                if (jet is not null && LiveFlights.Airborne(trip, clock) is not null)
                    busy.Add(jet.Id);

                var owner = jet is null ? null : ops.GetValueOrDefault(jet.OperatorId);
                // Prefers the live operator name, then the name stored on the trip, then a generic
                // label.
                var name = owner is not null ? owner.Name : trip.TakenByOperatorName ?? "An operator";

                for (var i = 0; i < legs.Count; i++)
                {
                    // Times are worked out per leg, with the leg index passed along.
                    var (start, end) = LiveFlights.Times(trip, legs[i], i);
                    foreach (var m in AirportBoards.Moves(icao, legs[i].FromIcao, legs[i].ToIcao, start, end, clock))
                        moves.Add((new RampMovement(jet?.Registration ?? trip.OperatorAircraftRegistration ?? "",
                            jet?.TypeName ?? trip.OperatorAircraftType ?? "", name,
                            true, false, m.Item1, m.Item2, m.Item3, m.Item4), null));

                    // LegToday gives a state and time only when the leg involves this airport
                    // today; otherwise no ramp row is added.
                    if (OperatorPages.LegToday(icao, legs[i].FromIcao, legs[i].ToIcao, start, end, clock) is { } live)
                        ramp.Add((new RampAircraft(jet?.Registration ?? trip.OperatorAircraftRegistration ?? "",
                            jet?.TypeName ?? trip.OperatorAircraftType ?? "", name,
                            true, false, live.Item1, live.Item2), null));
                }
            }

            // Operator aircraft standing here that are not out flying a trip.
            foreach (var a in parked.Where(a => !busy.Contains(a.Id)))
            {
                var owner = ops.GetValueOrDefault(a.OperatorId);
                // Parked aircraft whose operator is missing or folded are not shown.
                if (owner is null || owner.FoldedUtc is not null) continue;
                ramp.Add((new RampAircraft(a.Registration, a.TypeName, owner.Name, true, false,
                                           RampWhat.Parked, null), null));
            }

            // Only aircraft with no DeliveryDueUtc are read.
            var aircraft = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Include(a => a.Type)
                .Where(a => a.LocationIcao == icao && a.DeliveryDueUtc == null)
                .ToListAsync(ct);

            var booked = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.CompanyId != null
                            && (t.Status == TripStatus.Accepted || t.Status == TripStatus.Booked)
                            && t.DepartureWindowStartUtc < tomorrow
                            && (t.OriginIcao == icao || t.DestinationIcao == icao || t.ItineraryJson != null))
                .ToListAsync(ct);
            booked = booked.Where(t => t.OriginIcao == icao || t.DestinationIcao == icao
                                       || Itinerary.Of(t).Any(l => l.FromIcao == icao || l.ToIcao == icao)).ToList();

            // When the log query runs, && binds tighter than ||, so each airport test pairs with
            // its own time range.
            var dayStart = clock.Date;
            var dayEnd = tomorrow;
            var logs = await db.FlightLogs.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(f => f.ArrivalIcao == icao
                          && f.LandingUtc >= dayStart && f.LandingUtc < dayEnd
                          || f.DepartureIcao == icao
                          && f.TakeoffUtc >= dayStart && f.TakeoffUtc < dayEnd)
                .ToListAsync(ct);

            var loggedIds = logs.Select(f => f.AircraftId).Distinct().ToList();
            var logAircraft = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Include(a => a.Type)
                .Where(a => loggedIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, ct);

            // CompanyId! holds because the booked query keeps only trips with a company id.
            var companyIds = aircraft.Select(a => a.CompanyId)
                .Concat(booked.Select(t => t.CompanyId!.Value))
                .Concat(logs.Select(f => f.CompanyId))
                .Distinct().ToList();
            var companies = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(c => companyIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name, c.IsSandbox, c.RankingsHidden })
                .ToDictionaryAsync(c => c.Id, ct);

            // The name a company's aircraft carry on the ramp; none for a hidden company.
            string? LeaseCompany(Guid companyId) =>
                companies.GetValueOrDefault(companyId) is { } c && !c.RankingsHidden ? c.Name : null;

            // Only companies seen in this airport's aircraft, bookings or logs can appear in the
            // controlled set.
            controlled.UnionWith(companies.Values.Where(c => c.IsSandbox).Select(c => c.Id));

            // Records that share a registration, case ignored, give one row; a record with
            // RentedFromAircraftId wins, otherwise the first.
            foreach (var a in aircraft.GroupBy(a => a.Registration, System.StringComparer.OrdinalIgnoreCase)
                                      .Select(g => g.FirstOrDefault(x => x.RentedFromAircraftId != null) ?? g.First()))
            {
                // Hidden or unknown companies get null and are left off the ramp.
                var tail = LeaseCompany(a.CompanyId);
                if (tail is null) continue;
                ramp.Add((new RampAircraft(a.Registration, a.Type?.JetCardName ?? "", tail, false, false,
                                           a.InFlightSinceUtc is not null ? RampWhat.Flying : RampWhat.Parked,
                                           a.InFlightSinceUtc), a.CompanyId));
            }

            // The players' booked trips: what is coming in or going out today.
            var bookedAircraft = booked.Select(t => t.BookedAircraftId)
                .OfType<Guid>().Distinct().ToList();
            // Booked aircraft are loaded by id whatever their location, because an arriving one is
            // not yet here.
            var byId = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Include(a => a.Type).Where(a => bookedAircraft.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
            foreach (var t in booked)
            {
                var tail = LeaseCompany(t.CompanyId!.Value);
                if (tail is null) continue;
                var a = t.BookedAircraftId is Guid bookedId ? byId.GetValueOrDefault(bookedId) : null;
                foreach (var leg in Itinerary.Of(t))
                {
                    // Block time is floored at a quarter hour, so a leg with 0 block hours still
                    // gets a window from WindowStartUtc to 15 minutes later.
                    var blockHours = System.Math.Max(0.25, leg.BlockHours);
                    // For bookings only Arriving and Departing rows count; other states from
                    // LegToday are dropped.
                    if (OperatorPages.LegToday(icao, leg.FromIcao,
                            leg.ToIcao, leg.WindowStartUtc, leg.WindowStartUtc.AddHours(blockHours), clock) is { } live
                        && (live.Item1 == RampWhat.Due || live.Item1 == RampWhat.Leaving))
                        ramp.Add((new RampAircraft(a?.Registration ?? "", a?.Type?.JetCardName ?? "", tail,
                            false, false, live.Item1, live.Item2), t.CompanyId));

                    foreach (var m in AirportBoards.Moves(icao,
                                 leg.FromIcao, leg.ToIcao, leg.WindowStartUtc,
                                 leg.WindowStartUtc.AddHours(blockHours), clock)
                             .Where(m => m.Item4 == RampWhat.Due || m.Item4 == RampWhat.Leaving))
                        moves.Add((new RampMovement(a?.Registration ?? "", a?.Type?.JetCardName ?? "", tail,
                            false, false, m.Item1, m.Item2, m.Item3, m.Item4), t.CompanyId));
                }
            }

            // What was actually flown here today.
            foreach (var f in logs)
            {
                var tail = LeaseCompany(f.CompanyId);
                if (tail is null) continue;
                // Registration and type come from the aircraft's current record; the type falls
                // back to the name stored on the log.
                var current = logAircraft.GetValueOrDefault(f.AircraftId);
                var reg = current?.Registration ?? "";
                string ty = current?.Type?.JetCardName
                            ?? f.AircraftTypeName ?? "";

                // A log matched the query on either end, so each direction is rechecked; a flight
                // that leaves here at 09:00 and returns at 14:00 today yields two movements.
                if (f.ArrivalIcao == icao && f.LandingUtc is { } landed
                    && landed >= dayStart && landed < dayEnd)
                    moves.Add((new RampMovement(reg, ty, tail,
                        false, false, true, f.DepartureIcao, landed, RampWhat.Landed), f.CompanyId));

                if (f.DepartureIcao == icao && f.TakeoffUtc is { } left
                    && left >= dayStart && left < dayEnd)
                    moves.Add((new RampMovement(reg, ty, tail,
                        false, false, false, f.ArrivalIcao ?? "", left, RampWhat.Left), f.CompanyId));
            }
            // Moves at or after midnight belong to tomorrow and are removed.
            moves.RemoveAll(m => m.Item1.AtUtc >= tomorrow);

            // Arrivals the handler expects at this airport today.
            var today = DateOnly.FromDateTime(clock);
            // Several matching rows are summed; with none, promised is 0.
            var fpm = await db.FboArrivalDays.AsNoTracking()
                .Where(d => d.AirportIcao == icao && d.Day == today)
                .Select(d => new { d.Players, d.Npc })
                .ToListAsync(ct);
            promised = fpm.Sum(d => d.Players + d.Npc);
        }

        // One row per registration, keeping the most telling state.
        var one = ramp.Where(r => r.Item1.Registration.Length == 0)
            .Concat(ramp.Where(r => r.Item1.Registration.Length > 0)
                .GroupBy(r => r.Item1.Registration, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(r => WhatOrder(r.Item1.What))
                              .ThenBy(r => r.Item1.AtUtc ?? DateTime.MaxValue)
                              .First()))
            .ToList();

        // OperatorPages.Order decides display order; the ids are then taken from the first row
        // whose aircraft Equals each shown one.
        var shown = OperatorPages.Order(one.Select(r => r.Item1));
        var rampCompanies = shown.Select(s => one.First(r => r.Item1.Equals(s)).Item2).ToList();
        var shownMoves = AirportBoards.Order(moves.Select(m => m.Item1));
        // Movements are realigned the same way, taking the first matching row's company id.
        var moveCompanies = shownMoves.Select(s => moves.First(m => m.Item1.Equals(s)).Item2).ToList();

        return (new AirportRamp(icao, operators, shown, promised, clock, shownMoves),
                rampCompanies, controlled, moveCompanies);
    }
}
