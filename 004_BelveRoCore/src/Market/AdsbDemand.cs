/*
 * Parses two CSV tables into an immutable lookup of regions and of the airports within each
 * region. Region rows are keyed case-sensitively by id, and the first row wins on duplicates.
 * Airport rows are grouped by region, then by upper-cased ICAO without regard to case. Num turns
 * blank or unparsable numbers into zero.
 */
using System.Globalization;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Market;

/// <summary>adsb.lol regional and airport movement-share tables.</summary>
public sealed record AdsbDemand(
    IReadOnlyDictionary<string, AdsbRegion> Regions,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, AdsbAirport>> Airports)
{
    public const string Source = "adsb.lol 2025-26";

    public const string Notice =
        "Contains information from adsb.lol, made available under the ODbL.";

    public static readonly AdsbDemand Empty = new(
        new Dictionary<string, AdsbRegion>(),
        new Dictionary<string, IReadOnlyDictionary<string, AdsbAirport>>());

    public static AdsbDemand Read(TextReader regions, TextReader airports)
    {
        var rs = Seed.CsvTable.Read(regions, "region-demand-adsb.csv").Rows
            .Select(r =>
            {
                var id = r.Required("RegionId");
                var measured = r.Bool("Measured");
                var moves = Num(r.Get("AnnualMovesCorrected"));
                var factor = Num(r.Get("TotalFactor"));
                // A missing, zero or negative TotalFactor becomes 1.0, so an empty cell gives Num
                // 0, which becomes 1.0. The manual flag needs an exact, case-sensitive match.
                return new AdsbRegion(id, measured, moves, factor > 0 ? factor : 1.0,
                    r.Get("Source") == "manual");
            })
            .GroupBy(r => r.RegionId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // A duplicate ICAO within one region keeps its first row.
        var ports = Seed.CsvTable.Read(airports, "airport-demand-adsb.csv").Rows
            .Select(r => new AdsbAirport(
                r.Required("RegionId"),
                r.Required("Airport").ToUpperInvariant(),
                Num(r.Get("ShareInRegion")),
                r.Bool("ByHand")))
            .GroupBy(a => a.RegionId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyDictionary<string, AdsbAirport>)g
                    .GroupBy(a => a.Icao, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase),
                StringComparer.Ordinal);

        return new AdsbDemand(rs, ports);
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse in any locale, while "1,5" fails and yields 0.0.
    /// </summary>
    internal static double Num(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0.0;
}
