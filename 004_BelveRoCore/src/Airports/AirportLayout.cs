/*
 * Works out a bounding box around an airport from its published position and runway ends, turns it
 * into an Overpass query for aeroway ways, aeroway nodes and optionally named buildings, and
 * parses the answer into AirportFeature records that can be stored as JSON and read back. The box
 * from Box feeds Query, the fetched text feeds Parse, and ToJson and FromJson round-trip the
 * feature list. Options classes carry configuration for layout fetching and city profiles.
 * DrawKinds holds the string keys for city draws and maps each key to a market and a display word.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Airports;

/// <summary>A bounding box in degrees.</summary>
public readonly record struct LayoutBox(double South, double West, double North, double East);

/// <summary>
/// The ground layout of one airport, read from OpenStreetMap: runways, taxiways, aprons, stands,
/// terminals, hangars and named buildings.
/// </summary>
public sealed record AirportLayout(string Icao, DateTime ReadUtc, IReadOnlyList<AirportFeature> Features)
{
    /// <summary>The attribution the OpenStreetMap data asks for.</summary>
    public const string Credit = "Ground layout © OpenStreetMap contributors";

    /// <summary>
    /// Regex alternatives that Query wraps in ^( )$, so a way's aeroway tag must equal one of these
    /// exactly rather than merely contain it.
    /// </summary>
    private const string Ways = "runway|taxiway|taxilane|apron|terminal|hangar|parking_position|stand|holding_position";
    private const string Nodes = "parking_position|stand|gate|holding_position";
    /// <summary>
    /// Metres in one degree of latitude; longitude degrees are this times the cosine of latitude.
    /// </summary>
    private const double MetresPerDegree = 111_320d;

    /// <summary>
    /// Null properties are left out when writing, so stored features with no ref or name carry no
    /// null fields.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The box around the airport: the published position, every runway, kept to a span that
    /// stops one long runway from stretching the whole picture thin.</summary>
    public static LayoutBox Box(Airport airport, double marginM, double maxSpanM)
    {
        // Despite the names, these hold every latitude and every longitude, and both minimum and
        // maximum are taken. Seeding them with the published position keeps it inside the box even
        // with no usable runways.
        var south = new List<double> { airport.Latitude };
        var west = new List<double> { airport.Longitude };
        // Runways whose latitude and longitude are both zero are skipped, so they never drag the
        // box toward 0,0.
        foreach (var r in airport.Runways.Where(r => r.Latitude != 0 || r.Longitude != 0))
        {
            // The runway position is treated as its midpoint and both ends are added. Example:
            // 10,000 ft gives 3,048 m, so 1,524 m each way. Negative lengths clamp to zero and add
            // only the midpoint.
            var half = Math.Max(0, r.LengthFt) * 0.3048 / 2;
            var (dLat, dLon) = Offset(r.Latitude, half, r.HeadingTrue);
            south.AddRange([r.Latitude + dLat, r.Latitude - dLat]);
            west.AddRange([r.Longitude + dLon, r.Longitude - dLon]);
        }
        // The cosine is floored at 0.05 so longitude degrees stay finite near the poles. At 60°
        // latitude it is 0.5, so a metre margin spans twice as many longitude degrees as latitude
        // degrees.
        var cos = Math.Max(0.05, Math.Cos(airport.Latitude * Math.PI / 180));
        var mLat = marginM / MetresPerDegree;
        var mLon = marginM / (MetresPerDegree * cos);
        // The cap is centred on the published position, not on the runways. Example: a 6,000 m max
        // span gives 3,000 / 111,320 ≈ 0.027° of latitude each side.
        var cap = maxSpanM / 2 / MetresPerDegree;
        var capLon = maxSpanM / 2 / (MetresPerDegree * cos);
        // Each edge takes whichever is tighter, the margin past the farthest point or the cap, so
        // the box never exceeds the max span but can be smaller.
        return new LayoutBox(
            Math.Max(south.Min() - mLat, airport.Latitude - cap),
            Math.Max(west.Min() - mLon, airport.Longitude - capLon),
            Math.Min(south.Max() + mLat, airport.Latitude + cap),
            Math.Min(west.Max() + mLon, airport.Longitude + capLon));
    }

    /// <summary>Metres along a heading, as degrees of latitude and longitude.</summary>
    private static (double Lat, double Lon) Offset(double latitude, double metres, double headingTrue)
    {
        // Heading 0 puts the whole distance into latitude and heading 90 puts it all into
        // longitude; other headings split it by cosine and sine.
        var course = headingTrue * Math.PI / 180;
        return (metres * Math.Cos(course) / MetresPerDegree,
            metres * Math.Sin(course) / (MetresPerDegree * Math.Max(0.05, Math.Cos(latitude * Math.PI / 180))));
    }

    /// <summary>The Overpass query: one box, the handful of aeroway tags we read and any named
    /// buildings asked for, returned with their geometry.</summary>
    public static string Query(LayoutBox box, string? fboNames = null)
    {
        // Invariant culture keeps the decimal point a dot, so the commas in the bbox stay
        // unambiguous. Six decimals is about 0.1 m.
        var bbox = FormattableString.Invariant($"{box.South:0.######},{box.West:0.######},{box.North:0.######},{box.East:0.######}");
        // The names go unescaped into a case-insensitive regex, so a value like "A|B" matches
        // either name. Any value holding a quote or backslash is dropped entirely instead of
        // escaped. Named nodes of any kind are included.
        var fbo = string.IsNullOrEmpty(fboNames) || fboNames.Contains('"') || fboNames.Contains('\\') ? "" :
            $"way[\"building\"][\"name\"~\"{fboNames}\",i];node[\"name\"~\"{fboNames}\",i];";
        // The global bbox setting limits every statement in the union, and "out geom" returns each
        // way's coordinates inline.
        return $"[out:json][timeout:25][bbox:{bbox}];(way[\"aeroway\"~\"^({Ways})$\"];node[\"aeroway\"~\"^({Nodes})$\"];{fbo});out geom;";
    }

    /// <summary>Read Overpass's answer, and keep the things the profile knows how to draw.</summary>
    public static AirportLayout Parse(string icao, string json, DateTime readUtc)
    {
        // Malformed JSON throws here; unlike FromJson, nothing is caught.
        using var doc = JsonDocument.Parse(json);
        var features = new List<AirportFeature>();
        // An answer with no elements array gives an empty layout rather than an error.
        if (!doc.RootElement.TryGetProperty("elements", out var elements) || elements.ValueKind != JsonValueKind.Array)
            return new AirportLayout(icao, readUtc, features);

        foreach (var element in elements.EnumerateArray())
        {
            if (!element.TryGetProperty("tags", out var tags) || tags.ValueKind != JsonValueKind.Object) continue;
            // The aeroway tag wins. Otherwise a named element becomes "building" if it has a
            // building tag and "place" if not. Example: a node tagged only with a name becomes
            // "place", and an element with neither tag is skipped.
            var kind = Tag(tags, "aeroway") is { Length: > 0 } aeroway ? aeroway
                : Tag(tags, "name") is { Length: > 0 } ? (Tag(tags, "building") is { Length: > 0 } ? "building" : "place")
                : null;
            if (kind is null) continue;

            // A way carries its whole trace; a node is a single point.
            var type = element.TryGetProperty("type", out var t) ? t.GetString() : null;
            // Each point is a two-element [lat, lon] array rounded to six decimals.
            var points = new List<double[]>();
            if (type == "node" && element.TryGetProperty("lat", out var lat) && element.TryGetProperty("lon", out var lon))
            {
                points.Add([Round(lat.GetDouble()), Round(lon.GetDouble())]);
            }
            else if (type == "way" && element.TryGetProperty("geometry", out var geometry) && geometry.ValueKind == JsonValueKind.Array)
            {
                foreach (var corner in geometry.EnumerateArray())
                {
                    if (corner.ValueKind == JsonValueKind.Object && corner.TryGetProperty("lat", out var la) && corner.TryGetProperty("lon", out var lo))
                        points.Add([Round(la.GetDouble()), Round(lo.GetDouble())]);
                }
            }
            // Relations, nodes without a position and ways without geometry are all dropped here.
            if (points.Count == 0) continue;

            // Closed means more than three points with the first equal to the last, compared after
            // rounding; a triangle drawn as four points counts. A node, with one point, is never
            // an area.
            var closed = points.Count > 3 && points[0][0] == points[^1][0] && points[0][1] == points[^1][1];
            // Closed aprons, terminals, hangars and buildings are areas; a stand is one only when its
            // closed outline has more than four corners.
            var area = type == "way" & closed && (kind is "apron" or "terminal" or "hangar" or "building"
                || Tag(tags, "area") == "yes" || (kind is "parking_position" or "stand" && points.Count > 4));
            // An optional " m" suffix is stripped. Example: "45 m" gives 45, while "300", "0" or
            // unparseable text give 0, which stands for no width.
            var width = double.TryParse(Tag(tags, "width")?.Replace(" m", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var metres) && metres is > 0 and < 200 ? metres : 0;

            // Ref and name stay null when the tag is missing or not a string.
            features.Add(new AirportFeature(kind, Tag(tags, "ref"), Tag(tags, "name"), points, area, width));
        }
        return new AirportLayout(icao, readUtc, features);
    }

    private static double Round(double degrees) => Math.Round(degrees, 6);

    /// <summary>
    /// A tag holding a number or other non-string value reads as null.
    /// </summary>
    private static string? Tag(JsonElement tags, string key) =>
        tags.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>The features, as stored.</summary>
    public string ToJson() => JsonSerializer.Serialize(Features, Json);

    /// <summary>Reads stored features back; unreadable JSON gives an empty layout rather than an error.</summary>
    public static AirportLayout FromJson(string icao, DateTime readUtc, string json)
    {
        // JSON "null" deserialises to null and becomes an empty list; only JsonException is
        // caught.
        try { return new AirportLayout(icao, readUtc, JsonSerializer.Deserialize<List<AirportFeature>>(json, Json) ?? []); }
        catch (JsonException) { return new AirportLayout(icao, readUtc, Array.Empty<AirportFeature>()); }
    }
}

/// <summary>Settings for reading airport ground layouts. Off unless enabled.</summary>
public sealed class AirportLayoutOptions
{
    /// <summary>
    /// The configuration section these properties bind from.
    /// </summary>
    public const string SectionName = "AirportLayouts";

    public bool Enabled { get; set; }
    /// <summary>
    /// Empty by default, as is the fallback list; numeric settings below have no initialiser and
    /// are zero unless configured.
    /// </summary>
    public string OverpassUrl { get; set; } = "";
    public string[] OverpassFallbackUrls { get; set; } = Array.Empty<string>();

    /// <summary>How far past the published position and past the last runway the read runs.</summary>
    public double MarginM { get; set; }

    /// <summary>The size the box may grow to: from the position, half of this each way. A 14,000 ft
    /// runway alone would otherwise make a stand picture mostly runway.</summary>
    public double MaxSpanM { get; set; }

    public double KeepDays { get; set; }
    public double RetryMinutes { get; set; }
    public int TimeoutSeconds { get; set; }

    /// <summary>Whether ground layouts are fetched ahead of being asked for.</summary>
    public bool ReadAhead { get; set; }

    /// <summary>Seconds between read-ahead sweeps.</summary>
    public double ReadAheadEverySeconds { get; set; }

    /// <summary>How many Overpass requests one charter company may make in an hour.</summary>
    public int LooksPerCompanyPerHour { get; set; }
}

/// <summary>
/// Settings for city profiles, bound from the CityProfiles section and off unless enabled.
/// </summary>
public sealed class CityProfileOptions
{
    public const string SectionName = "CityProfiles";

    public bool Enabled { get; set; }
    public int EventDays { get; set; } = 60;
    public int KeepMinutes { get; set; } = 15;
    public int MaxRegionsKept { get; set; } = 512;
}

/// <summary>
/// The kinds of draw a city offers around an airport, and the market each one feeds.
/// </summary>
public static class DrawKinds
{
    /// <summary>
    /// Each constant is both the stored key and, unless Word renames it, the label shown. Feeds
    /// maps Hospital to Medical; Arts, Club, Resort and SecondHome to Leisure; Team, Fans and Venue
    /// to Sports; Event and Holiday to "Event". Anything else, including University and unknown
    /// strings, falls to Executive.
    /// </summary>
    public const string University = "University", Government = "Government", Finance = "Finance",
        Research = "Research", Convention = "Convention", Studio = "Studio", Firm = "Firm",
        Hospital = "Hospital", Arts = "Arts", Club = "Club", Resort = "Resort", SecondHome = "SecondHome",
        Team = "Team", Venue = "Venue", Event = "Event", Interest = "Interest", Fans = "Fans", Holiday = "Holiday";

    /// <summary>What one kind has to offer, by the words a person would file it under.</summary>
    public static string Feeds(string kind) => kind switch
    {
        Hospital => "Medical",
        Arts or Club or Resort or SecondHome => "Leisure",
        Team or Fans or Venue => "Sports",
        Event or Holiday => Event,
        _ => "Executive",
    };

    /// <summary>Feeds for a kind, where an interest chip is filed by the interest it names.</summary>
    public static string Feeds(string kind, string interest) => kind == Interest
        ? BelveRo.Core.Clients.ClientInterests.EventKey(interest ?? "") switch
        {
            "motorsport" or "equestrian" or "tennis" or "golf" => "Sports",
            "film" or "music" or "art" => "Leisure",
            var key when BelveRo.Core.Clients.ClientInterests.Leisure.Contains(key) => "Leisure",
            _ => "Executive",
        }
        : Feeds(kind);

    /// <summary>The short name for the Draw table, in place of the raw kind key.</summary>
    public static string Word(string kind) => kind switch
    {
        Firm => "Head office",
        SecondHome => "Second homes",
        Fans => "Sports fans",
        _ => kind,
    };

    /// <summary>Interest chips are not the same thing: label the event, not Leisure.</summary>
    public static string Word(string kind, string interest) => kind == Interest
        ? BelveRo.Core.Clients.ClientInterests.Label(BelveRo.Core.Clients.ClientInterests.EventKey(interest ?? ""))
        : Word(kind);

    /// <summary>
    /// Every kind in declaration order; Institutions is a subset of it.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        University, Government, Finance, Research, Convention, Studio, Firm,
        Hospital, Arts, Club, Resort, SecondHome, Team, Venue, Event, Interest, Fans, Holiday,
    };

    /// <summary>The kinds that stand for a named institution.</summary>
    public static IReadOnlyList<string> Institutions { get; } = new[]
    {
        University, Hospital, Government, Club, Arts, Research, Finance, Convention, Studio,
    };
}

/// <summary>One drawn item for an airport: its kind, its text and what backs it.</summary>
public sealed record DrawChip(
    string Kind,
    string Text,
    string Icao = "",
    string Detail = "",
    bool OutOfSeason = false,
    Guid? FirmId = null,
    IReadOnlyList<Guid>? Clients = null,
    string? Interest = null,
    IReadOnlyList<string>? Events = null,
    IReadOnlyList<string>? Fields = null,
    string? Section = null);
