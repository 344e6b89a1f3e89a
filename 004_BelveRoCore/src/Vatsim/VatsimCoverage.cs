/*
 * Turns two sources into controller coverage areas: VatSpyData.Parse reads VATSpy's pipe-separated
 * text into airport, FIR and UIR tables, and ParseFeed reads the JSON feed into controllers with
 * facility 1 to 6. Match then joins the two. It splits each callsign on underscores and tries
 * prefixes from longest to shortest. Centers and FSS resolve through the FIR and UIR tables,
 * approach through a TRACON prefix set or an airport radius, and delivery, ground and tower
 * through an airport radius. Nothing is shared between calls; every result is built fresh.
 */
using System.Text.Json;

namespace BelveRo.Core.Vatsim;

/// <summary>One network member the feed has, whether or not it sits above an airport.</summary>
public sealed record VatsimController(string Callsign, int Facility, string Frequency, string Name, DateTime LogonUtc);

/// <summary>A controlled area: a FIR, a TRACON, or a point with a radius in NM.</summary>
public sealed record CoverageArea(
    CoverageKind Kind, string Callsign, string Frequency, string Name,
    string? FirId = null, string? TraconPrefix = null, double? Lat = null, double? Lon = null, double RadiusNm = 0);

/// <summary>Airports, FIRs and UIRs from VATSpy's data file.</summary>
public sealed class VatSpyData
{
    // ICAO -> (lat, lon, VATSIM id); the LID map lets an airport resolve from its other code too.
    public Dictionary<string, (double Lat, double Lon, string VatsimId)> AirportsByIcao { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the fifth column, but the stored VatsimId is still the first (ICAO) column, so an
    /// airport found by LID reports its ICAO id.
    /// </summary>
    public Dictionary<string, (double Lat, double Lon, string VatsimId)> AirportsByLid { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the third column of a FIR row; FirsByIcao below holds the same value keyed by the
    /// first column.
    /// </summary>
    public Dictionary<string, (string Fir, string Name)> FirsByPrefix { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (string Fir, string Name)> FirsByIcao { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the UIR's first column; the list holds the codes of its member FIRs.
    /// </summary>
    public Dictionary<string, (string Name, IReadOnlyList<string> FirIcaos)> Uirs { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads line by line, and a bracketed header selects which table the following rows fill. Rows
    /// before any header, or under an unknown header, are ignored. Duplicate keys keep the first
    /// row because every insert is TryAdd.
    /// </summary>
    public static VatSpyData Parse(string text)
    {
        var d = new VatSpyData();
        var section = "";
        foreach (var raw in text.Split('\n'))
        {
            // Trim also strips the '\r' left by splitting CRLF text on '\n'.
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            if (line[0] == '[') { section = line; continue; }
            var p = line.Split('|');
            switch (section)
            {
                case "[Airports]":
                    // A row with fewer than six fields, or with coordinates that don't parse in
                    // the invariant culture, is skipped without error.
                    if (p.Length >= 6 && double.TryParse(p[2], System.Globalization.CultureInfo.InvariantCulture, out var lat)
                        && double.TryParse(p[3], System.Globalization.CultureInfo.InvariantCulture, out var lon))
                    {
                        d.AirportsByIcao.TryAdd(p[0], (lat, lon, p[0]));
                        if (p[4].Length > 0) d.AirportsByLid.TryAdd(p[4], (lat, lon, p[0]));
                    }
                    break;
                case "[FIRs]":
                    if (p.Length >= 4)
                    {
                        // When the fourth column is empty, the first column serves as the name.
                        var name = p[3].Length > 0 ? p[3] : p[0];
                        d.FirsByIcao.TryAdd(p[0], (name, p[1]));
                        if (p[2].Length > 0) d.FirsByPrefix.TryAdd(p[2], (name, p[1]));
                    }
                    break;
                case "[UIRs]":
                    // Member codes are trimmed, and empty entries are dropped, so "A, B," gives
                    // two codes.
                    if (p.Length >= 3) d.Uirs.TryAdd(p[0], (p[1], p[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
                    break;
            }
        }
        return d;
    }
}

public static class VatsimCoverage
{
    /// <summary>Every valid position in the feed, regardless of whether it resolves anywhere.</summary>
    public static IReadOnlyList<VatsimController> ParseFeed(string json)
    {
        // Malformed JSON throws from JsonDocument.Parse; the document is disposed once the loop
        // has copied out plain values.
        using var doc = JsonDocument.Parse(json);
        // A feed without a "controllers" property yields an empty list rather than an error.
        if (!doc.RootElement.TryGetProperty("controllers", out var list)) return [];
        var result = new List<VatsimController>();
        foreach (var p in list.EnumerateArray())
        {
            // A missing or non-numeric facility becomes 0, so it falls into the skip below along
            // with anything above 6.
            int facility = p.TryGetProperty("facility", out var f) && f.ValueKind == JsonValueKind.Number ? f.GetInt32() : 0;
            if (facility is < 1 or > 6) continue; // 0 is an observer, which serves nobody
            // Missing or non-string fields become "", never null.
            string Text(string k) => p.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // A missing or unparsable logon time becomes DateTime.MinValue.
            var logon = p.TryGetProperty("logon_time", out var lt) && lt.TryGetDateTime(out var dt) ? dt.ToUniversalTime() : DateTime.MinValue;
            result.Add(new VatsimController(Text("callsign"), facility, Text("frequency"), Text("name"), logon));
        }
        return result;
    }

    /// <summary>Match positions to VATSpy's data by callsign prefix alone. A prefix the tables
    /// don't list leaves the position uncounted.</summary>
    public static IReadOnlyList<CoverageArea> Match(
        IEnumerable<VatsimController> controllers, VatSpyData spy, IReadOnlySet<string> traconPrefixes, VatsimOptions o)
    {
        var areas = new List<CoverageArea>();
        foreach (var c in controllers)
        {
            // For "ABC_N_TWR" the parts are ABC, N, TWR. The candidates below are "ABC_N" and then
            // "ABC". The last part is never tried, and a callsign with no underscore is skipped.
            var parts = c.Callsign.ToUpperInvariant().Split('_', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            // Longest prefix first.
            var candidates = Enumerable.Range(1, parts.Length - 1).Reverse()
                .Select(n => string.Join('_', parts.Take(n))).ToList();
            switch (c.Facility)
            {
                case 1: // fss
                case 6: // ctr
                    foreach (var prefix in candidates)
                    {
                        // Within each candidate, the prefix table wins over the ICAO table, which
                        // wins over UIRs. The first candidate that hits ends the search; a
                        // callsign that matches nothing adds no area.
                        if (spy.FirsByPrefix.TryGetValue(prefix, out var fir) || spy.FirsByIcao.TryGetValue(prefix, out fir))
                        {
                            areas.Add(new CoverageArea(CoverageKind.Center, c.Callsign, c.Frequency, fir.Name, FirId: fir.Fir));
                            break;
                        }
                        if (spy.Uirs.TryGetValue(prefix, out var uir))
                        {
                            // A UIR adds one Center area per member FIR. The FirId comes from
                            // FirsByIcao and falls back to the listed code itself.
                            foreach (var firIcao in uir.FirIcaos)
                                areas.Add(new CoverageArea(CoverageKind.Center, c.Callsign, c.Frequency, uir.Name,
                                    FirId: spy.FirsByIcao.TryGetValue(firIcao, out var f) ? f.Fir : firIcao));
                            break;
                        }
                    }
                    continue;
                case 5: // app, under a TRACON prefix where one matches
                    // Candidates are uppercase and ordered longest first, so the longest prefix in
                    // the set wins. The set's own comparer decides how casing matches.
                    var tracon = candidates.FirstOrDefault(traconPrefixes.Contains);
                    var anchor = Airport(spy, parts[0]);
                    // A TRACON match keeps RadiusNm 0 and may carry null coordinates when the
                    // first part is no known airport. With neither a TRACON nor an airport,
                    // nothing is added.
                    if (tracon is not null)
                        areas.Add(new CoverageArea(CoverageKind.Approach, c.Callsign, c.Frequency, "Approach",
                            TraconPrefix: tracon, Lat: anchor?.Lat, Lon: anchor?.Lon));
                    else if (anchor is { } a)
                        areas.Add(new CoverageArea(CoverageKind.Approach, c.Callsign, c.Frequency, $"{a.VatsimId} approach",
                            Lat: a.Lat, Lon: a.Lon, RadiusNm: o.ApproachRadiusNm));
                    continue;
                case 2: // del
                case 3: // gnd
                case 4: // twr
                    // Delivery and ground both become CoverageKind.Ground with GroundRadiusNm;
                    // only tower uses TowerRadiusNm.
                    if (Airport(spy, parts[0]) is { } t)
                    {
                        bool tower = c.Facility == 4;
                        areas.Add(new CoverageArea(tower ? CoverageKind.Tower : CoverageKind.Ground, c.Callsign, c.Frequency,
                            $"{t.VatsimId} {(tower ? "tower" : c.Facility == 3 ? "ground" : "delivery")}",
                            Lat: t.Lat, Lon: t.Lon, RadiusNm: tower ? o.TowerRadiusNm : o.GroundRadiusNm));
                    }
                    continue;
            }
        }
        return areas;
    }

    /// <summary>
    /// Tries the ICAO table, then the LID table, and returns null when neither has the code.
    /// </summary>
    private static (double Lat, double Lon, string VatsimId)? Airport(VatSpyData d, string code)
        => d.AirportsByIcao.TryGetValue(code, out var a) ? a : d.AirportsByLid.TryGetValue(code, out var l) ? l : null;
}
