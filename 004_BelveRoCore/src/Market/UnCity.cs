/*
 * Holds one parsed row of the UN cities table and derives the English part of its name. Parse maps
 * each CSV row by header name into a record, keeping file order.
 */
using System.Globalization;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Market;

/// <summary>One row of the UN cities reference (seed/un_cities.csv): a city with its mid-2025 population.</summary>
/// <param name="Code">The UN city code — the city's ID.</param>
/// <param name="Name">Unicode name, with the English transliteration in brackets where the native script differs: "Wuhan (Wuhan)".</param>
/// <param name="Country">English country name.</param>
/// <param name="Iso2">ISO 3166-1 alpha-2 country code.</param>
/// <param name="Population">Mid-2025 population estimate.</param>
public sealed record UnCity(
    int Code,
    string Name,
    string Country,
    string Iso2,
    bool IsCapital,
    double Latitude,
    double Longitude,
    int Population)
{
    /// <summary>The English transliteration in the name's brackets — the part a player reads; Name keeps the native script too.</summary>
    public string EnglishName
    {
        get
        {
            // Only a name ending in ')' is searched. The last " (" is used, so only the final
            // bracket pair counts.
            int open = Name.EndsWith(')') ? Name.LastIndexOf(" (", StringComparison.Ordinal) : -1;
            // open > 0 requires text before the bracket. For "Wuhan (Wuhan)", open is 5 and the
            // slice runs from 7 to just before the final ')', giving "Wuhan". A name without a
            // trailing bracket is returned whole, and so is one starting with " (".
            return open > 0 ? Name[(open + 2)..^1] : Name;
        }
    }

    /// <summary>UN city CSV → rows, in file order.</summary>
    public static IReadOnlyList<UnCity> Parse(TextReader reader) =>
        CsvTable.Read(reader, "UN cities CSV").Rows.Select(r => new UnCity(
            Code: int.Parse(r.Required("CityCode"), CultureInfo.InvariantCulture),
            Name: r.Required("Name"),
            Country: r.Required("Country"),
            Iso2: r.Required("ISO2"),
            IsCapital: r.Bool("Capital"),
            Latitude: r.Double("Latitude"),
            Longitude: r.Double("Longitude"),
            Population: (int)r.Double("Population2025"))).ToList();
}
