/*
 * Finds a day pilot at an airfield and decides whether one may be hired for a trip.
 * DayPilotForRatingAsync takes on-duty crew at the airfield. It drops anyone seated on an
 * unfinished crew leg, holding an issued crew ticket on the trip's unflown legs, or carrying a
 * banner, then applies queue, rest and rating checks. DayPilotQuoteAsync asks DayPilotRefusalAsync
 * first and prices the hire only when no refusal comes back.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Pilot;
namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
public async Task<CrewMember?> DayPilotForRatingAsync(string icao, AircraftRatingInfo? info, Trip? trip,
        SaveDbContext db, CancellationToken ct = default)
    {
        // Each leg has four nullable seat ids, which are flattened into one set; OfType<Guid>
        // drops the empty seats.
        var onCrewTrips = (await db.CrewLegs.AsNoTracking()
                .Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
                .Select(l => new { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
                .ToListAsync(ct))
            .SelectMany(l => new[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .OfType<Guid>().ToHashSet();
        // Only legs at or before Departed count. With no trip the list is empty, so the ticket
        // query is skipped.
        var legs = trip?.Legs.Where(l => l.Status <= LegStatus.Dispatched)
                       .Select(l => l.Id).ToList()
                   ?? new List<Guid>();
        var riding = legs.Count == 0
            ? new HashSet<Guid>()
            : (await db.TravelTickets.AsNoTracking()
                    .Where(t => t.TripLegId != null && legs.Contains(t.TripLegId.Value)
                                && t.Kind == TicketKind.OwnFlight
                                && t.Status == TicketStatus.Booked && t.CrewMemberId != null)
                    .Select(t => t.CrewMemberId!.Value)
                    .ToListAsync(ct))
                .ToHashSet();
        var now = Now;
        var relief = trip is null ? new HashSet<Guid>() : await TripService.ReliefIdsAsync(db, trip.Id, ct);
        var queued = TripService.NearQueued(await TripService.QueuedPilotsAsync(db, ct), now, _crewOptions);
        var candidates = await db.Crew.AsNoTracking()
            .Where(c => c.Status == CrewStatus.Hired && c.LocationIcao == icao)
            .ToListAsync(ct);
        // A queued pilot passes only as a relief pilot for this trip, or when queued for another
        // trip and flyable now. The first match wins, so the order of the candidate list decides
        // ties.
        return candidates.FirstOrDefault(c =>
            !onCrewTrips.Contains(c.Id) && !riding.Contains(c.Id) &&
            (relief.Contains(c.Id) || !queued.TryGetValue(c.Id, out var qt) ||
             (qt.Id != trip?.Id && CrewRules.Available(c, _crewOptions, now))) &&
            (info is null || CrewRules.Rated(c.Ratings, info)));
    }
public async Task<string?> DayPilotRefusalAsync(
        SaveDbContext db, Trip? trip, Guid companyId, Guid aircraftId,
        DateTime now, CancellationToken ct)
    {
        var quickRefusal = CrewFlightService.TripRefusals(trip, companyId, _crewOptions.Ai.Enabled, now)?.FirstOrDefault();
        if (quickRefusal is not null) return quickRefusal;
        // The hire ends QuickHireHours from now. If that were 8, a hire at 10:00Z ends at 18:00Z,
        // and a crew end of 19:00Z is refused.
        var leg = now.AddHours(_crewOptions.QuickHireHours);
        var crewEnd = await CrewEndsAsync(db, trip!, aircraftId, now, ct);
        return crewEnd <= leg ? null
            : string.Create(CultureInfo.InvariantCulture,
                $"A day pilot hired now is gone by {leg:ddd HH:mm}Z, before this trip ends.");
    }
public async Task<string?> DayPilotQuoteAsync(
        SaveDbContext db, Trip? trip, Guid companyId, Guid aircraftId,
        DateTime now, AircraftType type, CrewRole role, CancellationToken ct)
    {
        var blocker = await DayPilotRefusalAsync(
            db, trip, companyId, aircraftId, now, ct);
        // A refusal gives null, not a quote. The hours are shown with at most one decimal, such as
        // 8.5 h.
        return blocker is not null ? null
            : string.Create(CultureInfo.InvariantCulture,
                $"{Usd.Text(DayPilotPay(type, role))} for {_crewOptions.QuickHireHours:0.#} h");
    }
}
