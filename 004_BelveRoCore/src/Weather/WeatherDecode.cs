/*
 * Decodes the coded parts of a METAR or TAF into the words the weather cards, the runway wind line
 * and the warnings show: present-weather groups ("-FZRA" → "light freezing rain"), wind, the
 * altimeter setting in both units, change groups ("PROB30 TEMPO" → "30% chance, temporarily"),
 * times, and a whole forecast period as one readable row. Unknown codes are passed through as they
 * came, so nothing the feed says is dropped.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelveRo.Core.Weather;

/// <summary>One forecast period as words: its title, when it holds, its category and its facts (empty when the period gives none).</summary>
public sealed record TafPeriodText(string Title, string When, FlightCategory Category,
    string Wind, string Visibility, string Clouds, string Weather);

/// <summary>The coded weather, read out.</summary>
public static partial class WeatherDecode
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly Dictionary<string, string> Descriptors = new(StringComparer.Ordinal)
    {
        ["MI"] = "shallow", ["BC"] = "patches of", ["PR"] = "partial", ["DR"] = "low drifting",
        ["BL"] = "blowing", ["SH"] = "showers of", ["TS"] = "thunderstorm with", ["FZ"] = "freezing",
    };

    private static readonly Dictionary<string, string> Phenomena = new(StringComparer.Ordinal)
    {
        ["DZ"] = "drizzle", ["RA"] = "rain", ["SN"] = "snow", ["SG"] = "snow grains", ["IC"] = "ice crystals",
        ["PL"] = "ice pellets", ["GR"] = "hail", ["GS"] = "small hail", ["UP"] = "unknown precipitation",
        ["BR"] = "mist", ["FG"] = "fog", ["FU"] = "smoke", ["VA"] = "volcanic ash", ["DU"] = "dust",
        ["SA"] = "sand", ["HZ"] = "haze", ["PY"] = "spray", ["PO"] = "dust whirls", ["SQ"] = "squalls",
        ["FC"] = "funnel cloud", ["SS"] = "sandstorm", ["DS"] = "duststorm",
    };

    private static readonly Dictionary<string, string> Covers = new(StringComparer.Ordinal)
    {
        ["FEW"] = "Few", ["SCT"] = "Scattered", ["BKN"] = "Broken", ["OVC"] = "Overcast", ["VV"] = "Sky obscured",
    };

    /// <summary>
    /// A present-weather string in words, groups joined by commas: "-FZRA BR" gives "light
    /// freezing rain, mist"; a lone "TS" is "thunderstorm", "VCSH" is "showers in the vicinity".
    /// Empty for none.
    /// </summary>
    public static string WeatherWords(string? weather)
    {
        if (string.IsNullOrWhiteSpace(weather)) return "";
        var groups = weather.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Group);
        return string.Join(", ", groups);
    }

    /// <summary>The present weather for a card: its words, or "None" when nothing is reported.</summary>
    public static string Weather(string? weather) => WeatherWords(weather) is { Length: > 0 } words ? words : "None";

    private static string Group(string code)
    {
        var rest = code;
        var intensity = "";
        var vicinity = false;
        if (rest.StartsWith('-')) { intensity = "light "; rest = rest[1..]; }
        else if (rest.StartsWith('+')) { intensity = "heavy "; rest = rest[1..]; }
        if (rest.StartsWith("VC", StringComparison.Ordinal)) { vicinity = true; rest = rest[2..]; }
        var words = new List<string>();
        // Codes come in pairs: descriptors first, then one or more phenomena.
        for (var i = 0; i < rest.Length; i += 2)
        {
            var pair = rest.Substring(i, Math.Min(2, rest.Length - i));
            if (Descriptors.TryGetValue(pair, out var d)) words.Add(d);
            else if (Phenomena.TryGetValue(pair, out var p)) words.Add(p);
            else return code;
        }
        if (words.Count == 0) return code;
        // A descriptor with nothing after it stands alone: "TS" reads "thunderstorm", "SH" "showers".
        var last = words[^1];
        if (Descriptors.ContainsValue(last) && !Phenomena.ContainsValue(last))
            words[^1] = last switch { "thunderstorm with" => "thunderstorm", "showers of" => "showers", _ => last };
        var text = intensity + string.Join(" ", words);
        return vicinity ? text + " in the vicinity" : text;
    }

    /// <summary>
    /// The wind as read out: "270° 15 kt gusting 25", "Variable 4 kt", "Calm"; empty without a speed.
    /// </summary>
    public static string Wind(int? direction, int? speedKt, int? gustKt)
    {
        if (speedKt is not { } speed) return "";
        if (speed == 0 && gustKt is null) return "Calm";
        var from = direction is { } d ? d.ToString("000", Inv) + "°" : "Variable";
        var gust = gustKt is { } g && g > speed ? $" gusting {g}" : "";
        return $"{from} {speed} kt{gust}";
    }

    /// <summary>
    /// The altimeter setting in a raw METAR in both units: "A2992" gives ("29.92 inHg", "1013 hPa"),
    /// "Q1013" gives ("29.91 inHg", "1013 hPa"). Null when the report has none.
    /// </summary>
    public static (string InHg, string Hpa)? Altimeter(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var m = AltimeterGroup().Match(raw);
        if (!m.Success) return null;
        var value = int.Parse(m.Groups[2].Value, Inv);
        double inHg, hpa;
        if (m.Groups[1].Value == "A") { inHg = value / 100.0; hpa = inHg * 33.8639; }
        else { hpa = value; inHg = hpa / 33.8639; }
        return (inHg.ToString("0.00", Inv) + " inHg", Math.Round(hpa).ToString("0", Inv) + " hPa");
    }

    /// <summary>A change group in words: "BECMG" is "Becoming", "TEMPO" "Temporarily", "PROB30 TEMPO" "30% chance, temporarily", "FM" "From".</summary>
    public static string Change(string change)
    {
        var parts = change.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var words = parts.Select(p => p switch
        {
            "FM" => "From",
            "BECMG" => "Becoming",
            "TEMPO" => "Temporarily",
            "INTER" => "Intermittently",
            _ when p.StartsWith("PROB", StringComparison.Ordinal) && p.Length > 4 => $"{p[4..]}% chance",
            _ => p,
        }).ToList();
        if (words.Count == 0) return "";
        // Later words follow in lower case: "30% chance, temporarily".
        return string.Join(", ", words.Select((w, i) => i == 0 ? w : w.ToLowerInvariant()));
    }

    /// <summary>A UTC time as the cards show it: "14 Dec 14:53Z".</summary>
    public static string Time(DateTime utc) => utc.ToString("d MMM HH:mm", Inv) + "Z";

    /// <summary>
    /// One forecast period in words: the change as title ("Forecast" for the base or FM period),
    /// the hours it holds, its category, and its wind, visibility, clouds and weather.
    /// </summary>
    public static TafPeriodText Read(TafPeriod p)
    {
        var title = p.Change is null or "" ? "Forecast" : Change(p.Change);
        var until = p.ToUtc == default ? "" : $"–{p.ToUtc.ToString("HH:mm", Inv)}Z";
        var becoming = p.BecomingByUtc is { } b ? $", by {b.ToString("HH:mm", Inv)}Z" : "";
        var when = $"{p.FromUtc.ToString("ddd HH:mm", Inv)}Z{until}{becoming}";
        var visibility = p.VisibilitySm is { } v ? v >= 6 ? "6+ SM" : $"{v.ToString("0.#", Inv)} SM" : "";
        var clouds = p.Clouds is { Count: > 0 } layers
            ? string.Join(", ", layers.Select(l => (Covers.GetValueOrDefault(l.Cover) ?? l.Cover)
                + (l.BaseFt is { } ft ? $" {ft.ToString("N0", Inv)} ft" : "") + (l.Type is { Length: > 0 } t ? $" {t}" : "")))
            : p.CeilingFt is { } c ? $"Ceiling {c.ToString("N0", Inv)} ft" : "";
        return new TafPeriodText(title, when, p.Category, Wind(p.WindDirection, p.WindKt, p.GustKt),
            visibility, clouds, WeatherWords(p.Weather));
    }

    [GeneratedRegex(@"(?<![A-Z0-9])([AQ])(\d{4})(?![0-9])")]
    private static partial Regex AltimeterGroup();
}
