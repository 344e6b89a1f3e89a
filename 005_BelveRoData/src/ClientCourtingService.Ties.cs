/*
 * Reads the company's standings toward rival operators and splits them into allied and strained
 * sets. It also collects the courtable firms from at-risk accounts and from firm preferences. Each
 * method returns empty results when _standings or _accounts is null or not enabled.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class ClientCourtingService : IRivalOfferService
{
    // The rival operators this company is allied with, and those it is strained with.
    private async System.Threading.Tasks.Task<(System.Collections.Generic.HashSet<System.Guid> Allies,
        System.Collections.Generic.HashSet<System.Guid> Avoids)> TiesAsync(SaveDbContext db,
        System.Guid companyId, System.DateTime now, System.Threading.CancellationToken ct)
    {
        // A null _standings also fails this pattern, so it gives two empty sets.
        if (_standings is not { Enabled: true })
            return (new(), new());

        var tonnes = await _standings.ForCompanyAsync(db, companyId, now, ct);
        // Standings other than Allied or Strained fall into neither set.
        var allies = tonnes.Where(x => x.Value.Standing == RelationStanding.Partner).Select(x => x.Key).ToHashSet();
        var trouble = new System.Collections.Generic.HashSet<System.Guid>();
        foreach (var id in tonnes.Where(x => x.Value.Standing == RelationStanding.Rival).Select(x => x.Key))
            trouble.Add(id);
        return (allies, trouble);
    }

    // The firms this company may court: accounts at risk right now and firms that prefer this
    // company, in id order. The flag tells whether any account is at risk.
    private async System.Threading.Tasks.Task<(System.Collections.Generic.List<System.Guid> FirmIds,
        bool AnyAtRisk)> CourtableAccountsAsync(SaveDbContext db, System.Guid companyId, System.DateTime now,
        System.Threading.CancellationToken ct)
    {
        if (_accounts is not { Enabled: true, CourtAccounts: true })
            return (new(), false);

        // Only the query filter named Company is switched off. The window check is inclusive at
        // both ends, so an account whose range starts or ends exactly at now counts.
        var risked = await db.FirmAccounts
            .IgnoreQueryFilters(["Company"])
            .AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.Risk == AccountRisk.AtRisk
                && a.AtRiskFromUtc <= now && a.AtRiskUntilUtc >= now)
            .Select(a => a.FirmId)
            .ToListAsync(ct);
        var preferring = await db.Firms
            .AsNoTracking()
            .Where(f => f.PreferredCompanyId == companyId)
            .Select(f => f.Id)
            .ToListAsync(ct);
        // Union keeps a firm that is both at risk and preferring only once. The flag looks only at
        // at-risk accounts, so a list of preferring firms alone gives false.
        return (risked.Union(preferring).OrderBy(id => id).ToList(), risked.Count > 0);
    }

    private sealed record Rival(System.Guid Id, string Name, string RegionId);
}
