/*
 * Lets the player claim a weather waiver on the active trip. It reads the trip untracked to find
 * the airport code and time the claim concerns, looks up that airport's coordinates in the world
 * database, and fetches past reports for that spot. Only then does it enter _game, reload the trip
 * tracked, and compare the subject again. If the subject is unchanged, it judges, applies and
 * saves the claim; if not, it retries once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public async Task<WaiverResult> DeclareWeatherAsync(WeatherDeclaration kind, CancellationToken ct = default)
    {
        // Without either collaborator the claim fails with a message rather than throwing.
        if (_history is null || _waiver is null)
        {
            return new WaiverResult(false, null, "Weather reports aren't available.");
        }

        // Has no exit condition of its own: it ends only by return or exception, and the attempt
        // check below allows at most two passes.
        for (var attempt = 1; ; attempt++)
        {
            var now = Now;
            ValueTuple<string, DateTime> subject;

            await using (var lookup = await _saves.CreateDbContextAsync(ct))
            {
                var trip = await ActiveQuery(lookup).AsNoTracking().FirstOrDefaultAsync(ct)
                    ?? throw new InvalidOperationException("No active trip.");

                if (WeatherWaivers.Subject(trip, kind, now) is not { } nightly)
                {
                    return FixNotNeeded(kind);
                }

                subject = nightly;
            }

            AirportPoint airport;
            await using (var world = await _world.CreateDbContextAsync(ct))
            {
                // An unknown code still yields a point, with NaN coordinates, so the report lookup
                // always runs.
                airport = await world.Airports.AsNoTracking()
                    .Where(a => a.Icao == subject.Item1)
                    .Select(a => new AirportPoint(a.Icao, a.Latitude, a.Longitude))
                    .FirstOrDefaultAsync(ct)
                    ?? new AirportPoint(subject.Item1, double.NaN, double.NaN);
            }

            // Fetched before entering _game; the re-read below catches any trip change made
            // meanwhile.
            var reports = await _history.MetarsBeforeAsync(airport, subject.Item2, _waiver.LookBackHours, ct);

            using (await _game.EnterAsync(ct))
            {
                await using var store = await _saves.CreateDbContextAsync(ct);
                var active = await ActiveQuery(store).FirstOrDefaultAsync(ct)
                    ?? throw new InvalidOperationException("No active trip.");

                // Reuses the earlier now, so only a change to the trip itself should make the two
                // subjects differ.
                if (WeatherWaivers.Subject(active, kind, now) is not { } current)
                {
                    return FixNotNeeded(kind);
                }

                // Tuple equality compares both airport code and time, so a different airport or a
                // different time counts as a change.
                if (current != subject)
                {
                    // The itinerary changed while judging: try once more on the trip as it now is.
                    if (attempt < 2)
                    {
                        continue;
                    }

                    return new WaiverResult(false, null, "The trip changed as it was judged: declare it again.");
                }

                var result = WeatherWaivers.Judge(kind, subject.Item1, reports, Now);
                WeatherWaivers.Apply(active, kind, result, Now, _waiver);
                // Saved while still inside _game, so the waiver lands on the trip state just
                // compared.
                await store.SaveChangesAsync(ct);
                _log.LogInformation("Trip {Route}: {Note}", Itinerary.Route(active, " → "), result.Note);
                return result;
            }
        }
    }

    /// <summary>Nothing to judge: the active trip has no leg that kind of weather can hold up now.</summary>
    private static WaiverResult FixNotNeeded(WeatherDeclaration kind) => new(false, null,
        kind == WeatherDeclaration.Delay
            ? "Nothing on this trip is waiting on the weather: no delay to declare."
            : "Nothing on this trip is diverting: no diversion to declare.");
}
