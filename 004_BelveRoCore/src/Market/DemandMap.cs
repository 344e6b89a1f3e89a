/*
 * Pairs each airport's demand weight with a source label, both keyed by ICAO, and Empty is a
 * shared map with no entries.
 */
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Market;

/// <summary>Demand weights keyed by airport ICAO.</summary>
public sealed record DemandMap(
    IReadOnlyDictionary<string, double> Weights,
    IReadOnlyDictionary<string, string> Sources)
{
    public static readonly DemandMap Empty = new(
        new Dictionary<string, double>(),
        new Dictionary<string, string>());
}
