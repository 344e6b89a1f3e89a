/*
 * Builds the network section of one company's account view and names a firm's preferred-operator
 * holder. ReadSurfacesAsync loads a firm's unfolded sister offices and counts only clients in the
 * known set for each office. It also tells whether the company is the network's global account.
 * HolderLabelAsync returns "You" for the asking company. For another holder it returns a public
 * operator name only when the view is public, a matching news item exists and the holder's company
 * is not deleted.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    private async Task<(IReadOnlyList<FirmNetworkOffice> Offices, bool IsGlobal)> ReadSurfacesAsync(
        IReadOnlySet<Guid> known, Guid companyId, AccountsOptions a, Firm firm, SaveDbContext db,
        CancellationToken ct)
    {
        // With no network id, or with networks turned off in the options, no offices are returned
        // and the view is never global.
        if (firm.NetworkId is not { } network || !a.Networks.Enabled)
            return (Array.Empty<FirmNetworkOffice>(), false);

        var sisters = await db.Firms.AsNoTracking()
            .Where(f => f.NetworkId == network && f.FoldedUtc == null)
            .ToListAsync(ct);
        var officeIds = sisters.Select(f => f.Id).ToList();

        // Client rows for every office are fetched first and then filtered in memory to the known
        // set, so a client outside that set never adds to an office's count.
        var holds = (await db.Clients.AsNoTracking()
                .Where(c => c.FirmId != null && officeIds.Contains(c.FirmId.Value))
                .Select(c => new { c.Id, FirmId = c.FirmId.Value })
                .ToListAsync(ct))
            .Where(x => known.Contains(x.Id))
            .ToList();
        var knownIds = holds.Select(x => x.Id).ToList();

        var relations = await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == companyId && knownIds.Contains(r.ClientId))
            .ToDictionaryAsync(r => r.ClientId, ct);

        // An office's alias is the first comma-separated entry that is an ICAO code after trimming
        // and uppercasing; for example " egll" gives "EGLL". An office gets an alias only if it
        // holds at least one known client.
        var offices = sisters
            .OrderByDescending(f => f.IsHeadOffice)
            .ThenBy(f => f.HqIcao, StringComparer.Ordinal)
            .Select(f => new FirmNetworkOffice(
                f.Id,
                f.HqIcao,
                f.RegionId,
                f.IsHeadOffice,
                f.Health,
                holds.Count(h => h.FirmId == f.Id),
                Math.Round(Firms.Standing(holds.Where(h => h.FirmId == f.Id && relations.ContainsKey(h.Id))
                    .Select(h => relations[h.Id].Loyalty).ToList(), a), 1),
                f.PreferredCompanyId == companyId))
            .ToList();

        return (offices, FirmNetworks.GlobalAccount(sisters, a.Networks) == companyId);
    }

    private async Task<string?> HolderLabelAsync(Firm firm, Guid companyId, bool isPublic,
        SaveDbContext db, CancellationToken ct)
    {
        if (firm.PreferredCompanyId == companyId) return "You";
        if (!isPublic || firm.PreferredCompanyId is not { } holderId) return null;

        // Matching news keys start with the kind, the firm id and the holder id, each in 32-digit
        // N form and each followed by a colon.
        var named = $"{"account.preferred"}:{firm.Id:N}:{holderId:N}:";
        if (!await db.NewsItems.AsNoTracking().AnyAsync(n =>
                n.Kind == "account.preferred" && n.CompanyId == null && n.Key.StartsWith(named), ct))
            return null;

        var c = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => c.Id == holderId)
            .Select(c => new { c.Name, c.RankingsHidden, c.DeletedUtc }).FirstOrDefaultAsync(ct);
        // A missing or deleted holder company gives no label.
        return c is { DeletedUtc: null }
            ? Firms.PublicOperator(c.Name, c.RankingsHidden) : null;
    }
}
