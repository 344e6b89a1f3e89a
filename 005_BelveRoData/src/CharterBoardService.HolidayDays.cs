/*
 * Returns each country's holiday days, or an empty map when holidays are off, and reuses a result
 * younger than one hour. A fresh load reads national holidays and, if enabled, school breaks for
 * the date window. It groups both by upper-case country code and wraps each country's dates and
 * compiled break calendar in a HolidayDays set. The optional cultural calendar can then rebuild a
 * country's set before the whole map replaces the shared cache.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    // Holidays off: no country keeps a day.
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<DateOnly>> NoHolidays = new Dictionary<string, IReadOnlySet<DateOnly>>();

    public async Task<IReadOnlyDictionary<string, IReadOnlySet<DateOnly>>> LoadHolidayDaysAsync(CancellationToken ct = default)
    {
        if (!_options.Rhythm.HolidaysOn) return NoHolidays;

        var now = _time.GetUtcNow().UtcDateTime;
        // The cache field is read once into a local, so the age check and the returned map come
        // from the same snapshot.
        var cache = _holidays;
        if (cache is not null && now - cache.ReadUtc < TimeSpan.FromHours(1))
            return cache.ByCountry;

        var today = DateOnly.FromDateTime(now);
        var from = today.AddDays(-14);
        // The horizon is at least 30 days: LaterMaxDays 10 gives a window from today-14 to
        // today+44.
        var to = today.AddDays(Math.Max(_options.LaterMaxDays, 30) + 14);

        await using var db = await _worldFactory.CreateDbContextAsync(ct);

        var national = await db.PublicHolidays.AsNoTracking()
            .Where(h => h.IsNational && h.Date >= from && h.Date <= to)
            .Select(h => new { h.CountryCode, h.Date })
            .ToListAsync(ct);

        var school = _options.Rhythm.Seasons.Holidays.School;
        Dictionary<string, SchoolBreakCalendar> breaks = school.Enabled
            ? (await db.SchoolBreaks.AsNoTracking()
                .Where(b => b.End >= from && b.Start <= to)
                .ToListAsync(ct))
                .GroupBy(b => b.CountryCode.ToUpperInvariant())
                .ToDictionary(g => g.Key, g => SchoolBreakCalendar.Build(g, school.MinBreakDays))
            : new Dictionary<string, SchoolBreakCalendar>();

        var byCountry = national
            .GroupBy(h => h.CountryCode.ToUpperInvariant())
            .ToDictionary(g => g.Key,
                g => (IReadOnlySet<DateOnly>)new HolidayDays(g.Select(x => x.Date), breaks.GetValueOrDefault(g.Key)));

        // Countries with school breaks but no national holiday in the window still get an entry,
        // with no fixed dates.
        foreach (var (country, calendar) in breaks.Where(kv => !byCountry.ContainsKey(kv.Key)))
            byCountry[country] = new HolidayDays(Array.Empty<DateOnly>(), calendar, null, null);

        // Cultural observances: PeriodsOn merges periods into the holiday rhythm;
        // FestivalsOn adds festival days that no held day already covers.
        if (Culture() is { } cal)
        {
            var culture = _options.Rhythm.Culture;
            foreach (var country in cal.Zones.SelectMany(z => z.Countries).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(c => c.ToUpperInvariant()))
            {
                var held = byCountry.GetValueOrDefault(country) as HolidayDays;

                var festivals = culture.FestivalsOn
                    ? cal.Festivals(country, from, to)
                        .Where(f => held is null || !held.Any(d => Math.Abs(d.DayNumber - f.Start.DayNumber) <= culture.NagerWithinDays))
                        .ToList()
                    : new List<CultureSpan>();
                var periods = culture.PeriodsOn
                    ? cal.Periods(country, from, to).ToList()
                    : new List<CultureSpan>();
                if (festivals.Count == 0 && periods.Count == 0) continue;

                // Each festival adds every day from Start to End inclusive, so the 3rd to the 5th
                // adds three days.
                var dates = (held ?? Enumerable.Empty<DateOnly>())
                    .Concat(festivals.SelectMany(f => Enumerable.Range(0, f.End.DayNumber - f.Start.DayNumber + 1)
                        .Select(i => f.Start.AddDays(i))));
                byCountry[country] = new HolidayDays(dates, held?.School, periods, festivals);
            }
        }

        _holidays = new HolidayCalendar(now, byCountry);
        return byCountry;
    }
}
