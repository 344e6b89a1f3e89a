namespace BelveRo.Data;

/// <summary>
/// A runway at an airport, with both ends of the strip in one record.
/// </summary>
/// <param name="Designation">Both ends as published ("09/27", "18L/36R"). Used for display only.</param>
/// <param name="LengthFt">Strip length, feet.</param>
/// <param name="WidthFt">Strip width, feet.</param>
/// <param name="HeadingTrue">True heading, degrees.</param>
/// <param name="Surface">Surface description, verbatim ("ASPH-G", "CONC", "TURF").</param>
/// <param name="Hard">True when the surface counts as paved.</param>
/// <param name="Lighted">True when the source reports lighting.</param>
/// <param name="Latitude">Latitude, decimal degrees.</param>
/// <param name="Longitude">Longitude, decimal degrees.</param>
public sealed record AirportRunway(
    string Designation,
    double LengthFt,
    double WidthFt,
    double HeadingTrue,
    string Surface,
    bool Hard,
    bool Lighted,
    double Latitude,
    double Longitude);
