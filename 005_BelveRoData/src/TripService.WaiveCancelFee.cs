/*
 * Refunds a kept cancellation fee. It checks the trip and its time limit, adds a negative ledger
 * entry, zeroes the trip's revenue, stamps when the fee was waived and moves the client's loyalty,
 * then saves all of it in one call. Two private helpers only read data: one gathers copilots on
 * under-way trips that have no captain from the save database, and the other fetches coordinates
 * for airport codes from the world database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Gives back the fee a client was charged for calling off a trip and books it in the ledger.
    /// Returns why that isn't possible, or null once it is done.
    /// </summary>
    public async Task<string?> WaiveCancelFeeAsync(Guid tripId, CancellationToken ct = default)
    {
        // Whatever EnterAsync returns is held until the method exits, so every check and write
        // below runs inside it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        var trip = await db.Trips.FirstOrDefaultAsync(t => t.Id == tripId, ct);
        var cancels = _cancelRules;
        // A missing trip, missing cancel settings and a trip not called off all give the same
        // answer.
        if (cancels is null || trip is null || !ClientCancels.CalledOff(trip)) return "The client didn't cancel this trip.";
        if (trip.FeeWaivedUtc is not null) return "The fee was given back already.";
        // Revenue picks the message. At 0 or below nothing was kept, otherwise the time limit has
        // passed.
        if (!ClientCancels.Waivable(trip, Now, cancels))
            return trip.Revenue <= 0 ? "No fee was kept."
                : $"The fee can be given back only within {cancels.WaiveHours:0} hours.";

        // The fee is read before revenue is zeroed below, so the ledger and the log keep the
        // amount. For example, 500 is booked as -500.
        var fee = trip.Revenue;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = trip.CompanyId!.Value, OccurredUtc = Now,
            Category = LedgerCategory.TripServiceCost, Amount = -fee,
            Description = $"Cancellation fee given back: {trip.ClientName}, {trip.OriginIcao} to {trip.DestinationIcao}",
            TripId = trip.Id,
        });

        trip.Revenue = 0;
        // Once this stamp is set, a second call stops at the already-given-back check.
        trip.FeeWaivedUtc = Now;

        // Giving the fee back softens it for a regular, the same way dealing with one would.
        if (trip.ClientId is Guid clientId && _reputation is not null)
        {
            // This runs only for trips with a client id and when reputation rules are set. Loyalty
            // moves by WaiveLoyalty through GainBands.
            var relation = await ClientRelations.RelationAsync(db, clientId, trip.CompanyId!.Value, ct);
            relation.Loyalty = ReputationRules.Move(relation.Loyalty, cancels.WaiveLoyalty,
                _reputation.GainBands);
        }

        // A single save commits the ledger entry, the trip change and the loyalty change together.
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Cancellation fee of {Fee} given back to {Client}", fee, trip.ClientName);
        return null;
    }

    /// <summary>The copilots on trips under way that have no captain, leaving one trip out.</summary>
    private static async Task<HashSet<Guid>> ReliefIdsAsync(
        SaveDbContext db, Guid? exceptTripId, CancellationToken ct)
    {
        // A null exceptTripId leaves no trip out.
        var rows = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Accepted
                && t.CaptainId == null && t.Id != exceptTripId)
            .Select(t => new { t.Id, t.CopilotId })
            .ToListAsync(ct);
        var ids = new HashSet<Guid>();
        // Trips without a copilot are skipped, and the set drops any copilot that appears twice.
        foreach (var row in rows)
            if (row.CopilotId is Guid copilot) ids.Add(copilot);
        return ids;
    }

    /// <summary>Airport coordinates for the given codes.</summary>
    private async Task<IReadOnlyDictionary<string, (double Lat, double Lon)>> CoordinatesAsync(
        IEnumerable<string> icaos, CancellationToken ct)
    {
        var wanted = icaos.Distinct().ToList();
        await using var db = await _world.CreateDbContextAsync(ct);
        // Codes missing from the world database are simply absent from the result.
        return (await db.Airports.AsNoTracking()
                .Where(a => wanted.Contains(a.Icao))
                .Select(a => new { a.Icao, a.Latitude, a.Longitude })
                .ToListAsync(ct))
            .ToDictionary(a => a.Icao, a => (a.Latitude, a.Longitude));
    }
}
