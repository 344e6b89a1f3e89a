/*
 * Turns city, town and airport data into market regions in two passes. Candidates renames
 * agglomerations after their core city and folds same-country capitals lying close by into them.
 * Build then walks the candidates from the largest population down. It skips cities near airports
 * that are already covered, and gives each remaining city a region built from unclaimed airports
 * in its own country. Curated regions claim their airports first, and each generated region claims
 * its own as it goes, so candidate order decides which city wins a contested airport. A
 * latitude-sorted index searched with LowerBound keeps distance checks to a narrow band.
 */
using System.Globalization;
using System.Text;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Market;

public static class RegionBuilder
{
    // Agglomerations, each named after its core city where one is found,
    // followed by every capital that no agglomeration of its own country
    // lies close enough to absorb. An absorbed capital marks the
    // agglomeration it falls into as a capital instead.
    public static IReadOnlyList<UnCity> Candidates(
        IReadOnlyList<UnCity> agglomerations, IReadOnlyList<UnCity> cities, RegionBuilderOptions o )
    {
        // The agglomeration's own name carries a " (...)" suffix. When the
        // largest city of the same country close to its centre matches the
        // part before that suffix, that part becomes the name; otherwise
        // the English name is used.
        var named = agglomerations.ToList();
        for ( int i = 0; i < named.Count; i++ )
        {
            UnCity a = named[i];
            // An agglomeration whose Name already equals its EnglishName keeps it unchanged.
            if ( a.EnglishName == a.Name ) { continue; }
            string size = a.Name[..a.Name.LastIndexOf( " (", StringComparison.Ordinal )].Trim();
            UnCity? centre = cities.Where( c => c.Iso2 == a.Iso2
                && GeoMath.DistanceNm( a.Latitude, a.Longitude, c.Latitude, c.Longitude ) <= o.SameCityNm )
                .MaxBy( c => c.Population );
            // Comparing slugs ignores accents, case and punctuation: "São Paulo" and "Sao-Paulo"
            // both become "sao-paulo".
            bool coreCity = centre is not null
                && ( Slug( centre.Name ) == Slug( size ) || Slug( centre.EnglishName ) == Slug( size ) );
            // Only Name is replaced; every other field of the agglomeration is carried over.
            named[i] = a with { Name = coreCity ? size : a.EnglishName };
        }

        var merged = new List<UnCity>();
        foreach ( UnCity capital in cities.Where( c => c.IsCapital ) )
        {
            (int at, double nm) = named.Count == 0 ? (0, double.MaxValue) : named
                .Select( ( a, i ) => (i, a.Iso2 == capital.Iso2
                    ? GeoMath.DistanceNm( a.Latitude, a.Longitude, capital.Latitude, capital.Longitude )
                    : double.MaxValue) )
                .MinBy( s => s.Item2 );
            if ( named.Count > 0 && nm <= o.SameCityNm )
            {
                named[at] = named[at] with { IsCapital = true };
            }
            else
            {
                merged.Add( capital );
            }
        }
        // Agglomerations come first and unabsorbed capitals after; Build re-sorts them, so this
        // order does not affect which city is processed first.
        return [.. named, .. merged];
    }

    public static RegionBuild Build(
        IReadOnlyList<UnCity> candidates,
        IReadOnlyList<UnCity> towns,
        IReadOnlyList<Region> curated,
        IReadOnlyList<RegionAirport> airports,
        IReadOnlyDictionary<string, string> patternsByCountry,
        RegionBuilderOptions o,
        IReadOnlyDictionary<string, RegionOverride>? overrides = null )
    {
        // The country an airport belongs to is the generator's own call,
        // read off the towns around it.
        Dictionary<string, string> country = Countries( airports, towns, o );
        var idx = new AirportIndex( airports );
        // When an ICAO code appears more than once, the first airport with that code wins every
        // lookup.
        var byIcao = airports.GroupBy( a => a.Icao ).ToDictionary( g => g.Key, g => g.First() );
        // Claim the curated regions' airports before anything else, so
        // that a city within reach of one is skipped rather than given a
        // region of its own.
        var taken = curated.SelectMany( r => r.Airports ).ToHashSet();

        // Airports already covered by a region; a city close to one of
        // them needs no region of its own.
        var companions = taken
            .Where( byIcao.ContainsKey )
            .Select( i => byIcao[i] ).ToList();

        // Seeding with curated ids keeps UniqueId from handing a curated region's id to a
        // generated one.
        var ids = curated.Select( r => r.Id ).ToHashSet();

        // A curated region's country is that of its first airport with a
        // known country. Where several curated regions share a country,
        // their most common registration pattern stands for it, and it
        // takes precedence over the per-country patterns passed in.
        Dictionary<string, string> curatedPatterns = curated
            .Select( r => (iso: r.Airports.Where( byIcao.ContainsKey )
                .Select( i => country.GetValueOrDefault( i ) ).FirstOrDefault( c => c is not null ),
                pattern: r.RegistrationPattern) )
            .Where( x => x.iso is not null )
            .GroupBy( x => x.iso! )
            .ToDictionary( g => g.Key, g => g.GroupBy( x => x.pattern )
                .OrderByDescending( p => p.Count() )
                .ThenBy( p => p.Key, StringComparer.Ordinal )
                .First().Key );

        var generatedList = new List<GeneratedRegion>();
        var droppedCities = new List<UnCity>();
        // Countries that produced a region but had no registration pattern
        // to put it under; those regions get the default pattern.
        var patternless = new SortedSet<string>( StringComparer.Ordinal );
        // Larger cities go first so they claim contested airports; Code breaks population ties so
        // the output is repeatable.
        foreach ( UnCity city in candidates.OrderByDescending( c => c.Population ).ThenBy( c => c.Code ) )
        {
            // A capital passes the population floor only while o.Capitals is set.
            bool capital = o.Capitals && city.IsCapital;
            if ( city.Population < o.MinPopulation && !capital ) { continue; }
            double far = Nearest( companions, city.Latitude, city.Longitude );
            // Nearest returns double.MaxValue for an empty list, so the first city is never
            // skipped here. Capitals are only skipped within the airport radius; other cities are
            // skipped within the wider-purpose ReachNm.
            if ( far <= ( capital ? o.AirportRadiusNm : o.ReachNm ) ) { continue; }

            // UniqueId reserves the id at once, which is why excluded and dropped cities hand it
            // back below.
            string id = UniqueId( city, ids );
            RegionOverride? ov = overrides?.GetValueOrDefault( id );
            // An excluded city leaves no trace, not even in droppedCities.
            if ( ov?.Exclude == true )
            {
                ids.Remove( id );
                continue;
            }

            List<RegionAirport> nearby;
            // Pinned airports are only filtered for being known and unclaimed; the runway and
            // country checks of the search do not apply to them.
            if ( ov?.Airports is { Count: > 0 } pinned )
            {
                // An override's own airport list replaces the search.
                nearby = [.. pinned.Where( i => byIcao.ContainsKey( i ) && !taken.Contains( i ) )
                    .Select( i => byIcao[i] )];
            }
            else
            {
                // Everything within reach, still unclaimed and in the
                // city's own country. The closest airport anchors the
                // family (preferring those with a known ICAO region); the
                // family is every airport sharing its ICAO prefix or
                // region, longest runway first.
                List<(RegionAirport a, double nm)> inScope = [.. idx.Within( city.Latitude, city.Longitude, o.AirportRadiusNm )
                    .Where( x => x.a.LongestHardRunwayFt >= o.MinRunwayFt && !taken.Contains( x.a.Icao )
                        && country.GetValueOrDefault( x.a.Icao ) == city.Iso2 )];
                // If any in-scope airport has an ICAO region, only those can anchor; otherwise any
                // airport can.
                IEnumerable<(RegionAirport a, double nm)> anchorPool = inScope.Any( x => x.a.IcaoRegion.Length > 0 )
                    ? inScope.Where( x => x.a.IcaoRegion.Length > 0 )
                    : inScope;
                // With nothing in scope the anchor is null, the family is empty and the city is
                // dropped below.
                RegionAirport? anchor = anchorPool.OrderBy( x => x.nm ).Select( x => x.a ).FirstOrDefault();
                // For an anchor of EGLL the prefix is "EG", so every in-scope EG airport joins it,
                // as does any airport sharing its region. The first member is therefore the
                // longest runway, not necessarily the anchor.
                List<RegionAirport> family = [.. inScope
                    .Where( x => anchor is not null && (
                        Prefix( x.a.Icao ) == Prefix( anchor.Icao ) ||
                        ( x.a.IcaoRegion.Length > 0 && x.a.IcaoRegion == anchor.IcaoRegion )) )
                    .OrderByDescending( x => x.a.LongestHardRunwayFt ).ThenBy( x => x.nm ).ThenBy( x => x.a.Icao, StringComparer.Ordinal )
                    .Select( x => x.a )];
                // The main airport always stays; the others need the
                // longer runway required of extra airports.
                nearby = [.. family.Take( 1 )
                    .Concat( family.Skip( 1 ).Where( a => a.LongestHardRunwayFt >= o.ExtraAirportMinRunwayFt ) )
                    .Take( o.MaxAirports )];
            }

            // Cities that reach this point with no airport are reported in droppedCities.
            if ( nearby.Count == 0 )
            {
                ids.Remove( id );
                droppedCities.Add( city );
                continue;
            }
            string? pattern = curatedPatterns.GetValueOrDefault( city.Iso2 )
                ?? patternsByCountry.GetValueOrDefault( city.Iso2 );
            if ( string.IsNullOrEmpty( pattern ) )
            {
                patternless.Add( city.Iso2 );
            }
            // With MajorFromPopulation at 5,000,000 and MidFromPopulation at 1,000,000, a city of
            // 2,000,000 becomes Mid.
            RegionSize size = ov?.Size ?? ( city.Population >= o.MajorFromPopulation ? RegionSize.Major
                : city.Population >= o.MidFromPopulation ? RegionSize.Mid : RegionSize.Small );
            IEnumerable<string> extras = ov?.ExtraAirports?.Where( i => !taken.Contains( i ) ) ?? [];
            var region = new Region( id, ov?.Name ?? city.EnglishName, size,
                nearby.Select( a => a.Icao ).Concat( extras ).ToHashSet(),
                string.IsNullOrEmpty( pattern ) ? "N%##@@" : pattern, true, "", null );
            // The flag is true when the city earned its region only by being a capital: it is
            // below the population floor or within ReachNm of a covered airport. far is rounded to
            // whole nautical miles.
            generatedList.Add( new GeneratedRegion(
                region, city, capital && ( city.Population < o.MinPopulation || far <= o.ReachNm ), Math.Round( far ) ) );
            // Claimed airports join both sets, so later, smaller cities can neither reuse them nor
            // settle close to them.
            foreach ( RegionAirport a in nearby )
            {
                taken.Add( a.Icao );
                companions.Add( a );
            }
            // The override's extra airports are claimed too.
            foreach ( string extra in region.Airports.Except( nearby.Select( a => a.Icao ) ) )
            {
                taken.Add( extra );
                // An extra code missing from the airport list is still claimed, but it has no
                // coordinates to serve as a companion.
                if ( byIcao.TryGetValue( extra, out RegionAirport? extraAirport ) )
                {
                    companions.Add( extraAirport );
                }
            }
        }

        // Each curated region's country: the one most of its airports
        // belong to.
        Dictionary<string, string> curatedCountries = curated
            .Select( r => (id: r.Id, iso: r.Airports.Where( byIcao.ContainsKey )
                .Select( i => country.GetValueOrDefault( i ) ).OfType<string>()
                .GroupBy( c => c )
                .OrderByDescending( g => g.Count() )
                .Select( g => g.Key )
                .FirstOrDefault()) )
            .Where( x => x.iso is not null )
            .ToDictionary( x => x.id, x => x.iso! );

        return new RegionBuild(
            generatedList,
            droppedCities,
            [.. patternless],
            curatedCountries );
    }

    /// <summary>
    /// Airports sorted by latitude, with a parallel latitude array for binary search.
    /// </summary>
    private sealed class AirportIndex
    {
        private readonly RegionAirport[] _sorted;
        private readonly double[] _lats;

        public AirportIndex( IReadOnlyList<RegionAirport> airports )
        {
            _sorted = [.. airports.OrderBy( a => a.Latitude )];
            _lats = [.. _sorted.Select( a => a.Latitude )];
        }

        /// <summary>
        /// A degree of latitude is about 60 nm, so only the band lat ± nm/60 can hold matches. For
        /// 120 nm at latitude 50, only latitudes 48 to 52 are scanned before the exact distance
        /// check. Results come in latitude order, not by distance.
        /// </summary>
        public IEnumerable<(RegionAirport a, double nm)> Within( double lat, double lon, double nm )
        {
            for ( int i = LowerBound( _lats, lat - nm / 60 ); i < _sorted.Length && _lats[i] <= lat + nm / 60; i++ )
            {
                double d = GeoMath.DistanceNm( lat, lon, _sorted[i].Latitude, _sorted[i].Longitude );
                if ( d <= nm ) { yield return (_sorted[i], d); }
            }
        }
    }

    // Which country each airport with a long enough runway belongs to:
    // that of the town weighing most on it within the airport radius,
    // population over squared distance, so a larger town further off can
    // outweigh a small one close by.
    private static Dictionary<string, string> Countries(
        IReadOnlyList<RegionAirport> airports, IReadOnlyList<UnCity> towns, RegionBuilderOptions o )
    {
        // Towns are sorted by latitude so each airport scans only the band within the airport
        // radius, as AirportIndex does.
        UnCity[] sorted = [.. towns.OrderBy( c => c.Latitude )];
        double[] lats = [.. sorted.Select( c => c.Latitude )];
        var map = new Dictionary<string, string>();
        foreach ( RegionAirport a in airports.Where( a => a.LongestHardRunwayFt >= o.MinRunwayFt ) )
        {
            (double weight, string? iso) best = default;
            for ( int i = LowerBound( lats, a.Latitude - o.AirportRadiusNm / 60 );
                  i < lats.Length && lats[i] <= a.Latitude + o.AirportRadiusNm / 60; i++ )
            {
                UnCity c = sorted[i];
                double d = GeoMath.DistanceNm( a.Latitude, a.Longitude, c.Latitude, c.Longitude );
                // Math.Max(1, d) stops a town at the airport from dividing by zero. A town of
                // 100,000 at 2 nm weighs 25,000, while 1,000,000 at 10 nm weighs 10,000.
                double weight = d <= o.AirportRadiusNm ? c.Population / Math.Pow( Math.Max( 1, d ), 2 ) : 0;
                // A strict comparison lets the earlier town in latitude order keep a tie, and
                // zero-weight towns never win.
                if ( weight > best.weight ) { best = (weight, c.Iso2); }
            }
            string? iso = best.iso;
            // An airport with no weighing town gets no entry, so its country lookup yields null
            // and it never matches a city's Iso2.
            if ( iso is not null ) { map[a.Icao] = iso; }
        }
        return map;
    }

    /// <summary>
    /// Returns the first index whose value is at least the given value, or Length when all are
    /// smaller: for [10, 20, 20, 30] and 20, it returns 1.
    /// </summary>
    private static int LowerBound( double[] sorted, double value )
    {
        int lo = 0, hi = sorted.Length;
        while ( lo < hi )
        {
            int mid = ( lo + hi ) / 2;
            if ( sorted[mid] < value ) { lo = mid + 1; }
            else { hi = mid; }
        }
        return lo;
    }

    /// <summary>
    /// Returns double.MaxValue for an empty list.
    /// </summary>
    private static double Nearest( List<RegionAirport> points, double lat, double lon )
    {
        double best = double.MaxValue;
        foreach ( RegionAirport p in points )
        {
            // The latitude gap in nm is a lower bound on the distance, so a point whose gap is
            // already not below best cannot improve it and skips the exact calculation.
            if ( Math.Abs( p.Latitude - lat ) * 60 < best )
            {
                best = Math.Min( best, GeoMath.DistanceNm( lat, lon, p.Latitude, p.Longitude ) );
            }
        }
        return best;
    }

    // The ICAO prefix: a single letter for the K, C and Y regions, the
    // first two letters everywhere else.
    private static string Prefix( string icao ) => icao[0] is 'K' or 'C' or 'Y' ? icao[..1] : icao[..2];

    /// <summary>
    /// Tries the slug, then the slug plus the lowercase country code, then the slug plus the city
    /// code, and reserves the first that is free. A second "Springfield" in the US becomes
    /// "springfield-us". Throws when all three are already used.
    /// </summary>
    private static string UniqueId( UnCity city, HashSet<string> ids )
    {
        string baseId = Slug( city.EnglishName );
        if ( baseId.Length == 0 ) { baseId = $"city-{city.Code}"; }
        foreach ( string candidate in new[] { baseId, $"{baseId}-{city.Iso2.ToLowerInvariant()}", $"{baseId}-{city.Code}" } )
        {
            if ( ids.Add( candidate ) ) { return candidate; }
        }
        throw new InvalidOperationException( $"No free id for {city.Name}." );
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus non-spacing marks, and the marks are
    /// dropped. Each run of other non-alphanumeric characters becomes one hyphen, with no hyphen at
    /// the start and any trailing one trimmed. "Saint-Étienne (FR)" becomes "saint-etienne-fr".
    /// </summary>
    public static string Slug( string name )
    {
        var sb = new StringBuilder();
        string decomposed = name.Normalize( NormalizationForm.FormD );
        for ( int i = 0; i < decomposed.Length; i++ )
        {
            char c = decomposed[i];
            if ( CharUnicodeInfo.GetUnicodeCategory( c ) == UnicodeCategory.NonSpacingMark ) { continue; }
            char lower = char.ToLowerInvariant( c );
            if ( lower is >= 'a' and <= 'z' or >= '0' and <= '9' ) { sb.Append( lower ); }
            else if ( sb.Length > 0 && sb[^1] != '-' ) { sb.Append( '-' ); }
        }
        return sb.ToString().Trim( '-' );
    }
}
