/*
 * Turns the training-program CSV, the sim's aircraft rating list and the region list into one
 * school list, then values and picks the aircraft a school flies. Build groups the named centers
 * first, finds the rating families they leave untaught, and then seeds local schools per region.
 * Names come from Seeded.Pick keyed by airport, so the same inputs give the same names. TypeValue
 * feeds SchoolAircraftShare, and Covered feeds SchoolAircraft.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Pilot;

/// <summary>Flight schools: the named training centers read from the programs CSV, plus local
/// schools seeded per region, each named <c>"{prefix} {suffix}"</c> (<c>"Flight Academy"</c> when
/// no suffixes are configured).</summary>
public static class FlightSchools
{
    /// <summary>Reads the training-center programs (provider, center, airport, program, type rating).</summary>
    public static IReadOnlyList<TrainingProgram> ParsePrograms(TextReader reader)
    {
        CsvTable t = CsvTable.Read(reader, "Training centers CSV");
        // Every row must supply all five columns through Required; the ICAO code is upper-cased
        // invariantly so the same airport written in different case groups into one center in
        // Build.
        return t.Rows.Select(r => new TrainingProgram(
            r.Required("Provider"), r.Required("Center"), r.Required("AirportIcao").ToUpperInvariant(),
            r.Required("Program"), r.Required("TypeRating"))).ToList();
    }

    /// <summary>Airports the empire runs schools at (tier ≤ 1).</summary>
    public static IReadOnlySet<string> Hubs(IEnumerable<AirportTierOverride> tiers) =>
        tiers.Where(o => o.Tier is AirportTier.CongestedHub or AirportTier.MajorMetro).Select(o => o.Icao).ToHashSet();

    /// <summary>Type-rating families none of whose members is a jet, plus the plain multiengine
    /// rating ("ME").</summary>
    public static IReadOnlySet<string> NonJetRatings(IReadOnlyList<AircraftRatingInfo> infos)
    {
        // Grouping by rating means a single jet member excludes the whole family; ME is appended
        // whether or not any info carries it.
        return infos.Where(i => i.TypeRating is not null)
            .GroupBy(i => i.TypeRating!)
            .Where(g => g.All(i => i.Powerplant != Powerplant.Jet))
            .Select(g => g.Key).Append("ME").ToHashSet();   // And the plain multiengine rating
    }

    // ----- the scan (pure, deterministic) -----

    /// <summary>Every distinct school across regions. <paramref name="programs"/> are the named
    /// centers whose family exists in the sim rating map; local schools are picked per region,
    /// non-hub airports first.</summary>
    public static IReadOnlyList<FlightSchool> Build(
        IReadOnlyList<TrainingProgram> programs,
        IReadOnlyList<Region> regions, IReadOnlySet<string> hubs,
        IReadOnlyList<AircraftRatingInfo> infos,
        IReadOnlyList<string> namePrefixes,
        SchoolOptions options)
    {
        // Every type-rating family the sim knows; programs for other families are dropped, and the
        // jet gaps are taken from this set.
        HashSet<string> families = infos.Where(i => i.TypeRating is not null)
            .Select(i => i.TypeRating!).ToHashSet();

        // Named centers: one school per provider, center and airport, teaching the programs
        // whose family exists in the rating map.
        List<FlightSchool> schools = programs.Where(p => families.Contains(p.TypeRating))
            .GroupBy(p => (p.Provider, p.Center, p.AirportIcao)).Select(g => new FlightSchool(
                "center:" + g.Key.Provider + ":" + g.Key.Center,
                g.Key.Provider + " " + g.Key.Center, g.Key.Provider, g.Key.AirportIcao,
                SchoolKind.TrainingCenter, g.Select(p => p.TypeRating).ToHashSet())).ToList();

        HashSet<string> taught = schools.SelectMany(s => s.Ratings).ToHashSet();

        // Families with a jet member that no named center teaches.
        var nonJet = NonJetRatings(infos);
        // Example: families {A, B, C}, the centers teach A, and C has no jet member; then jetGaps
        // is {B}.
        HashSet<string> jetGaps = families.Where(f => !taught.Contains(f) && !nonJet.Contains(f)).ToHashSet();

        foreach (var region in regions)
        {
            // The count is looked up by region size name, defaults to 1, is floored at 1 and then
            // capped by the airport count: 5 configured with 3 airports gives 3, 0 configured
            // gives 1, and a region with no airports gives 0.
            int n = Math.Min(region.Airports.Count,
                Math.Max(1, options.LocalPerRegion.GetValueOrDefault(region.Size.ToString(), 1)));
            // Non-hub airports first, then the hubs; names are picked deterministically per airport.
            foreach (string ap in region.Airports.Where(a => !hubs.Contains(a))
                         .Concat(region.Airports.Where(hubs.Contains)).Take(n))
            {
                // With no prefixes the region name is used; otherwise the pick is keyed by the
                // airport code, so the same inputs give the same prefix.
                string name = namePrefixes.Count == 0
                    ? region.Name : Seeded.Pick("school-name:" + ap, namePrefixes);
                string suf = options.NameSuffixes.Count == 0
                    ? "Flight Academy"
                    : Seeded.Pick("school-suffix:" + ap, options.NameSuffixes);
                // Only regions whose Size is the enum default also teach the jet-gap families;
                // other regions share the nonJet set itself.
                var ratings = region.Size != default
                    ? nonJet
                    : nonJet.Concat(jetGaps).ToHashSet();
                // The id is local: plus the airport code, so it stays the same across rebuilds.
                schools.Add(new FlightSchool("local:" + ap, name + " " + suf, "Local school", ap,
                    SchoolKind.Local, ratings));
            }
        }

        // Named centers come first, then local schools in region and airport order.
        return schools;
    }

    // ----- rental pricing -----

    /// <summary>Aircraft value for rental and training accounting: the used-listing price when
    /// one is recorded and positive, else the jet-card price (millions of USD) in dollars, or
    /// zero when there is none.</summary>
    public static decimal TypeValue(AircraftType type, decimal? usedValue) =>
        usedValue is > 0 ? usedValue.Value : (type.JetCardPriceMillionsUsd ?? 0m) * 1_000_000m;

    /// <summary>The school's rent for the aircraft over a span,
    /// <c>days × value × rentalDailyPercentOfValue% ÷ 100</c> whole dollars (half away from zero);
    /// negative spans count as zero.</summary>
    public static decimal SchoolAircraftShare(decimal typeValue, decimal rentalDailyPercentOfValue,
        double days) =>
        Math.Round(typeValue * rentalDailyPercentOfValue / 100m * (decimal)Math.Max(0d, days),
            0, MidpointRounding.AwayFromZero);

    // ----- the school's own aircraft (deterministic preference) -----

    /// <summary>The sim family names a rating covers: explicit family members, plus — for the
    /// multiengine rating — every twin without a rating of its own (<c>typeRating</c> null).</summary>
    public static IEnumerable<string> Covered(string rating, IEnumerable<AircraftRatingInfo> infos) =>
        rating == "ME"
            ? infos.Where(i => i.Engines > 1 && i.TypeRating is null).Select(i => i.TypeName)
            : infos.Where(i => i.TypeRating == rating).Select(i => i.TypeName);

    /// <summary>The school's aircraft among the covered types: only valued, flyable ones, ordered
    /// by sim model, then value, then name (ordinal); null when none qualifies.</summary>
    public static (string Type, decimal Value)? SchoolAircraft(IEnumerable<string> covered,
        Func<string, decimal> value, Func<string, SimModel> sim)
    {
        // Each distinct type calls value and sim once; zero-valued or unflyable types drop out,
        // and the lowest sim model, then the cheapest, then the ordinally first name wins.
        var pick = covered.Distinct(StringComparer.Ordinal)
            .Select(t => (Type: t, Value: value(t), Sim: sim(t)))
            .Where(x => x.Value > 0 && SimModels.IsFlyable(x.Sim))
            .OrderBy(x => x.Sim).ThenBy(x => x.Value).ThenBy(x => x.Type, StringComparer.Ordinal)
            .FirstOrDefault();
        // When nothing qualifies, FirstOrDefault gives a default tuple whose Type is null, which
        // becomes a null result.
        return pick.Type is null ? null : (pick.Type, pick.Value);
    }
}
