/*
 * Scores how a client's leisure interests bear on destinations. Interests are drawn from an
 * archetype's percent shares using seeded random streams, and each is held at a strength of 1–3. A
 * Lean bundles those interests with the client's home latitude and turns each destination into a
 * factor. The factor depends on how well the place matches (its listed characters, nearby arts
 * institutions, food cities) and on whether the month is in season. The weight helpers draw from
 * such weights: CappedIndex picks one with no share above a cap, and PickDistinct picks several
 * without repeats. Counts of institutions near an airport are cached per world, so repeated
 * matching does not rescan them.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Clients;

/// <summary>Leisure leans. A client draws them from their archetype's shares of the leisure list; how strongly they hold each comes from their lives when those are on.
/// <see cref="Lean"/> reads those interests against the places a client might fly to: whether a place answers an interest, and whether the month suits it.</summary>
public static partial class LeisureInterests
{
    /// <summary>
    /// Keys a stream to the client's id and the "leisure-interests" tag through LivesRoll.Of, then
    /// draws exactly as the Random overload does.
    /// </summary>
    public static List<string> Draw(ClientArchetype a, Guid id) => Draw(a, LivesRoll.Of(id, "leisure-interests"));

    public static List<string> Draw(ClientArchetype a, Random r)
    {
        // Returning before the loop means nothing is consumed from the stream when the archetype
        // has no shares.
        if (a.LeisureInterests.Count == 0) return [];
        // Each listed interest is an independent percent roll. A share of 30 is taken when
        // NextDouble() × 100 falls below 30, so a share of 100 or more always takes and 0 never
        // does. Keys the archetype doesn't list draw no number, leaving the stream where it was.
        var taken = new List<string>();
        // Fixed order: enum order shifts when a kind is added, and the stream mustn't.
        foreach (var key in ClientInterests.Leisure)
            if (a.LeisureInterests.TryGetValue(key, out var pct) && r.NextDouble() * 100 < pct) taken.Add(key);
        return taken;
    }

    /// <summary>A stream seeded from the joined parts, so the same parts always give the same draws.</summary>
    public static Random Roll(params string[] parts)
    {
        uint h = 2166136261; // FNV-1a, the house hash
        // Joining with "|" makes the seed depend on the order of the parts, so the same parts in
        // the same order always rebuild the same stream.
        var key = string.Join("|", parts);
        // Each UTF-16 char is XORed into the hash before the multiply, one char at a time.
        for (var i = 0; i < key.Length; i++) h = (h ^ key[i]) * 16777619;
        // The unchecked cast keeps the hash's 32 bits as the int seed, so a hash above
        // int.MaxValue becomes a negative seed rather than failing.
        return new Random(unchecked((int)h));
    }

    /// <summary>How strong a client's leisure interest is, 1–3: a drawn strength when the profile holds one, else one read off the client's id.
    /// With lives' interests off, or for a client without an id, it is 2.</summary>
    public static int Strength(ClientProfile p, Guid id, string key, ClientLivesOptions lives)
    {
        // A null options object and InterestsOn false both land here, giving the middle strength.
        if (lives is not { InterestsOn: true }) return 2;
        // Drawn strengths are stored 0-based, so the 1 that DrawGolfPlaces writes reads as
        // strength 2. Anything outside 0–2 is clamped first: -5 gives 1 and 9 gives 3.
        if (p.LeisureStrengths?.TryGetValue(key, out var drawn) == true) return Math.Clamp(drawn, 0, 2) + 1;
        return id == Guid.Empty ? 2 : InterestStrength.OfId(id, key, lives.Interests) + 1; // 0–2 + 1, the same offset as a drawn strength
    }

    /// <summary>
    /// How strongly a newly drawn client holds each of their leisure interests, 0-based as
    /// <see cref="Strength"/> reads them: one weighted draw per interest from the lives' strength
    /// shares, in the order drawn. Null with lives' interests off or nothing drawn, so Strength
    /// falls back to the id read.
    /// </summary>
    public static Dictionary<string, int>? DrawStrengths(IReadOnlyList<string> interests, Random r, ClientLivesOptions? lives)
    {
        if (lives is not { InterestsOn: true } || interests.Count == 0) return null;
        var strengths = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var key in interests)
            strengths[key] = Math.Clamp(LivesRoll.Weighted(r, lives.Interests.StrengthShares), InterestStrength.Casual, InterestStrength.Devoted);
        return strengths;
    }

    /// <summary>
    /// The lean a profile's leisure interests give, each at its <see cref="Strength"/>, with golf
    /// read as well when <paramref name="golfReadsPlaces"/>. Null with leisure interests off or none
    /// to read.
    /// </summary>
    public static Lean? For(ClientWorld world, ClientProfile p, Guid id, double homeLatitude, bool golfReadsPlaces)
    {
        if (world.Options.LeisureInterests is not { Enabled: true } o) return null;
        var keys = p.LeisureKeys.ToList();
        if (golfReadsPlaces && p.Interests.Contains("golf") && !keys.Contains("golf")) keys.Add("golf");
        if (keys.Count == 0) return null;
        var lives = world.Lives ?? new ClientLivesOptions();
        return new Lean(world, o, [.. keys.Select(k => (k, Strength(p, id, k, lives)))], homeLatitude);
    }

    /// <summary>The trip-choice lean a client's leisure interests give, read from their home airport's latitude.</summary>
    public static Lean For(ClientWorld world, Client c)
    {
        // An unknown home airport reads as latitude 0, which InSeason treats as a northern home.
        var homeLatitude = world.Airports.TryGetValue(c.HomeIcao, out var home) ? home.Latitude : 0; // once, not per listed interest
        return For(world, c.Profile, c.Id, homeLatitude, GolfReadsPlaces(c.Profile));
    }

    /// <summary>Whether a golfer's profile carries a drawn golf strength, which makes their golf read the places they fly to.</summary>
    public static bool GolfReadsPlaces(ClientProfile p)
        => p.Interests.Contains("golf") && (p.LeisureStrengths?.ContainsKey("golf") ?? false);

    /// <summary>Draws, once, whether a golfer's golf reads places: at <see cref="LeisureInterestOptions.GolfPlacePercent"/> they get a drawn golf strength.</summary>
    public static void DrawGolfPlaces(ClientProfile p, Random r, LeisureInterestOptions o)
    {
        // Non-golfers draw no number from the stream. A golfer who wins the roll gets the
        // strengths dictionary created if it is absent, with golf stored as 1; Strength reads that
        // as 2, and GolfReadsPlaces then reports true.
        if (p.Interests.Contains("golf") && r.NextDouble() * 100 < o.GolfPlacePercent) (p.LeisureStrengths ??= [])["golf"] = 1;
    }

    /// <summary>A capped draw among merit weights: each weight's chance is proportional to its weight, but no outcome takes more than its <paramref name="capShare"/> of the draw — the surplus of any outcome over the cap is redistributed over the rest. Returns the chosen index, or -1 for no weights.</summary>
    public static int CappedIndex(Random random, IReadOnlyList<double> weights, double capShare)
    {
        var n = weights.Count;
        // No options gives -1 without touching the stream.
        if (n == 0) return -1;
        var shares = CappedShares(weights, capShare);
        // One NextDouble picks the slot whose cumulative share passes it. With shares 0.5, 0.25,
        // 0.25, a roll of 0.6 skips the first, leaving 0.1, and returns index 1.
        var roll = random.NextDouble();
        for (var i = 0; i < n; i++) { if (roll < shares[i]) return i; roll -= shares[i]; }
        // Reached only if rounding leaves the shares summing just under the roll; the last option
        // then takes it.
        return n - 1;
    }

    /// <summary>The cap, as math: shares proportional to the weights, none above <paramref name="capShare"/>; the surplus over a cap is redistributed over the rest in proportion (a cap loose enough to bind nothing leaves the proportion alone). Never negative.</summary>
    public static double[] CappedShares(IReadOnlyList<double> weights, double capShare)
    {
        var n = weights.Count;
        var shares = new double[n];
        // Non-finite / negative weights count as zero
        var w = weights.Select(x => double.IsFinite(x) && x > 0 ? x : 0.0).ToArray();
        if (w.Sum() <= 0) Array.Fill(w, 1.0); // nothing to tell the options apart by: treat them equal rather than divide by zero
        // A cap of 0.3 over three options can cover only 0.9 of the draw, so the plain proportions
        // stand. A cap of 0 or below likewise turns capping off.
        if (n == 1 || capShare * n < 1 || capShare <= 0) // one option, or a cap that can't be met by all: the proportions stand
        {
            var sum = w.Sum();
            for (var i = 0; i < n; i++) shares[i] = w[i] / sum;
            return shares;
        }
        var fixedAt = new bool[n]; // the fixed point of the cap: pin what busts it, hand the rest what's left in proportion, repeat until the share fits
        // For weights 6, 2, 2 with a cap of 0.5, the first pass gives 0.6, 0.2, 0.2 and pins the
        // first option at 0.5. The second pass splits the remaining 0.5 as 0.25 and 0.25, which
        // fits, so the loop stops. Every pass that doesn't stop pins at least one more option, so
        // the loop ends within n + 1 passes.
        while (true)
        {
            // What remains once every pinned option holds exactly the cap.
            var left = 1 - capShare * fixedAt.Count(f => f);
            var free = Enumerable.Range(0, n).Where(i => !fixedAt[i]).ToList();
            var freeSum = free.Sum(i => w[i]);
            var anyOver = false;
            // When every free weight is zero, the remainder is split evenly. Weights 5, 0, 0 with
            // a cap of 0.5 pin the first option at 0.5 and give each zero-weight option 0.25. The
            // 1e-12 slack stops floating-point noise at exactly the cap from counting as a breach.
            foreach (var i in free) { shares[i] = freeSum > 0 ? left * w[i] / freeSum : left / free.Count; if (shares[i] > capShare + 1e-12) anyOver = true; }
            if (!anyOver) break;
            foreach (var i in free.Where(i => shares[i] > capShare + 1e-12)) { fixedAt[i] = true; shares[i] = capShare; }
        }
        for (var i = 0; i < n; i++) if (fixedAt[i]) shares[i] = capShare;
        return shares;
    }

    /// <summary>Draw up to <paramref name="count"/> different options, weighted by <paramref name="weight"/>.</summary>
    public static List<T> PickDistinct<T>(Random random, IReadOnlyList<T> items, int count, Func<T, double> weight)
        => PickDistinct(random, items, count, [.. items.Select(weight)]);

    /// <summary>Efraimidis–Spirakis: each item gets the key -ln(u) / weight from the caller's stream, and the smallest keys win.</summary>
    public static List<T> PickDistinct<T>(Random random, IReadOnlyList<T> items, int count, IReadOnlyList<double> weights)
        => items.Select((x, i) => (Item: x, Key: -Math.Log(1 - random.Next() / 2147483648.0) / Math.Max(1e-9, weights[i]))).ToList()
            .OrderBy(x => x.Key).Take(Math.Min(count, items.Count)).Select(x => x.Item).ToList();

    /// <summary>Destination weights for a client's long-horizon picks: each base weight times the lean's place factor, with unread places floored.</summary>
    public static IReadOnlyList<double> MakingWeights(Lean lean, IReadOnlyList<DestinationAirport> places, Func<DestinationAirport, double> baseWeight)
    {
        // Factors are worked out once and used twice: to scale the base weights, and to tell
        // Floored which places no interest reads (factor at most 1).
        var factors = places.Select(lean.PlaceFactor).ToList();
        return lean.Floored(factors, [.. places.Select((d, i) => baseWeight(d) * factors[i])]);
    }

    /// <summary>
    /// Culture matching counts the institutions of kind "Arts" near the airport.
    /// </summary>
    public static int ArtsAt(ClientWorld world, string icao) => NearCount(world, icao, "Arts");

    /// <summary>How many institutions of a kind sit near an airport, cached per world.</summary>
    public static int NearCount(ClientWorld world, string icao, string kind)
    {
        var all = world.Institutions;
        // No institutions, or an unknown airport, returns 0 before the cache is touched, so those
        // answers are never stored.
        if (all is not { Count: > 0 } || !world.Airports.ContainsKey(icao)) return 0;
        // The cache hangs off the world in a ConditionalWeakTable, so it lasts as long as that
        // world does. Keys are upper-cased, so ICAO codes that differ only in case share one
        // entry, and each kind/airport count is computed once per world.
        return KindNear.GetValue(world, _ => new()).GetOrAdd((kind, icao.ToUpperInvariant()), k => CountNear(all, k.Kind, k.Icao,
            i => world.Airports.TryGetValue(i, out var a) ? (a.Latitude, a.Longitude) : null, world.CityOfAirport, world.Options.LeisureInterests));
    }

    /// <summary>Institutions of a kind at the airport itself, within <see cref="LeisureInterestOptions.ArtsNearNm"/>, or within <see cref="LeisureInterestOptions.CityNearMaxNm"/> when they serve the same city.</summary>
    public static int CountNear(IReadOnlyList<Institution> all, string kind, string icao, Func<string, (double Lat, double Lon)?> at, IReadOnlyDictionary<string, string>? cityOf, LeisureInterestOptions o)
    {
        // An airport with no position counts nothing, not even the institutions listed at it.
        if (at(icao) is not { } place) return 0;
        var city = cityOf?.GetValueOrDefault(icao);
        // The latitude cut below needs the wider radius. CityNearMaxNm applies only when the
        // airport has a city, since only then can a same-city institution beyond ArtsNearNm count.
        var reach = Math.Max(o.ArtsNearNm, city == null ? 0 : o.CityNearMaxNm);
        return InstitutionIndex.Of(all).OfKind(kind).Count(x =>
        {
            // An institution listed at the airport itself always counts, before any position is
            // looked up.
            if (string.Equals(x.AirportIcao, icao, StringComparison.OrdinalIgnoreCase)) return true;
            if (at(x.AirportIcao) is not { } there || Math.Abs(there.Lat - place.Lat) * 60 > reach) return false; // a degree of latitude is 60 nm: a cheap cut before the distance
            var nm = GeoMath.DistanceNm(place.Lat, place.Lon, there.Lat, there.Lon);
            // Within ArtsNearNm anything counts. Between that and CityNearMaxNm, only an
            // institution whose airport maps to the same city counts.
            return nm <= o.ArtsNearNm || city != null && nm <= o.CityNearMaxNm && cityOf?.GetValueOrDefault(x.AirportIcao) == city;
        });
    }

    /// <summary>Whether a foodie reads a place as a food place: a listed food character, or a city with at least <see cref="LeisureInterestOptions.FoodCityMinInstitutions"/> arts and hospital institutions near it.</summary>
    public static bool FoodPlace(ClientWorld world, string icao, IReadOnlySet<string>? characters)
    {
        // A listed "food" character settles it without any counting.
        if (characters != null && characters.Contains("food")) return true;
        var min = world.Options.LeisureInterests.FoodCityMinInstitutions;
        // A minimum of 0 or below turns the city route off. Otherwise the place must also be
        // listed as "city", and its arts and hospital counts are added together: 3 + 2 against a
        // minimum of 5 passes.
        return min > 0 && characters != null && characters.Contains("city") && NearCount(world, icao, "Arts") + NearCount(world, icao, "Hospital") >= min;
    }

    /// <summary>Whether a month suits an interest at a place: the place's own months for a character when configured, else its season and the hemisphere's seasons.</summary>
    public static bool InSeason(string key, DestinationAirport d, int month, double homeLatitude, LeisureInterestOptions o)
    {
        // A configured, non-empty month list for any of the interest's characters at this airport
        // overrides every rule below. Empty lists fall through to the seasonal rules.
        foreach (var character in ClientInterests.Characters(key))
            if (o.CharacterMonths.TryGetValue(d.Icao, out var byCharacter) && byCharacter.TryGetValue(character, out var months) && months.Length != 0)
                return months.Contains(month);
        var count = d.SeasonMonths.Count;
        // Listed season months mark a place as seasonal only when there are 1–11 of them; none, or
        // all twelve, reads as year-round.
        var seasonal = count > 0 && count < 12;
        // Places on the equator count as northern.
        var north = d.Latitude >= 0;
        bool Summer() => (north ? NorthSummer : SouthSummer).Contains(month);
        // Warmth depends on the place's distance from the equator on either side.
        var warm = Math.Abs(d.Latitude) <= o.WarmPlaceLatitude;
        // A skier at a northern place with no season months is suited in January (winter and
        // skiing) but not in November (winter, outside skiing). A spa-goer is always suited by
        // year-round places, and by seasonal places only outside their season. Keys not listed
        // here suit every month.
        return key switch
        {
            "skier" => (north ? NorthWinter : SouthWinter).Contains(month)
                && (seasonal ? d.SeasonMonths.Contains(month) : (north ? NorthSkiing : SouthSkiing).Contains(month)),
            // a client from a cold home in its winter only wants warmth
            "sun-seeker" => Math.Abs(homeLatitude) >= o.ColdHomeLatitude && (homeLatitude >= 0 ? NorthHomeWinter : SouthHomeWinter).Contains(month)
                ? warm || seasonal && d.SeasonMonths.Contains(month)
                : seasonal ? d.SeasonMonths.Contains(month) : warm || Summer(),
            "sailor" => seasonal ? d.SeasonMonths.Contains(month) : warm || Summer(),
            "wine-lover" => (north ? NorthHarvest : SouthHarvest).Contains(month),
            "spa-goer" => !seasonal || !d.SeasonMonths.Contains(month),
            "mountain-lover" => Summer(),
            "equestrian" or "golf" or "safari-goer" => !seasonal || d.SeasonMonths.Contains(month),
            _ => true,
        };
    }

    /// <summary>
    /// Months are numbered 1–12, and each southern set is its northern set shifted six months. A
    /// place's winter is wider than its skiing span, and a home's winter, used for sun-seekers, is
    /// one month shorter than a place's.
    /// </summary>
    private static readonly int[] NorthWinter = [11, 12, 1, 2, 3, 4];
    private static readonly int[] SouthWinter = [5, 6, 7, 8, 9, 10];
    private static readonly int[] NorthSkiing = [12, 1, 2, 3];
    private static readonly int[] SouthSkiing = [6, 7, 8, 9];
    private static readonly int[] NorthSummer = [6, 7, 8, 9];
    private static readonly int[] SouthSummer = [12, 1, 2, 3];
    private static readonly int[] NorthHomeWinter = [11, 12, 1, 2, 3];
    private static readonly int[] SouthHomeWinter = [5, 6, 7, 8, 9];
    private static readonly int[] NorthHarvest = [9, 10];
    private static readonly int[] SouthHarvest = [3, 4];

    /// <summary>
    /// Per-world cache for NearCount, keyed by institution kind and upper-cased ICAO.
    /// </summary>
    private static readonly ConditionalWeakTable<ClientWorld, ConcurrentDictionary<(string Kind, string Icao), int>> KindNear = new();

    /// <summary>How a client's leisure interests read on the places they might fly to.</summary>
    public sealed class Lean
    {
        private readonly ClientWorld _world;
        private readonly LeisureInterestOptions _options;
        /// <summary>
        /// Each interest with its strength as given. Factor multiplies by the strength, so the 1–3
        /// range from Strength sets how far a match can lift a place.
        /// </summary>
        private readonly IReadOnlyList<(string Key, int Str)> _interests;
        /// <summary>
        /// Used by the sun-seeker season rule to recognise a cold home in its winter.
        /// </summary>
        private readonly double _homeLatitude;

        public Lean(ClientWorld world, LeisureInterestOptions o, IReadOnlyList<(string Key, int Str)> interests, double homeLatitude)
            { _world = world; _options = o; _interests = interests; _homeLatitude = homeLatitude; }

        public IReadOnlyList<(string Key, int Str)> Interests => _interests;

        /// <summary>How far a place answers an interest, 0–1: culture by the arts near it, food by <see cref="FoodPlace"/>, the rest by the place's listed characters.</summary>
        public double Match(string key, DestinationAirport d)
        {
            // Culture scales with the arts count up to ArtsFullCount. With a full count of 4, two
            // arts institutions give 0.5 and six give 1; a full count of 0 or less is treated as
            // 1.
            if (key == "culture-lover") { var n = ArtsAt(_world, d.Icao); return n > 0 ? Math.Min(1, n / (double)Math.Max(1, _options.ArtsFullCount)) : 0; }
            // The place's listed characters, or null when the world has no table or no entry for
            // this airport.
            var app = _world.Characters is { } ac && ac.TryGetValue(d.Icao, out var s) ? s : null;
            if (key == "foodie") return FoodPlace(_world, d.Icao, app) ? 1 : 0;
            // Any one of the interest's characters being listed is a full match; there are no
            // partial matches here.
            return app is { Count: > 0 } && ClientInterests.Characters(key).Any(app.Contains) ? 1 : 0;
        }

        /// <summary>The month-agnostic factor a client's long-horizon picks use.</summary>
        public double PlaceFactor(DestinationAirport d)
            => Factor(d, null, _options.MakingStrengthStep > 0 ? _options.MakingStrengthStep : _options.StrengthStep);

        /// <summary>The factor for a trip in a given month: only interests in season count.</summary>
        public double HopFactor(DestinationAirport d, int month) => Factor(d, month, _options.StrengthStep);

        private double Factor(DestinationAirport d, int? month, double step)
        {
            // Starting at 1 keeps a place that no interest reads neutral.
            var f = 1.0;
            foreach (var (key, strength) in _interests)
            {
                var m = Match(key, d); if (m <= 0) continue;
                // A null month, as PlaceFactor passes, skips the season test.
                if (month is { } m0 && !InSeason(key, d, m0, _homeLatitude, _options)) continue;
                // The strongest reading interest wins rather than the factors multiplying. With a
                // step of 0.25, strength 3 and a full match give 1.75, and a second reading
                // interest at strength 1 (1.25) changes nothing.
                f = Math.Max(f, 1 + step * strength * m);
            }
            return f;
        }

        /// <summary>Lifts the weight of options no interest reads (factor at most 1) to the heaviest weight × <see cref="LeisureInterestOptions.UnreadFloorShare"/>; a zero weight stays zero.</summary>
        public IReadOnlyList<double> Floored(IReadOnlyList<double> factors, IReadOnlyList<double> weights)
        {
            // A share of 0 or below, or an empty list, returns the input list itself unchanged.
            if (_options.UnreadFloorShare <= 0 || weights.Count == 0) return weights;
            // The floor is taken from the heaviest weight among all options, read ones included.
            var floor = weights.Max() * _options.UnreadFloorShare;
            // Weights 10, 1, 0 with factors 1.5, 1, 1 and a share of 0.2 give a floor of 2 and
            // become 10, 2, 0. An unread weight already above the floor keeps its own value.
            return [.. weights.Select((w, i) => factors[i] <= 1 && w > 0 ? Math.Max(w, floor) : w)];
        }

        /// <summary>Whether any of the client's interests reads the place.</summary>
        public bool Reads(DestinationAirport d) => _interests.Any(x => Match(x.Key, d) > 0);

        /// <summary>1 when nothing reads the place; else the own-place factor, times the in-season factor when a reading interest is in season.</summary>
        public double TripWeight(DestinationAirport d, int month)
        {
            // Neither strength nor degree of match enters here, only whether each interest reads
            // the place at all.
            var matched = _interests.Where(x => Match(x.Key, d) > 0).ToList();
            if (matched.Count == 0) return 1;
            // With an own-place factor of 2 and an in-season factor of 1.5, a read place weighs 3
            // when any reading interest suits the month, and 2 otherwise.
            return _options.OwnPlaceFactor * (matched.Any(x => InSeason(x.Key, d, month, _homeLatitude, _options)) ? _options.InSeasonFactor : 1);
        }
    }
}
