/*
 * Builds a map from each country's two-letter code to its registration pattern, read from a CSV
 * table.
 */
using BelveRo.Core.Seed;

namespace BelveRo.Core.Market;

/// <summary>The usual way a national authority writes its aircraft registrations.</summary>
/// <remarks>
/// A <i>pattern</i> says what a country's registrations look like, so a registration can be
/// answered from the authority's own letters alone: <c>N</c> then digits for the USA,
/// <c>G-</c> then four letters for the UK, <c>SP-</c> then four letters for Poland.
/// </remarks>
public static class RegistrationPatterns
{
    /// <summary>
    /// Rows with an empty Pattern are skipped, and a repeated ISO2 code makes ToDictionary throw,
    /// so each code must appear once among the rows kept.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(TextReader reader)
        => CsvTable.Read(reader, "Registration patterns CSV")
            .Rows
            .Where(r => r.Get("Pattern").Length > 0)
            .ToDictionary(r => r.Required("ISO2"), r => r.Get("Pattern"), StringComparer.Ordinal);
}
