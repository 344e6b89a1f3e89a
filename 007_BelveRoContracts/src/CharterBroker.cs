namespace BelveRo.Contracts;

/// <summary>
/// The Board as the thin web app reads it: public, per-region, plain facts,
/// never the filer, never stakes.
/// </summary>
public sealed record WebBoardResponse(
    string Region,
    IReadOnlyList<BoardJobResponse> Jobs,
    string Problem,
    IReadOnlyList<WebAirportPoint> Airports);

/// <summary>An airport as the web map pins it: place and name. Public.</summary>
public sealed record WebAirportPoint(string Icao, string Name, double Latitude, double Longitude);

/// <summary>
/// The world's paper as the thin web app reads it: one ranked list of public lines,
/// carried as plain facts. Filter is null for the whole desk, or a region id for the
/// local desk.
/// </summary>
public sealed record WebNewsResponse(string? Filter, IReadOnlyList<WebNewsLine> Lines);

/// <summary>
/// One headline: when, its Kind token, Headline, optional Detail, a tone,
/// optional place and region tokens, and Why it is worth the ink.
/// </summary>
public sealed record WebNewsLine(
    long Id, DateTime AtUtc, string Kind, string Headline, string? Detail, string Tone,
    string? Icao, string? RegionId, string? Why, bool Yours);
