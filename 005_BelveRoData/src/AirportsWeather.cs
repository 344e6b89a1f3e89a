using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// What the sheet shows of the airports' weather, straight from the store.
///
/// Nearest speaks for an airport that publishes nothing of its own
/// (ICAO → the field its reading is taken from).
/// </summary>
public sealed record AirportsWeather(
    IReadOnlyDictionary<string, Metar> Metars,
    IReadOnlyDictionary<string, Taf> Tafs,
    IReadOnlyDictionary<string, string> Nearest);
