/*
 * Gathers, in at most two read-only queries, the names of every parent or buyer firm the batch
 * refers to and the unfolded firms that name a batch firm as their deal buyer, then passes both to
 * LifeBitsFor to build one entry per firm, keyed by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    private async Task<Dictionary<Guid, FirmLifeBits>> LoadLifeBitsAsync(
        IReadOnlyList<Firm> firms, SaveDbContext db, CancellationToken ct)
    {
        // When LifeOn is false or the batch is empty, no query runs.
        if (!LifeOn || firms.Count == 0)
            return new Dictionary<Guid, FirmLifeBits>();

        var ids = firms.Select(f => f.Id).ToList();
        // OfType<Guid> drops null ids and Distinct merges repeats, so two firms sharing parent A
        // yield A once.
        var others = firms.Select(f => f.ParentFirmId)
            .Concat(firms.Select(f => f.DealBuyerFirmId))
            .OfType<Guid>()
            .Distinct()
            .ToList();

        // Skips the query when no firm has a parent or a buyer.
        var names = others.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Firms.AsNoTracking()
                .Where(f => others.Contains(f.Id))
                .ToDictionaryAsync(f => f.Id, f => f.Name, ct);

        // Only rows whose FoldedUtc is null are kept.
        var buying = await db.Firms.AsNoTracking()
            .Where(f => f.DealBuyerFirmId != null && ids.Contains(f.DealBuyerFirmId.Value) && f.FoldedUtc == null)
            .Select(f => new { Buyer = f.DealBuyerFirmId.Value, f.Name })
            .ToListAsync(ct);

        // ToDictionary throws if two firms in the batch share an Id.
        return firms.ToDictionary(f => f.Id, f => LifeBitsOf(f, names, buying.Select(b => (b.Buyer, b.Name))));
    }
}
