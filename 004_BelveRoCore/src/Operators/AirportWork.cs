/*
 * Keeps, per airport code, a running count of jobs offered and jobs staffed, plus a count of
 * sampled days, and turns those counts into per-day rates. Read restores the counts from JSON and
 * falls back to empty on blank or malformed text. Sample adds one day, and Write serializes the
 * result, so a caller reads, samples, then writes.
 */
using System.Text.Json;

namespace BelveRo.Core.Operators;

/// <summary>
/// The recent-history read — what the operator has actually been doing at each
/// airport, as a small number of per-day buckets. Stored as JSON in the operator's reputation blob:
/// no migration, no impact on anyone whose route never closed. Carries no claims of its own: the
/// cost it prices in only exists when a route is gone, so that route's own claim pays it.
/// </summary>
public sealed class AirportWork
{
    /// <summary>
    /// Each value is a two-slot bucket: index 0 counts staffed jobs and index 1 counts all jobs
    /// offered. Keys match regardless of case.
    /// </summary>
    public Dictionary<string, int[]> Airports { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Number of Sample calls, and the divisor for every per-day rate.
    /// </summary>
    public int Days { get; set; }

    public static AirportWork Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new AirportWork();
        try
        {
            var work = JsonSerializer.Deserialize<AirportWork>(json) ?? new AirportWork();
            // Rebuilds the map so lookups ignore case again, and drops null buckets or any bucket
            // not exactly two long, so reading indexes 0 and 1 cannot fail.
            work.Airports = new Dictionary<string, int[]>(
                work.Airports.Where(kv => kv.Value is { Length: 2 }),
                StringComparer.OrdinalIgnoreCase);
            return work;
        }
        catch (JsonException)
        {
            return new AirportWork();
        }
    }

    public string Write() => JsonSerializer.Serialize(this);

    /// <summary>Fold in one day: per place, how many of its jobs were staffed at all.</summary>
    public void Sample(IEnumerable<(string Icao, bool Served)> jobs)
    {
        // The day counts even when jobs is empty, so every airport's rate falls on a day with no
        // work.
        Days++;
        foreach (var (icao, served) in jobs)
        {
            if (string.IsNullOrEmpty(icao))
                continue;
            if (!Airports.TryGetValue(icao, out var bucket))
                Airports[icao] = bucket = new int[2];
            if (served)
                bucket[0]++;
            // Example: on the first day, three jobs at one airport with two staffed give the
            // bucket [2, 3].
            bucket[1]++;
        }
    }

    /// <summary>Unserved base-days per Day, per Airport. Zero where nothing unserved was seen.</summary>
    public IReadOnlyDictionary<string, double> UnservedPerDay() =>
        Airports.ToDictionary(kv => kv.Key, kv => Days > 0 ? (double)kv.Value[0] / Days : 0.0,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Jobs offered per Day at one Airport — the Demand weighting. Zero where unseen.</summary>
    public double PerDay(string icao)
    {
        if (Days <= 0 || !Airports.TryGetValue(icao, out var bucket))
            return 0;
        // With bucket [2, 3] and Days at 1, this returns 3.0.
        return (double)bucket[1] / Days;
    }
}
