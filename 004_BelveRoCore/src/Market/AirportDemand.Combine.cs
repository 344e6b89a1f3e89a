/*
 * Turns FAA TAF forecast rows and StatCan movement rows into per-airport demand weights. Combine
 * merges those weights into one DemandMap. It rebases StatCan to the US scale, fills a measured
 * region's missing airports from ADS-B shares and pulls outlier regions back into a band. Regions
 * measured only by ADS-B get their size's median, closed regions get the floor, and every other
 * region gets an estimate from tier, curated weight and population. RegionJobs then turns measured
 * demand into per-region jobs by bisecting one scale factor, and each region is held between its
 * size's floor and cap.
 */
namespace BelveRo.Core.Market;

using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

/// <summary>Airport demand weights from FAA TAF, StatCan and ADS-B
/// measurements, and the per-region jobs drawn from them.</summary>
public static class AirportDemand
{
    /// <summary>
    /// Combine tells sources apart by the start of each weight's Source string, so a TAF weight's
    /// Source must begin with this text.
    /// </summary>
    public const string TafSource = "FAA TAF";
    public const string StatCanSource = "StatCan 23-10-0298";
    /// <summary>The market's floor demand weight for a closed airport. Not
    /// zero, so the airport stays in the picture.</summary>
    public const double ClosedWeight = 0.1;

    /// <summary>
    /// Keeps only scenario 0 rows at or before baseYear, takes the latest year per trimmed,
    /// upper-cased LocId, then maps each to an ICAO code. The weight is the air-taxi figure, capped
    /// by based jets, plus a share of GA itinerant traffic. Airports whose result is not positive
    /// are dropped.
    /// </summary>
    public static IReadOnlyList<AirportDemandWeight> FromTaf(
        IEnumerable<TafRow> rows, int baseYear, AirportDemandOptions o,
        DateTime nowUtc, Func<TafRow, string>? icaoOf = null)
    {
        // One number per airport, not one per answer: rows carry the
        // forecast's year, so two answers about the same airport would
        // otherwise both stand and whichever listed first would win.
        var latest = rows
            .Where(r => r.Scenario == 0 && r.Year <= baseYear)
            .GroupBy(r => r.LocId.Trim().ToUpperInvariant())
            .Select(g => g.MaxBy(r => r.Year)!);
        var weights = new List<AirportDemandWeight>();
        foreach (var r in latest)
        {
            // A supplied icaoOf replaces IcaoOf; a null answer skips the row.
            var icao = (icaoOf ?? IcaoOf)(r);
            if (icao is null) continue;
            // Take air-taxi ops of 1000 at a hub airport with a hub factor of 0.5: that gives 500.
            // With 20 per based jet and 10 based jets, the cap is 200, so 200 is kept.
            // MinBasedJets keeps the cap above zero for airports with no based jets.
            var daily = Math.Min(
                r.AirTaxi * (r.AirCarrier > o.HubAirCarrierOps
                    ? o.HubAirTaxiFactor
                    : 1.0),
                o.AirTaxiPerBasedJet * Math.Max(r.BasedJets, o.MinBasedJets));
            // GA itinerant traffic is scaled by based jets relative to FullGaFromBasedJets, held
            // between MinGaFactor and 1. A non-positive FullGaFromBasedJets means full GA.
            var itinerant = r.ItinerantGa *
                Math.Clamp(o.FullGaFromBasedJets > 0
                        ? r.BasedJets / o.FullGaFromBasedJets
                        : 1.0,
                    o.MinGaFactor, 1.0);
            var jets = daily + o.GaItinerantShare * itinerant;
            // Non-positive totals add no entry, so FromTaf lists only airports with some demand.
            if (jets > 0)
                weights.Add(new AirportDemandWeight
                {
                    Icao = icao, Weight = Math.Round(jets, 1),
                    Source = $"{TafSource} {r.Year}", UpdatedUtc = nowUtc
                });
        }
        return weights;
    }

    /// <summary>
    /// IcaoOf rejects rows whose trimmed state is in this set, in any letter case.
    /// </summary>
    public static readonly IReadOnlySet<string> NotKStates = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
        { "AK", "HI", "PR", "GU", "VI", "AS", "MP" };

    /// <summary>Three-letter identifiers outside the non-K states map to
    /// their K-prefixed ICAO code. Any other identifier is excluded rather
    /// than guessed.</summary>
    public static string? IcaoOf(TafRow r)
    {
        var locId = r.LocId.Trim().ToUpperInvariant();
        // Only exactly three ASCII letters pass; an identifier with a digit, or of another length,
        // gives null.
        if (locId.Length != 3 || !locId.All(char.IsAsciiLetter)) return null;
        if (NotKStates.Contains(r.State.Trim())) return null;
        return "K" + locId;
    }

    /// <summary>
    /// Picks the latest twelve distinct months in the data and keeps rows whose cleaned airport
    /// name is in icaoByName. It groups them by ICAO, so two names mapped to the same code sum
    /// together. Airports with a weight of zero or less are dropped.
    /// </summary>
    public static IReadOnlyList<AirportDemandWeight> FromStatCan(
        IEnumerable<StatCanRow> rows,
        IReadOnlyDictionary<string, string> icaoByName,
        AirportDemandOptions o, DateTime nowUtc)
    {
        var data = rows.ToList();
        // One demand number per airport: twelve months where the table
        // carries them, else whatever months it holds.
        var months = data.Select(r => r.Month).Distinct().OrderDescending()
            .Take(12).ToHashSet();
        // No rows at all means no months, and so an empty result.
        if (months.Count == 0)
            return Array.Empty<AirportDemandWeight>();

        // Clean is applied both to the lookup and to the key, so names with stray non-breaking
        // spaces still match.
        var byName = data
            .Where(r => months.Contains(r.Month) &&
                icaoByName.ContainsKey(Clean(r.Airport)))
            .GroupBy(r => icaoByName[Clean(r.Airport)]);

        // The span goes into Source after the StatCanSource prefix; Combine checks only the
        // prefix, so the span never affects scaling.
        var span = months.Min() + ".." + months.Max();
        return byName.Select(g => new AirportDemandWeight
        {
            // Level IV-VI movements count in full; private and other
            // commercial movements at the GA itinerant share.
            Icao = g.Key,
            Weight = Math.Round(
                g.Where(r => r.Operation.Contains("level IV-VI",
                             StringComparison.OrdinalIgnoreCase))
                    .Sum(r => r.Movements) +
                o.GaItinerantShare * g.Where(r =>
                        r.Operation.StartsWith("Private", StringComparison.OrdinalIgnoreCase) ||
                        r.Operation.StartsWith("Other commercial", StringComparison.OrdinalIgnoreCase))
                    .Sum(r => r.Movements), 1),
            Source = StatCanSource + " " + span,
            UpdatedUtc = nowUtc
        }).Where(w => w.Weight > 0).ToList();
    }

    /// <summary>
    /// Swaps non-breaking spaces for plain spaces and trims, so table names compare equal to
    /// dictionary keys.
    /// </summary>
    public static string Clean(string name) =>
        name.Replace('\u00A0', ' ').Trim();

    /// <summary>The airports a region's mix should be thrown over by weight,
    /// not divided evenly. Each gets what its traffic measures; one with
    /// nothing measured takes half the region's lowest measurement - never
    /// zero. The little airport a pull missed stays plausible, and no
    /// number is invented for an airport nobody measured.</summary>
    public static IReadOnlyDictionary<string, double> AirportWeights(
        IEnumerable<string> airports,
        IReadOnlyDictionary<string, double> measured)
    {
        // Take measured A=10 and B=4, with C unmeasured: low is 4/2=2, so C gets 2. A zero or
        // negative measurement counts as unmeasured. Airport names must be distinct ignoring case,
        // or ToDictionary throws.
        var list = airports.ToList();
        var known = list.Where(measured.ContainsKey)
            .Select(a => measured[a]).Where(w => w > 0).ToList();
        if (known.Count > 0)
        {
            var low = known.Min() / 2;
            return list.ToDictionary(a => a,
                a => measured.TryGetValue(a, out var w) && w > 0 ? w : low,
                StringComparer.OrdinalIgnoreCase);
        }
        // Nothing measures these airports. Flat - any number would be a
        // number invented for empty fields.
        return list.ToDictionary(a => a, _ => 1.0, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A region's jobs: its measured demand, scaled by one
    /// multiplicative factor found by bisection so the jobs add up to the
    /// profile's open jobs, each region held between its size's floor and
    /// its cap. A region with nothing measured takes the median demand of
    /// its size, or the median over all sizes scaled by the size
    /// ladder.</summary>
    public static IReadOnlyDictionary<string, double> RegionJobs(
        IReadOnlyList<Region> regions,
        IReadOnlyDictionary<string, double> measured, MarketOptions m)
    {
        var o = m.AirportDemand;
        // A region's demand sums its airports' measured values, and missing airports add 0. Region
        // ids must be unique, or ToDictionary throws.
        var demand = regions.ToDictionary(r => r.Id,
            r => r.Airports.Sum(a => measured.GetValueOrDefault(a)));
        // Each size's floor: its minimum open jobs against the visible
        // percentage; none while the percentage is off.
        double FloorOf(RegionSize size) => m.ScalePercent <= 0
            ? 0
            : m.MinOpenJobs.GetValueOrDefault(size.ToString()) * 100 / m.ScalePercent;
        // The cap is never below the floor, so Math.Clamp always gets an ordered range. Take
        // MinOpenJobs 3 at a ScalePercent of 25: the floor is 12.
        double Cap(Region r) => Math.Max(FloorOf(r.Size),
            m.OpenJobs.GetValueOrDefault(r.Size.ToString()) * o.MaxTargetFactor);

        // If no region has positive demand, there is nothing to scale from, and the result is
        // empty.
        var bySize = regions.Where(r => demand[r.Id] > 0).GroupBy(r => r.Size)
            .ToDictionary(g => g.Key, g => Median(g.Select(r => demand[r.Id])));
        if (bySize.Count == 0) return new Dictionary<string, double>();
        var overall = Median(bySize.Values);
        // Example: an unmeasured Large region, with no measured Large regions, gets the overall
        // median times the ratio of Large's open jobs to Mid's.
        foreach (var region in regions.Where(r => demand[r.Id] <= 0))
            demand[region.Id] = bySize.TryGetValue(region.Size, out var median)
                ? median
                : overall * SizeRatio(region.Size, m);

        // Each clamped term never decreases as k grows, so Spread never decreases either; the
        // bisection below relies on this.
        double Spread(double k) => regions.Sum(r =>
            Math.Clamp(k * demand[r.Id], FloorOf(r.Size), Cap(r)));

        var total = regions.Sum(r => m.OpenJobs.GetValueOrDefault(r.Size.ToString()));
        // Demand sums to more than zero here because bySize is not empty. hi doubles until Spread
        // reaches the total or hi reaches 1e12. If the caps sum below the total, every region ends
        // at its cap.
        var hi = total / demand.Values.Sum();
        while (Spread(hi) < total && hi < 1e12) hi *= 2;
        var lo = 0.0;
        // Runs at most 100 halvings, and stops early once the interval is within a relative 1e-12.
        // If the floors alone exceed the total, hi shrinks toward 0 and every region ends at its
        // floor.
        for (var i = 0; i < 100 && hi - lo > hi * 1e-12; i++)
        {
            var mid = (lo + hi) / 2;
            if (Spread(mid) < total) lo = mid; else hi = mid;
        }
        // Uses hi, the side where Spread is at least the total, so the jobs add up to the target
        // or just above it.
        return regions.ToDictionary(r => r.Id,
            r => Math.Clamp(hi * demand[r.Id],
                FloorOf(r.Size), Cap(r)));
    }

    /// <summary>Relative weight of an airport's tier when a region's
    /// estimate is split among its airports; an unlisted tier weighs
    /// 1.</summary>
    public static readonly IReadOnlyDictionary<AirportTier, double> EstimateTierWeights =
        new Dictionary<AirportTier, double>
        {
            [AirportTier.MajorMetro] = 3,
            [AirportTier.SecondaryMetro] = 2,
            [AirportTier.Regional] = 1,
            [AirportTier.CongestedHub] = 0.5,
            [AirportTier.Remote] = 0.5
        };

    /// <summary>One number per airport from every source: FAA TAF and
    /// StatCan weights (StatCan rebased to the US scale), ADS-B shares for
    /// the unmeasured airports of measured regions, ADS-B regions at their
    /// size's median, closed regions at ClosedWeight, and an estimate from
    /// tier, curated weight and population for every other region.</summary>
    public static DemandMap Combine(
        IReadOnlyList<AirportDemandWeight> measured,
        IReadOnlyList<Region> regions,
        IReadOnlyList<DemandEstimateInput> estimateInputs,
        AdsbDemand? adsb = null,
        AirportDemandOptions? o = null)
    {
        // A null adsb acts as an empty source, so only the measured weights can anchor the map.
        adsb ??= AdsbDemand.Empty;
        if (measured.Count == 0 && adsb.Regions.Count == 0) return DemandMap.Empty;

        // One weight per airport: the first listed wins.
        var weights = measured.GroupBy(w => w.Icao, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Rebase StatCan to the US scale: one scalar for the whole source,
        // the ratio of the median US region to the median Canadian one, so
        // the ordering inside it is untouched. Falls back to the unscaled
        // values if either source has nothing to anchor on.
        double region_sum(Region r, string prefix) => r.Airports.Sum(a =>
            weights.TryGetValue(a, out var w) && w.Source.StartsWith(prefix, StringComparison.Ordinal)
                ? w.Weight : 0);
        // Per-region sums of TAF weights and of StatCan weights; only positive sums take part in
        // the medians.
        var usTraffic = regions.Select(r => region_sum(r, TafSource))
            .Where(s => s > 0).ToList();
        var usHealth = regions.Select(r => region_sum(r, StatCanSource))
            .Where(s => s > 0).ToList();
        // Take a median US region of 400 and a median StatCan region of 100: the factor is 4, so a
        // StatCan weight of 25 becomes 100.
        var factor = usTraffic.Count > 0 && usHealth.Count > 0 && Median(usHealth) > 0
            ? Median(usTraffic) / Median(usHealth) : 1.0;

        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every measured airport enters the map; StatCan ones are scaled and say so in their
        // source text.
        foreach (var w in weights.Values)
        {
            var scale = w.Source.StartsWith(StatCanSource, StringComparison.Ordinal);
            map[w.Icao] = scale ? w.Weight * factor : w.Weight;
            sources[w.Icao] = scale
                ? FormattableString.Invariant($"{w.Source}, scaled ×{factor:0.##} to the US")
                : w.Source;
        }

        // When an ICAO has several estimate inputs, the first listed wins.
        var inputs = estimateInputs.GroupBy(
                e => e.Icao, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // usRes is fixed here, from the TAF and StatCan weights alone; later fills do not add
        // regions to it.
        var usRes = regions.Where(r => r.Airports.Any(map.ContainsKey)).ToList();
        // An ADS-B region counts only when it was measured and moved.
        AdsbRegion? measuredRegion(Region r) =>
            adsb.Regions.TryGetValue(r.Id, out var ar) && ar.Measured && ar.AnnualMoves > 0
                ? ar : null;
        // Reads the map as it stands at the time of the call, so later totals include ADS-B fills
        // and band adjustments.
        double regionalTotal(Region r) => r.Airports.Sum(a =>
            map.GetValueOrDefault(a));

        // With no options, ADS-B filling is on.
        var regionalFrom = o?.Adsb ?? true;
        if (regionalFrom)
        {
            foreach (var r in usRes)
            {
                // A measured region's missing airports take their ADS-B
                // share in the units of the region's measured airports,
                // capped at the region's best measured airport.
                if (measuredRegion(r) is null || !adsb.Airports.TryGetValue(r.Id, out var shares))
                    continue;
                // Only airports that are both weighted and have a positive share anchor the
                // conversion.
                var have = r.Airports.Where(a =>
                    map.ContainsKey(a) && shares.TryGetValue(a, out var s) && s.Share > 0).ToList();
                var gotSum = have.Sum(a => shares[a].Share);
                if (gotSum <= 0)
                    continue;
                // Take anchors weighted 300 and 100 with shares 0.3 and 0.1: perShare is 1000. A
                // missing airport with share 0.05 gets 50, and never more than best, here 300.
                var perShare = have.Sum(a => map[a]) / gotSum;
                var best = r.Airports.Where(map.ContainsKey).Max(a => map[a]);
                foreach (var a in r.Airports.Where(a => !map.ContainsKey(a)))
                    if (shares.TryGetValue(a, out var s) && s.Share > 0)
                    {
                        map[a] = Math.Round(
                            Math.Min(best, s.Share * perShare), 1);
                        sources[a] = FormattableString.Invariant(
                            $"adsb.lol 2025-26: {s.Share:0.#%} of the region, in its measured airports' units");
                    }
            }
            // Regions whose total per ADS-B move strays beyond the band
            // around the median are pulled back to it.
            if (o?.AdsbBand is { } band && band > 1)
            {
                // Only measured regions not set by hand, with a positive total, take part; scale
                // is weight per annual move. At least three are needed for a meaningful median.
                var eligible = usRes.Where(r =>
                        measuredRegion(r) is { ByHand: false } && regionalTotal(r) > 0)
                    .Select(r => (Region: r, Scale: regionalTotal(r) / measuredRegion(r)!.AnnualMoves))
                    .ToList();
                if (eligible.Count >= 3)
                {
                    var median_scale = Median(eligible.Select(p => p.Scale));
                    foreach (var (r, scale) in eligible)
                    {
                        var ratio = scale / median_scale;
                        // Take a band of 2. A ratio of 4 is lowered by 0.5 only when
                        // AdsbBandLowers is set; a ratio of 0.25 is raised by 2, to 0.5. All
                        // weighted airports in the region scale together, ADS-B fills included.
                        var f = ratio > band ? (o.AdsbBandLowers ? band / ratio : 1.0)
                              : ratio < 1 / band ? 1 / (band * ratio)
                              : 1.0;
                        if (f == 1) continue;
                        foreach (var a in r.Airports.Where(map.ContainsKey))
                        {
                            map[a] = Math.Round(map[a] * f, 1);
                            sources[a] = FormattableString.Invariant(
                                $"{sources[a]}, held to ×{band:0.#} of adsb.lol 2025-26 (×{f:0.##})");
                        }
                    }
                }
            }
        }

        // Each size's median regional total; with no measured region, the
        // median ADS-B moves of each size's measured regions.
        var floor = usRes.Count > 0 ? usRes.GroupBy(r => r.Size)
            .ToDictionary(g => g.Key,
                g => Median(g.Select(regionalTotal)))
            : regions.Where(r => regionalFrom && measuredRegion(r) is not null)
                .GroupBy(r => r.Size)
                .ToDictionary(g => g.Key,
                    g => Median(g.Select(r => measuredRegion(r)!.AnnualMoves)));
        // unit is the median of the size medians; each region that is estimated falls back to it
        // when its size has no median.
        var unit = floor.Count > 0 ? Median(floor.Values) : 0;

        // Without a positive unit, nothing can anchor the estimates, and even the measured weights
        // are discarded.
        if (unit <= 0) return DemandMap.Empty;

        // ADS-B regions with nothing else measured: the size's median,
        // times the region's factor, split by the airports' shares.
        var adsbOnly = regionalFrom
            ? regions.Except(usRes).Where(r =>
                measuredRegion(r) is not null && adsb.Airports.ContainsKey(r.Id)).ToList()
            : new List<Region>();
        // These regions are disjoint from usRes, so every airport in them is written fresh.
        foreach (var r in adsbOnly)
        {
            var ar = measuredRegion(r)!;
            var shares = adsb.Airports[r.Id];
            // An airport without a positive share takes half the smallest positive share, or 0.5
            // if none is positive. Take shares 0.6 and 0.3 plus one missing airport: it gets 0.15,
            // and regTotal is 1.05.
            var low_a = shares.Values.Where(s => s.Share > 0)
                .Select(s => s.Share).DefaultIfEmpty(1).Min() / 2;
            double shareOf(string a) =>
                shares.TryGetValue(a, out var s) && s.Share > 0 ? s.Share : low_a;
            var regTotal = r.Airports.Sum(shareOf);
            var regMedian = floor.TryGetValue(r.Size, out var km) ? km : unit;
            // The size median, or unit, is scaled by the region's TotalFactor before it is split
            // by share.
            var usage = regMedian * ar.TotalFactor;
            foreach (var a in r.Airports)
            {
                map[a] = Math.Round(usage * shareOf(a) / regTotal, 1);
                // The label notes whether the airport's own share or only the region's other
                // fields were set by hand.
                var m0 = shares.TryGetValue(a, out var m0row) && m0row.ByHand
                    ? "set by hand" : ar.ByHand
                        ? "heard, beside fields set by hand" : "heard";
                sources[a] = FormattableString.Invariant(
                    $"adsb.lol 2025-26 ({m0}): {r.Size} median ×{ar.TotalFactor:0.##}, {shareOf(a) / regTotal:0.#%} of the region");
            }
        }
        // Closed regions are measured, set by hand and have no moves; measuredRegion rejects them,
        // so they never reach adsbOnly.
        var closed = regionalFrom
            ? regions.Except(usRes).Except(adsbOnly).Where(r =>
                adsb.Regions.TryGetValue(r.Id, out var ar) && ar.Measured && ar.ByHand
                && ar.AnnualMoves <= 0).ToList()
            : new List<Region>();
        foreach (var r in closed)
            foreach (var a in r.Airports)
            {
                map[a] = ClosedWeight;
                sources[a] = "adsb.lol 2025-26 (set by hand): no business flying, the board at its floor";
            }
        // Every region still without a source is estimated; an airport without an input gets an
        // all-null one, which weighs 1 in Share.
        foreach (var r in regions.Except(usRes).Except(adsbOnly).Except(closed))
        {
            var members = r.Airports.Select(a =>
                    inputs.GetValueOrDefault(a) ?? new DemandEstimateInput(a, r.Id, null, null, null))
                .ToList();
            // The maxima skip nulls, and are null only when no member has a value.
            var strongestCurated = members.Max(a => a.CuratedWeight);
            var strongestPopulation = members.Max(a => a.Population);
            // Curated weight sets the first height estimate when an
            // editorial entry stands.
            var tierUnit = strongestCurated is { } cw
                ? Math.Clamp(cw / 5, 0.5, 2) : 0.5;
            // Population: dampened sqrt against 5M people, held between
            // 0.75 and 1.25.
            var popUnit = strongestPopulation is { } sp && sp > 0
                ? Math.Clamp(Math.Sqrt(sp / 5e6), 0.75, 1.25) : 1.0;
            var usage = (floor.TryGetValue(r.Size, out var km) ? km : unit)
                        * tierUnit * popUnit;
            // Share is always at least 0.25, so the total is positive whenever the region has
            // airports.
            var total = members.Sum(Share);
            foreach (var a in members)
            {
                map[a.Icao] = Math.Round(usage * Share(a) / total, 1);
                sources[a.Icao] = FormattableString.Invariant(
                    $"estimate: {r.Size} median ×{tierUnit * popUnit:0.##} (curated {strongestCurated?.ToString("0") ?? "none"}, {(strongestPopulation is { } big ? $"{big / 1e6:0.#}M people" : "no city")}), {a.Tier?.ToString() ?? "no tier"}");
            }
        }

        // An airport's share of its region's estimate: its tier weight
        // times its curated weight / 5, held between 0.5 and 2.
        double Share(DemandEstimateInput a)
        {
            // Take a MajorMetro airport with curated 10: it weighs 3×2=6. A Remote airport with no
            // curated entry weighs 0.5.
            var tierWeight = a.Tier is { } cls && EstimateTierWeights.TryGetValue(cls, out var w) ? w : 1;
            var curated = a.CuratedWeight is { } cw ? Math.Clamp(cw / 5, 0.5, 2) : 1.0;
            return tierWeight * curated;
        }

        // Weights and source notes share the case-insensitive ICAO keys built above.
        return new DemandMap(map, sources);
    }

    /// <summary>
    /// Take Mid at 10 open jobs and Large at 20: Large's ratio is 2.
    /// </summary>
    private static double SizeRatio(RegionSize size, MarketOptions m)
    {
        // A size's open jobs relative to Mid's; 1 when Mid has none.
        var mid = m.OpenJobs.GetValueOrDefault("Mid");
        if (mid <= 0) return 1;
        return m.OpenJobs.GetValueOrDefault(size.ToString()) / mid;
    }

    // Median, not mean: one outsized measurement must not set the scale
    // for everyone else.
    private static double Median(IEnumerable<double> values)
    {
        // An empty sequence gives 0. An even count averages the two middle values, so 1, 3, 5, 7
        // gives 4.
        var sorted = values.Order().ToList();
        if (sorted.Count == 0) return 0;
        return sorted.Count % 2 == 1
            ? sorted[sorted.Count / 2]
            : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }
}
