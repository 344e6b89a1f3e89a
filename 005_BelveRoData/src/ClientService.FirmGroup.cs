/*
 * Finds the group a firm belongs to, using its parent or the firm itself when it has none, and
 * loads that group's members whose FoldedUtc is null. It keeps only members owning a client whose
 * id is in the known set. It returns the head first, then the rest sorted by current-culture name,
 * plus how many members were dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    public async Task<(IReadOnlyList<FirmGroupRow> Firms, int FoldedCount)> ComputeFirmGroupingAsync(
        IReadOnlySet<Guid> known,
        Firm firm,
        SaveDbContext db,
        CancellationToken ct)
    {
        // Siblings are matched on ParentFirmId equal to headId, so only one level of parentage is
        // followed.
        var headId = firm.ParentFirmId ?? firm.Id;
        var subsidiaries = await db.Firms.AsNoTracking()
            .Where(f => (f.Id == headId || f.ParentFirmId == headId) && f.FoldedUtc == null)
            .Select(f => new { f.Id, f.Name })
            .ToListAsync(ct);

        // A group with fewer than two such members, such as a lone firm, counts as no group.
        if (subsidiaries.Count < 2)
            return (Array.Empty<FirmGroupRow>(), 0);

        // Set-based membership test: one query, not N.
        var memberIds = subsidiaries.Select(m => m.Id).ToList();
        var folded = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId != null && memberIds.Contains(c.FirmId.Value))
            .Select(c => new { c.Id, FirmId = c.FirmId!.Value })
            .ToListAsync(ct);
        // Firms owning only unknown clients are excluded here.
        var knownFirms = folded.Where(p => known.Contains(p.Id)).Select(p => p.FirmId).ToHashSet();

        var ordered = subsidiaries
            .Where(m => knownFirms.Contains(m.Id))
            .Select(m => new FirmGroupRow(m.Id, m.Name, true, m.Id == headId))
            .OrderByDescending(r => r.Head)
            .ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .ToList();

        // For example, four members with one kept gives a count of three.
        return (ordered, subsidiaries.Count - ordered.Count);
    }
}
