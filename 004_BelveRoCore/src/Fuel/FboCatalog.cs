/*
 * Resolves each airport's fuel setup from curated FBO rows, region membership and tier overrides,
 * all indexed case-insensitively by ICAO when the catalog is built. At returns curated FBOs where
 * they exist. Otherwise it gives none on short runways and one or two generated FBOs elsewhere.
 * GenerateName keys every random choice on ICAO, index and attempt, so an airport always gets the
 * same names, and IsReserved keeps those names clear of curated and reserved ones.
 */
using System.Globalization;

namespace BelveRo.Core.Fuel;

/// <summary>
/// The fuel catalog: the curated FBO overlay plus the regions / tiers / word tables it resolves
/// against. <see cref="At"/> returns an airport's setup - its tier and its FBOs - generating the
/// FBOs (and sometimes the tier) for any airport the overlay does not cover.
/// </summary>
public sealed class FboCatalog
{
    private readonly ILookup<string, Fbo> _curated;
    private readonly HashSet<string> _curatedNames;
    private readonly Dictionary<string, Region> _regionByAirport;
    private readonly Dictionary<string, AirportTierOverride> _overrides;
    private readonly FboNameParts _names;
    private readonly HashSet<string> _stopWords;
    private readonly AirportTierOptions _options;

    public FboCatalog(
        IEnumerable<Fbo> curated,
        IEnumerable<Region> regions,
        IEnumerable<AirportTierOverride> overrides,
        FboNameParts names,
        AirportTierOptions options)
    {
        var list = curated.ToList();
        Curated = list;
        _curated = list.ToLookup(f => f.AirportIcao, StringComparer.OrdinalIgnoreCase);
        _curatedNames = list.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An airport listed under two regions makes ToDictionary throw, so each ICAO belongs to at
        // most one region.
        _regionByAirport = regions
            .SelectMany(r => r.Airports.Select(a => (a, r)))
            .ToDictionary(x => x.a, x => x.r, StringComparer.OrdinalIgnoreCase);
        _overrides = overrides.ToDictionary(o => o.Icao, StringComparer.OrdinalIgnoreCase);
        _names = names;
        _stopWords = names.PlaceStopWords.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _options = options;
    }

    public IReadOnlyList<Fbo> Curated { get; }

    public Region? RegionOf(string icao) => _regionByAirport.GetValueOrDefault(icao);

    /// <summary>An airport's fuel setup - its curated FBOs if it has any, generated ones otherwise.</summary>
    public AirportFuelSetup At(AirportFacts airport, string? airportName)
    {
        string icao = airport.Icao.ToUpperInvariant();
        Region? region = RegionOf(icao);
        AirportTierOverride? overrideRow = _overrides.GetValueOrDefault(icao);

        List<Fbo> curated = [.. _curated[icao]];
        if (curated.Count > 0)
        {
            return new AirportFuelSetup(icao, AirportTierRules.Classify(airport, region, curated.Count, overrideRow, _options), region, overrideRow, curated);
        }

        // An airport with nothing curated gets nothing at all if it lacks the runway to justify it.
        if (airport.LongestHardRunwayFt < _options.GeneratedFboMinRunwayFt)
        {
            return new AirportFuelSetup(icao, AirportTierRules.Classify(airport, region, 0, overrideRow, _options), region, overrideRow, []);
        }

        // A trial classification with one FBO sets the count: a Regional field with a tower gets
        // two FBOs, and any other field gets one.
        int count = AirportTierRules.Classify(airport, region, 1, overrideRow, _options) == AirportTier.Regional && airport.HasTower ? 2 : 1;
        // Classified again with the final count, so the tier passed to Generate and returned here
        // matches the number of FBOs.
        AirportTier tier = AirportTierRules.Classify(airport, region, count, overrideRow, _options);
        var fbos = Enumerable.Range(0, count).Select(i => Generate(icao, airportName, i, tier)).ToList();

        // A two-FBO field never shows the same name twice.
        if (count == 2 && string.Equals(fbos[0].Name, fbos[1].Name, StringComparison.OrdinalIgnoreCase))
        {
            // Index 2 is a fresh seed key, so the replacement gets a new draw, and its id becomes
            // gen-ICAO-3.
            fbos[1] = Generate(icao, airportName, 2, tier);
        }

        return new AirportFuelSetup(icao, tier, region, overrideRow, fbos);
    }

    private Fbo Generate(string icao, string? airportName, int index, AirportTier tier)
    {
        string id = $"gen-{icao}-{index + 1}";
        string name = GenerateName(icao, airportName, index);
        // Seeded on the id (KBIL at index 0 gives gen-KBIL-1), so a given airport slot always
        // falls on the same side of the 0.5 split between Independent and BrandedMid.
        bool independent = Seeded.Unit($"{id}:tier") < 0.5m;
        // Self-serve follows the airport tier, not the FBO tier.
        bool selfServe = tier is AirportTier.Regional or AirportTier.Remote;
        FboTier fboTier = independent ? FboTier.Independent : FboTier.BrandedMid;
        // A generated FBO offers only Fuel and has no display override and no chain.
        return new Fbo(id, icao, name, null, fboTier, selfServe, new HashSet<string> { "Fuel" }, IsGenerated: true);
    }

    /// <summary>
    /// A generated name in the airport's voice - "[prefix] [suffix]". The first FBO at an airport
    /// with a place-name in its record takes that place's word six times in ten; the rest take a
    /// generic prefix. Names that match a curated FBO or contain a reserved name are retried, up
    /// to ten times, before falling back to the ICAO code.
    /// </summary>
    public string GenerateName(string icao, string? airportName, int index)
    {
        string? place = PlaceWord(airportName);
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // Each attempt has its own key, so a retry redraws the kind, prefix and suffix instead
            // of repeating the rejected name.
            string key = $"{icao.ToUpperInvariant()}:{index}:{attempt}";
            // Only the first FBO (index 0) can use the place word, and only when the seeded draw
            // falls under 0.6.
            bool placeVoice = place is not null && index == 0 && Seeded.Unit($"{key}:kind") < 0.6m;
            string? prefix = placeVoice ? place : Seeded.Pick($"{key}:prefix", _names.GenericPrefixes);
            string candidate = prefix + " " + Seeded.Pick($"{key}:suffix", _names.Suffixes);
            if (!IsReserved(candidate))
            {
                return candidate;
            }
        }

        // Reached after ten rejected attempts: the ICAO code followed by the first suffix in the
        // table.
        return icao.ToUpperInvariant() + " " + _names.Suffixes[0];
    }

    /// <summary>
    /// Rejects an exact curated name (case-insensitive) or any name that contains a reserved word
    /// anywhere.
    /// </summary>
    private bool IsReserved(string name) => _curatedNames.Contains(name)
        || _names.ReservedNames.Any(r => name.Contains(r, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The most distinctive word in an airport's record name - "Billings Logan International" -> "Billings"
    /// - skipping type words like "Municipal" that happen to be in the name.
    /// </summary>
    private string? PlaceWord(string? airportName)
    {
        if (string.IsNullOrWhiteSpace(airportName))
        {
            return null;
        }

        // For "ST. LOUIS-LAMBERT" the split gives ST, LOUIS and LAMBERT. ST is under three
        // letters, so LOUIS is taken unless it is a stop word. Words containing digits are skipped
        // too.
        string? word = airportName
            .Split([' ', '-', '/', '(', ')', ',', '.', '\''], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(w => w.Length >= 3 && w.All(char.IsLetter) && !_stopWords.Contains(w));
        // Lowered first because ToTitleCase leaves all-caps words unchanged, so LOUIS becomes
        // Louis.
        return word is null ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.ToLowerInvariant());
    }
}
