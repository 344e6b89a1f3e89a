/*
 * Sets each FBO's posted fuel prices for a date from daily spot history. SpotHistory turns sorted
 * daily points into a trailing-mean cost basis for any date. PostedJetA walks the FBO's
 * seed-stable reprice dates from the epoch up to the requested date. At each slot it builds a
 * target from the basis and airport and FBO adders, applies sticky decreases, adds seeded noise
 * and rounds to cents. Price then derives 100LL full-service and optional self-serve prices from
 * that posted Jet A. The same FBO id, options and history always yield the same prices.
 */
using BelveRo.Core.Economy;

namespace BelveRo.Core.Fuel;

/// <summary>
/// From keeps only the number of FBOs at the airport; a count of exactly 1 adds the single-FBO
/// premium in Target.
/// </summary>
public sealed record AirportPricing(string Icao, AirportTier Tier, int FboCount, AirportTierOverride? Override)
{
    public static AirportPricing From(AirportFuelSetup setup)
        => new(setup.Icao, setup.Tier, setup.Fbos.Count, setup.Override);
}

/// <summary>
/// AvgasSelfServe is null when the FBO has no self-serve or the factor range is not two values;
/// LastReprice is the slot that set the Jet A level, or the requested date in fixed mode or before
/// any slot.
/// </summary>
public sealed record FboPrice(
    Fbo Fbo, decimal JetA, decimal AvgasFullService, decimal? AvgasSelfServe, DateOnly LastReprice);

/// <summary>
/// Daily spot history as one in-memory array, sorted by date.
/// <c>CostBasis(d)</c> is the mean of the trailing <see cref="FuelOptions.CostBasisDays"/> points
/// ending at the freshest point on or before <c>d</c>; when history ends before <c>d</c> the last
/// basis is HELD rather than decayed.
/// </summary>
public sealed class SpotHistory
{
    /// <summary>
    /// Sorted ascending in the constructor, which the binary search needs; points with the same
    /// date are all kept and each counts toward the window.
    /// </summary>
    private readonly BenchmarkPoint[] _points;
    private readonly FuelOptions _options;

    public SpotHistory(IEnumerable<BenchmarkPoint> points, FuelOptions options)
    {
        _points = points.OrderBy(p => p.Date).ToArray();
        _options = options;
    }

    /// <summary>The mean over the points ending at the freshest one on or before
    /// <paramref name="date"/>; with no history, the configured fallback, or null when that is off.</summary>
    public decimal? CostBasis(DateOnly date)
    {
        var index = LastOnOrBefore(date);   // the freshest point on/before date
        if (index < 0)
        {
            // No history yet -> the configured fallback, then off (prices clean to 0).
            return _options.FallbackSpotPerUsGallon > 0m ? _options.FallbackSpotPerUsGallon : null;
        }

        // Exactly the trailing window ending at the freshest available print; when history ends
        // before `date`, the last basis is HELD rather than invented forward.
        var n = Math.Min(Math.Max(1, _options.CostBasisDays), index + 1);
        // When fewer points than CostBasisDays precede the date, n shrinks to what exists; with
        // CostBasisDays 3 and only 4.00 and 5.00 on or before the date, the basis is 4.50.
        var sum = 0m;
        for (var i = index - n + 1; i <= index; i++) sum += _points[i].PricePerUsGallon;
        return sum / n;
    }

    private int LastOnOrBefore(DateOnly date)   // binary search: the freshest point on/before `date`
    {
        int lo = 0, hi = _points.Length - 1, found = -1;
        while (lo <= hi)
        {
            var mid = lo + (hi - lo) / 2;
            // On equal dates the search keeps moving right, so found ends on the last point with
            // that date.
            if (_points[mid].Date <= date) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }
}

public static class FuelPriceModel
{
    /// <summary>One FBO's Jet A on <paramref name="date"/>, with its 100LL derived from that Jet A
    /// level.</summary>
    public static FboPrice Price(
        Fbo fbo, AirportPricing airport, SpotHistory history, DateOnly date, FuelOptions options)
    {
        // Both 100LL prices are built on the posted Jet A, so they carry its stickiness and noise.
        var (jetA, lastReprice) = PostedJetA(fbo, airport, history, date, options);
        // The premium is drawn once per FBO id from its tier's range; a tier with no range adds
        // nothing, so 100LL then equals Jet A.
        var avgas = Cents(jetA + SeededIn(fbo.Id + ":avgas", options.AvgasPremium, fbo.Tier));
        // The self-serve factor multiplies the full-service price after it has been rounded to
        // cents, and the product is rounded again.
        decimal? avgasSelfServe = fbo.HasSelfServe && options.SelfServeFactorRange is { Length: 2 } range
            ? Cents(avgas * Seeded.Range(fbo.Id + ":selfserve", range[0], range[1]))
            : null;
        return new FboPrice(fbo, jetA, avgas, avgasSelfServe, lastReprice);
    }

    /// <summary>
    /// The jittered sticky level as posted on <paramref name="date"/>, and the revision date it was
    /// set. At each reprice slot a rise passes through in full and a fall only by
    /// <see cref="FuelOptions.DecreasePassThrough"/>; changes become visible only at the next slot.
    /// Before the first slot the level is the un-jittered target at the current basis.
    /// </summary>
    public static (decimal JetA, DateOnly LastReprice) PostedJetA(
        Fbo fbo, AirportPricing airport, SpotHistory history, DateOnly date, FuelOptions options)
    {
        // Fixed mode posts the configured price and reports the query date as the reprice date.
        if (options.IsFixed) return (options.PricePerUsGallon, date);

        decimal? level = null;
        var lastReprice = date;
        var step = 0;
        // Computed once, so every slot and the pre-slot target use the same offset.
        var offset = FboOffset(fbo, options);
        foreach (var slot in RepriceDates(fbo.Id, options))
        {
            // The reprice sequence never ends, so this break is the loop's only exit apart from
            // the returns; a slot equal to the date still reprices.
            if (slot > date) break;
            // If any slot up to the date has no basis, meaning no history before it and no
            // fallback, the walk is abandoned and the configured price is posted.
            if (history.CostBasis(slot) is not { } basis) return (options.PricePerUsGallon, date);
            var target = Target(airport, basis, offset, slot, options);
            // With level 5.00, target 4.00 and DecreasePassThrough 0.25, raw is 4.75; a target of
            // 5.40 passes through as 5.40.
            var raw = level is null ? target
                : target >= level ? target
                : level.Value - options.DecreasePassThrough * (level.Value - target);   // sticky decreases
            // Noise is keyed by revision count, so an FBO's nth revision always draws the same
            // jitter; the noisy, rounded level is what the next slot compares against.
            level = Cents(raw + Seeded.Range($"{fbo.Id}:noise:{step}",
                -options.RepriceNoise, options.RepriceNoise));
            lastReprice = slot;
            step++;
        }

        // Before the first reprice slot, post the target at the current cost basis.
        if (level is null)
        {
            // Before the first slot no noise is added and the reprice date is the query date.
            if (history.CostBasis(date) is not { } basis) return (options.PricePerUsGallon, date);
            return (Cents(Target(airport, basis, offset, date, options)), date);
        }
        return (level.Value, lastReprice);
    }

    /// <summary>cost basis + tier markup + single-FBO premium + resort premium + continent adder +
    /// the FBO's own tier offset.</summary>
    public static decimal Target(
        AirportPricing airport, decimal costBasis, decimal fboOffset, DateOnly date, FuelOptions options)
        => costBasis
           + options.AirportTierMarkup.GetValueOrDefault(airport.Tier.ToString())
           + (airport.FboCount == 1 ? options.SingleFboPremium : 0m)
           + (airport.Override?.InSeason(date) == true ? options.ResortPremium : 0m)
           + ContinentAdder(airport.Icao, options)
           + fboOffset;

    /// <summary>Per-FBO tier offset, seed-stable — an FBO is the same shade of cheap or dear on every
    /// revision; only the sticky level and the noise move.</summary>
    public static decimal FboOffset(Fbo fbo, FuelOptions options)
        => SeededIn(fbo.Id + ":offset", options.FboTierOffsetRange, fbo.Tier);

    /// <summary>
    /// ICAOs that ExciseTax.IsUs accepts, or that start with an uppercase 'C', are North American;
    /// B, E or L map to Europe, M, S or T to Latin America, and anything else, including an empty
    /// code, to Default.
    /// </summary>
    public static decimal ContinentAdder(string icao, FuelOptions options)
    {
        var region = ExciseTax.IsUs(icao) || icao.StartsWith('C') ? "NorthAmerica"
            : (icao.Length == 0 ? "Default" : icao[0] switch
            {
                'B' or 'E' or 'L' => "Europe",
                'M' or 'S' or 'T' => "LatinAmerica",
                _ => "Default",
            });
        // A region absent from the map takes the Default entry, and zero if that is also absent.
        return options.ContinentAdder.TryGetValue(region, out var v)
            ? v : options.ContinentAdder.GetValueOrDefault("Default");
    }

    /// <summary>
    /// Seed-stable repricing dates for an FBO, in chronological order: the phase (one draw in
    /// <c>0..max-1</c>) places the first slot anywhere in the first window, so revisions are NOT
    /// calendar-aligned across FBOs. Each subsequent slot lands <c>Int(min..max)</c> days after the
    /// previous one. The walk is unbounded; callers stop at the date they need.
    /// </summary>
    public static IEnumerable<DateOnly> RepriceDates(string fboId, FuelOptions options)
    {
        // A missing, short or inverted range yields no slots, so PostedJetA always posts the
        // noise-free target at the current basis.
        if (options.RepriceDaysRange is not { Length: 2 } r || r[0] < 1 || r[1] < r[0]) yield break;
        // Only the phase is drawn, between 0 and max−1 days after the epoch, so FBOs sharing
        // options still reprice on different days.
        var day = options.RepriceEpoch.AddDays(Seeded.Int(fboId + ":phase", 0, r[1] - 1));
        for (var i = 0; ; i++)
        {
            yield return day;
            // Each interval is keyed by its index, so the sequence is the same on every call;
            // PostedJetA walks it from the epoch each time, so its cost grows with the slots
            // elapsed.
            day = day.AddDays(Seeded.Int($"{fboId}:interval:{i}", r[0], r[1]));
        }
    }

    /// <summary>
    /// A tier with no entry, or a range that is not exactly two values, contributes zero.
    /// </summary>
    private static decimal SeededIn(
        string key, Dictionary<string, decimal[]> ranges, FboTier tier)
        => ranges.TryGetValue(tier.ToString(), out var r) && r is { Length: 2 }
            ? Seeded.Range(key, r[0], r[1]) : 0m;

    /// <summary>
    /// Midpoints round away from zero, so 4.125 becomes 4.13 and −4.125 becomes −4.13.
    /// </summary>
    private static decimal Cents(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
