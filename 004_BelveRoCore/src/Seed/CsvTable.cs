/*
 * Reads a whole CSV into a list of CsvRow, using the first row as a header map and skipping rows
 * whose cells are all blank.
 */
namespace BelveRo.Core.Seed;

public sealed class CsvTable
{
    public required IReadOnlyList<CsvRow> Rows { get; init; }

    public static CsvTable Read(TextReader reader, string what)
    {
        using var lines = CsvReader.ReadRows(reader).GetEnumerator();
        if (!lines.MoveNext()) throw new FormatException($"{what} is empty.");
        var header = lines.Current.Select((h, i) => (h: h.Trim().TrimStart('\uFEFF'), i))
            .ToDictionary(x => x.h, x => x.i, StringComparer.OrdinalIgnoreCase);
        var rows = new List<CsvRow>();
        var line = 1;
        while (lines.MoveNext())
        {
            line++;
            if (!lines.Current.All(string.IsNullOrWhiteSpace)) rows.Add(new CsvRow(lines.Current, header, line, what));
        }
        return new CsvTable { Rows = rows };
    }
}
