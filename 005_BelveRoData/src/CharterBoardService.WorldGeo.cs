/*
 * Loads runways and airports through one context, then builds two destination sets: regular ones
 * from non-private database airports, and curated ones from the bundled CSV, checked against the
 * database. Both sets are merged by ICAO into one lookup and wrapped with per-airport traits in a
 * WorldGeo, which is also stored in _geo.
 */
using System.Collections.Frozen;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task<WorldGeo> LoadWorldGeoAsync(CancellationToken ct = default)
    {
        await using WorldDbContext db = await _worldFactory.CreateDbContextAsync(ct);

        var hard = _options.HardSurfaceCodes;
        // Only hard-surface runways are grouped, so an airport with soft runways alone has no
        // entry here and can't become a regular destination.
        Dictionary<string, double> longestHard = await db.Runways.AsNoTracking()
            .Where(r => hard.Contains(r.Surface))
            .GroupBy(r => r.AirportIcao)
            .Select(r => new { Icao = r.Key, LengthFt = r.Max(x => x.LengthFt) })
            .ToDictionaryAsync(x => x.Icao, x => x.LengthFt, ct);

        Dictionary<string, Airport> airports = await db.Airports.AsNoTracking()
            .ToDictionaryAsync(a => a.Icao, ct);

        // Missing client data gives an empty list, and region ICAOs absent from the database are
        // dropped, so IsRemote only sees known coordinates.
        var regionAirports = (LoadClientData()?.Regions ?? [])
            .SelectMany(r => r.Airports).Where(airports.ContainsKey)
            .Select(icao => { Airport a = airports[icao]; return (a.Latitude, a.Longitude); })
            .ToList();

        var allTypes = Enum.GetValues<TripType>().ToHashSet();
        // Every airport with a hard runway is a regular destination, open to every trip type, with
        // weight 1 and no country or season.
        var regular = longestHard.Where(kv => airports.ContainsKey(kv.Key))
            .Select(kv => (airport: airports[kv.Key], kv.Value))
            .Select(x => new DestinationAirport(x.airport.Icao, x.airport.Name,
                x.airport.Latitude, x.airport.Longitude, x.Value,
                null, 1, allTypes, null!, false))
            .ToList();

        var curated = new List<DestinationAirport>();
        var character = new Dictionary<string, IReadOnlySet<string>>(
            StringComparer.OrdinalIgnoreCase);
        // Curated rows are read only when the database has airports, since otherwise every row
        // would be skipped with a warning.
        if (airports.Count > 0)
        {
            using var reader = new StreamReader(_files.DestinationsCsv);
            foreach (CuratedDestination d in DestinationCsv.Parse(reader))
            {
                if (!airports.TryGetValue(d.Icao, out Airport? a))
                {
                    _logger.LogWarning(
                        "Curated destination {Icao} isn't in the sim airport database; skipped", d.Icao);
                    continue;
                }
                // A curated airport with no hard runway is kept with a length of 0.
                curated.Add(new DestinationAirport(a.Icao, a.Name, a.Latitude, a.Longitude,
                    longestHard.GetValueOrDefault(a.Icao), d.Country, d.Weight, d.TripTypes,
                    d.SeasonMonths, true, RemoteAirports.IsRemote(a.Latitude, a.Longitude, regionAirports, RemoteReachNm)));
                // Empty trait sets aren't stored, and a repeated ICAO overwrites earlier traits.
                if (d.Character is { Count: > 0 } traits) character[a.Icao] = traits;
            }
        }

        // One entry per destination: curated entries override the database's entry
        // for the same airport.
        Dictionary<string, DestinationAirport> byIcao = regular
            .ToDictionary(d => d.Icao);
        // Regular keys come from a dictionary, so they're unique; a curated ICAO listed twice
        // keeps its last entry here, while both stay in curated.
        foreach (DestinationAirport d in curated) byIcao[d.Icao] = d;

        _logger.LogInformation(
            "World market airports: {Usable} usable ({Curated} curated, {Remote} remote) of {All} in the sim database",
            byIcao.Count, curated.Count, byIcao.Values.Count(d => d.Remote), airports.Count);

        var geo = new WorldGeo(airports, curated, regular, byIcao, character);
        // Only publish a usable world. An empty airport database (bundle not loaded yet, or a
        // dev DB pointed at another aircraft's sim folder) would hand back an all-empty world,
        // and every redetect would be "handled" before the real bundle lands.
        if (airports.Count > 0) _geo = geo;
        // The world is returned even when it wasn't cached.
        return geo;
    }

    /// <summary>The usable destinations by code, and the curated ones, from the cached geography.</summary>
    public async Task<(IReadOnlyDictionary<string, DestinationAirport> Airports, IReadOnlyList<DestinationAirport> Curated)> AirportsAsync(
        CancellationToken ct = default)
    {
        var geo = await GeoAsync(ct);
        return (geo.Usable, geo.Curated);
    }

    /// <summary>The id of the region nearest the airport; null where none is.</summary>
    public async Task<string?> RegionIdAsync(string icao, CancellationToken ct = default)
        => (await RegionOfAsync(icao, ct))?.Id;

    /// <summary>The country of the region nearest the airport; null where none is, or it names none.</summary>
    public async Task<string?> CountryAsync(string icao, CancellationToken ct = default)
        => await RegionOfAsync(icao, ct) is { } region ? Country(region) : null;

    /// <summary>The regions of the client data, read once and kept; empty without a client pool.</summary>
    public IReadOnlyList<Region> Regions() => LoadClientData()?.Regions ?? [];

    /// <summary>The same regions as Regions, for callers across the wire.</summary>
    public Task<IReadOnlyList<Region>> RegionsAsync(CancellationToken ct = default) => Task.FromResult(Regions());

    /// <summary>Each known airport's position from the cached geography; unknown codes are left out.</summary>
    public async Task<IReadOnlyDictionary<string, (double Lat, double Lon)>> PositionsAsync(
        IEnumerable<string> icaos, CancellationToken ct = default)
    {
        var geo = await GeoAsync(ct);
        return icaos.Distinct().Where(geo.Airports.ContainsKey)
            .ToDictionary(i => i, i => (geo.Airports[i].Latitude, geo.Airports[i].Longitude));
    }

    /// <summary>Each known airport's name from the cached geography; unknown codes are left out.</summary>
    public async Task<IReadOnlyDictionary<string, string>> NamesAsync(
        IEnumerable<string> icaos, CancellationToken ct = default)
    {
        var geo = await GeoAsync(ct);
        return icaos.Distinct().Where(geo.Airports.ContainsKey)
            .ToDictionary(i => i, i => geo.Airports[i].Name);
    }
}
