namespace BelveRo.Core.Fuel;

// A named group of airports. Each airport is in at most one region; an airport that
// names none stands alone.
public sealed record Region(
    string Id,
    string Name,
    RegionSize Size,
    IReadOnlySet<string> Airports,
    // The registration pattern; "N%##@@" when the CSV leaves it empty.
    string RegistrationPattern = "N%##@@",
    bool Generated = false,
    // Upper-cased. Empty when the CSV gives none.
    string Country = "",
    // The first listed airport of the CSV row. The region's own Airports set is unordered.
    string FirstAirport = null);
