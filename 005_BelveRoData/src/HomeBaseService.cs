/*
 * Searches the imported airports for a home base or destination and builds one airport's detail
 * card. SearchAsync matches codes in the database first and then accent-blind names from a cached
 * list. PlacesAsync builds on it by adding cities, a country and nearby fields from a second
 * cached list. The cached lists are loaded lazily, kept only when non-empty and cleared by
 * ForgetAirports so a later import is seen. Only airports with at least one runway ever appear in
 * search results.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>Home base and destination search over the imported world airports.</summary>
public sealed class HomeBaseService(
    IDbContextFactory<WorldDbContext> worldFactory,
    FuelService fuel,
    CharterBoardService board,
    CharterOptions options) : IHomeBaseService
{
    /// <summary>True once the airport import has filled the world database.</summary>
    public async Task<bool> HasAirportsAsync(CancellationToken ct = default)
    {
        await using WorldDbContext world = await worldFactory.CreateDbContextAsync(ct);
        // Pending migrations are applied first, so the check also works against a database that
        // has not been created yet.
        await world.Database.MigrateAsync(ct);
        return await world.Airports.AnyAsync(ct);
    }

    public async Task<IReadOnlyList<HomeBaseMatch>> SearchAsync(
        string text, int max = 8, CancellationToken ct = default)
    {
        // Null input counts as empty, and max is held to 1..50. Input under two characters returns
        // an empty list without opening the database.
        string typed = (text ?? "").Trim();
        max = Math.Clamp(max, 1, 50);
        if (typed.Length < 2) return [];

        await using WorldDbContext world = await worldFactory.CreateDbContextAsync(ct);
        // Codes are compared upper-case, and the query orders shorter codes first, so typing "EG"
        // lists a four-letter "EG.." code ahead of any longer one.
        string ident = typed.ToUpperInvariant();

        // Codes first — a starts-with match never loses to a named match.
        List<HomeBaseMatch> byIdent = await world.Airports.AsNoTracking()
            .Where(a => a.Icao.StartsWith(ident) && a.Runways.Any())
            .OrderBy(a => a.Icao.Length).ThenBy(a => a.Icao)
            .Take(max)
            .Select(a => new HomeBaseMatch(a.Icao, a.Name, a.Municipality))
            .ToListAsync(ct);
        // Three letters may be an IATA code; exact IATA matches lead the codes.
        if (ident.Length == 3)
        {
            // An exact IATA hit may also start with the typed letters, so the merge below drops
            // those repeats from the ICAO list.
            List<HomeBaseMatch> byIata = await world.Airports.AsNoTracking()
                .Where(a => a.Iata == ident && a.Runways.Any())
                .Select(a => new HomeBaseMatch(a.Icao, a.Name, a.Municipality))
                .ToListAsync(ct);
            // For "LHR", the exact IATA airport comes first, then any ICAO codes starting with
            // "LHR" that are not already listed, all capped at max.
            byIdent = byIata.Concat(byIdent.Where(i => byIata.All(b => b.Icao != i.Icao)))
                .Take(max).ToList();
        }
        // Two-letter input stops at codes, and the name search is skipped once codes already fill
        // max.
        if (typed.Length < 3 || byIdent.Count >= max) return byIdent;

        // Names and cities read accent-blind (Eskişehir is Eskisehir).
        string folded = Fold(typed);
        // The cached name list is ordered longest runway first, so Take(max) keeps the largest
        // fields among the name or city hits.
        IEnumerable<HomeBaseMatch> byName = (await NamesAsync(ct))
            .Where(n => n.Folded.Contains(folded, StringComparison.Ordinal)
                    || n.CityFolded.Contains(folded, StringComparison.Ordinal))
            .Take(max).Select(n => new HomeBaseMatch(n.Icao, n.Name, n.City));

        // Code hits always lead, and a name hit for an airport already found by code is dropped.
        return [.. byIdent.Concat(byName.Where(n => byIdent.All(i => i.Icao != n.Icao))).Take(max)];
    }

    /// <summary>Drops the cached indexes so the next search reads the airports anew.</summary>
    public void ForgetAirports()
    {
        // The fields are volatile, and the next NamesAsync, PlacesAsync or Countries call reloads
        // whichever list is null.
        _names = null; _places = null; _countries = null;
    }

    /// <summary>What the operator is heading to — airports, cities, a country
    /// and the fields around the first airport match.</summary>
    public async Task<IReadOnlyList<PlaceMatch>> PlacesAsync(
        string text, int max = 8, CancellationToken ct = default)
    {
        string typed = (text ?? "").Trim();
        // Input under three characters gives the whole max to airports. Longer input asks for max
        // - 4 airports, at least 2, so max 8 leaves room for four cities, country or nearby lines.
        max = Math.Clamp(max, 1, 20);

        // The airport search runs first and every match keeps its code.
        IReadOnlyList<HomeBaseMatch> icaos = await SearchAsync(
            typed, typed.Length < 3 ? max : Math.Max(2, max - 4), ct);
        List<PlaceMatch> result = icaos
            .Select(a => new PlaceMatch("airport", a.Icao, a.Name, a.City)).ToList();
        // Short input stops at airport lines.
        if (typed.Length < 3) return result;

        // Every place with a runway, loaded once and cached.
        var places = await PlacesAsync(ct);
        string folded = Fold(typed);

        // Cities rank by how many operable airports they hold — Paris's four
        // fields are one pick, not four fights for its own name.
        var cities = places
            .Where(p => p.Folded.Length > 0 && p.Folded.Contains(folded, StringComparison.Ordinal))
            .GroupBy(p => (p.City, p.Region))
            .OrderByDescending(g => g.Key.City.Length == typed.Length ? 1 : 0)
            .ThenByDescending(g => g.Count())
            .Take(MostCities)
            .Select(g => new PlaceMatch("city", $"{g.Key.City}|{g.Key.Region}", g.Key.City,
                $"{g.Count()} airport{(g.Count() == 1 ? "" : "s")}"))
            .Where(c => c.Detail != "1 airport" || result.Count == 0)     // a one-airport city is the airport line's job
            .ToList();
        // Cities whose name is as long as the typed text (a whole-name hit) rank first, then
        // cities with more airports. A city with one airport is kept only when no airport line
        // exists. Cities go after the first airport line, or at the top when there is none.
        result.InsertRange(Math.Min(1, result.Count), cities);

        // A country by its airports' region code, matched on its folded name.
        var country = Countries(places)
            .Where(c => c.Folded.StartsWith(folded, StringComparison.Ordinal))
            .OrderBy(c => c.Name.Length).FirstOrDefault();
        // With no match, FirstOrDefault returns the default tuple, whose code is null, so no
        // country line is added. An exact folded name such as "france" goes to the top. A prefix
        // such as "fra" goes after the first airport and the cities.
        if (!string.IsNullOrEmpty(country.Code))
            result.Insert(country.Folded == folded ? 0 : Math.Min(1 + cities.Count, result.Count),
                new PlaceMatch("country", country.Code, country.Name, $"{country.Count:N0} airports"));

        // What lies around the first airport match — the longest fields within reach.
        PlaceMatch? first = result.FirstOrDefault(r => r.Kind == "airport");
        if (first is not null)
        {
            // The first airport line's coordinates anchor the nearby search.
            var at = places.FirstOrDefault(p => p.Icao == first.Code);
            var listed = result.Where(r => r.Kind == "airport").Select(r => r.Code).ToHashSet(StringComparer.Ordinal);
            // Fields already listed as airports are skipped. Those within NearbyNm are ranked by
            // longest runway, and at most MostNearby are kept, each labelled with its whole-mile
            // distance.
            var nearby = places.Where(p => !listed.Contains(p.Icao))
                .Select(p => (p, d: GeoMath.DistanceNm(at.Latitude, at.Longitude, p.Latitude, p.Longitude)))
                .Where(x => x.d <= NearbyNm).OrderByDescending(x => x.p.Longest).Take(MostNearby)
                .Select(x => new PlaceMatch("nearby", x.p.Icao, x.p.Name, $"{x.d:0} nm"));
            result.AddRange(nearby);
        }
        // A nearby line counts as an airport for duplicate removal, so the earlier line for the
        // same code wins. The result is cut to max.
        return [.. result.DistinctBy(r => (r.Kind == "nearby" ? "airport" : r.Kind, r.Code)).Take(max)];
    }

    /// <summary>Countries by the airports' two-letter region code, named and
    /// counted; kept once there are places to count.</summary>
    private IReadOnlyList<(string Code, string Name, string Folded, int Count)> Countries(
        IReadOnlyList<(string Icao, string Name, string City, string Folded, string Region, double Latitude, double Longitude, int Longest)> places)
    {
        // The country list is built from places and reused afterwards.
        if (_countries is not null) return _countries;
        // Only two-character region codes are grouped, ignoring case. Codes for which
        // PlaceSearch.CountryName returns an empty name are dropped.
        var all = places
            .Where(p => p.Region.Length == 2)
            .GroupBy(p => p.Region, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Code: g.Key.ToUpperInvariant(), Name: PlaceSearch.CountryName(g.Key), Count: g.Count()))
            .Where(c => c.Name.Length > 0)
            .Select(c => (c.Code, c.Name, Folded: Fold(c.Name), c.Count))
            .ToList();
        // An empty place list is never cached, so an import that finishes later still gets
        // counted.
        if (places.Count > 0) _countries = all;
        return all;
    }

    // The indexes, each loaded once.
    volatile IReadOnlyList<(string Icao, string Name, string City, string Folded, string Region,
        double Latitude, double Longitude, int Longest)>? _places;
    /// <summary>
    /// Radius for the nearby lines in PlacesAsync.
    /// </summary>
    const double NearbyNm = 30;
    private volatile IReadOnlyList<(string Code, string Name, string Folded, int Count)>? _countries;
    private volatile IReadOnlyList<(string Icao, string Name, string Folded, string City, string CityFolded)>? _names;

    /// <summary>
    /// Caps on city lines and nearby lines per result.
    /// </summary>
    private const int MostCities = 2, MostNearby = 3;

    private async Task<IReadOnlyList<(string Icao, string Name, string Folded, string City, string CityFolded)>> NamesAsync(CancellationToken ct)
    {
        // Two concurrent first calls may both load the list. The last assignment wins, and both
        // lists hold the same data.
        if (_names is not null) return _names;
        await using WorldDbContext world = await worldFactory.CreateDbContextAsync(ct);
        var names = (await world.Airports.AsNoTracking()
            .Where(a => a.Runways.Any())
            .Select(r => new { r.Icao, r.Name, r.Municipality, Longest = r.Runways.Max(x => x.LengthFt) })
            .ToListAsync(ct))
            .OrderByDescending(r => r.Longest).ThenBy(r => r.Name, StringComparer.Ordinal)
            .Select(r => (r.Icao, r.Name, Fold(r.Name),
                r.Municipality ?? "", Fold(r.Municipality ?? "")))
            .ToList();
        // As with places, an empty result is returned but not kept.
        if (names.Count > 0) _names = names;
        return names;
    }

    private async Task<IReadOnlyList<(string Icao, string Name, string City, string Folded, string Region, double Latitude, double Longitude, int Longest)>> PlacesAsync(CancellationToken ct)
    {
        if (_places is not null) return _places;
        await using WorldDbContext world = await worldFactory.CreateDbContextAsync(ct);
        // Each airport's longest runway is computed in the query. Null municipality and region
        // become empty strings, so the folded comparisons never meet null.
        var places = (await world.Airports.AsNoTracking()
            .Where(a => a.Runways.Any())
            .Select(r => new { r.Icao, r.Name, r.Municipality, r.Region,
                r.Latitude, r.Longitude, Longest = r.Runways.Max(x => x.LengthFt) })
            .ToListAsync(ct))
            .Select(r => (r.Icao, r.Name, r.Municipality ?? "", Fold(r.Municipality ?? ""),
                r.Region ?? "", r.Latitude, r.Longitude, (int)r.Longest))
            .ToList();
        if (places.Count > 0) _places = places;
        return places;
    }

    /// <summary>Lower-cased with the accents stripped, so names match accent-blind.</summary>
    internal static string Fold(string s)
    {
        // Decomposition splits "ü" into "u" plus a combining mark, which the loop then drops, so
        // "Zürich" folds to "zurich".
        string decomposed = s.Normalize(NormalizationForm.FormD);
        StringBuilder folded = new(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                folded.Append(char.ToLowerInvariant(c));
        }
        return folded.ToString();
    }

    /// <summary>The airport card — the airport, its longest hard-surface strip,
    /// its fuel setup and how far it sits from the nearest region.</summary>
    public async Task<HomeBaseDetails?> DetailsAsync(string icao, CancellationToken ct = default)
    {
        // Codes are stored upper-case, so input such as " egll" still finds the airport.
        icao = icao.Trim().ToUpperInvariant();
        await using WorldDbContext world = await worldFactory.CreateDbContextAsync(ct);
        Airport? a = await world.Airports.AsNoTracking()
            .Include(x => x.Runways).FirstOrDefaultAsync(x => x.Icao == icao, ct);
        if (a is null) return null;

        var hard = options.HardSurfaceCodes;
        // Only runways whose surface is in options.HardSurfaceCodes count. With none, the runway
        // text on the card is null.
        Runway? longest = a.Runways.Where(r => hard.Contains(r.Surface)).MaxBy(r => r.LengthFt);
        AirportFuelSetup setup = await fuel.AirportAsync(icao, ct);
        (Region Region, double Kilometers)? near = await board.RegionNearAsync(icao, ct);
        double nearby = options.NearbyOriginMaxNm;
        // A region from the fuel setup wins over the board's nearest region. RegionNm is then 0,
        // and otherwise it is the board's distance. FBOs show their display-name override when one
        // is set.
        return new HomeBaseDetails(
            icao, a.Name, a.ElevationFt,
            longest is null ? null : $"{longest.Designation}, {longest.LengthFt:N0} ft",
            a.HasTower, setup.Tier,
            Region: setup.Region ?? near?.Region,
            setup.Region is not null,
            RegionNm: setup.Region is not null ? 0 : near?.Kilometers,
            WorkInReach: near is { Kilometers: var km } && km <= nearby,
            ReachNm: nearby,
            Fbos: [.. setup.Fbos.Select(f => f.DisplayNameOverride ?? f.Name)]);
    }

}
