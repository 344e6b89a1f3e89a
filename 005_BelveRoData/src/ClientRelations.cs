/*
 * Extension methods on SaveDbContext that find, create and query client-company relation rows. The
 * two relation lookups check entities the context already tracks before going to the database, so
 * a row added earlier in the same unit of work is found before it is saved. The other queries use
 * AsNoTracking and return detached snapshots, so editing them changes nothing on save. No method
 * here calls SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public static class ClientRelations
{
    /// Get-or-create the row for an existing client+company pair. The caller
    /// owns saving the context.
    public static async Task<ClientRelation> RelationAsync(this SaveDbContext db, Guid clientId, Guid companyId, CancellationToken ct = default)
    {
        // Local is searched first because the database query does not see added, unsaved rows;
        // without it, two calls for one pair before saving would add two rows.
        return db.ClientRelations.Local.FirstOrDefault(r => r.ClientId == clientId && r.CompanyId == companyId)
            ?? await db.ClientRelations.FirstOrDefaultAsync(r => r.ClientId == clientId && r.CompanyId == companyId, ct)
            ?? db.ClientRelations.Add(new ClientRelation { ClientId = clientId, CompanyId = companyId }).Entity;
    }

    /// Read-only lookup. Null when the client has never flown.
    public static async Task<ClientRelation?> RelationOrNullAsync(this SaveDbContext db, Guid clientId, Guid companyId, CancellationToken ct = default)
    {
        return db.ClientRelations.Local.FirstOrDefault(r => r.ClientId == clientId && r.CompanyId == companyId)
            ?? await db.ClientRelations.FirstOrDefaultAsync(r => r.ClientId == clientId && r.CompanyId == companyId, ct);
    }

    /// Loyalty for one client; 0 when the client has never flown.
    public static async Task<double> LoyaltyAsync(this SaveDbContext db, Guid clientId, Guid companyId, CancellationToken ct = default)
    {
        // Casting to double? makes a missing row yield null, which ?? turns into 0.
        return await db.ClientRelations.AsNoTracking()
            .Where(r => r.ClientId == clientId && r.CompanyId == companyId)
            .Select(r => (double?)r.Loyalty).FirstOrDefaultAsync(ct) ?? 0d;
    }

    /// Relations keyed by client, for the given clients; missing = never flown.
    public static async Task<Dictionary<Guid, ClientRelation>> RelationsAsync(this SaveDbContext db, Guid companyId,
        IEnumerable<Guid> clientIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed, and an empty list returns early with no database round trip.
        var ids = clientIds.Distinct().ToList();
        if (ids.Count == 0) { return new Dictionary<Guid, ClientRelation>(); }
        // ToDictionaryAsync throws if two rows for this company share a ClientId.
        return await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == companyId && ids.Contains(r.ClientId))
            .ToDictionaryAsync(r => r.ClientId, ct);
    }

    /// Clients flagged dormant.
    public static async Task<HashSet<Guid>> DormantClientsAsync(this SaveDbContext db, Guid companyId, CancellationToken ct = default) =>
        (await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == companyId && r.IsDormant)
            .Select(r => r.ClientId).ToListAsync(ct)).ToHashSet();

    /// Clients with at least one trip flown on the books; `among` optionally
    /// restricts the answer to a candidate set.
    public static async Task<HashSet<Guid>> RegularClientsAsync(this SaveDbContext db, IEnumerable<Guid>? among = null,
        CancellationToken ct = default)
    {
        // No company filter applies here, so a trip flown under any company counts.
        var q = db.ClientRelations.AsNoTracking().Where(r => r.TripsFlown > 0);
        if (among is not null)
        {
            // A null among means no restriction, while an empty list yields an empty set.
            var ids = among.ToList();
            q = q.Where(r => ids.Contains(r.ClientId));
        }
        return (await q.Select(r => r.ClientId).ToListAsync(ct)).ToHashSet();
    }
}
