namespace BelveRo.Core.Market;

/// <summary>
/// A generated region layer build: the regions, the cities without an airport, the countries
/// the region pattern could not claim, and the curated countries.
/// </summary>
public sealed record RegionBuild(
    IReadOnlyList<GeneratedRegion> Regions,
    IReadOnlyList<UnCity> WithoutAirport,
    IReadOnlyList<string> CountriesWithoutPattern,
    IReadOnlyDictionary<string, string> CuratedCountries);
