/*
 * Lets crew ride along on a leg of the trip in hand. It returns a list of blocker messages, and an
 * empty list means the tickets were written. The method checks the rider setting first, then loads
 * the trip and leg inside the scope from _game.EnterAsync. It checks the leg, each rider and the
 * seats, and only when nothing blocks does it replace the leg's flight tickets and save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public async Task<IReadOnlyList<string>> SetRidersAsync(Guid legId, IReadOnlyList<Guid> crewIds, CancellationToken ct)
    {
        var before = _crewTime;
        if (before == null || before.Riders == null || !before.Riders.Enabled)
            return new[] { "Taking crew along isn't offered." };
        // The scope is held across the whole read, check and write sequence and is released when
        // the using ends.
        using (await _game.EnterAsync(ct))
        {
            var db = await _saves.CreateDbContextAsync(ct);
            try
            {
                // The trip must be in hand, have no captain, not be freelance, and contain the
                // requested leg.
                var trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(
                    t => t.Status == TripStatus.Accepted
                         && t.CaptainId == null
                         && !t.IsFreelance
                         && t.Legs.Any(l => l.Id == legId), ct);
                var leg = trip?.Legs.SingleOrDefault(l => l.Id == legId);
                if (trip == null || leg == null)
                {
                    return new[] { "That leg isn't on your trip in hand." };
                }

                if (trip.IsOwnerTrip)
                {
                    return new[] { "No riders on an owner's own trip: the aircraft is theirs." };
                }

                // Only Scheduled or Boarding legs pass, and LegProgress.HasLeft can still reject
                // one of those.
                if ((leg.Status != LegStatus.Pending && leg.Status != LegStatus.Dispatched)
                    || LegProgress.HasLeft(leg))
                {
                    return new[] { "That leg has left already." };
                }

                // Ferry trips skip the occupancy check, so their legs take riders even when
                // occupied.
                if (!trip.IsFerry && leg.IsOccupied)
                {
                    return new[] { "Crew ride only on empty legs: the client's cabin is theirs." };
                }

                // Duplicate ids are collapsed, so each rider is checked, counted for seats and
                // ticketed once.
                var wanted = crewIds.Distinct().ToList();
                var free = (await FreeRidersAsync(db, trip, ct)).ToDictionary(c => c.Id);
                var blockers = new List<string>();
                foreach (var id in wanted)
                {
                    // Every unknown id adds the same message, and the Distinct on return reduces
                    // repeats to one line.
                    if (!free.TryGetValue(id, out var rider))
                    {
                        blockers.Add("One of them can't ride. They're off the payroll, on a course or a crew's trip, or the trip's first officer.");
                    }
                    else if (rider.LocationIcao != leg.FromIcao)
                    {
                        blockers.Add($"{rider.Name} is at {rider.LocationIcao}, not {leg.FromIcao}.");
                    }
                }

                Aircraft? aircraft = null;
                // If the leg has no aircraft assigned, RidersDontFitAsync receives null.
                if (leg.AircraftId is { } aid)
                {
                    aircraft = await db.Aircraft.Include(a => a.Type)
                        .SingleOrDefaultAsync(a => a.Id == aid, ct);
                }

                blockers.AddRange(await RidersDontFitAsync(trip, leg, aircraft, wanted.Count, ct));
                // Blockers are gathered before returning, so the caller sees every problem at once
                // and nothing is saved.
                if (blockers.Count > 0)
                {
                    return blockers.Distinct().ToList();
                }

                // The ride's own flight: the leg number, a passenger ticket,
                // and the trip's hours spread over its legs.
                var tickets = await db.TravelTickets
                    .Where(t => t.TripLegId == leg.Id
                                && t.Kind == TicketKind.Airline && t.Status == TicketStatus.Booked)
                    .ToListAsync(ct);
                // Tickets the user booked (paid for) stay, and the other issued flight tickets on this leg
                // are removed.
                db.TravelTickets.RemoveRange(tickets.Where(t => t.Usd == 0m));
                var company = await db.Companies.SingleAsync(ct);
                var flight = $"{company.AirlineCode}{leg.FlightNumber}".Trim();
                // Departure is the window start while it is still ahead, otherwise now.
                var due = leg.WindowStartUtc is { } start && start > Now ? start : Now;
                // For example, 5 block hours over 4 legs gives 1.25 hours, and 1 hour over 3 legs
                // gives 0.33, raised to 0.5.
                var hours = trip.Legs.Count == 1
                    ? trip.EstimatedBlockHours
                    : Math.Max(0.5, trip.EstimatedBlockHours / Math.Max(1, trip.Legs.Count));
                // Riders named on a kept user-booked ticket get no new one.
                foreach (var id in wanted.Where(id => tickets.Where(t => t.Usd != 0m).All(t => t.CrewMemberId != id)))
                {
                    db.TravelTickets.Add(TravelTickets.New(
                        company.Id, id, free[id].Name, TicketKind.Airline,
                        leg.FromIcao, leg.ToIcao, due, due.AddHours(hours),
                        0m, flight.Length > 0 ? $"{company.Name} {flight}" : company.Name, leg.Id));
                }

                // A single save commits the removals and the additions together.
                await db.SaveChangesAsync(ct);
                _log.LogInformation(
                    "Riders on {From}->{To}: {Count}", leg.FromIcao, leg.ToIcao, wanted.Count);
                return Array.Empty<string>();
            }
            finally
            {
                if (db != null)
                    await db.DisposeAsync();
            }
        }
    }
}
