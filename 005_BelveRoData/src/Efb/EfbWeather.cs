/*
 * Defines immutable records for the charter feed's weather and hello frames, where each weather
 * frame carries a single airport card and Index places that card within the Airports list. The
 * card's parameters after TafRows have defaults (untrimmed, no richer forecast, no runway winds,
 * empty note), so callers may leave them out.
 */
namespace BelveRo.Data.Efb;

/// <summary>An airport weather card: the airport's identity and flight category, its figures, the
/// current observation (decoded and raw), the forecast (issue time, raw text and decoded rows),
/// and optionally a richer forecast and per-runway wind components.</summary>
public sealed record EfbWeatherCard(
    string Icao,
    string Role,
    string Name,
    string Category,
    string Tone,
    IReadOnlyList<EfbCell> Figures,
    string Weather,
    string Observed,
    string Raw,
    string TafIssued,
    string TafRaw,
    IReadOnlyList<EfbTafRow> TafRows,
    bool Trimmed = false,
    EfbForecast? Forecast = null,
    IReadOnlyList<EfbRunwayWind>? Runways = null,
    string RunwaysNote = "");

/// <summary>The charter feed's <c>weather</c> frame: the leg subtitle (<c>Leg</c>), the read window
/// (<c>Read</c>), the airports in read order, this card's position among them, and the card itself.</summary>
public sealed record EfbWeather(int V, long Seq, string Leg, string Read, IReadOnlyList<string> Airports, int Index,
    EfbWeatherCard Card)
{
    /// <summary>
    /// Computed rather than a positional parameter, so every EfbWeather reports "weather", and
    /// neither a constructor call nor a with-expression can change it.
    /// </summary>
    public string Kind => "weather";
}

/// <summary>The charter feed's <c>hello</c> frame. <c>Pong</c> echoes an inbound ping.</summary>
public sealed record EfbHello(int V, string App, long Pong = 0);
