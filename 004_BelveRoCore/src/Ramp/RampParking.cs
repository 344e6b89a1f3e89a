namespace BelveRo.Core.Ramp;

/// <summary>
/// Where the sim parks GA by default, read out of the installed base airport.
/// </summary>
/// <param name="Icao">The airport.</param>
/// <param name="FboByRegistration">
/// Registration, in upper case, to the FBO it parks at.
/// </param>
public sealed record RampParking(
    string Icao,
    IReadOnlyDictionary<string, string> FboByRegistration)
{
    /// <summary>
    /// The FBO a given tail parks at, or null when the field does not
    /// park it at one.
    /// </summary>
    public string? FboOf(string registration) =>
        FboByRegistration.TryGetValue(registration.Trim().ToUpperInvariant(), out var fbo)
            ? fbo
            : null;
}

/// <summary>
/// Every place at an airport the sim uses to park a plane:
/// the ramp parking spots and the FBOs.
/// </summary>
/// <param name="Stands">Every ramp parking spot.</param>
/// <param name="Fbos">Every FBO place at the field.</param>
/// <param name="Latitude">The airport's position.</param>
/// <param name="Longitude">The airport's position.</param>
public sealed record RampGround(
    IReadOnlyList<Airports.SimStand> Stands,
    IReadOnlyList<Airports.FboPlace> Fbos,
    double Latitude,
    double Longitude);

/// <summary>One aircraft's space on the ramp, for keeping them apart.</summary>
public readonly record struct RampSpot(
    double Latitude,
    double Longitude,
    double RadiusM);
