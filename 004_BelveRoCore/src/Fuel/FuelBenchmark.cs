/*
 * Chooses the spot Jet A benchmark a flight's bill starts from, trying three sources in order:
 * fixed pricing, stored daily price points, then the configured static fallback spot. Stored
 * points are sorted newest first and a trailing window of them is averaged. The result records
 * which source won, the newest point's date and whether that date is older than the allowed age.
 */
using BelveRo.Core.Economy;

namespace BelveRo.Core.Fuel;

/// <summary>Which rung of the benchmark ladder produced the spot price.</summary>
public enum BenchmarkSource { Fixed, Eia, FallbackSpot }

/// <summary>
/// The spot Jet A a flight's bill is built from, and where it came from. <c>Stale</c> means it came
/// from EIA but the freshest point is older than <see cref="FuelOptions.MaxDataAgeDays"/> — charter
/// still runs on it, and the payload says so.
/// </summary>
public sealed record FuelBenchmark(BenchmarkSource Source, decimal SpotPerUsGallon, DateOnly? AsOf, bool Stale)
{
    /// <summary>
    /// Cost basis is the mean of the freshest <see cref="FuelOptions.CostBasisDays"/> stored points —
    /// the mean rather than latest so a single noisy print doesn't whipsaw every posted price.
    /// </summary>
    public static FuelBenchmark Select(
        IReadOnlyCollection<BenchmarkPoint> stored, DateOnly today, FuelOptions options)
    {
        // Fixed mode returns before the stored points are read, reporting a zero spot with no date
        // and never stale.
        if (options.IsFixed)
            return new FuelBenchmark(BenchmarkSource.Fixed, 0m, null, false);

        if (stored.Count > 0)
        {
            // The window always holds at least one point, even when CostBasisDays is zero or
            // negative; with CostBasisDays 3 and newest prints 5.60, 5.20, 5.10, the spot is 5.30.
            var window = stored.OrderByDescending(p => p.Date)
                               .Take(Math.Max(1, options.CostBasisDays))
                               .ToList();
            var asOf = window[0].Date;
            // Age is measured from the newest point only, and a MaxDataAgeDays of zero or less
            // turns the flag off; a point 10 days old with a limit of 7 is stale.
            var stale = options.MaxDataAgeDays > 0
                        && today.DayNumber - asOf.DayNumber > options.MaxDataAgeDays;
            return new FuelBenchmark(BenchmarkSource.Eia, window.Average(p => p.PricePerUsGallon),
                                     asOf, stale);
        }

        // No history yet: the configured static fallback. A zero fallback
        // means "pricing off" -- bill prices cleanly to 0 rather than guess.
        if (options.FallbackSpotPerUsGallon > 0m)
            return new FuelBenchmark(BenchmarkSource.FallbackSpot, options.FallbackSpotPerUsGallon,
                                     AsOf: null, Stale: false);
        // Reached when there is no history and the fallback is zero or negative, so it reports
        // Fixed with a zero spot.
        return new FuelBenchmark(BenchmarkSource.Fixed, 0m, null, false);
    }
}
