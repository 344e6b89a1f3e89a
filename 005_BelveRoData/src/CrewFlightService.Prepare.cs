/*
 * Checks a chosen captain, optional first officer and the trip's relief pilots against one trip
 * and aircraft, then plans the legs. PrepareAsync works in stages, and each can return early with
 * messages: pilot eligibility and leaving dates, cruise speed, crew fuel stops, remaining legs,
 * then relief pilots. After that it splits legs into hops, finds each pilot's last leg on another
 * trip, and works out the earliest moment the whole crew and the jet are ready. Airline tickets
 * for pilots who are elsewhere push that moment later. CrewLegPlanner.PlanTrip then times the hops
 * against each pilot's existing duties.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>
    /// Checks that a <b>specific</b> pilot can fly a specific trip: on the
    /// payroll, staying long enough, rested, and able to reach the first
    /// airport in time. Pilots who are elsewhere get an airline ticket to the
    /// trip's origin, and the legs are planned from the moment the whole crew
    /// and the jet are ready.
    /// </summary>
    private async Task<Prepared> PrepareAsync(
        SaveDbContext db, Trip trip, Aircraft jet, Guid captainId, Guid? foId, bool commit,
        CancellationToken ct, bool booking = false, DateTime? notBefore = null,
        IReadOnlySet<Guid>? thereWith = null)
    {
        AircraftType type = jet.Type;
        // Now is read once, so every check below compares against the same instant.
        DateTime now = Now;
        // The untracked type list is passed to both PilotProblems and the relief selection.
        List<AircraftType> types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);

        // Only Active crew match, so a pilot with any other status comes back null and is refused
        // below.
        CrewMember? captain = await db.Crew.FirstOrDefaultAsync(
            c => c.Id == captainId && c.Status == CrewStatus.Hired, ct);
        CrewMember? fo = foId is { } firstOfficerId
            ? await db.Crew.FirstOrDefaultAsync(c => c.Id == firstOfficerId && c.Status == CrewStatus.Hired, ct)
            : null;

        if (captain is null)
        {
            return Prepared.Refused(["That captain isn't on the payroll."]);
        }
        // This separates "no first officer asked for" from "asked for but not an active pilot".
        if (foId.HasValue && fo is null)
        {
            return Prepared.Refused(["That first officer isn't on the payroll."]);
        }
        // With no first officer, fo?.Id is null and the comparison is false.
        if (fo?.Id == captain.Id)
        {
            return Prepared.Refused(["The captain can't be their own first officer."]);
        }
        if (CrewRules.NeedsFirstOfficer(type) && fo is null)
        {
            return Prepared.Refused([$"The {type.DisplayName} needs two pilots: choose a first officer."]);
        }

        DateTime tripStart = SpanOf(trip, now).Item1;
        // When booking a trip that starts more than QueueLeadHours ahead, the pilots are checked
        // as of the trip start rather than now.
        DateTime from = booking && tripStart > now.AddHours(Ai.QueueLeadHours) ? tripStart : now;
        // The WithPlayerAsync set is only fetched when checking as of now. For future-dated checks
        // it stays null, both here and in the busy set.
        HashSet<Guid>? withPlayer = from > now
            ? null
            : await TripService.WithPlayerAsync(db, ct, trip.Id);

        // The captain is checked with the true flag and the first officer with false. Each message
        // is prefixed with the pilot's name.
        List<string> problems = PilotProblems(captain, type, true, withPlayer, types, from)
            .Select(s => $"{captain.Name}: {s}")
            .ToList();
        if (fo is not null)
        {
            problems.AddRange(PilotProblems(fo, type, false, withPlayer, types, from)
                .Select(s => $"{fo.Name}: {s}"));
        }

        // The settings default is 30 days. A pilot leaving in 40 days is not flagged yet, but one
        // leaving in 25 days is flagged if the trip ends after that.
        int noticeDays = acquisitions?.Crew.NoticeDays ?? 30;
        DateTime tripEnds = Itinerary.EndsUtc(trip);
        foreach (CrewMember pilot in new[] { captain, fo }.OfType<CrewMember>())
        {
            if (pilot.LeavesUtc is { } leaves && now >= leaves.AddDays(-noticeDays) && tripEnds > leaves)
            {
                problems.Add($"{pilot.Name} leaves on {leaves.ToString("MMM d", CultureInfo.InvariantCulture)}, before this trip ends: keep them (Crew page), or give it to another pilot.");
            }
        }

        // Eligibility problems return the pilots but no tickets, plan or stops.
        if (problems.Count > 0)
        {
            return new Prepared(
                problems, captain, fo, [], null, new Dictionary<Guid, IReadOnlyList<string>>(), null);
        }

        // MaxCruiseKtas is used first, then JetCardCruiseKtas. Zero means neither is set, and the
        // legs can't be timed without a speed.
        double cruise = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0d;
        if (cruise <= 0d)
        {
            return Prepared.Refused([$"The {type.DisplayName}'s cruise speed isn't in the aircraft table."]);
        }

        (IReadOnlyDictionary<Guid, IReadOnlyList<string>> stops, IReadOnlyList<string> stopProblems) =
            await trips.VetFuelStopsAsync(trip, type, null, ct);
        // The stops are returned with the problems so the caller still sees them.
        if (stopProblems.Count > 0)
        {
            return new Prepared(stopProblems, captain, fo, [], null, stops, null);
        }

        // Only Planned or Confirmed legs that haven't blocked out remain, in Sequence order.
        List<TripLeg> legs = trip.Legs
            .Where(l => l.Status is LegStatus.Pending && !l.BlockOutUtc.HasValue)
            .OrderBy(l => l.Sequence)
            .ToList();
        if (legs.Count == 0)
        {
            return Prepared.Refused(["Nothing is left to fly on this trip."]);
        }

        // Captain, first officer and the WithPlayerAsync pilots go to relief selection as the busy
        // set.
        HashSet<Guid> busy = new(new Guid?[] { captain.Id, fo?.Id }.OfType<Guid>());
        if (withPlayer is not null)
        {
            busy.UnionWith(withPlayer);
        }

        List<Guid> reliefIds = await db.TripReliefPilots.AsNoTracking()
            .Where(r => r.TripId == trip.Id)
            .OrderBy(r => r.Seat)
            .Select(r => r.CrewMemberId)
            .ToListAsync(ct);

        // Relief pilots are sought from the later of notBefore and the trip start.
        DateTime reliefFrom = notBefore is { } reliefNotBefore && reliefNotBefore > tripStart
            ? reliefNotBefore
            : tripStart;
        (List<CrewMember> relief, string? reliefProblem, IReadOnlyDictionary<Guid, IReadOnlyList<string>>? reliefStops) =
            await ExtendedCrewForRouteAsync(
                db, trip, jet.Id, type, legs, stops, cruise, reliefFrom, from, busy, reliefIds, thereWith, types, ct);
        if (reliefProblem is not null)
        {
            return new Prepared([reliefProblem], captain, fo, [], null, stops, null);
        }
        // Relief selection may return a revised set of fuel stops, and that set replaces the one
        // above.
        if (reliefStops is not null)
        {
            stops = reliefStops;
        }

        // When committing, the stops are written into the trip and the legs are rebuilt from
        // trip.Legs. Otherwise the stops are spliced in below as hops.
        if (commit)
        {
            trips.AddCrewFuelStops(db, trip, stops);
            legs = trip.Legs
                .Where(l => l.Status is LegStatus.Pending && !l.BlockOutUtc.HasValue)
                .OrderBy(l => l.Sequence)
                .ToList();
        }

        List<(TripLeg Leg, string From, string To, bool First)> hops = [];
        foreach (TripLeg leg in legs)
        {
            // A leg A→B with stops [X] becomes hops (A→X, first) and (X→B, not first). Only the
            // first hop of a leg carries the first flag.
            if (!commit && stops.TryGetValue(leg.Id, out IReadOnlyList<string>? legStops) && legStops.Count > 0)
            {
                string at = leg.FromIcao;
                foreach (string stop in legStops)
                {
                    hops.Add((leg, at, stop, at == leg.FromIcao));
                    at = stop;
                }
                hops.Add((leg, at, leg.ToIcao, false));
            }
            else
            {
                hops.Add((leg, leg.FromIcao, leg.ToIcao, true));
            }
        }

        // For each pilot, this finds the latest unfinished crew leg on another trip that reports
        // before this trip starts. It records the arrival airport and the actual block-in, or the
        // planned block-in if there is no actual one.
        Dictionary<Guid, (string At, DateTime In)> lastLegs = new();
        DateTime tripFrom = SpanOf(trip, now).Item1;
        foreach (CrewMember p in new[] { captain, fo }.OfType<CrewMember>().Concat(relief))
        {
            var last = await db.CrewLegs.AsNoTracking()
                .Where(l => (l.CaptainId == p.Id || l.FirstOfficerId == p.Id
                             || l.ReliefPilotId == p.Id || l.ReliefPilot2Id == p.Id)
                            && l.TripId != trip.Id
                            && l.Phase != CrewLegPhase.Done
                            && l.Phase != CrewLegPhase.Cancelled
                            && l.PlannedReportUtc < tripFrom)
                .OrderByDescending(l => l.PlannedBlockInUtc)
                .Select(l => new { At = l.ArrivalIcao ?? l.ToIcao, In = l.BlockInUtc ?? l.PlannedBlockInUtc })
                .FirstOrDefaultAsync(ct);
            if (last is not null)
            {
                lastLegs[p.Id] = (last.At, last.In);
            }
        }

        // One lookup fetches coordinates for every hop end, pilot location and last-leg arrival.
        IReadOnlyDictionary<string, AirportPoint> points = await PointsAsync(
            hops.SelectMany(h => new[] { h.From, h.To })
                .Concat(new[] { captain, fo }.OfType<CrewMember>().Concat(relief).Select(p => p.LocationIcao))
                .Concat(lastLegs.Values.Select(v => v.At)),
            ct);

        List<CrewLegInput> inputs = [];
        int sequence = 0;
        foreach ((TripLeg leg, string fromIcao, string toIcao, bool first) in hops)
        {
            if (!points.TryGetValue(fromIcao, out AirportPoint? fromPoint)
                || !points.TryGetValue(toIcao, out AirportPoint? toPoint))
            {
                return Prepared.Refused([$"{fromIcao} or {toIcao} isn't in the airport database."]);
            }

            (string alternate, double alternateNm) = await DestinationAsync(type, toIcao, ct);
            // Only a leg's first hop gets a ready time: the window start when the trip waits for
            // the client, otherwise ReadyFromUtc.
            DateTime? readyFrom = first
                ? (TripRules.WaitsForClient(trip, leg) ? leg.WindowStartUtc : TripRules.ReadyFromUtc(trip, leg))
                : null;
            // An occupied leg gets an arrive-by deadline. Uncommitted, the first hop of a leg
            // listed in stops gets none, and only its later hops do.
            DateTime? arriveBy = leg.IsOccupied && leg.Stop is { } stopIndex
                                 && (commit || !first || !stops.ContainsKey(leg.Id))
                ? Itinerary.ArriveByUtc(trip, stopIndex)
                : null;
            // Hops are numbered from 1 in flying order.
            inputs.Add(new CrewLegInput(
                leg.Id, ++sequence, fromIcao, toIcao, Nm(fromPoint, toPoint),
                alternate, alternateNm, readyFrom, arriveBy, leg.IsOccupied));
        }

        // hops is never empty here, because an empty leg list was refused earlier.
        string origin = hops[0].From;
        List<Ticket> tickets = [];
        // earliest starts at the later of notBefore and now. Each pilot and the jet can only push
        // it later.
        DateTime earliest = notBefore is { } planNotBefore && planNotBefore > now ? planNotBefore : now;
        foreach (CrewMember p in new[] { captain, fo }.OfType<CrewMember>().Concat(relief))
        {
            DateTime free = p.ArrivesUtc is { } arrives && arrives > now ? arrives : now;
            DateTime flies;
            // Without booking, a pilot leaves when free. With booking, they leave at the later of
            // trip start and notBefore, but never before free.
            if (!booking)
            {
                flies = free;
            }
            else
            {
                DateTime start = SpanOf(trip, now).Item1;
                flies = notBefore is { } bookedNotBefore && bookedNotBefore > start ? bookedNotBefore : start;
            }
            if (flies < free)
            {
                flies = free;
            }

            IReadOnlyList<DutySpan> pastDuties = await DutySpansAsync(p.Id, trip.Id, now, db, ct);
            // Only duties ending by the departure time count toward rest. A rest time later than
            // free moves free.
            if (CrewDutyRules.RestedFromUtc(pastDuties.Where(d => d.EndUtc <= flies), Ai.Duty) is { } rested
                && rested > free)
            {
                free = rested;
            }
            if (notBefore is { } pilotNotBefore && pilotNotBefore > free)
            {
                free = pilotNotBefore;
            }

            // Pilots in thereWith only move earliest. They skip the training, last-leg and ticket
            // steps.
            if (thereWith?.Contains(p.Id) ?? false)
            {
                if (free > earliest)
                {
                    earliest = free;
                }
                continue;
            }

            // Training delays a pilot only while CrewRules.InTraining holds now.
            if (p.TrainingUntilUtc is { } training && training > free && CrewRules.InTraining(p, now))
            {
                free = training;
            }

            string location = p.LocationIcao;
            // A pilot still on another trip is placed at that leg's arrival and is free
            // ReleaseMinutes after its block-in.
            if (lastLegs.TryGetValue(p.Id, out (string At, DateTime In) previous))
            {
                location = previous.At;
                DateTime released = previous.In.AddMinutes(Ai.Duty.ReleaseMinutes);
                if (released > free)
                {
                    free = released;
                }
            }

            // A ticket is booked only when the pilot is away from the origin and both airports
            // have coordinates. Otherwise the pilot counts as ready at free.
            if (location != origin
                && points.TryGetValue(location, out AirportPoint? here)
                && points.TryGetValue(origin, out AirportPoint? there))
            {
                double nm = Nm(here, there);
                DateTime lands = free.AddHours(Travel.Hours(nm, charters.Freelance, false));
                tickets.Add(new Ticket(p, location, origin, nm, Travel.TicketUsd(nm, charters.Freelance), free, lands));
                if (lands > earliest)
                {
                    earliest = lands;
                }
            }
            else if (free > earliest)
            {
                earliest = free;
            }
        }

        // The jet can delay the start too, until maintenance ends or delivery is due.
        if (jet.InMaintenanceUntilUtc is { } maintenance && maintenance > earliest)
        {
            earliest = maintenance;
        }
        if (jet.DeliveryDueUtc is { } delivery && delivery > earliest)
        {
            earliest = delivery;
        }

        // Duties are collected in crew order: captain, first officer, then relief.
        List<CrewMember> aboard = new[] { captain, fo }.OfType<CrewMember>().Concat(relief).ToList();
        List<IReadOnlyList<DutySpan>> duties = [];
        foreach (CrewMember p in aboard)
        {
            duties.Add((await DutySpansAsync(p.Id, trip.Id, now, db, ct)).ToList());
        }

        // One span covers every ticket, from the earliest departure to the latest landing.
        DutySpan? positioning = tickets.Count != 0
            ? new DutySpan(tickets.Min(t => t.StartUtc), tickets.Max(t => t.LandsUtc), 0d, 0d, 0)
            : null;
        if (positioning is { } span)
        {
            // With a report time of 60 minutes and a turnaround of 30, the plan starts at least 30
            // minutes after the last positioning landing.
            DateTime reported = span.EndUtc.AddMinutes(crew.ReportMinutesBeforeDeparture - Ai.TurnaroundMinutes);
            if (reported > earliest)
            {
                earliest = reported;
            }
        }

        // A type with no cost entry is planned with zero fuel burn.
        TypeCostOptions? costs = economy.CostsFor(type.JetCardName);
        CrewTripPlan plan = CrewLegPlanner.PlanTrip(
            inputs, earliest, cruise, costs?.FuelBurnGalPerBlockHour ?? 0d,
            FuelGrades.TankGallons(type, economy.Fuel), duties, economy.BlockTime, Ai,
            crew.ReportMinutesBeforeDeparture, positioning);

        IReadOnlyList<string> result = plan.Problems;
        if (plan.Legs.Count > 0)
        {
            // This second leaving check uses the planned last block-in and ignores the notice
            // window.
            DateTime lastIn = plan.Legs.Max(l => l.Times.BlockInUtc);
            List<string> leaving = aboard
                .Where(p => p.LeavesUtc is { } leaves && leaves < lastIn)
                .Select(p => $"{p.Name} leaves before this trip ends: keep them (Crew page), or give it to another pilot.")
                .ToList();
            if (leaving.Count > 0)
            {
                result = [.. result, .. leaving];
            }
        }

        // When the plan has problems and tickets were booked, the result becomes the planner's
        // problems plus one line per ticket. The leaving lines added above are not carried over.
        if (plan.Problems.Count > 0 && tickets.Count > 0)
        {
            result =
            [
                .. plan.Problems,
                .. tickets.Select(t => string.Create(
                    Inv,
                    $"{t.Pilot.Name} lands at {t.ToIcao} {t.LandsUtc:ddd dd MMM HH:mm}Z by airline from {t.FromIcao}. Send them earlier (Crew page), or choose a pilot nearer.")),
            ];
        }

        return new Prepared(result, captain, fo, tickets, plan, stops, relief);
    }
}
