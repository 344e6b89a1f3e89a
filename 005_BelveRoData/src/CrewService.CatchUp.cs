/*
 * Brings crew up to the present on each catch-up. It returns repeated nights, catches up training,
 * fills in missing handling and roles, clears arrivals that are due, and then charges the company
 * for nights away. The open crew legs are read once. They decide which trip and aircraft each
 * charge is tagged with, and whether a detail who is home may stop counting nights.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Crew;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    public async Task CatchUpAsync(SaveDbContext db, Company company, DateTime now, CancellationToken ct)
    {
        await GiveBackRepeatedNightsAsync(db, company, ct);
        await CompleteTrainingAsync(db, now, ct);
        // Handling of zero counts as missing, whatever the detail's status, while a missing role
        // is only filled in for details who are away.
        var idled = await db.Crew.Where(c => (c.Status == CrewStatus.Hired && c.Role == null) || c.Handling == 0).ToListAsync(ct);
        if (idled.Count > 0)
        {
            var types = await TypesAsync(db, ct);
            foreach (var c in idled)
            {
                if (c.Handling == 0) c.Handling = Handling(c);
                if (c.Status == CrewStatus.Hired && c.Role == null) c.Role = RoleOf(c, types);
            }
        }
        // a position that has been reached is no longer going anywhere — two details left
        // carrying on about their turn-around time after the flight has taken off.
        var arrived = await db.Crew.Where(c => c.Status == CrewStatus.Hired && c.ArrivesUtc != null && c.ArrivesUtc <= now).ToListAsync(ct);
        foreach (var c in arrived) c.ArrivesUtc = null;
        var nightRate = _crewOptions.Ai.NightAwayUsd;
        // A leg stays open in every phase except Done and Cancelled.
        var open = db.CrewLegs.Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled);
        var flown = await open.Select(l => new { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id, l.TripId, l.AircraftId }).ToListAsync(ct);
        var onLeg = flown.SelectMany(l => new Guid?[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id }).OfType<Guid>().ToHashSet();
        var tripOf = new Dictionary<Guid, (Guid TripId, Guid AircraftId)>();
        // When a pilot sits on several open legs, TryAdd keeps the first leg read, so the charge
        // is tagged with that leg's trip and aircraft.
        foreach (var l in flown)
            foreach (var id in new Guid?[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id }.OfType<Guid>())
                tripOf.TryAdd(id, (l.TripId, l.AircraftId));
        var away = await db.Crew.Where(c => c.Status == CrewStatus.Hired && c.NightsAwayFromUtc != null).ToListAsync(ct);
        var longitudes = await HomeLongitudesAsync(away.Select(c => c.HomeIcao), ct);
        foreach (var c in away)
        {
            var since = c.NightsAwayFromUtc!.Value;
            var (nights, until) = CrewRules.NightsAway(since, now, longitudes.GetValueOrDefault(c.HomeIcao), _crewOptions.Ai, MostNightsALine);
            if (nights > 0 && until != null)
            {
                var day = until.Value;
                // Three nights at 120 post one entry of -360, dated at the end of the last night
                // counted.
                if (nightRate > 0)
                    db.LedgerEntries.Add(new LedgerEntry { CompanyId = company.Id, OccurredUtc = day, Category = LedgerCategory.CrewPay,
                        Amount = -nightRate * nights, Description = NightsLine(c.Name, nights, $"{NightsAwayAt}{c.LocationIcao}, {NightsLodging} ({Usd.Text(nightRate)} a night)"),
                        TripId = tripOf.TryGetValue(c.Id, out var t) ? t.TripId : null, AircraftId = tripOf.TryGetValue(c.Id, out var a) ? a.AircraftId : null });
                // The start moves forward even when the rate is zero, so those nights are never
                // charged later.
                c.NightsAwayFromUtc = day;
            }
            // back at home with nothing on the way and no open leg: the nights away stop
            // counting. A detail still travelling or still assigned to a leg keeps counting.
            if (c.LocationIcao == c.HomeIcao && c.ArrivesUtc == null && !onLeg.Contains(c.Id))
                c.NightsAwayFromUtc = null;
        }
    }
}
