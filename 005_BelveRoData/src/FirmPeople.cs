/*
 * Keeps each firm's stored People count in step with the number of its non-retired clients.
 * AddAsync and Add shift the stored count by a delta as clients are enrolled or retired, never
 * letting it drop below zero. CountAsync derives the true count from the client rows. RecountAsync
 * overwrites any stored count that differs from that. All writes go to entities the context
 * tracks, so they are persisted by the caller's own save.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>The firm's effective staff. Each firm row carries a <c>People</c> count
/// that headcount changes move and one client enrollment/retirement maintains.
/// Direct-hire headcount is derived FROM the clients (the status strip's "company
/// personnel" count), and where the two diverged an hourly were-paid charge kept a
/// firm occupied past its headcount — a retired freelancer still drawing a check.
/// This is the firm-level counterpart of <c>AircraftUseIndex</c>: one primitive
/// both the headcount and the hourly charge read, so "occupied" cannot mean two
/// things again (RELEASE-1-16.18.7).</summary>
internal static class FirmPeople
{
    /// <summary>Moves a firm's effective staff by <paramref name="delta"/> — the
    /// enroll/retire side, alongside the client rows whose <c>FirmId</c> carries
    /// the same reassignment. Clamped at zero: people only leave what was there.
    /// The firm is read from the context's tracked copy when present, so the row
    /// lands with the caller's save instead of a stale second instance.</summary>
    public static async Task AddAsync(SaveDbContext save, Guid firmId, int delta, CancellationToken ct)
    {
        // Local is searched first so a firm already loaded or modified in this context is reused;
        // the database is only queried when the firm is not tracked there.
        var firm = save.Firms.Local.FirstOrDefault(f => f.Id == firmId)
            ?? await save.Firms.FirstOrDefaultAsync(f => f.Id == firmId, ct);
        // An unknown firm id is ignored without error. Clamp example: People 2 with delta -3 gives
        // Math.Max(0, -1) = 0, not -1.
        if (firm is not null) Add(firm, delta);
    }

    /// <summary>The in-memory move, for a <see cref="Firm"/> the caller already
    /// holds (the create path tracks new firms before they hold an id to look up).</summary>
    public static void Add(Firm firm, int delta)
        => firm.People = Math.Max(0, firm.People + delta);

    /// <summary>Each firm's actual headcount — the count of its non-retired
    /// clients — for the firms given. Every firm asked for is in the result; one
    /// with no roster people in the share counts zero.</summary>
    public static async Task<Dictionary<Guid, int>> CountAsync(
        SaveDbContext save, IReadOnlyCollection<Guid> firmIds, CancellationToken ct)
    {
        // An empty request returns an empty dictionary without touching the database.
        if (firmIds.Count == 0) return new Dictionary<Guid, int>();

        // Copied into a concrete list for the Contains test inside the query.
        var ids = firmIds.ToList();

        // Clients without a firm or with RetiredUtc set are excluded, so firms with no active
        // clients produce no row here.
        var counts = await save.Clients.AsNoTracking()
            .Where(c => c.FirmId != null && ids.Contains(c.FirmId!.Value) && c.RetiredUtc == null)
            .GroupBy(c => c.FirmId!.Value)
            .Select(g => new { Id = g.Key, N = g.Count() })
            .ToListAsync(ct);

        // Every requested id is seeded with zero; Distinct stops ToDictionary from throwing when
        // the same id is passed twice.
        var result = firmIds.Distinct().ToDictionary(id => id, _ => 0);
        // Firms that had active clients replace their zero with the grouped count.
        foreach (var row in counts) result[row.Id] = row.N;
        return result;
    }

    /// <summary>Reasserts each firm's <see cref="Firm.People"/> against the roster
    /// truth — the patch-time counterpart of <see cref="AddAsync"/> for headcount
    /// changed by a routine that bypassed the maintained set (a bulk client
    /// rewrite, a Bee retirement). Firms already right are left untouched.</summary>
    public static async Task RecountAsync(SaveDbContext save, IReadOnlyCollection<Firm> firms, CancellationToken ct)
    {
        // The ids come from the firms themselves, so every firm has an entry in counts.
        var counts = await CountAsync(save, firms.Select(f => f.Id).ToList(), ct);
        foreach (var firm in firms)
        {
            // Only firms whose stored count differs are assigned; the rest keep their value.
            if (counts.TryGetValue(firm.Id, out var n) && firm.People != n)
                firm.People = n;
        }
    }
}
