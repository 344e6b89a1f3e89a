/*
 * Ends and bills an aircraft's open hangar rentals at block-out, then may book a hangar night
 * where it is parked. Rentals are billed before the booking checks run, so those checks see only
 * rentals that are still open. A three-second-limited weather read feeds the overnight-setting
 * decision, and the fuel quote is reused when one is supplied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    private async Task BillHangarNightsAsync(Aircraft jet, FlightLog log, SaveDbContext db, CancellationToken ct,
        FacilityOptions facilities, FuelQuote? parkedQuote)
    {
        var open = await db.HangarRentals
            .Where(h => h.AircraftId == jet.Id && h.EndedUtc == null)
            .ToListAsync(ct);
        // Rentals started at or after block-out stay open, and these alone reach the blocker check
        // below.
        foreach (var rental in open.Where(h => h.StartedUtc < log.BlockOutUtc))
        {
            await FboDeals.BillNightsAsync(
                db, _fuel, rental, log.BlockOutUtc!.Value, jet.Registration, ct);
            rental.EndedUtc = log.BlockOutUtc;
        }

        if (!facilities.HangarNights.Enabled || jet.HangarOvernight == HangarOvernight.Never
            || jet.ParkedFboId is not { } fboId
            || FacilityService.NightBlocker(jet, open.Where(h => h.EndedUtc is null)) is not null)
            return;
        Metar? readAt = null;
        // Linking keeps the caller's cancellation in force while adding a separate timeout.
        using var cutoff = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // The limit covers only the weather lookup, since the point lookup uses the caller's
            // token.
            cutoff.CancelAfter(TimeSpan.FromSeconds(3));
            if (_history is not null
                && await _fuel.AirportPointAsync(jet.LocationIcao, ct) is { } p)
                readAt = (await _history.MetarsBeforeAsync(
                        p, log.BlockInUtc ?? Now, 1.5, cutoff.Token))
                    .MaxBy(m => m.ObservedUtc);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { _log.LogInformation(
            "No METAR in time at {Icao} for {Registration}'s overnight setting",
            jet.LocationIcao, jet.Registration); }
        // With no reading, a null temperature and no precipitation are passed.
        if (!HangarNights.SettingBooks(jet.HangarOvernight,
            readAt?.TemperatureC, readAt is not null && DeIcing.Precipitating(readAt, facilities.DeIcing))) return;
        // A fresh quote is fetched only when none was passed in.
        var q = parkedQuote ?? await _fuel.QuoteAsync(jet.LocationIcao, ct);
        if (q.IsOwned(fboId)) return;
        var (_, rate, _, settingAbort) = await FboDeals.HangarRatesAsync(
            db, _fuel, _money, facilities, jet, jet.LocationIcao, fboId, log.BlockInUtc ?? Now, ct, q);
        // A non-positive rate books only when settingAbort is non-null.
        if (rate <= 0m && settingAbort is null) return;
        FboDeals.BookNight(db, jet, fboId, rate, log.BlockInUtc ?? Now);
        _log.LogInformation(
            "Hangar night booked by {Registration}'s setting at {Icao}: {Rate:N0} USD",
            jet.Registration, jet.LocationIcao, rate);
    }
}
