/*
 * Builds a demand forecast for each region that has at least one airport within its search radius.
 * It reads holidays, cross-border events, company counts, posting history, open board jobs and
 * clients' open agenda entries for all origins in a few bulk queries. It then loops over the
 * origins and passes each one's share of that data to MarketForecast.Week and BusyMonth.Of.
 * Holidays come from a world database context and everything else from a save context; each
 * context is created and disposed within the call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// The forecast panel for the given regions. Each region's forecast is kept for
    /// ForecastOptions.CacheMinutes; the regions not kept, or kept too long, are worked out in one
    /// pass. Unknown region ids and regions with no airport in range are left out.
    /// </summary>
    public async Task<IReadOnlyList<RegionForecast>> ForecastAsync(IReadOnlyList<string> regionIds,
        CancellationToken ct = default)
    {
        ForecastOptions o = _forecast ?? new ForecastOptions();
        DateTime now = _time.GetUtcNow().UtcDateTime;
        List<Region> asked = Regions().Where(r => regionIds.Contains(r.Id)).ToList();
        List<Region> stale = asked.Where(r => !_forecasts.TryGetValue(r.Id, out var kept)
            || !kept.IsCompletedSuccessfully || now - kept.Result.Item1 > TimeSpan.FromMinutes(o.CacheMinutes)).ToList();
        if (stale.Count > 0)
            foreach (var (region, week, busy) in await ForecastAsync(stale, now, ct))
                _forecasts[region.Id] = Task.FromResult((now, MarketForecast.Of(region.Id, region.Name, week, busy, o)));
        var result = new List<RegionForecast>();
        foreach (Region region in asked)
            if (_forecasts.TryGetValue(region.Id, out var kept) && kept.IsCompletedSuccessfully)
                result.Add(kept.Result.Item2);
        return result;
    }

    /// <summary>
    /// Returns one tuple per region that has an airport in range; regions without airports are left
    /// out instead of being returned with empty figures.
    /// </summary>
    public async Task<IReadOnlyList<(Region Region, IReadOnlyList<ForecastFigures> Week, IReadOnlyList<string> BusyReasons)>>
        ForecastAsync(IReadOnlyList<Region> regions, DateTime now, CancellationToken ct)
    {
        // A missing forecastOptions field falls back to default ForecastOptions, so Days and
        // HistoryDays always have values to clamp below.
        ForecastOptions forecastOn = _forecast ?? new ForecastOptions();
        RhythmOptions rhythm = _options.Rhythm;
        EventTripOptions eventLift = _options.Clients.EventTrips;

        WorldGeo geo = await GeoAsync(ct);

        // The charter origins: every region the firm charters out of. No origins, no
        // forecast — there's nothing to fly from.
        var origins = regions
            .Select(x => (region: x, airports: RegionOrigins(x, geo)))
            .Where(x => x.airports.Count > 0)
            .ToList();
        // Returning here means an empty or airport-less region list never opens a database
        // context.
        if (origins.Count == 0)
            return Array.Empty<(Region, IReadOnlyList<ForecastFigures>, IReadOnlyList<string>)>();

        List<string> ids = origins.Select(x => x.region.Id).ToList();
        // The span is clamped to at least 1, so Days of zero or less still gives a one-day window
        // instead of an empty or reversed one.
        int span = Math.Max(1, forecastOn.Days);
        // fromDay keeps only the date part of now. For example, a span of 7 with a lift window of
        // 2.5 days gives windowEnd = fromDay + 7 + 3 + 1 = fromDay + 11; events are read from
        // fromDay − 1 to that day, and only those that can be placed are kept.
        DateOnly fromDay = DateOnly.FromDateTime(now);

        // The calendar is keyed by upper-cased country code and is looked up per origin in the
        // loop; a country missing from it leaves that origin's days null.
        var calendar = await HolidayCalendarAsync(ct);

        // Out over the week and the day after its last, plus the lift's own window, so an
        // event never steps in and out at the week's edges.
        DateOnly windowEnd = fromDay.AddDays(span + (int)Math.Ceiling(MarketForecast.LiftWindowDays(eventLift)) + 1);

        // One fetch for the whole window; without a calendar, or with no lift, the
        // forecast goes without events.
        List<RealEvent> events = _events is null || _worldFactory is null || eventLift.RegionBoostPerImportance <= 0
            ? []
            : (await _events.ListAsync(fromDay.AddDays(-1), windowEnd, ct)).Where(e => e.AirportIcao is not null || e.Latitude is not null).ToList();

        // A day's holiday names, by country.
        var holidayDays = new Dictionary<string, Dictionary<DateOnly, string>>(StringComparer.OrdinalIgnoreCase);

        // The origin countries, so only their holidays are kept.
        HashSet<string> reachable = origins.Select(x => Country(x.region)).OfType<string>()
            .Select(c => c.ToUpperInvariant()).ToHashSet();

        // The national holidays from the day before the week through the day after its
        // last, read once for all origin countries.
        if (rhythm.HolidaysOn && reachable.Count > 0)
        {
            await using WorldDbContext db = await _worldFactory.CreateDbContextAsync(ct);
            // Both bounds are inclusive in the query, so a span of 7 reads from fromDay − 1
            // through fromDay + 9.
            DateOnly from = fromDay.AddDays(-1), to = fromDay.AddDays(span + 2);
            var held = await db.PublicHolidays.AsNoTracking()
                .Where(h => h.IsNational && h.Date >= from && h.Date <= to)
                .Select(h => new { h.CountryCode, h.Date, h.Name })
                .ToListAsync(ct);
            foreach (var h in held)
            {
                string country = h.CountryCode.ToUpperInvariant();
                // reachable was upper-cased the same way, so the match holds however the database
                // cases its country codes.
                if (!reachable.Contains(country)) continue;
                if (!holidayDays.TryGetValue(country, out Dictionary<DateOnly, string>? at))
                    holidayDays[country] = at = [];
                // TryAdd keeps the first name met for a date, so a second national holiday on the
                // same day in the same country is dropped instead of throwing.
                at.TryAdd(h.Date, h.Name);
            }
        }

        // This context stays open for the rest of the method; every later query, including the
        // subqueries inside the agenda join, runs through it.
        await using SaveDbContext save = await _saveFactory.CreateDbContextAsync(ct);

        // The companies active in each origin region.
        Dictionary<string, int> origin = await save.MarketRegions.AsNoTracking()
            .Where(s => ids.Contains(s.RegionId)).ToDictionaryAsync(s => s.RegionId, s => s.Companies, ct);

        // What each region posted per class over the history window.
        IReadOnlyDictionary<string, IReadOnlyDictionary<AircraftClass, int>> byClassByRegion =
            await PostedByClassAsync(save, ids, now.AddDays(-Math.Max(1, forecastOn.HistoryDays)), now, ct);

        // The open jobs already on the board, per region and class.
        var postedRows = await save.Trips.AsNoTracking().Where(t =>
            t.Status == TripStatus.Open && t.RegionId != null
            && ids.Contains(t.RegionId!)
            && !t.IsFreelance && t.TenderKind == TenderKind.None && !t.DirectToPlayer)
            .GroupBy(t => new { t.RegionId, t.MinClass })
            .Select(g => new { g.Key.RegionId, g.Key.MinClass, Jobs = g.Count() })
            .ToListAsync(ct);
        // Because the rows were grouped on region and class together, each inner ToDictionary sees
        // a given MinClass only once per region.
        Dictionary<string, IReadOnlyDictionary<AircraftClass, int>> byClassByClass = postedRows
            .GroupBy(x => x.RegionId!)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyDictionary<AircraftClass, int>)g.ToDictionary(x => x.MinClass, x => x.Jobs));

        // end lies one day past the week, so a span of 7 puts it 8 days after now; an agenda entry
        // is kept when its PostAtUtc is before end and its LastMomentUtc is after now.
        DateTime end = now.AddDays(span + 1);
        bool loyalOn = _reputation is not null;
        // The loyalty bar is the higher of the two thresholds, with each one taken as 0 when its
        // options are absent; LoyalAt 40 and FirstToLoyalFrom 60 give 60.
        double loyalFrom = Math.Max(_reputation?.LoyalAt ?? 0, _clientLives?.Agenda.FirstToLoyalFrom ?? 0);
        // In the agenda query below, entries are ordered by Id before DistinctBy, so a shared
        // FirmDateKey keeps its lowest-Id entry, the one the board posts the date from. The
        // There/Engaged/Loyal/Preferred filter runs after that step, so if the kept entry fails
        // it, the firm date contributes nothing, even when another client's entry would have
        // passed.
        bool firmsFirst = _accounts is not null && _accounts.Enabled;

        // The clients' open agenda entries inside the week, kept only where the client is
        // at the origin and not already engaged, loyal elsewhere or served by its firm.
        var holdings = _clientLives?.AgendaOn != true
            ? []
            : (await save.ClientAgendaEntries.AsNoTracking().Where(e =>
                ids.Contains(e.RegionId) && e.Status == AgendaStatus.Planned
                    && e.PostAtUtc < end && e.LastMomentUtc > now)
                .Join(save.Clients.AsNoTracking(), e => e.ClientId, c => c.Id,
                    (e, c) => new
                    {
                        e.Id,
                        e.ClientId,
                        e.RegionId,
                        e.PostAtUtc,
                        e.LastMomentUtc,
                        e.StartUtc,
                        e.FirmDateKey,
                        c.PreferredClass,
                        There = c.CurrentIcao == e.OriginIcao,
                        Engaged = (c.Intent == ClientIntent.Requested || c.Intent == ClientIntent.Booked)
                            && c.IntentUntilUtc > now,
                        Loyal = loyalOn && save.ClientRelations.Any(r => r.ClientId == c.Id && !r.IsDormant
                            && r.Loyalty >= loyalFrom),
                        Preferred = firmsFirst && e.FirmDateKey != null && c.FirmId != null
                            && save.Firms.Any(f => f.Id == c.FirmId && f.PreferredCompanyId != null)
                    })
                .ToListAsync(ct))
                .OrderBy(d => d.Id)
                // One entry per firm date; an entry without one counts on its own.
                .DistinctBy(d => d.FirmDateKey ?? d.Id.ToString("N"))
                .Where(d => d.There && !d.Engaged && !d.Loyal && !d.Preferred)
                .ToList();

        // The agenda share cap passed on is 0 whenever the agenda is off or its options are
        // absent.
        var world = new ForecastRules(forecastOn, _options.Market, rhythm, eventLift,
            _options.MinClassWeights, _clientLives?.AgendaOn ?? false ? _clientLives.Agenda.MaxSharePercent : 0);

        var result = new List<(Region, IReadOnlyList<ForecastFigures>, IReadOnlyList<string>)>(origins.Count);
        foreach (var (region, airports) in origins)
        {
            // The region's point is the plain average of its airports' coordinates; lon goes into
            // the forecast inputs, and both lon and lat go to BusyMonth.
            double lon = airports.Average(x => x.Longitude), lat = airports.Average(x => x.Latitude);
            string? country = Country(region);
            // days stays null when the region has no country or the calendar has no entry for it.
            IReadOnlySet<DateOnly>? days = country is { Length: > 0 }
                && calendar.TryGetValue(country.ToUpperInvariant(), out IReadOnlySet<DateOnly>? d) ? d : null;
            List<ForecastEvent> regionEvents = events
                .Where(e => EventReaches(e, region, geo))
                .Select(e => ToForecastEvent(e, now))
                .ToList();
            // holidayDays uses a case-insensitive comparer, so the country needs no upper-casing
            // here; a missing country yields an empty map.
            Dictionary<DateOnly, string> holidayNames = country is { Length: > 0 }
                && holidayDays.TryGetValue(country, out Dictionary<DateOnly, string>? names)
                ? names : new Dictionary<DateOnly, string>();
            // ownByClass may be null for a region with no history, whereas posted falls back to an
            // empty map.
            IReadOnlyDictionary<AircraftClass, int>? ownByClass = byClassByRegion?.GetValueOrDefault(region.Id);
            IReadOnlyDictionary<AircraftClass, int> posted = byClassByClass.GetValueOrDefault(region.Id)
                ?? new Dictionary<AircraftClass, int>();
            // Only this region's agenda holdings are passed, each reduced to its post time, last
            // moment, start time and the client's preferred class.
            IReadOnlyList<ForecastFigures> week = MarketForecast.Week(new ForecastInputs(
                region.Id, region.Size, lon, country, origin.GetValueOrDefault(region.Id),
                SeasonOf(region, geo), days, holidayNames, regionEvents, ownByClass, posted,
                [.. holdings.Where(h => h.RegionId == region.Id).Select(h =>
                    new ForecastDate(h.PostAtUtc, h.LastMomentUtc, h.StartUtc, h.PreferredClass))]), world, now);
            // The region's curated places in season in some months but not all, as the busy
            // news reads them; places without a character fall back to NoCharacter.
            List<SeasonalPlace> budget = [.. geo.Curated
                .Where(d => region.Airports.Contains(d.Icao) && d.SeasonMonths.Count is > 0 and < 12)
                .Select(d => new SeasonalPlace(d.SeasonMonths, geo.Characters.GetValueOrDefault(d.Icao) ?? NoCharacter, d.Weight))];
            // Busy reasons are taken at the middle of the forecast span, so a span of 7 looks 3.5
            // days after now. With both seasons and the index off, the region gets no reasons.
            IReadOnlyList<string> busy = rhythm is null || rhythm.SeasonsOn || rhythm.IndexOn
                ? BusyMonth.Of(region.Id, SeasonOf(region, geo), now.AddDays(span / 2.0), lon, lat, country ?? "", budget, rhythm).Reasons
                : Array.Empty<string>();
            result.Add((region, week, busy));
        }
        // The result holds one entry per origin, in the same order as origins.
        return result;
    }
}
