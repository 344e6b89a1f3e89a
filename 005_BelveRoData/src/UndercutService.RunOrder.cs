/*
 * Loads an open job-kind undercut play, picks the client's earliest qualifying regular trip,
 * reprices and redirects that trip, links it to the play, and returns 1, or 0 when nothing is
 * taken.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>The write side of a player's undercut: the player lowballs a client's regular trip,
/// which is then offered direct to the player's company at the discounted price.</summary>
public sealed partial class UndercutService : IUndercutService
{
    /// <summary>Takes the earliest open, unassigned, unexpired regular trip of the play's client
    /// that the client may refer, discounts it and offers it direct to the player's company.
    /// Returns 1 when a trip was taken, 0 otherwise.</summary>
    private async Task<int> RunOrderForAsync(Guid playId, DateTime now, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var play = await db.UndercutPlays.FirstOrDefaultAsync(p => p.Id == playId, ct);
        // A missing play, or one that is not a won regular play, yields 0, as does one already linked to a trip, so
        // repeat runs never take a second trip.
        if (play is not { Status: UndercutStatus.Won, Kind: UndercutKind.Regular } || play.TripId is not null)
            return 0;

        var company = await db.Companies.SingleAsync(ct);
        var trips = await db.Trips
            .Where(t => t.Status == TripStatus.Open && t.CompanyId == null && t.ClientId == play.ClientId
                        && t.TenderKind == TenderKind.None && !t.IsFreelance && !t.DirectToPlayer
                        && t.ExpiresUtc > now)
            .OrderBy(t => t.DepartureWindowStartUtc)
            .Take(5)
            .ToListAsync(ct);
        // Referable is applied in memory, and only to the five earliest departures fetched above.
        var trip = trips.FirstOrDefault(j => ClientLife.Referable(j, Guid.Empty));
        if (trip is null)
            return 0;

        // Read without tracking, since only its name and company are used, for the message.
        var loser = await db.Clients.AsNoTracking().FirstAsync(c => c.Id == play.ClientId, ct);

        // The lowball: the trip's price less the player's discount, offered direct to the player.
        CharterPricing.PriceAt(trip, Math.Round(
            trip.Price * (decimal)(1d - play.DiscountPercent / 100d), 0, MidpointRounding.AwayFromZero));
        // A price of 101 with a 50 percent discount gives 50.5, rounded away from zero to 51.
        // Setting DirectToPlayer also drops the trip from the query above on later runs.
        trip.DirectToPlayer = true;
        trip.OfferedToCompanyId = company.Id;
        play.TripId = trip.Id;

        await Tell(db, company, "job", play,
            Undercut.RegularJobLine(loser.Name, loser.Company, Itinerary.Route(trip, " → "), play.DiscountPercent), "Good");
        // The tracked changes to trip and play are persisted only here.
        await SaveAndToastAsync(db, ct);
        return 1;
    }
}
