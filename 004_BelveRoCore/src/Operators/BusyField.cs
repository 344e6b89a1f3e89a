using System.Text.Json;

namespace BelveRo.Core.Operators;

/// <summary>
/// How busy one airport is right now, for the 2D map's busy-field highlight.
/// </summary>
/// <param name="Icao">The airport code.</param>
/// <param name="Arrivals">How many flights are arriving.</param>
/// <param name="Departures">How many flights are departing.</param>
/// <param name="NextUtc">When the airport's next single flight is scheduled.</param>
public sealed record BusyField(string Icao, int Arrivals, int Departures, DateTime? NextUtc)
{
    /// <summary>Arrivals plus departures — the glow's intensity.</summary>
    public int Movements => Arrivals + Departures;
}
