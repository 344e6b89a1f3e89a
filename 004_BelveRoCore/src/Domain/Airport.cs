/*
 * Holds the world's airports as imported from OurAirports: position, elevation, region, tower, and
 * the runways and radio frequencies of each.
 */
namespace BelveRo.Core.Domain;

/// <summary>One airport, keyed by its ICAO code.</summary>
public sealed class Airport
{
    public List<Runway> Runways { get; set; } = [];
    public List<AirportFrequency> Frequencies { get; set; } = [];
    public string Icao { get; set; } = "";
    public double ElevationFt { get; set; }
    public bool HasTower { get; set; }
    public DateTime ImportedUtc { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Name { get; set; } = "";
    public string Region { get; set; } = "";
    public bool IsLarge { get; set; }
    public string Municipality { get; set; } = "";
    public string Iata { get; set; } = "";
}

/// <summary>One runway end of an airport.</summary>
public sealed class Runway
{
    public int Id { get; set; }
    public string AirportIcao { get; set; } = "";
    public string Designation { get; set; } = "";
    public double HeadingTrue { get; set; }
    public double Latitude { get; set; }
    public double LengthFt { get; set; }
    public double Longitude { get; set; }
    public int Surface { get; set; }
    public double WidthFt { get; set; }
    public bool Lighted { get; set; }
}

/// <summary>One radio frequency of an airport.</summary>
public sealed class AirportFrequency
{
    public int Id { get; set; }
    public string AirportIcao { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public double Mhz { get; set; }
}
