/*
 * Settles booked, expired trips that have no subcharter, all within the held game scope and one
 * context. Trips still inside their no-show limit only get a later deadline. Contract trips settle
 * under contract terms, while others take a no-show result that may also report missed jet-card
 * calls and owner trips. Every tracked change is saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public async Task<IReadOnlyList<TripSettlement>> SettleDueTripsAsync(CancellationToken ct = default)
    {
        // The scope from EnterAsync stays held until the method returns, so it also covers the
        // final save.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // Captured once so the query filter and every limit check compare against the same
        // instant.
        var now = Now;
        var trips = await db.Trips
            .Include(t => t.Legs).Include(t => t.Client)
            .Where(t => t.Status == TripStatus.Booked
                        && t.ExpiresUtc <= now
                        && t.SubcharterId == null)
            .ToListAsync(ct);

        var settled = new List<TripSettlement>();
        foreach (var trip in trips)
        {
            var limit = TripRules.NoShowLimitUtc(trip, _money.Penalties);
            // Moving ExpiresUtc to the later limit lets a later run pick the trip up again once
            // that limit passes.
            if (limit > now)
            {
                trip.ExpiresUtc = limit;
                continue;
            }
            if (trip.IsContract && _contractRules is not null)
            {
                // The supply contract wins over the Penalties table here.
                settled.Add(await SettleContractTripAsync(db, trip,
                    ContractTrips.Lapsed(trip, _contractRules, _money, _reputation), ct));
                // settled[^1] is the contract settlement added just above.
                _log.LogWarning("Contract booking {Route} lapsed: {Note}",
                    Itinerary.Route(trip), settled[^1].Note);
                continue;
            }
            var result = TripRules.NoShow(trip, _money);
            await SettleAsync(db, trip, result, null, false, null, ct);
            settled.Add(result);
            if (trip.IsJetCardCall && _jetCard is not null
                && await _jetCard.MissedCallAsync(db, trip, ct) is { } jetcardNote)
            {
                _news?.Add(trip.CompanyId!.Value, jetcardNote, Now);
            }
            if (trip.IsOwnerTrip && _management is not null)
            {
                await _management.MissedOwnerTripAsync(db, trip, Now, ct);
            }
            _log.LogWarning("Booking {Route} missed: {Note}",
                Itinerary.Route(trip), result.Note);
        }
        // Extended deadlines and settlements are persisted only here, so an exception earlier in
        // the loop leaves this context's changes unsaved.
        await db.SaveChangesAsync(ct);
        return settled;
    }
}
