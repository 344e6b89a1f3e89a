/*
 * Brings each client's intent columns in line with the outcome of a planning run, writing them
 * through set-based database updates instead of the change tracker. AfterRunAsync first writes
 * repaired clients, then marks clients with a posted trip as waiting, then marks clients with a
 * taken trip as flying, and finally overwrites end times where a leg end is known. Because the
 * flying pass runs after the waiting pass, a client listed in both ends up flying. RepairAsync
 * loads only the trip columns needed to compute an end time and writes the client only when the
 * repair changed something.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public static class ClientIntentStore
{
    /// <summary>
    /// Repaired clients are written only when the context tracks them as Unchanged, so detached or
    /// already modified entities are skipped here.
    /// </summary>
    public static async Task AfterRunAsync(
        SaveDbContext save,
        IReadOnlyCollection<Guid> postedFor,
        IReadOnlyCollection<Guid> takenFor,
        IReadOnlyCollection<Client> repaired,
        DateTime nowUtc,
        CancellationToken ct,
        IReadOnlyDictionary<Guid, DateTime>? takenUntil = null)
    {
        foreach (var c in repaired.Where(c => save.Entry(c).State == EntityState.Unchanged))
            await WriteAsync(save, c, ct);
        // Ids are sent in batches of 500 to keep each Contains list bounded. For each client, the
        // trip, agenda entry and expiry all come from the most recently posted trip that is still
        // Posted. The trip id and end time become null when no such trip exists, and the place is
        // copied from the client's current ICAO.
        foreach (var ids in postedFor.Chunk(500))
            await save.Clients.Where(c => ids.Contains(c.Id)).ExecuteUpdateAsync(u => u
                .SetProperty(c => c.Intent, ClientIntent.Requested)
                .SetProperty(c => c.IntentTripId, c => save.Trips.Where(t => t.ClientId == c.Id && t.Status == TripStatus.Open)
                                                         .OrderByDescending(t => t.PostedUtc).Select(t => (Guid?)t.Id).FirstOrDefault())
                .SetProperty(c => c.IntentEntryId, c => save.Trips.Where(t => t.ClientId == c.Id && t.Status == TripStatus.Open)
                                                           .OrderByDescending(t => t.PostedUtc).Select(t => t.AgendaEntryId).FirstOrDefault())
                .SetProperty(c => c.IntentSinceUtc, nowUtc)
                .SetProperty(c => c.IntentPlaceIcao, c => c.CurrentIcao)
                .SetProperty(c => c.IntentUntilUtc, c => save.Trips.Where(t => t.ClientId == c.Id && t.Status == TripStatus.Open)
                                                               .OrderByDescending(t => t.PostedUtc)
                                                               .Select(t => (DateTime?)t.ExpiresUtc).FirstOrDefault()), ct);
        // This pass mirrors the posted pass but picks the latest Taken trip by TakenUtc. It runs
        // second, so it wins for any id present in both lists.
        foreach (var ids in takenFor.Chunk(500))
            await save.Clients.Where(c => ids.Contains(c.Id)).ExecuteUpdateAsync(u => u
                .SetProperty(c => c.Intent, ClientIntent.Booked)
                .SetProperty(c => c.IntentTripId, c => save.Trips.Where(t => t.ClientId == c.Id && t.Status == TripStatus.Taken)
                                                         .OrderByDescending(t => t.TakenUtc).Select(t => (Guid?)t.Id).FirstOrDefault())
                .SetProperty(c => c.IntentEntryId, c => save.Trips.Where(t => t.ClientId == c.Id && t.Status == TripStatus.Taken)
                                                           .OrderByDescending(t => t.TakenUtc).Select(t => t.AgendaEntryId).FirstOrDefault())
                .SetProperty(c => c.IntentSinceUtc, nowUtc)
                .SetProperty(c => c.IntentPlaceIcao, c => c.CurrentIcao)
                .SetProperty(c => c.IntentUntilUtc, c => save.Trips.Where(t => t.ClientId == c.Id && t.Status == TripStatus.Taken)
                                                               .OrderByDescending(t => t.TakenUtc)
                                                               .Select(t => (DateTime?)t.ExpiresUtc).FirstOrDefault()), ct);
        // Refine IntentUntilUtc where the leg end is known.
        if (takenUntil is { Count: > 0 })
            foreach (var grp in takenUntil.Where(kv => takenFor.Contains(kv.Key)).GroupBy(kv => kv.Value, kv => kv.Key))
            {
                // Ids are grouped by end time so that each distinct time costs one update per
                // batch of 500. For example, two clients ending at 14:00 and one ending at 16:00
                // produce two updates. Keys not in takenFor are ignored.
                var until = grp.Key;
                foreach (var ids in grp.Chunk(500))
                    await save.Clients.Where(c => ids.Contains(c.Id))
                        .ExecuteUpdateAsync(u => u.SetProperty(c => c.IntentUntilUtc, until), ct);
            }
    }

    // Projects only the columns that Itinerary.EndsUtc reads.
    internal static readonly System.Linq.Expressions.Expression<Func<Trip, Trip>> EndOf = t => new Trip
    {
        Id = t.Id, Status = t.Status,
        OriginIcao = t.OriginIcao, DestinationIcao = t.DestinationIcao,
        DeadlineUtc = t.DeadlineUtc, DepartureWindowStartUtc = t.DepartureWindowStartUtc,
        DepartureWindowEndUtc = t.DepartureWindowEndUtc, DistanceNm = t.DistanceNm,
        EstimatedBlockHours = t.EstimatedBlockHours, ItineraryJson = t.ItineraryJson,
    };

    /// <summary>
    /// Copies the six intent values from the in-memory client straight to its row, so the tracked
    /// entity's state is not changed by the write.
    /// </summary>
    public static Task WriteAsync(SaveDbContext db, Client c, CancellationToken ct)
        => db.Clients.Where(x => x.Id == c.Id).ExecuteUpdateAsync(u => u
            .SetProperty(x => x.Intent, c.Intent)
            .SetProperty(x => x.IntentTripId, c.IntentTripId)
            .SetProperty(x => x.IntentEntryId, c.IntentEntryId)
            .SetProperty(x => x.IntentPlaceIcao, c.IntentPlaceIcao)
            .SetProperty(x => x.IntentSinceUtc, c.IntentSinceUtc)
            .SetProperty(x => x.IntentUntilUtc, c.IntentUntilUtc), ct);

    /// <summary>
    /// Repairs the client's intent markers against the trip they point to. Returns whether the client changed.
    /// </summary>
    public static async Task<bool> RepairAsync(SaveDbContext db, Client c, DateTime nowUtc, CancellationToken ct)
    {
        // The trip lookup runs untracked, bypasses the "Company" filter, and projects through
        // EndOf. The result is null when the client has no trip id or the trip no longer exists.
        Trip? trip = c.IntentTripId is { } tid
            ? await db.Trips.AsNoTracking().IgnoreQueryFilters(["Company"]).Where(t => t.Id == tid).Select(EndOf).FirstOrDefaultAsync(ct)
            : null;
        // When the trip is gone, both the status and the end time passed to Repair are null. A
        // false result means nothing is written.
        if (!ClientIntents.Repair(c, trip?.Status, nowUtc, trip is null ? null : Itinerary.EndsUtc(trip)))
            return false;
        // As in AfterRunAsync, the client is written directly only when it is tracked and
        // unmodified. True is still returned either way.
        if (db.Entry(c).State == EntityState.Unchanged) await WriteAsync(db, c, ct);
        return true;
    }
}
