/*
 * Splits text into rows of fields one character at a time, with inQuotes deciding whether quotes,
 * commas and line ends are data or structure. Each row is yielded at its newline, and a last row
 * without one is yielded at the end.
 */
using System.Text;

namespace BelveRo.Core.Seed;

/// <summary>
/// Reads RFC 4180 CSV: quoted fields may hold commas, newlines, and doubled quotes. Rows are
/// returned lazily; an unterminated quote is an error rather than a guess.
/// </summary>
public static class CsvReader
{
    public static IEnumerable<string[]> ReadRows(TextReader reader)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        // Records whether the current row has begun, so a trailing newline adds no empty final
        // row.
        var anyCharacter = false;

        int next;
        while ((next = reader.Read()) != -1)
        {
            anyCharacter = true;
            var c = (char)next;
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (reader.Peek() == '"') { field.Append('"'); reader.Read(); }
                    else inQuotes = false;
                }
                else field.Append(c);
            }
            else switch (c)
            {
                // A quote inside an unquoted field also switches modes, so a"b,c"d reads as the
                // single field ab,cd.
                case '"': inQuotes = true; break;
                case ',': row.Add(field.ToString()); field.Clear(); break;
                case '\r': break; // part of a CRLF line ending; the '\n' ends the row
                case '\n': row.Add(field.ToString()); field.Clear(); yield return row.ToArray(); row.Clear(); anyCharacter = false; break;
                default: field.Append(c); break;
            }
        }
        if (inQuotes) throw new FormatException("CSV ends inside a quoted field.");
        if (anyCharacter)
        {
            row.Add(field.ToString());
            yield return row.ToArray();
        }
    }
}
