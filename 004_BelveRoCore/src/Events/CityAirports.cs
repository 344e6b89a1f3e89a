/*
 * Resolves an event's city and country to a served airport ICAO and, separately, to a gazetteer
 * position. The constructor fills every index once, and nothing shown writes to them afterwards.
 * It builds a city-and-country index and a city-only index of airports from the regions, an
 * airport-to-region map, and gazetteer points stored largest population first. Find and Locate
 * normalise their input the same way: swap a known spelling for its English name, cut anything
 * from the first comma, then look up the key, retrying once through the alias table. Without a
 * recognised country, Find answers only when a city name leads to exactly one airport.
 */
using System.Globalization;
using BelveRo.Core.Fuel;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Events;

/// <summary>
/// Resolves the city an event plays in to one of our airports, using the same spine the fare engine does
/// (<see cref="Region"/>s). Matching on the city name keeps an event at the airport of the region that
/// prices it.
/// </summary>
public sealed class CityAirports
{
    // Local-language, older and district spellings the feed uses, mapped to the English city the regions name.
    private static readonly Dictionary<string, string> Aliases = BuildAliases();

    /// <summary>
    /// Keyed by the normalised city and the region's own Country value. TryAdd keeps the first
    /// region that claims a pair, so region order decides any clash.
    /// </summary>
    private readonly Dictionary<(string City, string Country), string> _byCityAndCountry = new();
    /// <summary>
    /// Every airport a city name reaches, across all countries. FindExact treats a set of more than
    /// one as ambiguous and returns null.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _byCity = new(StringComparer.Ordinal);

    /// <summary>Language/script and place-name variants that do not change the place: same city, new spelling.</summary>
    private static Dictionary<string, string> BuildAliases()
    {
        // Keys are stored already normalised by EventRules.Key, so every lookup must pass its text
        // through the same function before an ordinal match.
        Dictionary<string, string> aliases = new(StringComparer.Ordinal);

        // Only the spelling is normalised. The English value stays as written and is normalised
        // when it is looked up. If two spellings normalise to the same key, TryAdd keeps the
        // first.
        foreach (var (native, english) in new[]
        {
            ("Bangalore", "Bengaluru"),
            ("Köln", "Cologne"),
            ("München", "Munich"),
            ("Brooklyn", "New York"),
            ("Manhattan", "New York"),
            ("Queens", "New York"),
            ("NYC", "New York"),
            ("New York City", "New York"),
            ("Bombay", "Mumbai"),
            ("Peking", "Beijing"),
            ("Kiev", "Kyiv"),
            ("Lisboa", "Lisbon"),
            ("Praha", "Prague"),
            ("Wien", "Vienna"),
            ("Roma", "Rome"),
            ("Milano", "Milan"),
            ("Napoli", "Naples"),
            ("Genève", "Geneva"),
            ("Sidney", "Sydney"),
            ("Frankfurt am Main", "Frankfurt"),
            // Metro-area locality names the feed uses in place of the region's own city.
            ("San Jose", "San Francisco"),
            ("Sunnyvale", "San Francisco"),
            ("Mountain View", "San Francisco"),
            ("Santa Clara", "San Francisco"),
            ("Palo Alto", "San Francisco"),
            ("Oakland", "San Francisco"),
            ("Cambridge, MA", "Boston"),
            ("Düsseldorf", "Dusseldorf"),
            ("Nürnberg", "Nuremberg"),
            ("Goa", "Panaji"),
            ("Panjim", "Panaji")
        })
            aliases.TryAdd(EventRules.Key(native), english);
        return aliases;
    }

    /// <summary>
    /// Each suffix carries its leading space, so only a separate trailing word is stripped. For
    /// example, "Washington DC" also yields "Washington".
    /// </summary>
    private static readonly string[] AreaWords = [" Bay", " DC", " Area", " Metro", " City"];

    /// <param name="regions">The same spine the fare engine prices from; cities match by region NAME.</param>
    /// <param name="cities">UN city locations, used to place a city on the map.</param>
    public CityAirports(IEnumerable<Region> regions, IEnumerable<CityPoint>? cities = null)
    {
        // Biggest first, so a city with two UN entries (São Paulo, Johannesburg) resolves to the one people mean.
        foreach (var c in (cities ?? []).OrderByDescending(c => c.Population))
            if (!_points.ContainsKey((EventRules.Key(c.Name), c.Country)))
                _points[(EventRules.Key(c.Name), c.Country)] = c;

        // Regions are read in the order given, and the first one wins both the airport-to-region
        // entry and each city-and-country pair.
        foreach (var region in regions)
        {
            // This runs before the FirstAirport check, so airports of a region with no first
            // airport still resolve through RegionOf.
            foreach (var airport in region.Airports)
                _regionOf.TryAdd(airport, region.Id);

            // Only a region's first airport is routed to. Its other airports are never returned by
            // Find.
            var airport0 = region.FirstAirport;
            if (airport0 is null) continue;
            foreach (string city in Cities(region.Name))
            {
                _byCityAndCountry.TryAdd((city, region.Country), airport0);
                // The set is created on first use and shared with the dictionary entry, so later
                // regions add to the same set.
                if (!_byCity.TryGetValue(city, out var set)) _byCity[city] = set = [];
                set.Add(airport0);
            }
        }
    }

    // PredictHQ’s city tags carry the venue’s own locality-entity vocabulary (`cbsa+greater-london`,
    // `cbsa+kuala-lumpur`), so the match works from both ends: the region name’s own parts
    // (“San Francisco Bay Area” → “San Francisco”), plus those parts minus their area words
    // (“Greater London” → “London”, “Kuala Lumpur Metro” → “Kuala Lumpur”, “Washington DC” → “Washington”).
    // Ambiguous names are dropped at Find time, so an extra derived form can never misroute a fare.
    private static IEnumerable<string> Cities(string name)
    {
        // Splits on " and ", commas and " & ", trimming parts and dropping blanks. For example,
        // "Dallas and Fort Worth" gives "Dallas" and "Fort Worth".
        foreach (var part in name.Split([" and ", ",", " & "], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            yield return EventRules.Key(part);
            // The length guard needs more than two characters left after removing the suffix. A
            // part yields one extra form for each suffix it ends with, so "New York City" gives
            // both the full key and "New York".
            foreach (var area in AreaWords)
                if (part.EndsWith(area, StringComparison.OrdinalIgnoreCase) && part.Length > area.Length + 2)
                    yield return EventRules.Key(part[..^area.Length]);
        }
    }

    /// <summary>Lannetro airport ICAO for a city + country (ISO-2 from the calendar), if Lannetro serves it.</summary>
    /// <param name="city">PredictHQ city tag, e.g. “Tokyo”, “Frankfurt Am Main”, “Köln”.</param>
    /// <param name="country">Event’s country: an ISO-2 code or an English country name.</param>
    public string? Find(string city, string country)
    {
        if (string.IsNullOrWhiteSpace(city)) return null;
        // The alias is tried before the comma cut, so a whole spelling such as "Cambridge, MA"
        // maps to Boston instead of being reduced to "Cambridge".
        if (Aliases.TryGetValue(EventRules.Key(city), out var aliased)) city = aliased;

        // A locality such as "Fort Lauderdale, FL" matches on its city part.
        var comma = city.IndexOf(',');
        // A comma at position 0 leaves the name whole.
        if (comma > 0) city = city[..comma];

        // The retry aliases the comma-trimmed name. For example, "Köln, NRW" has no alias as a
        // whole, is cut to "Köln", misses, then maps to "Cologne".
        return FindExact(city, country) ?? (Aliases.TryGetValue(EventRules.Key(city), out var english) ? FindExact(english, country) : null);
    }

    /// <summary>The venue’s position (latitude, longitude), when the gazetteer has it; a free second reading of the city.</summary>
    public (double Latitude, double Longitude)? Locate(string city, string country)
    {
        // Unlike Find, there is no city-only fallback: an unrecognised country always gives null.
        if (string.IsNullOrWhiteSpace(city) || CountryCode(country) is not { } iso) return null;
        if (Aliases.TryGetValue(EventRules.Key(city), out var mapped)) city = mapped;
        var comma = city.IndexOf(',');
        if (comma > 0) city = city[..comma];
        // Runs the same two-step lookup as Find, but against gazetteer points, whose country is
        // the uppercased ISO2 column.
        CityPoint? p = _points.GetValueOrDefault((EventRules.Key(city), iso)) ?? (Aliases.TryGetValue(EventRules.Key(city), out var english) ? _points.GetValueOrDefault((EventRules.Key(english!), iso)) : null);
        return p is null ? null : (p.Latitude, p.Longitude);
    }

    /// <summary>One city of the gazetteer — a “cbsa+” vocabulary entry — with where it is and how big it is.</summary>
    public sealed record CityPoint(string Name, string Country, double Latitude, double Longitude, long Population);

    /// <summary>The gazetteer in file order; rows without a readable position are skipped.</summary>
    public static IReadOnlyList<CityPoint> ParseCities(TextReader reader)
    {
        // Every row is read first and then filtered. A row with an unparseable latitude or
        // longitude is skipped silently.
        var table = CsvTable.Read(reader, "UN cities CSV");
        var cities = new List<CityPoint>();
        foreach (var row in table.Rows)
            if (double.TryParse(row.Get("Latitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                double.TryParse(row.Get("Longitude"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                cities.Add(new(Name: row.Get("Name"), Country: row.Get("ISO2").ToUpperInvariant(), Latitude: lat, Longitude: lon,
                    Population: long.TryParse(row.Get("Population2025"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0));
        return cities;
    }

    // Biggest first: one name can serve two cities (São Paulo), and a city comes before a suburb sharing
    // the name, so a single name answers with the place people mean.
    private readonly Dictionary<(string City, string Country), CityPoint> _points = new();
    private string? FindExact(string city, string country)
    {
        // Normalised the same way the constructor normalised region city names.
        var key = EventRules.Key(city);
        // With a recognised country the lookup is strict: a miss returns null and never falls back
        // to the city-only index.
        if (CountryCode(country) is { } iso)
            return _byCityAndCountry.GetValueOrDefault((key, iso));

        // No known country: fall back to the region only when the city resolves unambiguously.
        return _byCity.TryGetValue(key, out var set) && set.Count == 1 ? set.First() : null;
    }

    /// <summary>Lannetro region Id for an ICAO.</summary>
    public string? RegionOf(string? icao) => icao is null ? null : _regionOf.GetValueOrDefault(icao);

    /// <summary>
    /// Case-insensitive, so a lowercase ICAO code finds its region.
    /// </summary>
    private readonly Dictionary<string, string> _regionOf = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>"GB", or null for an unknown country, which makes "London" ambiguous and Find null.</summary>
    public static string? CountryCode(string country)
    {
        if (string.IsNullOrWhiteSpace(country)) return null;
        var c = country.Trim();
        // Any two ASCII letters not in the table are accepted as an ISO-2 code without checking
        // that the country exists. For example, "gb" becomes "GB" and "UK" goes through the table
        // to "GB", as do names and three-letter codes.
        if (c.Length == 2 && c.All(char.IsAsciiLetter)) return CountryNames.GetValueOrDefault(EventRules.Key(c)) ?? c.ToUpperInvariant();
        return CountryNames.GetValueOrDefault(EventRules.Key(c));
    }

    // Country names and ISO-3 codes to ISO-2 codes.
    private static readonly Dictionary<string, string> CountryNames = BuildCountryNames();

    /// <summary>Every region .NET knows, by English name and ISO-3 code, plus common English exonyms.</summary>
    private static Dictionary<string, string> BuildCountryNames()
    {
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        // Walks every specific culture. Several cultures share a region, and TryAdd keeps the
        // first mapping for each key.
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            // Building a RegionInfo can throw ArgumentException for some culture names; those
            // cultures are skipped.
            try { region = new(culture.Name); } catch (ArgumentException) { continue; }
            if (region.TwoLetterISORegionName.Length != 2) continue;
            names.TryAdd(EventRules.Key(region.EnglishName), region.TwoLetterISORegionName);
            names.TryAdd(EventRules.Key(region.ThreeLetterISORegionName), region.TwoLetterISORegionName);
        }
        // The indexer overwrites, so these names win over any entry with the same key derived from
        // the cultures.
        foreach (var (alias, iso) in new[]
        {
            ("USA", "US"), ("U.S.A.", "US"), ("United States of America", "US"),
            ("UK", "GB"), ("U.K.", "GB"), ("England", "GB"), ("Scotland", "GB"), ("Wales", "GB"), ("Northern Ireland", "GB"),
            ("Czech Republic", "CZ"), ("Czechia", "CZ"), ("Turkey", "TR"), ("Türkiye", "TR"),
            ("South Korea", "KR"), ("Korea", "KR"), ("UAE", "AE"), ("Russia", "RU"),
            ("Vietnam", "VN"), ("The Netherlands", "NL"), ("Holland", "NL"), ("Taiwan", "TW"), ("Hong Kong", "HK")
        })
            names[EventRules.Key(alias)] = iso;
        return names;
    }
}
