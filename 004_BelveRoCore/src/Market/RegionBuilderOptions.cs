using BelveRo.Core.Fuel;

namespace BelveRo.Core.Market;

/// <summary>The region build's knobs: the city filter, the region reach, the airport search
/// radius and runway minimums, and the population bands that set a region's size class.
/// The defaults are the promoted configuration.</summary>
public sealed class RegionBuilderOptions
{
    /// <summary>Smallest city population that gets a region.</summary>
    public int MinPopulation { get; init; } = 500_000;

    /// <summary>Include capitals regardless of size.</summary>
    public bool Capitals { get; init; } = true;

    /// <summary>How far a region reaches from its city.</summary>
    public double ReachNm { get; init; } = 150;

    /// <summary>A region's airport search radius.</summary>
    public double AirportRadiusNm { get; init; } = 30;

    /// <summary>The distance within which two cities count as the same city.</summary>
    public double SameCityNm { get; init; } = 15;

    /// <summary>Shortest runway an airport needs to serve a region.</summary>
    public double MinRunwayFt { get; init; } = 4000;

    /// <summary>Optional extras, at least 6000 ft.</summary>
    public double ExtraAirportMinRunwayFt { get; init; } = 6000;

    /// <summary>At most this many airports.</summary>
    public int MaxAirports { get; init; } = 3;

    /// <summary>City population from which a region is Major.</summary>
    public int MajorFromPopulation { get; init; } = 10_000_000;

    /// <summary>City population from which a region is Mid.</summary>
    public int MidFromPopulation { get; init; } = 3_000_000;
}
