/*
 * Two dispatcher actions on the trip in hand. Each holds the handle from _game.EnterAsync for the
 * whole call, opens a fresh database context, loads the trip through ActiveQuery, and saves only
 * after every check passes. Setting a stand checks it and stores it as JSON on the leg. Seating
 * filters free first officers at the origin, ranks them, skips riders and writes the choice to the
 * trip. Rejected requests come back as a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Sets, or with null clears, the stand a leg still to fly arrives at. The
    /// stand must be well formed and lie at the leg's destination.
    /// </summary>
    public async Task<string?> SetArrivalStandAsync(Guid legId, ChosenStand? stand,
                                                    CancellationToken ct = default)
    {
        // The handle is disposed only when the method returns, so it spans the read, the checks
        // and the save.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        var leg = trip?.Legs.FirstOrDefault(l => l.Id == legId);
        // A missing trip, an unknown leg id and a leg in any status other than Planned or Delayed
        // all get the same reply.
        if (leg is null || leg.Status is not (LegStatus.Pending or LegStatus.Pending))
            return "That leg isn't one still to fly on the trip in hand.";
        // A null stand skips these checks because it means clear. The IsFinite tests are needed
        // because NaN fails every comparison. For example, a RadiusM of NaN makes both "<= 0" and
        // "> 200" false, so without IsFinite it would pass.
        if (stand is not null
            && (stand.Label is null || stand.Label.Length == 0 || stand.Label.Length > MostContacts
                || stand.Kind is null || stand.Kind.Length > MostContacts
                || stand.FboId is { Length: > 64 }
                || !double.IsFinite(stand.RadiusM) || stand.RadiusM <= 0 || stand.RadiusM > 200
                || !double.IsFinite(stand.HeadingTrue)
                || !double.IsFinite(stand.Latitude) || Math.Abs(stand.Latitude) > 90
                || !double.IsFinite(stand.Longitude) || Math.Abs(stand.Longitude) > 180
                || stand.Icao is { Length: > 8 }))
            return "That isn't a stand.";
        // This runs only after the shape checks, so IsAt always gets a well-formed stand.
        if (stand is not null && !stand.IsAt(leg.ToIcao))
            return "That stand isn't at the leg's destination.";
        // A null stand stores null here, which clears the leg's arrival stand.
        leg.ArrivalStandJson = stand?.ToJson();
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Seats a free, rated first officer standing at the next leg's origin on the
    /// trip in hand. Returns whether a first officer is seated, and what to say.
    /// </summary>
    public async Task<(bool Ok, string Message)> SetFirstOfficerAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        // NextLeg is called only when a trip was found.
        var leg = trip is null ? null : TripRules.NextLeg(trip);
        if (trip is null || leg is null)
            return (false, "There's no leg to fly.");
        if (LegProgress.HasLeft(leg))
            return (false, "The leg has left: its crew is aboard.");
        if (trip.IsFreelance)
            return (false, "The operator crews its own aircraft.");
        var aircraft = await AircraftForAsync(db, trip, ct);
        var type = aircraft?.Type;
        if (type is null || !CrewRules.NeedsFirstOfficer(type))
            return (false, "This aircraft is flown by one pilot: no first officer needed.");
        var now = Now;
        var info = _pilots?.InfoFor(type.JetCardName);
        var onCrewTrips = await OnCrewTripsAsync(db, ct);
        // Relief crew on this trip count as busy, alongside pilots already on crew trips.
        onCrewTrips.UnionWith(await ReliefIdsAsync(db, trip.Id, ct));
        var queued = await QueuedPilotsAsync(db, ct);
        var free = await db.Crew
            .Where(c => c.Status == CrewStatus.Candidate && c.LocationIcao == leg.FromIcao)
            .ToListAsync(ct);
        // Candidates not in the queue come first, then the trip's current copilot, then pilots
        // whose Contract is default. For example, an unqueued pilot with a contract outranks the
        // current copilot if that copilot is queued.
        var candidates = free
            .Where(c => c.Role == CrewRole.FirstOfficer && !onCrewTrips.Contains(c.Id)
                        && CrewRules.Rated(c.Ratings, info) && !CrewRules.InTraining(c, now))
            .OrderBy(c => queued.ContainsKey(c.Id) ? 1 : 0)
            .ThenBy(c => c.Id == trip.CopilotId ? 0 : 1)
            .ThenBy(c => c.Contract != default ? 1 : 0)
            .ToList();
        var riding = await RidingAsync(db, trip, ct);
        // Riders are skipped, so the pick is the best-ranked candidate who is not riding.
        var pick = candidates.FirstOrDefault(c => !riding.Contains(c.Id));
        if (pick is null)
        {
            // If every candidate rides, the reply names the top-ranked one; if there are no
            // candidates at all, it suggests a quick hire.
            var first = candidates.FirstOrDefault();
            return (false, first is not null
                ? $"{first.Name} rides along: take them off the riders to fly."
                : $"No free first officer rated on it at {leg.FromIcao}: quick hire one.");
        }
        // When the best pick is already the copilot, nothing is saved but the call still succeeds.
        if (pick.Id == trip.CopilotId)
            return (true, $"{pick.Name} is aboard already.");
        trip.CopilotId = pick.Id;
        await db.SaveChangesAsync(ct);
        _log.LogInformation("First officer {Name} seated for leg {From}->{To}",
            pick.Name, leg.FromIcao, leg.ToIcao);
        // The queued entry for the pick, if any, adds a caution after the success message.
        var queuedTrip = queued.GetValueOrDefault(pick.Id);
        var caution = queuedTrip is not null ? $" {QueuedCaution(pick.Name, queuedTrip)}" : "";
        return (true, $"{pick.Name} is the first officer now, at {leg.FromIcao}.{caution}");
    }
}
