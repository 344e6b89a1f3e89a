/*
 * The world market's pass over the board. Open market jobs past their expiry lapse; then each
 * region's board is topped up toward its target (WorldMarket.Target) with charters the generator
 * draws from the region's usable airports, the curated destinations and the random pool. Everything is
 * saved in one go, and the pass says what it did, or why the board had nothing to work from.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// One market pass: lapses the expired open jobs, then posts new ones in every region short of
    /// its target. Problem is set, and nothing is posted, when there are no regions, no priced
    /// aircraft types or no usable airports.
    /// </summary>
    internal async Task<(MarketPass Pass, string? Problem)> RefreshAsync(CancellationToken ct = default)
    {
        using var turn = await _game.EnterAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var now = _time.GetUtcNow().UtcDateTime;
            await using var save = await _saveFactory.CreateDbContextAsync(ct);
            var expired = await save.Trips
                .Where(t => t.Status == TripStatus.Open && t.CompanyId == null && t.ExpiresUtc <= now)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.Status, TripStatus.Expired), ct);
            var regions = Regions();
            var geo = await GeoAsync(ct);
            var profiles = ClassProfiles.Build(await save.AircraftTypes.AsNoTracking().ToListAsync(ct));
            if (regions.Count == 0 || profiles.Count == 0 || geo.Usable.Count == 0)
                return (new MarketPass(regions.Count, 0, 0, expired, 0, 0),
                    "The market has no regions, priced aircraft types or airports to post from.");
            var generator = WithStops(new CharterGenerator(_options, _economy, profiles, LoadNames(), Random.Shared), geo, profiles);
            var open = (await save.Trips.AsNoTracking()
                    .Where(t => t.Status == TripStatus.Open && t.CompanyId == null && t.RegionId != null)
                    .Select(t => t.RegionId!).ToListAsync(ct))
                .GroupBy(r => r).ToDictionary(g => g.Key, g => g.Count());
            var posted = 0;
            foreach (var region in regions)
            {
                var origins = RegionOrigins(region, geo);
                var wanted = WorldMarket.Target(region.Size, _options.Market) - open.GetValueOrDefault(region.Id);
                if (origins.Count == 0 || wanted <= 0) continue;
                foreach (var job in generator.Generate(wanted, origins, geo.Curated, geo.RandomPool, now))
                {
                    job.RegionId = region.Id;
                    save.Trips.Add(job);
                    posted++;
                }
            }
            await save.SaveChangesAsync(ct);
            return (new MarketPass(regions.Count, 0, posted, expired, 0, 0), null);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A region's words for its city profile, or null for a region the client data has not: its
    /// airports, the curated destinations and institutions and teams at them, what each airport is
    /// known for, its season profile and the financial centre among its airports (null when it has
    /// none). Place names and airport shares are not kept by the board, so they stay empty.
    /// </summary>
    public async Task<RegionInputs?> RegionInputsAsync(string regionId, CancellationToken ct = default)
    {
        var data = LoadClientData();
        if (data?.Regions.FirstOrDefault(r => r.Id == regionId) is not { } region) return null;
        var geo = await GeoAsync(ct);
        bool In(string icao) => region.Airports.Contains(icao);
        var airports = region.Airports.Select(icao => geo.Airports.GetValueOrDefault(icao)).OfType<Airport>()
            .Select(a => new CityAirport(a.Icao, a.Name, null, false)).ToList();
        // Reads the financial centres into _centres when they have not been read yet.
        NetworkCentres([region]);
        return new RegionInputs(region, airports, [.. geo.Curated.Where(d => In(d.Icao))],
            geo.Characters.Where(c => In(c.Key)).ToDictionary(c => c.Key, c => c.Value),
            new Dictionary<string, string>(), [.. data.Institutions.Where(i => In(i.AirportIcao))],
            [.. data.Teams.Where(t => In(t.AirportIcao))], SeasonOf(region, geo),
            _centres?.FirstOrDefault(c => In(c.Icao))!,
            PositionOf: icao => geo.Airports.TryGetValue(icao, out var a) ? (a.Latitude, a.Longitude) : null);
    }
}
