/*
 * Turns a JSON array of station objects into Metar and Taf records, one per element, filling in
 * what the feed may omit. Both entry points share small readers that return null instead of
 * throwing when a field is absent or of the wrong JSON kind, so records are still built from
 * partial objects. Ceiling and visibility feed WeatherRules to derive a flight category, and the
 * weather and raw strings feed the convective flag. Blank input or a non-array root yields an
 * empty list.
 */
using System.Globalization;
using System.Text.Json;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Weather;

/// <summary>
/// Reads the aviationweather.gov JSON form (decoded bodies). Each document is a top-level
/// array with one object per station.
/// </summary>
public static class AviationWeatherJson
{
    public static List<Metar> Metars(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<Metar>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return new List<Metar>();
        var result = new List<Metar>();
        foreach (var node in doc.RootElement.EnumerateArray())
        {
            var raw = Str(node, "rawOb") ?? "";
            var ceiling = Ceiling(node);
            var visibility = Visibility(node);
            // A category from the feed wins when it names a known FlightCategory. Otherwise it is
            // derived from the computed ceiling and visibility, so a missing or unknown fltCat
            // still gets a category.
            var category = Str(node, "fltCat") is { } c && EnumNames.TryParse<FlightCategory>(c, out var parsed)
                ? parsed
                : WeatherRules.Category(ceiling, visibility);
            var weather = Str(node, "wxString") ?? "";
            result.Add(new Metar(
                Icao: Str(node, "icaoId") ?? "",
                ObservedUtc: Time(node, "obsTime") ?? Iso(Str(node, "reportTime")) ?? default,
                Raw: raw,
                Category: category,
                CeilingFt: ceiling,
                VisibilitySm: visibility,
                WindDirection: Int(node, "wdir"),
                WindKt: Int(node, "wspd"),
                GustKt: Int(node, "wgst"),
                Weather: weather,
                TemperatureC: Dbl(node, "temp"),
                Convective: WeatherRules.IsConvective(weather) || WeatherRules.HasConvectiveCloud(raw)));
        }
        return result;
    }

    public static List<Taf> Tafs(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<Taf>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return new List<Taf>();
        var result = new List<Taf>();
        foreach (var node in doc.RootElement.EnumerateArray())
        {
            var periods = new List<TafPeriod>();
            if (node.TryGetProperty("fcsts", out var forecasts) && forecasts.ValueKind == JsonValueKind.Array)
            {
                foreach (var fc in forecasts.EnumerateArray())
                {
                    var ceiling = Ceiling(fc);
                    var visibility = Visibility(fc);
                    var change = Str(fc, "fcstChange") ?? "";
                    var probability = Int(fc, "probability");
                    // The probability is folded into the change text so the period reads like the
                    // raw forecast. For example, probability 30 with change "PROB" or empty gives
                    // "PROB30", and with "TEMPO" gives "PROB30 TEMPO".
                    if (probability is { } p)
                        change = change is "PROB" or "" ? $"PROB{p}" : $"PROB{p} {change}";
                    periods.Add(new TafPeriod(
                        FromUtc: Time(fc, "timeFrom") ?? default,
                        ToUtc: Time(fc, "timeTo") ?? default,
                        Change: change,
                        Category: WeatherRules.Category(ceiling, visibility),
                        CeilingFt: ceiling,
                        VisibilitySm: visibility,
                        WindKt: Int(fc, "wspd"),
                        GustKt: Int(fc, "wgst"),
                        Weather: Str(fc, "wxString") ?? "",
                        WindDirection: Int(fc, "wdir"),
                        Clouds: Clouds(fc),
                        BecomingByUtc: Time(fc, "timeBec")));
                }
            }
            result.Add(new Taf(
                Icao: Str(node, "icaoId") ?? "",
                IssuedUtc: Iso(Str(node, "issueTime")) ?? default,
                Raw: Str(node, "rawTAF") ?? "",
                Periods: periods));
        }
        return result;
    }

    /// <summary>Lowest ceiling: vertical visibility (hundreds scaled to feet), lowered by any lower BKN/OVC layer.</summary>
    private static int? Ceiling(JsonElement e)
    {
        // A vertical visibility below 100 is taken as hundreds of feet, so 8 becomes 800, while
        // 800 is kept as is.
        var ceiling = Int(e, "vertVis") is { } vv ? vv * (vv < 100 ? 100 : 1) : (int?)null;
        if (e.TryGetProperty("clouds", out var clouds) && clouds.ValueKind == JsonValueKind.Array)
            foreach (var layer in clouds.EnumerateArray())
            {
                var cover = Str(layer, "cover");
                // Only BKN, OVC and OVX layers with a numeric base can form a ceiling. For
                // example, no vertVis with BKN 1200 and OVC 3000 gives 1200, and vertVis 8 with
                // OVC 500 gives 500.
                if (cover is not ("BKN" or "OVC" or "OVX")) continue;
                if (Int(layer, "base") is not { } b) continue;
                if (ceiling is null || b < ceiling) ceiling = b;
            }
        return ceiling;
    }

    /// <summary>Every sky layer that names a cover.</summary>
    private static List<CloudLayer> Clouds(JsonElement e)
    {
        var layers = new List<CloudLayer>();
        if (e.TryGetProperty("clouds", out var clouds) && clouds.ValueKind == JsonValueKind.Array)
            foreach (var layer in clouds.EnumerateArray())
            {
                var cover = Str(layer, "cover");
                // Layers with a missing or empty cover are dropped, while a missing base or type
                // is kept as null.
                if (cover is { Length: > 0 })
                    layers.Add(new CloudLayer(cover, Int(layer, "base"), Str(layer, "type")));
            }
        return layers;
    }

    private static double? Visibility(JsonElement e)
    {
        if (!e.TryGetProperty("visib", out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        // String forms are reduced to a plain number, so "10+" becomes "10" and "P6SM" becomes
        // "6". Anything still not a number, and any other JSON kind, gives null.
        var s = v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim().TrimEnd('+').Replace("P", "").Replace("SM", "") : "";
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so a numeric field can still be read as a string.
    /// Null, boolean, object and array values give null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        } : null;

    /// <summary>
    /// A number that is fractional or outside the int range gives null rather than being rounded.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    private static double? Dbl(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>API v2 datetimes are epoch seconds.</summary>
    private static DateTime? Time(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(v.GetInt64()).UtcDateTime
            : null;

    /// <summary>
    /// AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal returns a
    /// UTC value, matching what Time produces.
    /// </summary>
    private static DateTime? Iso(string? s) =>
        s is not null && DateTime.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
}

/// <summary>An airport's position, for nearest-station lookups.</summary>
public sealed record AirportPoint(string Icao, double Latitude, double Longitude);

/// <summary>A station's latest report, positioned.</summary>
public sealed record MetarStation(Metar Metar, double Latitude, double Longitude);
