/*
 * Holds an airline hub the weather check watches, and the business airports that feed it, as read
 * from airline-hubs.csv: one row per hub, its ICAO code and the feeder ICAO codes separated by
 * spaces, commas or semicolons.
 */
using BelveRo.Core.Seed;

namespace BelveRo.Core.Weather;

/// <summary>
/// An airline hub whose closure strands travellers, with the business airports near it that pick up
/// the charters when it shuts (<see cref="WeatherJobs.HubDisrupted"/>).
/// </summary>
public sealed record AirlineHub(string Icao, IReadOnlyList<string> BizAirports)
{
    private static readonly char[] Separators = [' ', ',', ';', '|'];

    /// <summary>Reads airline-hubs.csv (icao, biz_airports); codes are upper-cased and a hub listed twice is read once.</summary>
    public static IReadOnlyList<AirlineHub> Parse(TextReader reader)
    {
        var hubs = new Dictionary<string, AirlineHub>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CsvTable.Read(reader, "airline-hubs.csv").Rows)
        {
            var icao = row.Required("icao").ToUpperInvariant();
            var feeders = row.Get("biz_airports")
                .Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.ToUpperInvariant()).Where(x => x != icao).Distinct().ToList();
            hubs.TryAdd(icao, new AirlineHub(icao, feeders));
        }
        return [.. hubs.Values];
    }
}
