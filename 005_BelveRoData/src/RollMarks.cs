/*
 * Claims, for one roll kind, the span of whole game-world hours since its stored high-water mark,
 * and moves that mark forward. The new or changed mark is only staged on the context; it is
 * persisted when the caller saves.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Bookkeeping for the hourly rolls: which whole hours of game-world time a given roll has
/// already been applied through, persisted as a per-kind high-water mark. <see cref="TakeAsync"/>
/// claims the elapsed span since the mark, so a roll that was late or skipped runs once when the
/// world catches up rather than being lost or applied twice.
/// </summary>
internal static class RollMarks
{
    /// <summary>
    /// Get-or-create the mark for <paramref name="kind"/>, and claim the span of game-world hours from
    /// the previous high-water mark up to <c>floor(now)</c>: the mark advances to that end but never
    /// moves backwards (a repeated call in the same hour yields an empty span). Returns the span
    /// (start inclusive, end exclusive) for the caller to apply. The caller saves the enclosing
    /// transaction.
    /// </summary>
    public static async Task<(DateTime FromUtc, DateTime ThroughUtc)> TakeAsync(
        SaveDbContext db, string kind, DateTime now, CancellationToken ct)
    {
        // Truncates to the whole hour and forces Utc kind, so 14:37:12 gives 14:00, and later
        // calls within that hour share the same end.
        var throughUtc = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        var mark = await db.WorldRollMarks.FirstOrDefaultAsync(m => m.Kind == kind, ct);
        // The start comes from the mark as read, before it is changed below; a first-ever call
        // passes null.
        var fromUtc = Agreements.RollFrom(mark?.RolledThroughUtc, throughUtc);
        if (mark is null)
            db.WorldRollMarks.Add(new WorldRollMark { Kind = kind, RolledThroughUtc = throughUtc, CreatedUtc = now, UpdatedUtc = now });
        else if (throughUtc > mark.RolledThroughUtc)
        {
            // Only a strictly later hour moves the mark, so an earlier clock never rewinds it.
            mark.RolledThroughUtc = throughUtc;
            mark.UpdatedUtc = now;
        }
        // The end is returned even when the mark did not move.
        return (fromUtc, throughUtc);
    }
}
