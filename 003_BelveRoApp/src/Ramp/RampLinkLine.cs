/*
 * Converts one ramp-plugin message to and from a single JSON object, with one shared set of
 * serializer options so both directions agree on property names. Write serializes the whole
 * record, and Read reverses it, turning malformed text into null instead of an exception. The
 * child side builds its answers by position; the parent side names the fields of its requests.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveRo.App.Ramp;

/// <summary>
/// A parsed line off the ramp plugin's sidecar channel: one JSON object per line. <c>T</c> says
/// what it is; the rest of the fields depend on it. The schema is small on purpose - the reader
/// pulls what it recognizes and skips the rest, so the plugin can grow facts without a bump.
/// </summary>
internal sealed record RampLinkLine(
    // what this line is
    string T,
    // the recognized match
    int Id = 0,
    string Title = null, string Livery = null,
    string Tail = null, string Icao = null, double Within = 0,
    uint Obj = 0, string Why = null,
    // the sim's own guesses, for the candidate list
    System.Collections.Generic.IReadOnlyList<BelveRo.Core.Ramp.SimTitle> Items = null,
    bool On = false,
    // the sim's whole stand list
    BelveRo.Sim.Ramp.SimStandList Stands = null,
    System.Collections.Generic.IReadOnlyList<double[]> Points = null,
    // the user's aircraft
    BelveRo.Sim.Ramp.UserAircraft User = null,
    // where the aircraft stands
    double Radius = 0, double Lat = 0, double Lon = 0, double Heading = 0, double? Alt = null,
    // what the placed object is
    BelveRo.Sim.Ramp.SimObjectPlace Place = null,
    int? Tod = null)
{
    /// <summary>An empty line, for the parent side's requests, which name their fields.</summary>
    public RampLinkLine() : this("") { }

    /// <summary>The wire form: this line as one JSON object, no newline.</summary>
    public string Write()
        => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// The line read back from its wire form, or null when the text doesn't parse.
    /// </summary>
    public static RampLinkLine Read(string text)
    {
        // Malformed JSON is turned into null, so callers test for null rather than catch; the
        // literal text null also comes back as null.
        try { return JsonSerializer.Deserialize<RampLinkLine>(text, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Camel case puts T on the wire as t and Id as id. Zero, false and null fields are skipped
    /// when writing, so a reader finds them absent and the record's parameter defaults fill them
    /// back in.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };
}
