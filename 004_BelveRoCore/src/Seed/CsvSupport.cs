/*
 * Reads seed CSV rows by column name and turns their cells into text, flags, numbers and dates,
 * and parses enum member names. A CsvRow looks each column up in a header map of column name to
 * cell index. Double and Date go through Required, so a missing column or a blank cell raises a
 * FormatException that names the source, and the line if the fault is in one row.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;

namespace BelveRo.Core.Seed;

/// <summary>
///     One row of a seed CSV; its errors name the file and the line.
/// </summary>
public sealed class CsvRow
{
    private readonly string[] _cells;
    private readonly Dictionary<string, int> _header;
    private readonly int _line;
    private readonly string _what;

    public CsvRow(string[] cells, Dictionary<string, int> header, int line, string what)
    {
        _cells = cells;
        _header = header;
        _line = line;
        _what = what;
    }

    public int Line => _line;

    public bool Has(string column)
    {
        return _header.ContainsKey(column);
    }

    public string Get(string column)
    {
        // A missing column and a row with too few cells both give an empty string, so callers can
        // only tell them apart with Has.
        if (!_header.TryGetValue(column, out var i))
            return "";
        if (i >= _cells.Length)
            return "";
        return _cells[i].Trim();
    }

    public string Required(string column)
    {
        // The error for a missing column has no line number, because the column is missing for the
        // whole file and not for one row.
        if (!_header.ContainsKey(column))
            throw new FormatException($"{_what} has no \"{column}\" column.");
        var v = Get(column);
        if (v.Length > 0)
            return v;
        throw new FormatException($"{_what} line {_line}: {column} is blank.");
    }

    public bool Bool(string column)
    {
        // A blank cell or a missing column reads as false, so a flag column can be left out.
        return Get(column).ToLowerInvariant() switch
        {
            "true" or "yes" or "1" => true,
            "false" or "no" or "0" or "" => false,
            var v => throw new FormatException($"{_what} line {_line}: {column} must be true or false, not \"{v}\".")
        };
    }

    public double Double(string column)
    {
        // NumberStyles.Float with the invariant culture accepts "1.5" and "1e3" but refuses "1,5"
        // and thousands separators.
        if (!double.TryParse(Required(column), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"{_what} line {_line}: {column} must be a number, not \"{Get(column)}\".");
        return v;
    }

    public DateOnly Date(string column)
    {
        if (!DateOnly.TryParse(Required(column), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v))
            throw new FormatException(
                $"{_what} line {_line}: {column} must be a date, not \"{Get(column)}\".");
        return v;
    }
}

/// <summary>
///     Enum parsing that takes member names only, in any case; numbers are refused.
/// </summary>
public static class EnumNames
{
    public static bool TryParse<T>(string? text, out T value) where T : struct, Enum
    {
        // Enum.TryParse also accepts numeric text such as "2", and this name check refuses it,
        // because the parsed value's name never equals "2". Comparing against the trimmed text
        // keeps padded names like " Light " valid.
        if (text != null && Enum.TryParse(text, true, out value)
                         && string.Equals(Enum.GetName(value), text.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;
        // A failed name check can leave a parsed value in value, so it is reset here.
        value = default;
        return false;
    }
}
