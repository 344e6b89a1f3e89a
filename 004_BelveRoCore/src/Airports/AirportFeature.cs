namespace BelveRo.Core.Airports;

/// <summary>
/// Something from an airport's surroundings — a building's outline, a road's line, a runway's —
/// with its kind, its reference, its name and its points, and whether it is an area.
/// </summary>
/// <param name="WidthM">
/// A road's carriageway width in metres; <c>0</c> where it isn't known.
/// </param>
public sealed record AirportFeature(string Kind, string Ref, string Name, IReadOnlyList<double[]> Points, bool Area, double WidthM = 0);
