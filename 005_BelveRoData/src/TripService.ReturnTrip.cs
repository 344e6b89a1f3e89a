/*
 * Books a return trip once a client's trip is done, as part of a partial TripService. The method
 * first rules out trips that need no return: contract trips lacking agenda data, trips that
 * already have a return, and clients whose agenda chains onward. It then gathers class profiles,
 * home country, destination longitude, holidays and season months so that ReturnLater.Book can
 * build the trip. Afterwards it settles who the return is offered to and fills in region and
 * runway length. Finally it adds the trip to the context and registers a save callback, without
 * saving the context itself.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.JetCards;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Books the client's return after a trip. A contract trip only gets one if it has an agenda entry and a
    /// client return time. No return is booked when one already exists, or when the client's agenda already
    /// chains onward from the destination within the configured window.
    /// </summary>
    private async Task BookReturnAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        if (trip.IsContract && (trip.AgendaEntryId is null || trip.ClientReturnUtc is null)) return;
        if (trip.ClientId is not { } clientId) return;
        var client = trip.Client ?? await db.Clients.FindAsync([clientId], ct);
        if (client is null) return;
        // Both the context's tracked entities and the database are checked, so a return added
        // earlier in the same unsaved batch also counts.
        if (db.Trips.Local.Any(t => t.ReturnOfTripId == trip.Id)
            || await db.Trips.AnyAsync(t => t.ReturnOfTripId == trip.Id, ct)) return;
        var lives = _lifeRules;
        // Chaining only applies when the agenda is on, and it matches planned or confirmed entries
        // leaving this destination, not from home; for example, ChainDays 3 matches starts within
        // the next 72 hours.
        var chained = lives is { AgendaOn: true }
            && await db.ClientAgendaEntries.AnyAsync(e => e.ClientId == clientId
                && e.OriginIcao == trip.DestinationIcao
                && e.OriginIcao != client.HomeIcao
                && (e.Status == AgendaStatus.Planned || e.Status == AgendaStatus.Contracted)
                && e.StartUtc > Now && e.StartUtc <= Now.AddDays(lives.Agenda.ChainDays), ct);
        if (chained) return;
        var all = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        // No return is booked when the trip's minimum class has no profile among the loaded
        // aircraft types.
        if (!ClassProfiles.Build(all).TryGetValue(trip.MinClass, out var minimum)) return;
        var stampCountry = _boardTime is not null ? await _boardTime.CountryAsync(client.HomeIcao, ct) : null;
        await using var worldLook = await _world.CreateDbContextAsync(ct);
        // An airport missing from the world data yields the longitude type's default value.
        var stampCoord = await worldLook.Airports.AsNoTracking()
            .Where(a => a.Icao == trip.DestinationIcao).Select(a => a.Longitude).FirstOrDefaultAsync(ct);
        var holidays = _boardTime is not null ? await _boardTime.HolidaysAsync(stampCountry!, ct) : null;
        var charterAirports = _boardTime is not null ? (await _boardTime.AirportsAsync(ct)).Airports : null;
        // Season months are passed only when the destination lists at least one; otherwise null.
        var season = charterAirports?.TryGetValue(trip.DestinationIcao, out var season_dest) == true
            && season_dest.SeasonMonths.Count > 0 ? season_dest.SeasonMonths : null;
        var legNm = await FlownDetoursAsync(trip, ct);
        var back = ReturnLater.Book(trip, client, Now, minimum, _charter, _money, _random, stampCountry,
            stampCoord, holidays, season, legNm);
        if (back is null) return;
        // A kept early notice reserves the return for the trip's company alone.
        if (!back.DirectToPlayer && trip.Outcome == TripOutcome.Cancelled
            && EarlyNoticeKept(db, trip, LateOptions))
        {
            back.DirectToPlayer = true;
            back.OfferedToCompanyId = trip.CompanyId;
        }
        // An active pass-on hold cancels that reservation, and because this step runs after the
        // early-notice step, it always wins.
        if (trip.PassedOnById.HasValue && trip.CompanyId is { } c
            && await PassOnService.HoldAsync(db, c, client.Id, Now, ct) is not null)
        {
            back.DirectToPlayer = false;
            back.OfferedToCompanyId = null;
        }
        // The region falls back to "direct" when there is no charter data or no region is found.
        back.RegionId ??= (_boardTime is not null
            ? await _boardTime.RegionIdAsync(back.OriginIcao, ct)
            : null) ?? "direct";
        // The longest hard-surface runway at the destination; none found leaves zero.
        back.DestinationRunwayFt = await worldLook.Runways.Where(r => r.AirportIcao == back.DestinationIcao
            && _charter.HardSurfaceCodes.Contains(r.Surface))
            .MaxAsync(r => (double?)r.LengthFt, ct) ?? 0;

        db.Trips.Add(back);

        await CallOnCardAsync(db, back, JetCardCallSource.WayHome, ct);
        // The return counts as posted only after the batch saves, and it never runs without a save tracker.
        _market?.OnSaved(db, batch => batch.Posted(back, Now));
        _log.LogInformation("{Client} booked their return {From}->{To} for {Departs:yyyy-MM-dd HH:mm}Z{Direct}",
            back.ClientName, back.OriginIcao, back.DestinationIcao, back.DepartureWindowStartUtc,
            back.DirectToPlayer ? ", offered to you only" : "");
    }
}
