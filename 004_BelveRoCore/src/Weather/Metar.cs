namespace BelveRo.Core.Weather;

/// <summary>
/// An altimeter setting as text, in inches of mercury and in hectopascals.
/// </summary>
public sealed record AltimeterSetting(string InHg, string Hpa);

/// <summary>
/// One TAF forecast period as the briefing prints it. It holds the period's title and time, its flight
/// category, and the wind, visibility, clouds and weather as text.
/// </summary>
public sealed record TafReading(
    string Title, string When, FlightCategory Category,
    string Wind, string Visibility, string Clouds, string Weather);
