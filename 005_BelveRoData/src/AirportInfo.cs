using System;
using System.Collections.Generic;
using BelveRo.Core.Fuel;

namespace BelveRo.Data
{
    /// <summary>
    /// Presentation model for one airport, with its runways, frequencies, services,
    /// night hours, sunrise/sunset and optional <see cref="Disruption"/> and <see cref="Crowd"/> notes.
    /// </summary>
    public sealed record AirportInfo(
        string Icao,
        string Name,
        string Municipality,
        string Country,
        string Iata,
        double Latitude,
        double Longitude,
        double ElevationFt,
        bool HasTower,
        bool IsLarge,
        AirportTier Tier,
        Region Region,
        bool InRegion,
        double? RegionNm,
        bool AirportOfEntry,
        IReadOnlyList<AirportRunway> Runways,
        IReadOnlyList<AirportRadio> Frequencies,
        IReadOnlyList<FboServices> FboServices,
        int[] NightHours,
        DateTime? SunriseUtc,
        DateTime? SunsetUtc,
        bool SunAllDay,
        AirportDisruptionNote? Disruption = null,
        string? Crowd = null);

    /// <summary>An airport alert.</summary>
    public sealed record AirportAlert(
        string Icao,
        double Latitude,
        double Longitude,
        string Kind,
        string Text);

    /// <summary>Compact summary of an airport disruption.</summary>
    public sealed record AirportDisruptionNote(
        string Headline,
        bool Closed,
        DateTime ExpectedEndUtc,
        string Metar);
}
