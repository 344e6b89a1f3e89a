/*
 * Records what a pattern ride flies at one airport: runway ends with threshold position, heading,
 * length and surface, and a plan combining the chosen end, pattern and vector altitudes, surface
 * wind and the field's runways. A plan without a carried size falls back to the PatternRide size
 * rule.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Pilot;

/// <summary>One runway end: identifier, threshold position, true heading, length (NM), and
/// whether its surface is hard.</summary>
public sealed record RunwayEnd(string Ident, double Latitude, double Longitude,
    double HeadingTrue, double LengthNm, bool Hard);

/// <summary>Where a pattern-ride pilot flies at an airport: the chosen runway end, the pattern
/// and vector altitudes, the surface wind, and the field's runways.</summary>
/// <param name="AirportIcao"/>
/// <param name="ElevationFt"/>
/// <param name="Runway">The chosen runway end.</param>
/// <param name="PatternAltitudeFt">Pattern altitude (MSL).</param>
/// <param name="VectorAltitudeFt">Altitude for the vectors.</param>
/// <param name="Turbine">True for turbine types.</param>
/// <param name="WindFromTrue">Surface wind origin, plus its strength.</param>
/// <param name="WindKt"/>
/// <param name="Runways">The field's runway ends.</param>
/// <param name="Size">The carried ride size; null → name/size rule
/// (<see cref="PatternRide.Size"/>).</param>
public sealed record PatternPlan(string AirportIcao, double ElevationFt, RunwayEnd Runway,
    int PatternAltitudeFt, int VectorAltitudeFt, bool Turbine,
    int? WindFromTrue, int WindKt, IReadOnlyList<RunwayEnd> Runways, PatternSize? Size = null)
{
    /// <summary>
    /// Pattern height above the field, rounded to the nearest foot with ties to even: 1500 ft MSL
    /// over a 480.6 ft field gives 1019.
    /// </summary>
    public int PatternAglFt => (int)Math.Round(PatternAltitudeFt - ElevationFt);

    /// <summary>The carried ride size (legacy → the name/size rule).</summary>
    public PatternSize SizeOr(CheckrideOptions o) => Size ?? PatternRide.Size(null, false, o);
}
