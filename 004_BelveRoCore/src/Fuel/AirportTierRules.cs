/*
 * Turns the facts about one airport into a tier and reads the two hand-kept CSVs that feed that
 * choice. Classify tries its rules in a fixed order and the first match wins: an override tier,
 * then region membership, then a tower or a long enough runway with an FBO, and Remote otherwise.
 * ParseRegions and ParseOverrides check each row, throwing FormatException with the CSV line
 * number. Once every row has passed, they reject codes that repeat across rows, and their results
 * are what callers hand to Classify.
 */
using BelveRo.Core.Seed;

namespace BelveRo.Core.Fuel;

public sealed class AirportTierOptions
{
    public const string SectionName = "AirportTiers";

    // The least runway a Regional airstrip may have. Below it a field with no tower is Remote
    // unless an override row says otherwise.
    public double RegionalMinRunwayFt { get; set; }

    public double GeneratedFboMinRunwayFt { get; set; }
}

// The pure core of the airport-tier pass: one airport in, one tier out, plus the parsers
// for the two CSVs it reads.
public static class AirportTierRules
{
    /// <summary>
    /// What one airport is. An override row's tier wins; an airport in a region is SecondaryMetro;
    /// a towered field, or one with a long enough runway and at least one FBO, is Regional; any
    /// other is Remote. <paramref name="region"/> is the airport's region, or null for an airport
    /// that stands alone; <paramref name="fboCount"/> is how many FBOs it holds.
    /// </summary>
    public static AirportTier Classify(
        AirportFacts airport,
        Region? region,
        int fboCount,
        AirportTierOverride? overrideRow,
        AirportTierOptions options)
    {
        // A resort-only row has a null Tier and falls through to the normal rules, so IsResort
        // never changes the tier here.
        if (overrideRow?.Tier is { } tier)
            return tier;

        // Region membership outranks the tower and runway tests, so a short, untowered field in a
        // region is still SecondaryMetro.
        if (region is not null)
            return AirportTier.SecondaryMetro;

        // Either test is enough. With RegionalMinRunwayFt at 5000, an untowered field with a 5200
        // ft runway is Remote with no FBO and Regional with one. A tower alone makes a field
        // Regional whatever its runway.
        if (airport.HasTower || (airport.LongestHardRunwayFt >= options.RegionalMinRunwayFt && fboCount >= 1))
            return AirportTier.Regional;

        return AirportTier.Remote;
    }

    // --- The two hand-authored CSVs -------------------------------------------------------

    public static IReadOnlyList<Region> ParseRegions(TextReader reader)
    {
        var table = CsvTable.Read(reader, "Regions CSV");
        var regions = new List<Region>();

        foreach (var row in table.Rows)
        {
            // An unknown size is a bug in the CSV, not a default.
            if (!EnumNames.TryParse(row.Required("SizeTier"), out RegionSize size))
                throw new FormatException($"Regions CSV line {row.Line}: SizeTier must be Major, Mid or Small.");

            // The codes are upper-cased and kept as a list, so FirstAirport follows CSV order
            // before the set drops order and duplicates. A cell of "kabc; KDEF;" gives KABC then
            // KDEF.
            var airports = row.Required("Airports").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(static a => a.ToUpperInvariant())
                .ToList();
            var registration = row.Get("Registration");

            regions.Add(new Region(
                Id: row.Required("RegionId"),
                Name: row.Required("Name"),
                Size: size,
                Airports: airports.ToHashSet(),
                // An empty or missing cell falls back to the default pattern.
                RegistrationPattern: registration.Length > 0 ? registration : "N%##@@",
                Generated: row.Bool("Generated"),
                Country: row.Get("Country").ToUpperInvariant(),
                FirstAirport: airports.FirstOrDefault()));
        }

        // An airport may belong to only one region.
        var overlapping = regions.SelectMany(r => r.Airports.Select(a => (Icao: a, r.Id)))
            .GroupBy(x => x.Icao)
            .FirstOrDefault(g => g.Count() > 1);
        // Only the first repeated code is reported, but its message names every region that holds
        // it.
        if (overlapping is not null)
            throw new FormatException(
                $"Regions CSV puts {overlapping.Key} in more than one region ({string.Join(", ", overlapping.Select(x => x.Id))}).");

        return regions;
    }

    public static IReadOnlyList<AirportTierOverride> ParseOverrides(TextReader reader)
    {
        var table = CsvTable.Read(reader, "Airport tiers CSV");
        var overrides = new List<AirportTierOverride>();

        foreach (var row in table.Rows)
        {
            var tierText = row.Get("Tier");
            // An empty cell means the row sets no tier. Text that matches no tier throws instead
            // of defaulting.
            AirportTier? tier = tierText.Length == 0
                ? null
                : EnumNames.TryParse(tierText, out AirportTier parsed)
                    ? parsed
                    : throw new FormatException($"Airport tiers CSV line {row.Line}: unknown tier \"{tierText}\".");

            // A cell of "6; 7;8" gives {6, 7, 8}, while "13" or "Jun" throws. An empty cell gives
            // an empty set, which InSeason reads as all twelve months.
            var months = row.Get("ResortMonths").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(m => int.TryParse(m, out var month) && month is >= 1 and <= 12
                    ? month
                    : throw new FormatException($"Airport tiers CSV line {row.Line}: bad month \"{m}\"."))
                .ToHashSet();

            var isResort = row.Bool("IsResort");
            if (tier is null && !isResort)
                throw new FormatException($"Airport tiers CSV line {row.Line}: a row needs a Tier, IsResort, or both.");

            overrides.Add(new AirportTierOverride(
                Icao: row.Required("AirportIcao").ToUpperInvariant(),
                Tier: tier,
                IsResort: isResort,
                ResortMonths: months,
                Notes: row.Get("Notes")));
        }

        // Codes are compared after upper-casing, so "kabc" and "KABC" collide. Only the first
        // duplicate is named.
        if (overrides.GroupBy(o => o.Icao).FirstOrDefault(g => g.Count() > 1) is { } dupe)
            throw new FormatException($"Airport tiers CSV lists {dupe.Key} more than once.");

        return overrides;
    }
}
