/*
 * Reads a destination spreadsheet into a list of curated destinations. The first row is a header
 * that maps column names to positions. Each data row is then checked, and the first bad value
 * stops the whole load with a FormatException that names the line. The place and character columns
 * are read only when the header has them. Rows whose cells are all blank are skipped. An ICAO that
 * appears twice rejects the file once every row has been read.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Charters;

public sealed record CuratedDestination(
    string Icao,
    double Weight,
    IReadOnlySet<TripType> TripTypes,
    IReadOnlySet<int> SeasonMonths,
    string Country,
    string Market,
    string Note,
    // VFR landmark and Overture place name, for the desk's openers
    string Place = "",
    // what's there to see, lower-cased; null when the column is absent
    IReadOnlySet<string>? Character = null);

public static class DestinationCsv
{
    public static IReadOnlyList<CuratedDestination> Parse(TextReader reader)
    {
        using var rows = CsvReader.ReadRows(reader).GetEnumerator();
        if (!rows.MoveNext())
            throw new FormatException("Destination CSV is empty.");
        // The byte order mark is trimmed off the first header name so that a file starting with
        // one still matches "icao". A repeated header name makes ToDictionary throw an
        // ArgumentException rather than a FormatException.
        var header = rows.Current.Select((h, i) => (h.Trim().TrimStart('\uFEFF'), i))
            .ToDictionary(x => x.Item1, x => x.i);
        var dests = new List<CuratedDestination>();
        var line = 1;
        while (rows.MoveNext())
        {
            line++;
            var cells = rows.Current;
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // A missing required column is only found when it is first looked up, on the first
            // non-blank data row, so a header-only file with no columns parses to an empty list. A
            // row shorter than the header reads its missing trailing cells as "".
            string Cell(string column)
            {
                if (!header.TryGetValue(column, out var i))
                    throw new FormatException($"Destination CSV has no \"{column}\" column.");
                return i < cells.Length ? cells[i].Trim() : "";
            }
            // Upper-casing means "lfmn" and "LFMN" count as the same airport in the duplicate
            // check below.
            var icao = Cell("icao").ToUpperInvariant();
            if (icao.Length == 0)
                throw new FormatException($"Destination CSV line {line}: icao is blank.");
            // Invariant culture means "1.5" parses on every machine; zero, negatives and text such
            // as "heavy" are rejected.
            if (!double.TryParse(Cell("weight"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var weight) || weight <= 0)
                throw new FormatException($"Destination CSV line {line}: weight must be a positive number.");
            // Codes are case-sensitive: "e" throws.
            TripType TypeOf(string t) => t switch
            {
                "E" => TripType.Executive, "L" => TripType.Leisure,
                "S" => TripType.Sports, "M" => TripType.Medical,
                _ => throw new FormatException(
                    $"Destination CSV line {line}: unknown trip type \"{t}\" (use E, L, S, M).")
            };
            // "E;L;E" gives two trip types, while "" or ";" leaves none and throws.
            var trips = Cell("trip_types")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(TypeOf).ToHashSet();
            if (trips.Count == 0)
                throw new FormatException($"Destination CSV line {line}: no trip types.");
            // An empty or absent month list is accepted as an empty set; "13" or "Jan" throws.
            var months = Cell("season_months")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(m =>
                {
                    if (!int.TryParse(m, out var month) || month is < 1 or > 12)
                        throw new FormatException($"Destination CSV line {line}: bad month \"{m}\".");
                    return month;
                }).ToHashSet();
            // A present but blank character cell gives an empty set, which stays distinct from the
            // null given when the column is absent.
            dests.Add(new CuratedDestination(
                icao, weight, trips, months, Cell("country"), Cell("market"), Cell("note"),
                header.ContainsKey("place") ? Cell("place") : "",
                header.ContainsKey("character")
                    ? Cell("character").Split(';', StringSplitOptions.RemoveEmptyEntries
                          | StringSplitOptions.TrimEntries).Select(c => c.ToLowerInvariant()).ToHashSet()
                    : null));
        }
        // The check runs after all rows are read, so the error names the first repeated ICAO in
        // file order rather than a line.
        var dupe = dests.GroupBy(d => d.Icao).FirstOrDefault(g => g.Count() > 1);
        if (dupe is not null)
            throw new FormatException("Destination CSV lists " + dupe.Key + " more than once.");
        return dests;
    }
}
