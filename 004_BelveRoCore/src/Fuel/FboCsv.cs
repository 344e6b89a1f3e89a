/*
 * Builds Fbo records from the curated FBO table, one per CSV row and none marked as generated.
 * Each row's fields are read and normalised in turn, and a bad tier stops parsing with that row's
 * line number. FboIds are checked for duplicates only after every row has been built.
 */
using BelveRo.Core.Seed;

namespace BelveRo.Core.Fuel;

/// <summary>Parser for the <c>Seed/Data/</c><c>fbos.csv</c> extract - the curated FBO overlay.</summary>
public static class FboCsv
{
    public static IReadOnlyList<Fbo> Parse(TextReader reader)
    {
        CsvTable table = CsvTable.Read(reader, "FBO CSV");
        var rows = new List<Fbo>();
        foreach (CsvRow row in table.Rows)
        {
            string id = row.Required("FboId");
            // Stored upper-case, the same form At uses for the airport code before it looks up
            // curated FBOs.
            string icao = row.Required("AirportIcao").ToUpperInvariant();
            string name = row.Required("Name");
            if (!EnumNames.TryParse(row.Required("FboTier"), out FboTier tier))
            {
                throw new FormatException($"FBO CSV line {row.Line}: FboTier must be "
                    + $"{nameof(FboTier.PremiumChain)}, {nameof(FboTier.BrandedMid)} or {nameof(FboTier.Independent)}.");
            }

            // Semicolon list that is trimmed, drops blanks and compares case-insensitively, so
            // "Fuel; fuel;;Hangar" gives {Fuel, Hangar}.
            var services = row.Get("Services")
                .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string displayName = row.Get("DisplayNameOverride");
            string chain = row.Get("Chain").Trim();
            rows.Add(new Fbo(
                id,
                icao,
                name,
                displayName.Length == 0 ? null : displayName,
                tier,
                row.Bool("HasSelfServe"),
                services,
                IsGenerated: false,
                chain.Length == 0 ? null : chain));
        }

        // Ids compare case-insensitively, so "fbo-1" and "FBO-1" count as a duplicate.
        var duplicate = rows.GroupBy(f => f.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new FormatException($"FBO CSV lists FboId {duplicate.Key} more than once.");
        }

        return rows;
    }
}
