/*
 * Holds one active tropical storm as the storm feed reports it: its name and classification, where
 * its centre is, and which way and how fast it moves.
 */
namespace BelveRo.Core.Weather;

/// <summary>
/// An active storm (<see cref="IStormSource"/>). Classification is the feed's short code
/// ("HU", "TS", "STS", …); MovementDir is degrees true and MovementSpeed is in the feed's unit,
/// both null when the feed gives no motion.
/// </summary>
public sealed class Storm
{
    public string Name { get; init; } = "";
    public string Classification { get; init; } = "";
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double? MovementDir { get; init; }
    public double? MovementSpeed { get; init; }
}
