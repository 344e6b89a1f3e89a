/*
 * Loads client relations whose referral date has passed, looks up their clients in one query,
 * clears the referral on relations that fail any check, and returns the rest grouped by the
 * client's region id.
 */
using Microsoft.EntityFrameworkCore;                                 
using System.Collections.Concurrent;
using BelveRo.Core.Clients;                                  
using BelveRo.Core.Domain;

namespace BelveRo.Data;


public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task<Dictionary<string, List<ReferralDue>>> ReferralsDueAsync(DateTime now,
        SaveDbContext save, IReadOnlySet<Guid> open, CancellationToken ct)
    {
        // This query tracks its results, so the fields cleared below change these entities in the
        // context.
        List<ClientRelation> rel = await save.ClientRelations
            .Where(r => r.ReferralDueUtc != null && r.ReferralDueUtc <= now).ToListAsync(ct);
        if (rel.Count == 0) return [];
        // With no options set, a referral may wait up to 7 days past its due time.
        double wait = _clientLife?.Referrals.WaitDays ?? 7;
        List<Guid> ids = [.. rel.Select(r => r.ClientId)];
        var byId = await save.Clients.AsNoTracking()
            .Where(c => ids.Contains(c.Id)).Select(c => new { c.Id, c.RegionId, c.Name, c.ArchetypeId, c.BandShift })
            .ToDictionaryAsync(c => c.Id, ct);
        Dictionary<string, List<ReferralDue>> by = [];
        foreach (ClientRelation r in rel)
        {
            // Example: with wait 7, a referral due 10 days before now gives 10 > 7 and is dropped.
            // The checks stop at the first match, so c2 is always set when the region check runs.
            if ((now - r.ReferralDueUtc!.Value).TotalDays > wait         // waited too long: dropped
                || !open.Contains(r.CompanyId) || !byId.TryGetValue(r.ClientId, out var c2) || c2.RegionId.Length == 0 || r.IsDormant
                || (_clientLife is { } rj && r.Loyalty < rj.Referrals.MinLoyalty)   // barely know us: no lead, let it go
                || BelveRo.Core.Clients.WordOfMouth.HeardBad(r, now)) // they heard bad word of us: they won't send again
            { r.ReferralDueUtc = null; r.SecondReferralOwed = false; continue; }
            if (!by.TryGetValue(c2.RegionId, out List<ReferralDue>? g)) g = by[c2.RegionId] = [];
            g.Add(new ReferralDue(r, c2.Name, c2.ArchetypeId, c2.BandShift));
        }
        return by;
    }
}
