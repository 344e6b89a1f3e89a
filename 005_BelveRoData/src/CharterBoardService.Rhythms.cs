/*
 * Builds the charter market's per-region rhythm rows by combining loaded client data, the world
 * geography and the holiday calendar, and assigns each port to the region whose listed airport
 * lies nearest to it. It also loads client name pools, school calendars, culture zones and
 * institutions from files, adds up a boost from major nearby events, and merges measured and
 * recorded airport demand into one demand map. Results are cached in instance fields. GeoAsync
 * loads the geography lazily behind a semaphore. Season profiles, nearest-region answers and the
 * stop caches depend on that geography, which is why ForgetAirports clears them all together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Names;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Builds the charter market from the sim: region rhythms, the world's geography, client names
/// and airport demand.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <inheritdoc/>
    public async Task<IReadOnlyList<RegionRhythm>> RhythmsAsync(CancellationToken ct = default)
    {
        // When no client data loads, the result is an empty list and the geography is never read.
        RhythmOptions rhythm = _options.Rhythm;
        ClientData? data = LoadClientData();
        if (data is null)
        {
            return [];
        }

        WorldGeo geo = await GeoAsync(ct);
        IReadOnlyDictionary<string, IReadOnlySet<DateOnly>> holidays = await HolidayCalendarAsync(ct);
        DateTime utc = _time.GetUtcNow().UtcDateTime;
        var rows = new List<RegionRhythm>();
        foreach (Region region in data.Regions)
        {
            // Only the region's airports present in geo.Usable are kept, so a region with none is
            // skipped and the result can hold fewer rows than data.Regions.
            List<DestinationAirport> airports = region.Airports.Where(geo.Usable.ContainsKey).Select(i => geo.Usable[i]).ToList();
            if (airports.Count == 0)
            {
                continue;
            }

            // The region's position is the plain mean of its usable airports' coordinates; for
            // example, airports at longitudes 10 and 20 give 15.
            double longitude = airports.Average(a => a.Longitude);
            double latitude = airports.Average(a => a.Latitude);
            string? country = Country(region);
            // The plan keeps this region's curated destinations whose season covers 1 to 11
            // months, because a season of 0 or all 12 months carries no seasonal shape; a
            // destination without a character gets NoCharacter.
            List<SeasonalPlace> plan = geo.Curated.Where(d => region.Airports.Contains(d.Icao)
                    && d.SeasonMonths.Count > 0 && d.SeasonMonths.Count < 12)
                .Select(d => new SeasonalPlace(d.SeasonMonths, geo.Characters.GetValueOrDefault(d.Icao) ?? NoCharacter, d.Weight))
                .ToList();
            double[] season = SeasonOf(region, geo);
            // The holiday set is looked up by the upper-cased country code, and only when the
            // country is non-empty; otherwise PostingFactor receives null.
            double postingScale = WorldRhythm.PostingFactor(utc, longitude, country, rhythm,
                country is not null && country.Length > 0 && holidays.TryGetValue(country.ToUpperInvariant(), out IReadOnlySet<DateOnly>? holiday) ? holiday : null);
            // With SeasonsOn false the season factor is fixed at 1, but BusyMonth still receives
            // the full season profile.
            rows.Add(new RegionRhythm(region, longitude, latitude,
                rhythm.SeasonsOn ? WorldRhythm.SeasonAt(season, utc, longitude) : 1,
                WorldRhythm.Index(region.Id, utc, rhythm), postingScale, BusyMonth.Of(region.Id, season, utc, longitude, latitude, country, plan, rhythm)));
        }
        return rows;
    }

    /// <summary>One place's market-season profile, its airports' mean latitude blended in, cached per region.</summary>
    private double[] SeasonOf(Region region, WorldGeo geo) => _seasons.GetOrAdd(region.Id, _ =>
    {
        // Unlike the plan in RhythmsAsync, this takes every curated destination of the region,
        // including those with 0 or 12 season months.
        IEnumerable<(double Weight, IReadOnlySet<int> Months)> curated = geo.Curated
            .Where(d => region.Airports.Contains(d.Icao))
            .Select(d => (d.Weight, d.SeasonMonths));
        List<double> latitudes = region.Airports.Where(geo.Usable.ContainsKey).Select(i => geo.Usable[i].Latitude).ToList();
        // The mean latitude falls back to 0 when none of the region's airports is usable.
        return WorldRhythm.SeasonProfile(region.Id, curated, latitudes.Count > 0 ? latitudes.Average() : 0, Country(region), _options.Rhythm);
    });

    /// <summary>
    /// Wraps a destination as an origin, filling the remaining fields with null, 0 and 1.
    /// </summary>
    private static OriginAirport Origin(DestinationAirport d) => new(d.Icao, d.Name, d.Latitude, d.Longitude, null, 0, null, 1);

    /// <summary>The world's nation-wide geography, read once and kept until ForgetAirports clears it.</summary>
    private async Task<WorldGeo> GeoAsync(CancellationToken ct)
    {
        // _geo is read into a local once, so a concurrent ForgetAirports cannot null it between
        // the check and the return.
        WorldGeo? cached = _geo;
        if (cached is not null)
        {
            return cached;
        }

        // The gate lets one caller read the geography at a time, and _geo is checked again inside
        // because a waiter may find it already loaded by the caller ahead of it.
        await _geoGate.WaitAsync(ct);
        try
        {
            return _geo ?? await LoadWorldGeoAsync(ct);
        }
        finally
        {
            // Releasing in finally keeps the gate usable when the read fails or is cancelled after
            // the wait succeeded.
            _geoGate.Release();
        }
    }

    /// <inheritdoc/>
    public void ForgetAirports()
    {
        // Only geography-derived caches are dropped; name pools, school rules, culture zones, the
        // holiday country set and the demand map stay.
        _geo = null;
        _nearestRegion.Clear();
        _fuelStopRoutes.Clear();
        _seasons.Clear();
        _stopAirports = null;
        _stopRoutes.Clear();
    }

    internal Task<Region?> RegionOfAsync(string icao, CancellationToken ct) => NearestRegionAsync(icao, ct);

    /// <summary>What region a port belongs to: the one with the nearest listed airport by circle distance, cached.</summary>
    private async Task<Region?> NearestRegionAsync(string icao, CancellationToken ct)
    {
        // A cached null counts as found, so a port with no region is remembered and not searched
        // again.
        if (_nearestRegion.TryGetValue(icao, out Region? found))
        {
            return found;
        }

        Region? region = (await RegionNearAsync(icao, ct))?.Region;
        _nearestRegion[icao] = region;
        return region;
    }

    /// <inheritdoc/>
    public async Task<(Region Region, double DistanceNm)?> RegionNearAsync(string icao, CancellationToken ct = default)
    {
        WorldGeo geo = await GeoAsync(ct);
        ClientData? data = LoadClientData();
        // Returns null when client data is missing or the port is absent from geo.Airports, which
        // is looked up here rather than the Usable set.
        if (data is null || !geo.Airports.TryGetValue(icao, out Airport? target))
        {
            return null;
        }

        (Region Region, double DistanceNm)? best = null;
        // Every listed airport of every region is scanned, and the strict less-than keeps the
        // earlier region on ties; if A's airport and B's later airport are both 30 nm away, A
        // wins.
        foreach (Region region in data.Regions)
        {
            foreach (string icao_ in region.Airports)
            {
                if (geo.Airports.TryGetValue(icao_, out Airport? port))
                {
                    double nm = GeoMath.DistanceNm(target.Latitude, target.Longitude, port.Latitude, port.Longitude);
                    if (best is null || nm < best.Value.DistanceNm)
                    {
                        best = (region, nm);
                    }
                }
            }
        }

        return best;
    }

    private ClientNamer? ClientNamer()
    {
        // Naming exists only when a NameRegistry resolves, is on, and its client options have
        // UseCultures set; in every other case the result is null.
        NameRegistry? names = _services?.GetService(typeof(NameRegistry)) as NameRegistry;
        if (names?.On != true || names.Options?.Clients is not { UseCultures: true })
        {
            return null;
        }

        return new ClientNamer(names.Maker, names.MixFor, names.Options.Clients);
    }

    private ClientNamePools LoadNames()
    {
        // one read per service, so a board's several names do not reopen the file.
        return _names ??= LoadNames(_files.ClientNamesJson);
    }

    /// <summary>Countries that have school breaks on record, cached for the day.</summary>
    internal async Task<IReadOnlySet<string>> OpenHolidaysCountriesAsync(DateTime now, CancellationToken ct)
    {
        OpenHolidaysCountries? cached = _openHolidays;
        // The cached set is valid for the calendar date of now only, so the first call on a new
        // day queries the database again.
        if (cached is not null && cached.Day == now.Date)
        {
            return cached.Countries;
        }

        await using WorldDbContext world = await _worldFactory.CreateDbContextAsync(ct);
        // Distinct codes from the database are upper-cased and stored case-insensitively, so "de"
        // and "DE" become one entry.
        HashSet<string> countries = (await world.SchoolBreaks.AsNoTracking()
                .Select(b => b.CountryCode)
                .Distinct()
                .ToListAsync(ct))
            .Select(c => c.ToUpperInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _openHolidays = new OpenHolidaysCountries(now.Date, countries);
        return countries;
    }

    /// <summary>The school calendars, read once and kept; rows left out are logged.</summary>
    internal List<SchoolRule> SchoolRules()
    {
        // The first result is kept, including the empty list for a missing path, so later calls
        // never touch the file.
        if (_schoolRules is not null)
        {
            return _schoolRules;
        }

        string? path = _files.SchoolCalendarsCsv;
        if (path is null || !File.Exists(path))
        {
            return _schoolRules = [];
        }

        var dropped = new List<string>();
        using var reader = new StreamReader(path);
        // Parse records a reason for each row it rejects in dropped; each reason is logged as a
        // warning and the kept rules are returned either way.
        _schoolRules = SchoolCalendars.Parse(reader, dropped).ToList();
        foreach (string why in dropped)
        {
            _logger.LogWarning("School calendars: a row left out: {Why}", why);
        }

        return _schoolRules;
    }

    /// <summary>The culture zone grid. Null when it is switched off or its file is absent.</summary>
    internal CultureZones? Culture()
    {
        // The switch is checked on every call, so turning culture off returns null even after a
        // grid has been parsed and cached.
        if (!_options.Rhythm.Culture.Enabled)
        {
            return null;
        }

        string? path = _files.CultureZonesJson;
        // The file's existence is checked on each call but it is parsed only once; if the file
        // later disappears, the result is null even though a grid is cached.
        return path is null || !File.Exists(path) ? null : _culture ??= CultureZones.Parse(File.ReadAllText(path));
    }

    /// <summary>Boost from major real events near the origins, scaled by the tuning knob.</summary>
    private double EventBoost(IReadOnlyList<OriginAirport> origins, IReadOnlyList<RealEvent> realEvents, EventOptions eventOptions)
    {
        EventTripOptions options = _options.Clients.EventTrips;
        // The boost is a neutral 1 when the knob is zero or less, when there are no events, or
        // when the geography has not been loaded yet, since _geo is read without loading it.
        if (options.RegionBoostPerImportance <= 0 || realEvents.Count == 0 || _geo is not { } geo)
        {
            return 1;
        }

        double importance = 0;
        // Only major events count, and only when their airport is usable and within
        // NearbyOriginMaxNm of at least one origin; importances add up, so qualifying events of 2
        // and 3 pass 5 to WorldMarket.EventBoost.
        foreach (RealEvent e in realEvents.Where(e => EventRules.IsMajor(e, eventOptions)))
        {
            if (geo.Usable.TryGetValue(e.AirportIcao, out DestinationAirport? at)
                && origins.Any(x => GeoMath.DistanceNm(x.Latitude, x.Longitude, at.Latitude, at.Longitude) <= _options.NearbyOriginMaxNm))
            {
                importance += e.Importance;
            }
        }

        return WorldMarket.EventBoost(importance, options);
    }

    /// <summary>Read the client naming pools from a clientnames.json file.</summary>
    public static ClientNamePools LoadNames(string clientNamesJson)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(clientNamesJson));
        JsonElement root = doc.RootElement;
        // A missing list property yields an empty array.
        string[] List(string name) => root.TryGetProperty(name, out JsonElement list)
            ? list.EnumerateArray().Select(x => x.GetString()!).ToArray() : [];
        // The optional sections industrySuffixes, regionalNames and regionPrefixes become null
        // when absent, unlike the plain lists; each regionalNames entry must have first and last,
        // and each regionPrefixes entry is a pair of a string and its name array.
        return new ClientNamePools(
            List("firstNames"), List("lastNames"), List("companyPrefixes"), List("companySuffixes"),
            root.TryGetProperty("industrySuffixes", out JsonElement industry)
                ? industry.EnumerateObject().ToDictionary(p => p.Name, p => (IReadOnlyList<string>)p.Value.EnumerateArray().Select(x => x.GetString()!).ToArray())
                : null,
            List("companyPatterns"),
            List("familyPatterns"),
            root.TryGetProperty("regionalNames", out JsonElement regional)
                ? regional.EnumerateObject().ToDictionary(p => p.Name, p => new NamePool(
                    p.Value.GetProperty("first").EnumerateArray().Select(x => x.GetString()!).ToArray(),
                    p.Value.GetProperty("last").EnumerateArray().Select(x => x.GetString()!).ToArray()))
                : null,
            root.TryGetProperty("regionPrefixes", out JsonElement prefixed)
                ? prefixed.EnumerateArray().Select(x => (x[0].GetString()!, (IReadOnlyList<string>)x[1].EnumerateArray().Select(y => y.GetString()!).ToArray())).ToArray()
                : null);
    }

    /// <summary>The institutions list, read from its file; empty when the file is absent.</summary>
    public static IReadOnlyList<Institution> LoadInstitutions(string? institutionsCsv)
    {
        if (institutionsCsv is null || !File.Exists(institutionsCsv))
        {
            return [];
        }

        using var reader = new StreamReader(institutionsCsv);
        return Institution.Parse(reader);
    }

    private async Task<DemandMap> DemandMapAsync(IReadOnlyList<Region> regions, WorldGeo geo, CancellationToken ct)
    {
        AirportDemandOptions demandOptions = _options.Market.AirportDemand;
        // Demand is off, and the map is empty, when the source is absent or disabled.
        if (_airportDemand is null || !demandOptions.Enabled)
        {
            return DemandMap.Empty;
        }

        IReadOnlyList<AirportDemandWeight> measured = await _airportDemand.MeasuredAsync(ct);
        DemandKept? kept = _demand;
        // The kept map is reused only when the measured list is the very same instance and the
        // three ADS-B settings match; a new list with equal contents still rebuilds it.
        if (kept is not null && ReferenceEquals(kept.Rows, measured) && kept.Adsb == demandOptions.Adsb
                && kept.Band == demandOptions.AdsbBand && kept.Lowers == demandOptions.AdsbBandLowers)
        {
            return kept.Map;
        }

        // The ADS-B recording is read once and kept, and the estimate inputs are built from the
        // first call's regions and geography and kept as well.
        AdsbDemand? observed = demandOptions.Adsb ? _adsb ??= Adsb() : null;
        DemandMap map = AirportDemand.Combine(measured, regions, _estimateInputs ??= EstimateInputs(regions, geo), observed, demandOptions);
        _demand = new DemandKept(measured, demandOptions.Adsb, demandOptions.AdsbBand, demandOptions.AdsbBandLowers, map);
        return map;
    }

    /// <summary>The ADS-B recorded files, read once; empty when there is no recording to read.</summary>
    private static AdsbDemand Adsb()
    {
        // Both recorded files must sit in the data folder beside the application; if either is
        // missing, the result is empty.
        string assets = Path.Combine(AppContext.BaseDirectory, "data");
        string fromRegions = Path.Combine(assets, "region-demand-adsb.csv");
        string fromAirports = Path.Combine(assets, "airport-demand-adsb.csv");
        if (!File.Exists(fromRegions) || !File.Exists(fromAirports))
        {
            return AdsbDemand.Empty;
        }

        using StreamReader regions = File.OpenText(fromRegions);
        using StreamReader airports = File.OpenText(fromAirports);
        return AdsbDemand.Read(regions, airports);
    }
}
