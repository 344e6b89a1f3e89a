/*
 * Turns the text of two already-fetched feeds into records: List reads the JSON index of notices,
 * IsXnotam checks whether a detail document is the XML kind, and Areas extracts each closure's
 * name, time windows and shape from it. Areas relies on the private helpers Text, Number, Coord
 * and Utc, which return null rather than throwing on missing or malformed values. A bad field
 * therefore drops one value or one point instead of failing the whole document. Nothing here reads
 * TfrOptions or builds TfrEffect records.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BelveRo.Core.Weather;

/// <summary>A TFR — a temporary closure of a block of sky. Either a disc
/// (a center and a radius) or, when <see cref="Polygon"/> is filled, the
/// closure's boundary as a list of points.</summary>
public sealed record TfrArea(
    string Name,
    IReadOnlyList<(DateTime? From, DateTime? To)> Times,
    double? CenterLat,
    double? CenterLon,
    double? RadiusNm,
    IReadOnlyList<(double Lat, double Lon)> Polygon);

/// <summary>What one TFR NOTAM means for one port, with the NOTAM's own
/// effective window.</summary>
public sealed record TfrEffect(
    string Icao,
    string NotamId,
    DisruptionKind Kind,
    string Cause,
    DateTime StartUtc,
    DateTime EndUtc,
    string Headline);

/// <summary>
/// Plain settable properties with defaults, so an instance built without configuration has Enabled
/// false and empty endpoints.
/// </summary>
public sealed class TfrOptions
{
    public const string SectionName = "TfrClosures";
    public bool Enabled { get; set; }
    /// <summary>Endpoint of the TFR list.</summary>
    public string ListUrl { get; set; } = "";
    /// <summary>Endpoint of a single TFR's detail record.</summary>
    public string DetailUrl { get; set; } = "";
    public int RefreshMinutes { get; set; } = 30;
    public int TimeoutSeconds { get; set; } = 20;
    public int MaxDetailsPerRefresh { get; set; } = 60;
    public double CoreRadiusNm { get; set; } = 10;
    public double SecurityMaxDays { get; set; } = 3;
    public double NoEndHours { get; set; } = 24;
    public double MaxEffectHours { get; set; } = 72;
    public int NewsWeight { get; set; } = 60;
}

/// <summary>Pure parsing of the two TFR feeds, with no I/O — every
/// signature takes the already-fetched document's text.</summary>
public static class TfrParse
{
    /// <summary>The TFR list is a JSON array of objects; entries without a
    /// <c>notam_id</c> are skipped, and the type is trimmed and
    /// upper-cased.</summary>
    public static IReadOnlyList<(string Id, string Type, string ModTime, string Description)> List(string json)
    {
        var result = new List<(string Id, string Type, string ModTime, string Description)>();
        // Invalid JSON throws from Parse rather than giving an empty list, and the using disposes
        // the document only after GetString has copied every value out.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new FormatException("The TFR list isn't a JSON array");
        foreach (var r in doc.RootElement.EnumerateArray())
        {
            // Reads one property of the current element: a missing property, or a value that is a
            // number or null, gives an empty string, never null.
            string S(string name) =>
                r.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
            var id = S("notam_id");
            // An empty id also covers a numeric or missing notam_id, so such entries are dropped
            // silently.
            if (id.Length == 0) continue;
            // ModTime and Description are kept verbatim. Only Type is normalized, trimmed first
            // and then upper-cased.
            result.Add((id, S("type").Trim().ToUpperInvariant(), S("mod_abs_time"), S("description")));
        }
        return result;
    }

    /// <summary>Whether a detail document looks like XNOTAM (mentions
    /// TFRAreaGroup or XNOTAM).</summary>
    public static bool IsXnotam(string xml)
    {
        // The match is ordinal and case-sensitive and can hit anywhere in the text, since nothing
        // is parsed here.
        return xml.Contains("TFRAreaGroup", StringComparison.Ordinal) || xml.Contains("XNOTAM", StringComparison.Ordinal);
    }

    /// <summary>One area per TFRAreaGroup that has an aseTFRArea: a disc when
    /// the group's shapes hold exactly one circle, otherwise the merged
    /// boundary when it has at least three points. An unparseable document
    /// gives no areas.</summary>
    public static IReadOnlyList<TfrArea> Areas(string xml)
    {
        var areas = new List<TfrArea>();
        XDocument doc;
        // Only XmlException is caught, so any other exception still propagates.
        try { doc = XDocument.Parse(xml); } catch (XmlException) { return areas; }
        // Elements are matched by local name only, so any namespace or prefix the document uses is
        // ignored.
        foreach (var g in doc.Descendants().Where(e => e.Name.LocalName == "TFRAreaGroup"))
        {
            // Only the first direct child aseTFRArea counts, and a group without one yields
            // nothing even if it has shapes.
            var a = g.Elements().FirstOrDefault(e => e.Name.LocalName == "aseTFRArea");
            if (a is null) continue;
            var name = Text(a, "txtName") ?? "";
            var times = a.Descendants()
                .Where(e => e.Name.LocalName == "ScheduleGroup")
                .Select(s => (From: Utc(Text(s, "dateEffective")), To: Utc(Text(s, "dateExpire"))))
                .ToList();
            // A window with both ends null stands for unknown times, so every returned area has at
            // least one entry in Times.
            if (times.Count == 0) times.Add((null, null));

            var shapes = g.Elements()
                .Where(e => e.Name.LocalName == "aseShapes")
                .SelectMany(e => e.Descendants())
                .Where(e => e.Name.LocalName == "Avx" && Text(e, "codeType") == "CIR")
                .ToList();
            // Zero circles, or two or more, go straight to the polygon path.
            if (shapes.Count == 1)
            {
                // If the latitude, the longitude or a positive radius fails to parse, the group
                // falls through to the polygon path instead of being dropped.
                if (Coord(Text(shapes[0], "geoLat")) is { } lat0 && Coord(Text(shapes[0], "geoLong")) is { } lon0 &&
                    Number(Text(shapes[0], "valRadiusArc")) is { } arc && arc > 0)
                {
                    var r = Text(shapes[0], "uomRadiusArc")?.ToUpperInvariant() ?? "NM";
                    // Converts the radius to nautical miles. 5 KM gives 5 / 1.852 ≈ 2.70 and 10 SM
                    // gives 8.69, while a missing or unknown unit leaves the number unchanged.
                    var nm = r switch { "KM" => arc / 1.852, "SM" or "MI" => arc * 0.868976, _ => arc };
                    areas.Add(new TfrArea(name, times, lat0, lon0, nm, Array.Empty<(double, double)>()));
                    continue;
                }
            }
            // Only direct Avx children of abdMergedArea are read, and any point whose coordinates
            // don't parse is skipped rather than failing the group.
            var poly = g.Elements()
                .Where(e => e.Name.LocalName == "abdMergedArea")
                .SelectMany(m => m.Elements())
                .Where(e => e.Name.LocalName == "Avx")
                .Select(v => (Lat: Text(v, "geoLat"), Lon: Text(v, "geoLong")))
                .Select(p => (Lat: Coord(p.Lat), Lon: Coord(p.Lon)))
                .Where(p => p.Lat.HasValue && p.Lon.HasValue)
                .Select(p => (p.Lat!.Value, p.Lon!.Value))
                .ToList();
            // With fewer than three usable points no outline can be formed, so the group adds no
            // area at all.
            if (poly.Count >= 3) areas.Add(new TfrArea(name, times, null, null, null, poly));
        }
        return areas;
    }

    /// <summary>Direct child element with this local name, text trimmed;
    /// <c>null</c> when there is no such child.</summary>
    private static string? Text(XElement e, string local) =>
        e.Elements().FirstOrDefault(x => x.Name.LocalName == local)?.Value.Trim();

    /// <summary>Number parse in the invariant culture; <c>null</c> when the
    /// text isn't a number.</summary>
    private static double? Number(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>Decimal degrees, with a trailing hemisphere letter (in either
    /// case) — S or W flipping the sign.</summary>
    public static double? Coord(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // Any trailing letter is stripped, but only S or W flips the sign. "77.25W" gives -77.25,
        // "38.5N" gives 38.5, and "12.5" with no letter gives 12.5.
        var last = char.ToUpperInvariant(s[s.Length - 1]);
        var sign = last is 'S' or 'W' ? -1 : 1;
        // A lone letter leaves no digits behind, so Number fails and the result is null.
        var digits = char.IsLetter(last) ? s[..^1] : s;
        return Number(digits) is { } n ? sign * n : null;
    }

    /// <summary>A time stamp read as UTC; <c>null</c> when it can't be
    /// parsed.</summary>
    private static DateTime? Utc(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : null;
}
