/*
 * Turns a GeoJSON FeatureCollection into a map from code to outline rings, with each point stored
 * latitude first. Parse walks every feature and converts its Polygon or MultiPolygon geometry into
 * rings through Ring. It then asks the caller's key function which codes the feature answers to;
 * FirKey and TraconKeys are the two such functions. Features that share a code pile their rings
 * into one list under that code.
 */
using System.Text.Json;

namespace BelveRo.Core.Vatsim;

/// <summary>
/// Reads a GeoJSON file of ICAO-keyed regions - both the Flight Information Region
/// boundaries and the controlled-airspace (terminal) sectors - into polygons kept
/// per code. Points are [latitude, longitude].
///
/// Both inputs are FeatureCollections keyed the same way the feed keys its
/// regions ([id] for an FIR, [prefix...] for a terminal sector), so the same
/// parser serves either file. Antimeridian rings are unwrapped to stay on one
/// side of the world.
/// </summary>
public static class VatsimGeo
{
    /// <summary>Parse a FeatureCollection; <paramref name="keys"/> names the codes a feature answers to.</summary>
    public static Dictionary<string, List<List<double[]>>> Parse(string json, Func<JsonElement, IEnumerable<string>> keys)
    {
        // The ignore-case comparer makes codes that differ only in letter case share one entry.
        var map = new Dictionary<string, List<List<double[]>>>(StringComparer.OrdinalIgnoreCase);
        using var doc = JsonDocument.Parse(json);

        foreach (var feature in doc.RootElement.GetProperty("features").EnumerateArray())
        {
            // A feature whose geometry is missing or null adds nothing, not even its keys.
            if (!feature.TryGetProperty("geometry", out var geometry) || geometry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // With no properties, props stays default (ValueKind Undefined), and both key
            // functions then return no keys for it.
            var props = feature.TryGetProperty("properties", out var p) ? p : default;

            var polygons = new List<List<double[]>>();
            var coords = geometry.GetProperty("coordinates");
            // Any other geometry type leaves polygons empty, but the feature's keys still get an
            // entry, which may then hold no rings.
            switch (geometry.GetProperty("type").GetString())
            {
                case "Polygon":
                    // Only the outer ring (index 0) of a polygon is kept, so any holes are
                    // dropped.
                    polygons.Add(Ring(coords[0]));
                    break;
                case "MultiPolygon":
                    foreach (var poly in coords.EnumerateArray())
                    {
                        polygons.Add(Ring(poly[0]));
                    }
                    break;
            }

            foreach (var key in keys(props))
            {
                if (!map.TryGetValue(key, out var list))
                {
                    map[key] = list = new List<List<double[]>>();
                }
                // The same ring lists are added under every key of the feature, so those entries
                // share ring objects rather than holding copies.
                list.AddRange(polygons);
            }
        }
        return map;
    }

    /// <summary>An FIR file: each feature is keyed by its own id.</summary>
    public static IEnumerable<string> FirKey(JsonElement props)
        => props.ValueKind == JsonValueKind.Object && props.TryGetProperty("id", out var id) && id.GetString() is { } s
            ? [s]
            : Array.Empty<string>();

    /// <summary>A terminal sector file: the sector answers to every identifier listed under its prefixes.</summary>
    public static IEnumerable<string> TraconKeys(JsonElement props)
        => props.ValueKind != JsonValueKind.Object || !props.TryGetProperty("prefix", out var ids) || ids.ValueKind != JsonValueKind.Array
            ? new List<string>()
            : ids.EnumerateArray().Select(x => x.GetString()).OfType<string>().ToList();

    private static List<double[]> Ring(JsonElement ring)
    {
        var pts = new List<double[]>();
        double? prevLon = null;
        foreach (var c in ring.EnumerateArray())
        {
            // GeoJSON positions are longitude first, so the two values are swapped here.
            double lat = c[1].GetDouble();
            double lon = c[0].GetDouble();
            // Each longitude is shifted by whole turns until it lies within 180 degrees of the
            // previous point. For example, 179 followed by -179 gives -358, which is below -180,
            // so 360 is added and the point becomes 181. The ring then carries on past 180 instead
            // of jumping across the map.
            if (prevLon is { } plon)
            {
                while (lon - plon > 180) lon -= 360;
                while (lon - plon < -180) lon += 360;
            }
            pts.Add([lat, lon]);
            prevLon = lon;
        }
        return pts;
    }
}
