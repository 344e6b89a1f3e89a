/*
 * Saves the stand chosen for a trip as JSON and reads it back, returning null instead of throwing
 * when the text is blank or malformed. IsAt treats a pick with no airport as matching every
 * airport.
 */
using System.Text.Json;

namespace BelveRo.Core.Airports;

/// <summary>
/// The stand picked for a trip: where it is, which way it faces, how big
/// it is, which FBO it belongs to, and whether it was picked by hand.
/// </summary>
public sealed record ChosenStand(
    string Label,
    string Kind,
    double Latitude,
    double Longitude,
    double HeadingTrue,
    double RadiusM,
    string FboId,
    bool ByHand,
    string? Icao = null)
{
    /// <summary>True when this pick belongs to <paramref name="icao"/>,
    /// or when the pick names no airport at all.</summary>
    public bool IsAt(string icao) =>
        Icao is null || string.Equals(Icao, icao, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes every positional property, Icao included, so FromJson can rebuild the same record.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Reads a pick back; null for blank or unreadable text.</summary>
    public static ChosenStand? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<ChosenStand>(json);
        }
        catch (JsonException)
        {
            // Only JsonException is caught here, so other exceptions still reach the caller.
            return null;
        }
    }
}
