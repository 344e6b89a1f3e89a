/*
 * Brings the stored aircraft catalogue in line with a CSV file in one save: rows whose id the
 * world already holds are overwritten field by field, ids the world lacks are inserted, and world
 * types absent from the CSV are never touched. The CSV is parsed completely before the database is
 * read, so a missing or malformed file fails before anything is changed. The whole table is loaded
 * and tracked, so refreshed and added rows are written together by the single SaveChangesAsync at
 * the end.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Seed;

namespace BelveRo.Data;

/// <summary>
/// Brings an existing world's aircraft catalogue in line with the aircraft CSV. The CSV is authoritative for the
/// catalogue's own fields:
///
///   • a CSV type the world lacks is added, keeping its csv-minted id;
///   • a CSV type the world already has has its catalogue fields refreshed from the CSV (keyed on the shared id).
///
/// It never deletes: a class the world carries that the CSV doesn't is a fleet type and stays.
/// </summary>
public static class AircraftTypeSync
{
    /// <summary>(Added, refreshed).</summary>
    public static async Task<(int Added, int Refreshed)> SyncAsync(
        SaveDbContext db, string aircraftCsvPath, CancellationToken ct = default)
    {
        // CSV text → AircraftTypeCsv's own column mapping.
        IReadOnlyList<AircraftType> csvTypes;
        using (var reader = new StreamReader(aircraftCsvPath))
            csvTypes = AircraftTypeCsv.Parse(reader);
        // ToDictionary throws on a repeated id, so a CSV that lists one id twice stops the sync
        // before any change.
        var byId = csvTypes.ToDictionary(t => t.Id);

        var types = await db.AircraftTypes.ToListAsync(ct);
        int refreshed = 0;
        foreach (var existing in types)
        {
            if (!byId.TryGetValue(existing.Id, out var fromCsv)) continue;   // fleet type: leave it
            // SetValues copies every scalar onto the tracked entity, so the CSV row first takes over the world's
            // own timestamps; only the catalogue fields then count as changes.
            var (createdUtc, updatedUtc, deletedUtc) = (existing.CreatedUtc, existing.UpdatedUtc, existing.DeletedUtc);
            fromCsv.CreatedUtc = createdUtc; fromCsv.UpdatedUtc = updatedUtc; fromCsv.DeletedUtc = deletedUtc;
            var entry = db.Entry(existing);
            // Because the timestamps were copied across first, a CSV row identical to the stored
            // one leaves the entry Unchanged and is not counted.
            entry.CurrentValues.SetValues(fromCsv);
            if (entry.State == EntityState.Modified) refreshed++;
        }

        var have = types.Select(t => t.Id).ToHashSet();
        // Example: CSV ids A, B, C against world ids A, B, F gives C added, at most A and B
        // refreshed, and F kept.
        var added = csvTypes.Where(t => !have.Contains(t.Id)).ToList();
        db.AircraftTypes.AddRange(added);
        await db.SaveChangesAsync(ct);
        return (added.Count, refreshed);
    }
}
