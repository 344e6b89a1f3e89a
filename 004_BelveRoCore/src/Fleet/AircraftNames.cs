/*
 * Names an aircraft type the way the screens show it: the type's name, followed by its ICAO code in
 * brackets when the code is known and the name does not already carry it.
 */
namespace BelveRo.Core.Fleet;

/// <summary>How a type's name reads on screen.</summary>
public static class AircraftNames
{
    /// <summary>
    /// "Citation CJ3" with "C25B" gives "Citation CJ3 (C25B)"; a missing code, or one the name
    /// already holds, gives the name alone.
    /// </summary>
    public static string Display(string typeName, string? icao) =>
        icao is not { Length: > 0 } || typeName.Contains(icao, StringComparison.OrdinalIgnoreCase)
            ? typeName
            : $"{typeName} ({icao})";
}
