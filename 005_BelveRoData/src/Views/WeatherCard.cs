namespace BelveRo.Data.Views;

/// <summary>
/// One airport's decoded observation, as the trip sheet and the briefing
/// PDF draw it.
///
/// The leg's airports are its departure and arrival, plus the dispatch
/// alternate when there is one.
/// </summary>
public sealed record WeatherCard(
    string Icao,
    string Role,
    string Name,
    string Category,
    string CategoryTone,
    string Ceiling,
    string Visibility,
    string Wind,
    string Temperature,
    string AltimeterInHg,
    string AltimeterHpa,
    string Weather,
    string Observed,
    string Raw,
    string Taf,
    string TafIssued = "",
    IReadOnlyList<TafRow>? TafRows = null)
{
    /// <summary>Whether the card carries a forecast.</summary>
    public bool HasTaf => Taf.Length > 0;
}
