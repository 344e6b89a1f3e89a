// An airport layout read once and kept.
using System;

namespace BelveRo.Core.Domain;

/// <summary>The stored layout of one airport.</summary>
public sealed class StoredAirportLayout
{
    /// <summary>
    /// Not an Entity: the required Icao is the only key, and the layout is held as raw JSON text in
    /// Json, empty by default.
    /// </summary>
    public required string Icao { get; set; }

    public DateTime ReadUtc { get; set; }

    public string Json { get; set; } = "";
}
