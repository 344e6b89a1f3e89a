/*
 * Reads the airport, runway and frequency CSV tables into Airport records in three passes, and the
 * order matters. Airports come first, keyed and deduplicated by rank. Runways and frequencies
 * follow and find their owner through an ident-to-airport map built only from the kept airports.
 * Surface text is folded to small integer codes through one spelling table that Surface reads and
 * SurfaceName names. Every numeric cell goes through Number, so a blank or non-finite value reads
 * as absent and is then either skipped or defaulted to zero.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Seed;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Airports;

/// <summary>
/// Turns the OurAirports CSV files into airports with their runways and frequencies.
/// </summary>
public static class OurAirports
{
    // Runway surface codes.
    public const int Concrete = 0;
    public const int Grass = 1;
    public const int Water = 2;
    public const int Asphalt = 4;
    public const int Dirt = 12;
    public const int Gravel = 14;
    public const int Bituminous = 17;
    /// <summary>
    /// Code for a surface the data leaves blank or marks unknown, kept apart from OtherSurface,
    /// which means a word the table lacks.
    /// </summary>
    public const int Unspecified = 255;

    /// <summary>
    /// Surface words OurAirports writes, by code. All synonym folding happens in
    /// <see cref="Words"/>. Everything unlisted classifies as <see cref="OtherSurface"/>.
    /// </summary>
    private static readonly Dictionary<string, int> Surfaces = Words(
        (Concrete, ["CON", "CONC", "CONCRETE", "CONCRETO", "CEMENT"]),
        (Asphalt, ["ASP", "ASPH", "ASPHALT", "ASPHALTIC", "ASFALT", "ASFALTO",
                   "TAR", "TARMAC", "BLACKTOP", "PAVED", "PAV", "PEM", "PER",
                   "HARD", "COMPOSITE", "COM", "COP", "MAC", "MACADAM"]),
        (Bituminous, ["BIT", "BITU", "BITUM", "BITUMEN", "BITUMINOUS", "SEALED", "SEAL", "B"]),
        (Unspecified, ["", "UNK", "UNKNOWN"]),
        (Grass, ["GRS", "GRASS", "GRAS", "GRAMA", "TURF", "SOD"]),
        (Water, ["WATER", "WAT"]),
        (Dirt, ["DIRT", "EARTH", "GRE", "CLAY", "CLA", "SOIL", "LAT", "LATERITE", "TER",
                "TERRA", "GROUND"]),
        (Gravel, ["GVL", "GRVL", "GRV", "GRAVEL", "PIÇARRA", "CASCALHO", "CRUSHED"]));

    /// <summary>
    /// Matched against the type column with the default case-sensitive string equality; skipped
    /// rows never become airports, so their runways and frequencies are dropped too.
    /// </summary>
    private static readonly HashSet<string> Skipped =
        new() { "closed", "heliport", "balloonport" };

    /// <summary>
    /// A lower index wins when two rows share a key; Parse gives a type not listed here slot
    /// Ranking.Length (4), below every listed type.
    /// </summary>
    private static readonly string[] Ranking =
    [
        "large_airport", "medium_airport", "small_airport", "seaplane_base",
    ];

    /// <summary>Column lengths the text fields are cut to.</summary>
    private const int NameLength = 64, IdentLength = 8, RegionLength = 4,
        DesignationLength = 16, IataLength = 4, FrequencyTypeLength = 8;

    public static int Surface(string text)
    {
        // Invariant upper-casing lets the ordinal table match any casing, e.g. " asphalt " becomes
        // "ASPHALT" and maps to Asphalt (4).
        var upper = text.Trim().ToUpperInvariant();

        // Only the leading run of letters and digits is looked up, so "Concrete / Asphalt",
        // "PIÇARRA COBERTO" and "Dirt-Snow" classify by their first word.
        int end = 0;
        while (end < upper.Length && char.IsLetterOrDigit(upper[end]))
            ++end;
        // A cell starting with punctuation, such as "/ASP", yields an empty run and classifies
        // like a blank cell, as Unspecified.
        return Surfaces.GetValueOrDefault(upper[..end], OtherSurface);
    }

    /// <summary>Marker for a surface word outside the table — unknown, not unpaved.</summary>
    public const int OtherSurface = -1;

    /// <summary>
    /// Builds a spelling table from synonym groups — the single place words become
    /// codes, so adding a spelling means adding a word to <see cref="Surfaces"/>.
    /// Every word is an exact match in <see cref="Surface"/>.
    /// </summary>
    private static Dictionary<string, int> Words(params (int Code, string[] Words)[] groups) =>
        groups.SelectMany(g => g.Words.Select(w => (w, g.Code)))
              .ToDictionary(x => x.w, x => x.Code, StringComparer.Ordinal);

    /// <summary>
    /// Display name for a surface code: bitumen reads "Bitumen", an unspecified surface
    /// "Not given", and any code outside the table "Other".
    /// </summary>
    public static string SurfaceName(int code) => code switch
    {
        Concrete => "Concrete",
        Asphalt => "Asphalt",
        Bituminous => "Bitumen",
        Grass => "Grass",
        Dirt => "Dirt",
        Gravel => "Gravel",
        Water => "Water",
        Unspecified => "Not given",
        _ => "Other",
    };

    /// <summary>
    /// Parses the three CSVs: airports.csv, runways.csv and airport-frequencies.csv.
    /// Heliports, balloon ports and closed fields are excluded; so are closed runways.
    /// Airports are keyed by their ICAO code, or their ident where they have none; where
    /// several rows share a key the higher-ranked type wins, first row on a tie. Runways
    /// and frequencies attach to the kept airport their airport_ident names; any other
    /// row is dropped. A tower frequency marks the airport as towered.
    /// </summary>
    public static IReadOnlyList<Airport> Parse(
        TextReader airports, TextReader runways, TextReader frequencies, DateTime importedUtc)
    {
        // Best-ranked candidate per key, with the ident runways and frequencies refer to.
        var byKey = new Dictionary<string, (Airport Airport, int Rank, string Ident)>(
            StringComparer.OrdinalIgnoreCase);

        // Pass one only builds candidates; nothing is attached yet, because the idents that
        // runways and frequencies refer to are settled only once duplicates are resolved.
        foreach (var row in CsvTable.Read(airports, "airports.csv").Rows)
        {
            var type = row.Get("type");
            if (Skipped.Contains(type))
                continue;

            var ident = row.Get("ident");

            // ICAO can legitimately be absent; the ident stands in. Keys longer than
            // the column are skipped.
            var icao = row.Get("icao_code") is { Length: > 0 } code ? code : ident;
            var key = icao.ToUpperInvariant();

            // The row is dropped if its key is longer than 8 characters, or is empty because both
            // icao_code and ident are blank.
            if (key.Length is > IdentLength or 0)
                continue;
            // A position is required: a missing or unparsable coordinate drops the row, while a
            // missing elevation later defaults to 0.
            if (Number(row.Get("latitude_deg")) is not double lat
                || Number(row.Get("longitude_deg")) is not double lon)
                continue;

            var rank = Array.IndexOf(Ranking, type);
            var airport = new Airport
            {
                Icao = key,
                Region = Cut(row.Get("iso_country"), RegionLength),
                Name = Cut(row.Get("name"), NameLength),
                Latitude = lat,
                Longitude = lon,
                ElevationFt = Number(row.Get("elevation_ft")) ?? 0,
                IsLarge = type == "large_airport",
                Municipality = Cut(row.Get("municipality"), NameLength),
                Iata = Cut(row.Get("iata_code").ToUpperInvariant(), IataLength),
                ImportedUtc = importedUtc,
            };

            // E.g. a medium_airport gets slot 1, a small_airport slot 2, and an unlisted type slot
            // 4.
            var slot = rank < 0 ? Ranking.Length : rank;
            // Strictly greater means a later row of equal rank never replaces the held one, and an
            // unlisted type never displaces a listed one.
            if (!byKey.TryGetValue(key, out var held) || held.Rank > slot)
                byKey[key] = (airport, slot, ident);
        }

        // Runways and frequencies name their airport by ident, not by key, so only each winner's
        // ident is mapped; rows naming a losing duplicate's ident find no owner and are dropped.
        var byIdent = byKey.Values.ToDictionary(
            v => v.Ident, v => v.Airport, StringComparer.OrdinalIgnoreCase);

        foreach (var row in CsvTable.Read(runways, "runways.csv").Rows)
        {
            // Only the exact text "1" closes a runway; any other value keeps it.
            if (row.Get("closed") == "1")
                continue;
            if (Owner(row, byIdent) is { } airport)
                airport.Runways.Add(Runway(row, airport));
        }

        foreach (var row in CsvTable.Read(frequencies, "airport-frequencies.csv").Rows)
        {
            if (Owner(row, byIdent) is not { } airport)
                continue;

            // Upper-casing once makes the tower test match any casing and keeps the stored Type
            // upper case.
            var type = (row.Get("type")).ToUpperInvariant();
            // A tower entry marks the airport even when its own frequency is unusable and the
            // entry is not stored.
            if (type is "TWR" or "TOWER")
                airport.HasTower = true;

            // A zero, negative or unparsable frequency is not stored; kept values are rounded to
            // three decimals, e.g. 118.7004 becomes 118.7.
            if (Number(row.Get("frequency_mhz")) is { } mhz and > 0)
                airport.Frequencies.Add(new AirportFrequency
                {
                    AirportIcao = airport.Icao,
                    Type = Cut(type, FrequencyTypeLength),
                    Description = Cut(row.Get("description"), NameLength),
                    Mhz = Math.Round(mhz, 3),
                });
        }

        // Sorting by key with ordinal comparison makes the output independent of file order and
        // current culture.
        return byKey.Values.Select(v => v.Airport)
                    .OrderBy(a => a.Icao, StringComparer.Ordinal)
                    .ToList();
    }

    /// <summary>
    /// Places a runway at the midpoint of its two ends when both are known, else at the single
    /// known end, else at the airport's own position; le_heading_degT supplies the heading whenever
    /// it parses.
    /// </summary>
    private static Runway Runway(CsvRow row, Airport airport)
    {
        var le = row.Get("le_ident");
        var he = row.Get("he_ident");

        double latitude, longitude, heading;
        if (Number(row.Get("le_latitude_deg")) is { } leLat
            && Number(row.Get("le_longitude_deg")) is { } leLon
            && Number(row.Get("he_latitude_deg")) is { } heLat
            && Number(row.Get("he_longitude_deg")) is { } heLon)
        {
            (latitude, longitude) = ((leLat + heLat) / 2, (leLon + heLon) / 2);
            // Only with both ends known can a missing heading be derived, as the course from the
            // low end toward the high end.
            heading = Number(row.Get("le_heading_degT"))
                ?? GeoMath.CourseDeg(leLat, leLon, heLat, heLon);
        }
        else if (Number(row.Get("le_latitude_deg")) is { } onlyLat
                 && Number(row.Get("le_longitude_deg")) is { } onlyLon)
        {
            // A runway with only one end's position sits at that end rather than at
            // its airport's reference point. Only a runway with no end positions at
            // all falls back to the airport.
            (latitude, longitude) = (onlyLat, onlyLon);
            // With a single end no course can be computed, so a missing heading becomes 0, as in
            // the two branches below.
            heading = Number(row.Get("le_heading_degT")) ?? 0;
        }
        else if (Number(row.Get("he_latitude_deg")) is { } highLat
                 && Number(row.Get("he_longitude_deg")) is { } highLon)
        {
            (latitude, longitude) = (highLat, highLon);
            heading = Number(row.Get("le_heading_degT")) ?? 0;
        }
        else
        {
            (latitude, longitude) = (airport.Latitude, airport.Longitude);
            heading = Number(row.Get("le_heading_degT")) ?? 0;
        }

        // Without an he_ident the designation is the low end alone, otherwise "le/he", cut to 16
        // characters; only the exact text "1" marks a runway lighted.
        return new Runway
        {
            AirportIcao = airport.Icao,
            Designation = Cut(he.Length > 0 ? $"{le}/{he}" : le, DesignationLength),
            LengthFt = Number(row.Get("length_ft")) ?? 0,
            WidthFt = Number(row.Get("width_ft")) ?? 0,
            HeadingTrue = Math.Round(heading, 1),
            Surface = Surface(row.Get("surface")),
            Lighted = row.Get("lighted") == "1",
            Latitude = latitude,
            Longitude = longitude,
        };
    }

    /// <summary>The kept airport a row's ident names, or null.</summary>
    private static Airport? Owner(CsvRow row, Dictionary<string, Airport> byIdent) =>
        byIdent.GetValueOrDefault(row.Get("airport_ident"));

    /// <summary>Numeric or absent; non-finite counts as absent.</summary>
    private static double? Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        && double.IsFinite(value) ? value : null;

    /// <summary>The column's first N characters.</summary>
    private static string Cut(string text, int length) =>
        text.Length > length ? text[..length] : text;
}
