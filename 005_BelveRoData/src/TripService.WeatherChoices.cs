/*
 * For each confirmed trip whose next occupied, not-yet-departed leg touches an airport under an
 * open weather closure, prices an alternative and, if one exists, posts a weather-choice
 * happening, logs it and appends a news line. The trip's earlier happenings decide whether it may
 * take a choice, the hold and the priced offer shape what is posted, and price sensitivity sets
 * the loyalty value. Happenings are added to the context; this method does not save them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Trips;
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    private async Task WeatherChoiceTickAsync(SaveDbContext db, DateTime now, HappeningOptions o,
        List<string> news, CancellationToken ct)
    {
        // The weather closes. A trip whose next leg departs from or lands at ANY closed field takes
        // the choice window. One query that narrows only when there is weather at all —
        // a quiet grid costs nothing here.
        var wco = o.WeatherChoice;
        if (wco.Enabled && _disruptionRules is { Enabled: true } && _history is not null)
        {
            // Only open closures with no Source count, and several rows for one airport collapse
            // to the first, so each ICAO maps to one disruption.
            var wdi = (await db.AirportDisruptions.AsNoTracking().Where(d => d.EndedUtc == null && d.Source == null)
                .ToListAsync(ct)).GroupBy(d => d.AirportIcao).ToDictionary(g => g.Key, g => g.First());
            // With no closures, trips are never loaded.
            if (wdi.Count > 0)
                foreach (var trip in await db.Trips.Include(t => t.Legs).Include(t => t.Client)
                    .Where(t => t.Status == TripStatus.Booked).ToListAsync(ct))
                {
                    var leg = TripRules.NextLeg(trip);
                    // A leg with a block-out time has already departed and is skipped; a closure
                    // at either end qualifies.
                    if (leg is not { IsOccupied: true } || leg.BlockOutUtc is not null
                        || !wdi.ContainsKey(leg.FromIcao) && !wdi.ContainsKey(leg.ToIcao)) continue;
                    var posted = await db.TripHappenings.Where(h => h.TripId == trip.Id)
                        .ToListAsync(ct);
                    if (!WeatherChoices.Takes(trip, posted, o)) continue;
                    var hold = WeatherChoices.Hold(trip, leg, wdi, now, wco);
                    // A null hold or offer means the trip gets no choice this tick.
                    if (hold is null) continue;
                    // The routing is priced before the offer — and the offer is decided FROM it.
                    var offer = await WeatherOfferAsync(db, trip, leg, hold, wdi, o, ct);
                    if (offer is null) continue;
                    var priceSensitive = WeatherChoices.PriceSensitive(trip.Client, _moneyRules, wco);
                    var entry = trip.AgendaEntryId is { } eid
                        ? await db.ClientAgendaEntries.AsNoTracking().FirstOrDefaultAsync(e => e.Id == eid, ct) : null;
                    // Loyalty is 0.0 only when the client is price-sensitive and the trip is not
                    // forced to the weather default; the agenda entry is null when the trip has
                    // none.
                    var loyalty = priceSensitive && !WeatherChoices.MustGoForWeatherDefault(trip, entry, true, wco)
                        ? 0.0 : wco.AlternateLoyalty;
                    var ask = HappeningRules.PostWeather(trip, leg, offer, loyalty, now, o);
                    db.TripHappenings.Add(ask);
                    _log.LogInformation("Trip {Route}: weather choice posted for leg {Seq}, {Closed} closed {Wait} minutes, default {Default}",
                        Itinerary.Route(trip), leg.Sequence, hold.ClosedIcao(leg), hold.WaitMinutes,
                        offer.Default);
                    var wcard = HappeningRules.Card(ask, trip, leg, o);
                    // The deadline prints as invariant-culture HH:mm plus Z, e.g. 14:05Z.
                    news.Add($"{wcard.Title}: answer on the Trip page or the tablet by {ask.AnswerByUtc.ToString("HH:mm", Inv)}Z. {wcard.DefaultText}");
                }
        }
    }
}
