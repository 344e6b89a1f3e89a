/*
 * Both methods hold the scope from _game.EnterAsync, open a fresh DbContext, load the active trip,
 * take its next leg from TripRules.NextLeg and save only that leg's data. SetNextLegFlightNumberAsync
 * validates the normalised number before touching the database. SeatReliefPilotsAsync walks seats
 * from 1 up to the count from ReliefNeededAsync, keeps any seat whose posted pilot still
 * qualifies, and fills at most one other seat per call. Refusals come back as message text, not
 * exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Gives the active trip's next leg a flight number. Returns null on success,
    /// otherwise the reason it was refused.</summary>
    public async Task<string?> SetNextLegFlightNumberAsync(string flightNumber, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            // Validation runs on the normalised value, and that value is what gets stored, never
            // the raw input.
            var number = FlightNumbers.Normalize(flightNumber);
            if (!FlightNumbers.IsValidFlightNumber(number))
                return "A flight number is 1 to 4 digits, optionally followed by one letter (e.g. 123 or 4521A).";

            await using var db = await _saves.CreateDbContextAsync(ct);
            var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
            // A missing trip and a trip with no next leg get the same refusal.
            var leg = trip is null ? null : TripRules.NextLeg(trip);
            if (leg is null)
                return "There's no leg to number.";

            leg.FlightNumber = number;
            await db.SaveChangesAsync(ct);
            return null;
        }
    }

    /// <summary>Seats a relief pilot on the first seat of the active trip's next leg that has
    /// none still fit and free to fly it. The pilot must stand at the leg's origin.</summary>
    public async Task<(bool Seated, string Message)> SeatReliefPilotsAsync(CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using var db = await _saves.CreateDbContextAsync(ct);
            var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
            var leg = trip is null ? null : TripRules.NextLeg(trip);
            if (trip is null || leg is null)
                return (false, "There's no leg to fly.");
            if (LegProgress.HasLeft(leg))
                return (false, "The leg has left: its crew is aboard.");
            if (trip.IsFreelance)
                return (false, "The operator crews its own aircraft.");

            var aircraft = await AircraftForAsync(db, trip, ct);
            var type = aircraft?.Type;
            if (type is null)
                return (false, "No aircraft to crew.");
            // A count of zero means no relief seat is needed; a negative count means no relief
            // crew can cover the leg.
            var (seatsNeeded, _) = await ReliefNeededAsync(db, trip, leg, type, ct);
            if (seatsNeeded == 0)
                return (false, "This leg needs no relief pilot.");
            if (seatsNeeded < 0)
                return (false, "No relief crew covers this leg. Plan a fuel stop.");

            var postings = await ReliefOfAsync(db, trip.Id, ct, false);
            var now = Now;
            // Seats are numbered from 1, and the loop returns after its first save, so with two
            // empty seats only seat 1 is filled and seat 2 waits for a later call.
            for (var seat = 1; seat <= seatsNeeded; seat++)
            {
                // With no posting for this seat, FirstOrDefault yields a default tuple, so posting
                // and current are both null and a new row is added below.
                var (posting, current) = postings.FirstOrDefault(p => p.Item1 is not null && p.Item1.Seat == seat);

                // A seat whose pilot is still fit, at the origin and not flying elsewhere stays as it is.
                var stays = current is not null
                    && CrewRules.ReliefPilotNotAboard(current, seat, leg.FromIcao, now, _crewTime) is null;
                // OnCrewTripsAsync is queried only after the rule check passes; a pilot in its
                // result is flying elsewhere and gets replaced.
                if (stays)
                    stays = !(await OnCrewTripsAsync(db, ct, trip.Id)).Contains(current!.Id);
                if (stays)
                    continue;

                var busy = await NotReliefAsync(db, trip, ct);
                // Pilots on this trip's other seats are marked busy so one pilot can't fill two
                // seats; this seat's own pilot is not added here.
                busy.UnionWith(postings
                    .Where(p => p.Item1 is not null && p.Item1.Seat != seat && p.Item2 is not null)
                    .Select(p => p.Item2.Id));
                var pilot = await ReliefForAsync(db, type, leg.FromIcao, busy, ct);
                // The pick is checked again, so a pilot whose ArrivesUtc is still ahead of now, or
                // who stands elsewhere, refuses the whole call.
                if (pilot is null || pilot.LocationIcao != leg.FromIcao || pilot.ArrivesUtc > now)
                    return (false, $"No free captain rated on it at {leg.FromIcao}. Quick hire one.");

                // Reusing the existing posting keeps one row per seat instead of adding a second.
                if (posting is not null)
                {
                    posting.CrewMemberId = pilot.Id;
                }
                else
                {
                    db.TripReliefPilots.Add(new TripReliefPilot
                    {
                        CompanyId = trip.CompanyId.Value,
                        TripId = trip.Id,
                        CrewMemberId = pilot.Id,
                        Seat = seat,
                    });
                }
                await db.SaveChangesAsync(ct);

                _log.LogInformation("Relief pilot {Name} seated for leg {From}->{To}",
                    pilot.Name, leg.FromIcao, leg.ToIcao);
                return (true, $"{pilot.Name} is relief pilot now, at {leg.FromIcao}.");
            }

            // Reached only when every seat from 1 to seatsNeeded kept its pilot.
            return (true, "The relief pilots are aboard.");
        }
    }
}
