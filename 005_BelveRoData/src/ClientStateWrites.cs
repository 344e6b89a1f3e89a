/*
 * Starts or ends a named state on each listed client through ClientStates.Begin or End.
 * TrackedAsync gathers clients the context already tracks, then loads the rest, so every change
 * lands on an instance the context will save. Nothing is saved here; the caller's save persists
 * the changes.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>State appliers that resolve their clients from the context's tracked instances, so each
/// writes the tracked instance (reads hand back untracked copies); both are no-ops when the options disable them.</summary>
internal static class ClientStateWrites
{
    public static async Task BeginAsync(SaveDbContext db, IEnumerable<Guid> ids, string key, string words,
        DateTime now, BelveRo.Core.Clients.ClientStatesOptions o, CancellationToken ct,
        DateTime? from = null, DateTime? until = null, string? place = null, string? source = null)
    {
        // Returning here first means no client lookup or query happens when states are disabled.
        if (o is null || !o.Enabled) return;
        foreach (var c in await TrackedAsync(db, ids, ct))
            BelveRo.Core.Clients.ClientStates.Begin(c, key, now, o, words, place, from: from, until: until, source: source);
    }

    public static async Task EndAsync(SaveDbContext db, IEnumerable<Guid> ids, string key, string source,
        DateTime now, BelveRo.Core.Clients.ClientStatesOptions o, CancellationToken ct)
    {
        if (o is null || !o.Enabled) return;
        foreach (var c in await TrackedAsync(db, ids, ct))
            BelveRo.Core.Clients.ClientStates.End(c, key, source, now, o);
    }

    static async Task<IReadOnlyCollection<Client>> TrackedAsync(SaveDbContext db, IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Local.FindEntry checks only the change tracker and never queries. Untracked ids give
        // null, which OfType drops.
        var tracked = ids.Distinct().Select(id => db.Clients.Local.FindEntry(id)?.Entity).OfType<Client>().ToDictionary(c => c.Id);
        // Missing ids are queried in chunks to bound each query's id list; with a chunk size of
        // 100, 250 missing ids take three queries. Ids that have no row are simply absent from the
        // result.
        foreach (var chunk in ids.Where(id => !tracked.ContainsKey(id)).Chunk(500))
            foreach (var c in await db.Clients.Where(c => chunk.Contains(c.Id)).ToListAsync(ct))
                tracked[c.Id] = c;
        return tracked.Values;
    }
}
