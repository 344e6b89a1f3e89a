/*
 * Reads and rewrites the flight-schedule event table through short-lived contexts, each one opened
 * by OpenAsync. Reads load the stored window and then, when live corrections exist, widen that set
 * with the events the corrections target. They pass the set to EventCorrections.Apply, check the
 * window again, and order the result by day and ordinal id. ReplaceFromAsync deletes the
 * recomputed and pruned ranges and inserts the new batch in one transaction. The nearest-airport
 * lookup and the market-data fetch records go through the same OpenAsync path.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>The persistence surface the charter actually uses: the event table.</summary>
/// <remarks>
/// Reads stored events with their live corrections applied, replaces the stored window after a
/// recompute, resolves the nearest suitable airport to a position, and keeps the market-data fetch
/// records.
/// </remarks>
public sealed class EventStore
{
    /// <summary>
    /// Each call creates its own context from this factory and disposes it before returning.
    /// </summary>
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;

    // Set only after a successful apply; never reset.
    private volatile bool _migrated;
    /// <summary>
    /// Every public method opens its context here, so migrations run before any query.
    /// </summary>
    private async Task<WorldDbContext> OpenAsync(CancellationToken ct)
    {
        var db = await _worldFactory.CreateDbContextAsync(ct);
        // If MigrateAsync throws, the flag stays false and the next open tries again.
        if (!_migrated) { await db.Database.MigrateAsync(ct); _migrated = true; }
        return db;
    }

    public EventStore(IDbContextFactory<WorldDbContext> worldFactory)
        => _worldFactory = worldFactory;

    /// <summary>
    /// Every event that overlaps the inclusive local-date window, with the live corrections applied.
    /// </summary>
    /// <remarks>
    /// A correction can move an event onto another day, so the window is checked again after the
    /// corrections have been applied.
    /// </remarks>
    public async Task<List<RealEvent>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // A correction is live only while RemovedUtc is null.
        var corrections = await db.EventCorrections.AsNoTracking().Where(c => c.RemovedUtc == null).ToListAsync(ct);
        var stored = await StoredAsync(db, from, to, ct);
        // With no corrections, the rows are already in day-then-id order from StoredAsync.
        if (corrections.Count == 0) return stored;

        // Targets outside the window must be present for Apply to resolve them; the filter after
        // Apply then drops any that still fall outside.
        stored = await WithTargetsAsync(db, stored, corrections, ct);
        return EventCorrections.Apply(stored, corrections)
            .Where(e => e.LocalDate <= to && e.LastDay >= from)
            .OrderBy(e => e.LocalDate).ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Every event at one of the named airports that overlaps the inclusive local-date window, with
    /// the live corrections applied as in <see cref="ListAsync"/>.
    /// </summary>
    /// <param name="icaos">Airport ICAOs, any case.</param>
    public async Task<List<RealEvent>> ListAtAsync(
        IReadOnlyCollection<string> icaos, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Names are upper-cased and deduplicated, so "egll" and "EGLL" count as one; an empty list
        // returns before any database work.
        var fields = icaos.Select(i => i.ToUpperInvariant()).Distinct().ToList();
        if (fields.Count == 0) return [];

        await using var db = await OpenAsync(ct);
        // The query matches stored ICAOs against the upper-cased names.
        var stored = await db.RealEvents.AsNoTracking()
            .Where(e =>
                e.AirportIcao != null && fields.Contains(e.AirportIcao)
                && e.LocalDate <= to && (e.EndLocalDate ?? e.LocalDate) >= from)
            .ToListAsync(ct);
        var corrections = await db.EventCorrections.AsNoTracking().Where(c => c.RemovedUtc == null).ToListAsync(ct);
        if (corrections.Count > 0)
        {
            stored = await WithTargetsAsync(db, stored, corrections, ct);
            stored = EventCorrections.Apply(stored, corrections).ToList();
        }

        // The airport is checked again after Apply, so an event whose correction moves it to an
        // unlisted ICAO drops out.
        var here = new HashSet<string>(fields, StringComparer.OrdinalIgnoreCase);
        return stored.Where(e =>
                e.AirportIcao is { } a && here.Contains(a)
                && e.LocalDate <= to && e.LastDay >= from)
            .OrderBy(e => e.LocalDate).ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The raw persisted events that overlap the inclusive local-date window, with no live
    /// corrections applied.</summary>
    public async Task<List<RealEvent>> ListStoredAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        return await StoredAsync(db, from, to, ct);
    }

    /// <summary>
    /// The stored events overlapping the window, ordered by day and id.
    /// </summary>
    private static Task<List<RealEvent>> StoredAsync(
        WorldDbContext db, DateOnly from, DateOnly to, CancellationToken ct) =>
        db.RealEvents.AsNoTracking()
            .Where(e => e.LocalDate <= to && (e.EndLocalDate ?? e.LocalDate) >= from)
            .OrderBy(e => e.LocalDate).ThenBy(e => e.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Adds the events the corrections target that <paramref name="stored"/> does not already hold,
    /// so the corrections can still resolve when their target lies outside the query window.
    /// </summary>
    private static async Task<List<RealEvent>> WithTargetsAsync(
        WorldDbContext db, List<RealEvent> stored, List<EventCorrection> corrections, CancellationToken ct)
    {
        // Ids already in the stored set are never fetched again.
        var have = stored.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        // RenameIcao corrections never cause a fetch here.
        var eligible = corrections
            .Where(c => c.Kind != EventCorrectionKind.Fix && !have.Contains(c.EventId)).ToList();
        if (eligible.Count == 0) return stored;
        var ids = eligible.Select(c => c.EventId).Distinct().ToList();
        // An id that is no longer stored simply returns no row.
        var fetched = await db.RealEvents.AsNoTracking().Where(e => ids.Contains(e.Id)).ToListAsync(ct);
        var found = fetched.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        // A day-targeted correction whose event is no longer stored: fetch its recorded airport's
        // events from the day before to the day after the recorded day.
        foreach (var c in eligible.Where(c => !found.Contains(c.EventId) && c.WasDay.HasValue && c.WasName != null))
        {
            // A recorded day D gives a search range of D−1 through D+1, matched on LocalDate only.
            var from = c.WasDay!.Value.AddDays(-1);
            var to = c.WasDay!.Value.AddDays(1);
            fetched.AddRange(await db.RealEvents.AsNoTracking()
                .Where(e => e.LocalDate >= from && e.LocalDate <= to && e.AirportIcao == c.WasAirport)
                .ToListAsync(ct));
        }
        // have.Add returns false for an id already held or already added, so overlapping rows from
        // the day searches appear once.
        var added = fetched.Where(e => have.Add(e.Id));
        return [.. stored, .. added];
    }

    /// <summary>
    /// The ids of the events a correction lands on (<see cref="EventCorrections.Targets"/>).
    /// </summary>
    /// <param name="correction">The correction to resolve, whether or not it still removes anything.</param>
    public async Task<List<string>> TargetIdsAsync(EventCorrection correction, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // Starting from an empty set means every event the correction points at is fetched, not
        // only those outside a window.
        var stored = await WithTargetsAsync(db, [], [correction], ct);
        return EventCorrections.Targets(correction, stored).Select(e => e.Id).ToList();
    }

    /// <summary>The single stored event with this id, or <c>null</c>.</summary>
    public async Task<RealEvent?> FindStoredAsync(string id, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // The row is loaded without tracking, so changing it does not change the database.
        return await db.RealEvents.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, ct);
    }

    /// <summary>
    /// <i>Replaces</i> every stored event that ends on or after <paramref name="from"/> with the
    /// supplied set, and prunes every event that ends before <paramref name="dropBefore"/>. Ids are
    /// normalised first; an id that is still stored, or repeated within the batch, is inserted once.
    /// </summary>
    public async Task ReplaceFromAsync(DateOnly from, IReadOnlyCollection<RealEvent> events, DateOnly dropBefore,
        CancellationToken ct = default)
    {
        // EventIds.Fit rewrites the ids on the caller's own objects before any database work.
        foreach (var e in events) { e.Id = EventIds.Fit(e.Id); }
        await using var db = await OpenAsync(ct);
        // The delete and the insert commit together; a failure before CommitAsync leaves the
        // earlier rows in place when the transaction is disposed.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // An event's last day is EndLocalDate, or LocalDate when that is null. With from = D and
        // dropBefore = P, only events ending between P and D−1 survive.
        await db.RealEvents
            .Where(e => (e.EndLocalDate ?? e.LocalDate) >= from || (e.EndLocalDate ?? e.LocalDate) < dropBefore)
            .ExecuteDeleteAsync(ct);

        // Ids that survived the delete are skipped in the batch, so the stored row is kept for
        // them.
        var stored = await db.RealEvents.Select(e => e.Id).ToListAsync(ct);
        var keep = stored.ToHashSet();
        // DistinctBy: the same id twice in one batch would otherwise insert two rows for one key.
        db.RealEvents.AddRange(events.Where(e => !keep.Contains(e.Id)).DistinctBy(e => e.Id));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// The ICAO of the nearest airport within <paramref name="maxNm"/> of
    /// <paramref name="lat"/>/<paramref name="lon"/> that has a runway of at least
    /// <paramref name="minRunwayFt"/> feet on one of <paramref name="hardSurfaces"/>, or <c>null</c>.
    /// </summary>
    /// <remarks>
    /// A degrees-wide bounding box pre-filters in the query; the exact distance is checked after.
    /// The longitude range folds across ±180°, and covers everything once it is wider than the globe.
    /// </remarks>
    public async Task<string?> NearestAirportAsync(double lat, double lon, double maxNm, double minRunwayFt,
        IReadOnlyCollection<int> hardSurfaces, CancellationToken ct = default)
    {
        // One degree of latitude is about 60 nautical miles, so maxNm 120 gives dLat 2.
        var dLat = maxNm / 60;
        // Meridians converge toward the poles; the cosine is floored at 0.1, so near a pole dLon
        // is at most ten times dLat.
        var dLon = dLat / Math.Max(0.1, Math.Cos(lat * Math.PI / 180));
        var west = lon - dLon;
        var east = lon + dLon;
        // A half-width of 180° or more spans every longitude, so no longitude test is applied.
        var everywhere = dLon >= 180;
        // Example: lon 179 and dLon 2 give west 177 and east 181, which wraps; toEast becomes
        // −179, and the query takes lon ≥ 177 or lon ≤ −179.
        var wraps = !everywhere && (west < -180 || east > 180);
        var fromWest = west < -180 ? west + 360 : west;
        var toEast = east > 180 ? east - 360 : east;

        await using var db = await OpenAsync(ct);
        // The runway test needs one runway that meets both the length and the surface rule.
        var candidates = await db.Airports.AsNoTracking()
            .Where(a =>
                a.Latitude >= lat - dLat && a.Latitude <= lat + dLat
                && (everywhere || (wraps
                    ? a.Longitude >= fromWest || a.Longitude <= toEast
                    : a.Longitude >= west && a.Longitude <= east))
                && a.Runways.Any(r => r.LengthFt >= minRunwayFt && hardSurfaces.Contains(r.Surface)))
            .Select(a => new { a.Icao, a.Latitude, a.Longitude })
            .ToListAsync(ct);
        // Box corners lie beyond maxNm, so the exact distance is filtered here; the result is null
        // when nothing is close enough.
        return candidates
            .Select(a => (a.Icao, Nm: GeoMath.DistanceNm(lat, lon, a.Latitude, a.Longitude)))
            .Where(x => x.Nm <= maxNm)
            .OrderBy(x => x.Nm)
            .Select(x => x.Icao)
            .FirstOrDefault();
    }

    /// <summary>The persisted identity-list fetch for this source, if any.</summary>
    public async Task<MarketDataFetch?> GetFetchAsync(string source, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // Each source has at most one fetch record.
        return await db.MarketDataFetches.AsNoTracking().FirstOrDefaultAsync(f => f.Source == source, ct);
    }

    /// <summary>Upserts the identity-list fetch for its source.</summary>
    public async Task SaveFetchAsync(MarketDataFetch fetch, CancellationToken ct = default)
    {
        await using var db = await OpenAsync(ct);
        // This lookup is tracked, so SetValues below marks the changed columns for the save.
        var existing = await db.MarketDataFetches.FirstOrDefaultAsync(f => f.Source == fetch.Source, ct);
        // A source with no record gets the supplied object inserted; otherwise the existing row
        // takes on the supplied values.
        if (existing is null) db.MarketDataFetches.Add(fetch);
        else db.Entry(existing).CurrentValues.SetValues(fetch);
        await db.SaveChangesAsync(ct);
    }
}
