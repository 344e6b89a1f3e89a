/*
 * Parses the hand-kept region edits table into a map from region ID to edit. Blank Name and
 * SizeTier cells become null so the build keeps its generated values, and airport lists become
 * upper-case ICAO codes. Keys compare ordinally and are case-sensitive, and a RegionId that
 * appears twice makes ToDictionary throw.
 */
using BelveRo.Core.Fuel;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Market;

/// <summary>One row of seed/region_overrides.csv: a hand-maintained edit the automatic
/// build can't make itself — naming a region, fixing its size class, setting its airports
/// or excluding it.</summary>
/// <param name="RegionId">The region this row edits or adds, e.g. GB-LON.</param>
/// <param name="Name">An override name, or null to keep the generated one.</param>
/// <param name="Size">The size class, or null to keep the generated one.</param>
/// <param name="Airports">The region's airports as written; null when the column is empty.</param>
/// <param name="Exclude">Drop the region from the build entirely.</param>
/// <param name="ExtraAirports">Airports to add to the region; null when the column is empty.</param>
public sealed record RegionOverride(
    string RegionId,
    string? Name,
    RegionSize? Size,
    IReadOnlyList<string>? Airports,
    bool Exclude,
    IReadOnlyList<string>? ExtraAirports = null)
{
    /// <summary>The file's rows keyed by RegionId; an empty collection for a header-only
    /// file.</summary>
    public static IReadOnlyDictionary<string, RegionOverride> Parse(TextReader reader) =>
        CsvTable.Read(reader, "Region overrides CSV").Rows.Select(r =>
        {
            string regionId = r.Required("RegionId");
            // An empty or missing Name becomes null rather than an empty override name.
            string? name = r.Get("Name") is { Length: > 0 } n ? n : null;
            string? size = r.Get("SizeTier");
            // A non-empty SizeTier that EnumNames.TryParse rejects throws a FormatException that
            // names the CSV line. A blank cell gives null.
            RegionSize? sizeTier = size is { Length: > 0 }
                ? EnumNames.TryParse(size, out RegionSize parsed)
                    ? parsed
                    : throw new FormatException(
                        $"Region overrides CSV line {r.Line}: SizeTier must be Major, Mid or Small.")
                : null;
            // Airports and ExtraAirports both pass through Icaos, so an empty cell is null, which
            // is distinct from an empty list.
            return new RegionOverride(
                regionId,
                name,
                sizeTier,
                Icaos(r.Get("Airports")),
                r.Bool("Exclude"),
                Icaos(r.Get("ExtraAirports")));
        }).ToDictionary(o => o.RegionId, StringComparer.Ordinal);

    /// <summary>
    /// Splits on ';', trims each entry, drops empty ones and upper-cases the rest, so " egll;
    /// egkk;" becomes ["EGLL", "EGKK"]. A cell holding only separators, such as ";", yields an
    /// empty list, not null.
    /// </summary>
    static List<string>? Icaos(string? list) =>
        list is { Length: > 0 }
            ? list.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(a => a.ToUpperInvariant()).ToList()
            : null;
}
