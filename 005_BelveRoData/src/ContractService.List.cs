/*
 * Assembles the contract board for the single company in the save: it reads contracts the company
 * owns, offers made to it, completed contracts and contracts it has bid on, then loads aircraft,
 * occurrences, bids and project titles in bulk and joins them in memory into one card per
 * contract. Clash checks run only on the company's active contracts before the cards are sorted
 * and returned with the board's terms.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>
    /// Uses one context and a single clock reading throughout, so every card and clash check sees
    /// the same data and the same instant.
    /// </summary>
    public async Task<ContractsView> ListAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Read once so that every clash check below compares against the same time.
        var now = Now;

        // SingleAsync throws if the save holds no company or more than one.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // Contracts the player has bid on, read straight off the bids table.
        var bidOn = await db.ContractBids
            .AsNoTracking()
            .Where(b => b.IsPlayer && b.CompanyId == company.Id)
            .Select(b => b.ContractId)
            .ToListAsync(ct);

        // The company query filter is bypassed, so contracts held by other companies are matched
        // here too.
        var rows = await db.Contracts
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .Where(c => c.CompanyId == company.Id
                || (c.Status == ContractStatus.Offered && c.OfferedToCompanyId == company.Id)
                || c.Status == ContractStatus.Tendered
                || c.Status == ContractStatus.Completed
                || bidOn.Contains(c.Id))
            .ToListAsync(ct);

        // The type is included because each card shows the flying aircraft's JetCardName.
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type).ToListAsync(ct);

        // Only the company's own contract ids go on, so occurrences are loaded for those
        // contracts alone.
        var ids = rows.Where(r => r.CompanyId == company.Id).Select(r => r.Id).ToList();
        var occurrences = await db.ContractOccurrences
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .Where(o => ids.Contains(o.ContractId) && (o.CompanyId == company.Id
                // Rows without a company id come through by way of the
                // contract.
                || o.CompanyId == null))
            .ToListAsync(ct);
        var byContract = occurrences.GroupBy(o => o.ContractId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // The bids are loaded for every card listed, a tender's included.
        var listed = rows.Select(r => r.Id).ToList();
        var bids = await db.ContractBids
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .Where(b => listed.Contains(b.ContractId))
            .ToListAsync(ct);
        var byContractBid = bids.GroupBy(b => b.ContractId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var aircraftById = aircraft.ToDictionary(a => a.Id);

        // Project titles come through the store in one query.
        var projectIds = rows
            .Where(r => r is { CompanyId: null, ProjectId: not null })
            .Select(r => r.ProjectId!.Value)
            .ToList();
        // An empty id list skips the query and gives an empty lookup.
        var projectTitles = projectIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await db.ClientProjects.AsNoTracking()
                .Where(p => projectIds.Contains(p.Id))
                .ToListAsync(ct))
              .ToDictionary(p => p.Id, p => p.Title);

        var cards = new List<ContractView>();
        foreach (var contract in rows)
        {
            var own = contract.CompanyId == company.Id;
            // A contract with no occurrences gets an empty list, so later code never sees null.
            var occ = byContract.GetValueOrDefault(contract.Id) ?? new List<ContractOccurrence>();
            var allBids = byContractBid.GetValueOrDefault(contract.Id) ?? new List<ContractBid>();
            var playerBid = allBids.FirstOrDefault(b => b.IsPlayer);
            // An owned contract shows its assigned aircraft, any other shows the aircraft on the
            // player's bid, and an id missing from the fleet gives null.
            var flying = own
                ? (contract.AircraftId is Guid assigned ? aircraftById.GetValueOrDefault(assigned) : null)
                : (playerBid?.AircraftId is Guid bidAircraft ? aircraftById.GetValueOrDefault(bidAircraft) : null);

            // Only an active contract of the player's own can clash.
            var clashReason = own && contract.Status == ContractStatus.Active
                ? await ClashAsync(db, contract, occ, flying, now, ct)
                : null;

            // A contract another company holds shows the operator that took it.
            if (!own
                && contract.CompanyId is not null
                && contract.TakenByOperatorName is null)
                contract.TakenByOperatorName = allBids
                    .FirstOrDefault(b => !b.IsPlayer)?.BidderName;

            // A resolved project title is used only when the contract's ProjectId is found in that
            // lookup.
            var label = contract.ProjectId is Guid project
                && projectTitles.TryGetValue(project, out var title)
                    ? new[] { title }
                    // Fall back to the contract's own pattern lines.
                    : ContractRules.PatternLines(contract);

            // A contract held by another company is sent without its occurrences.
            cards.Add(new ContractView(
                contract,
                !own && contract.CompanyId is not null ? new List<ContractOccurrence>() : occ,
                ContractRules.Tag(contract),
                label,
                allBids.Count,
                playerBid,
                allBids.FirstOrDefault(b => !b.IsPlayer),
                flying?.Registration,
                flying?.Type?.JetCardName,
                clashReason,
                own,
                contract.Status == ContractStatus.Offered && contract.OfferedToCompanyId == company.Id,
                ContractRules.ExpectedPerOccurrence(contract)));
        }

        // Cards are ordered by status, with ties broken by the earliest date.
        return new ContractsView(
            options.Enabled,
            [.. cards.OrderBy(c => c.Contract.Status).ThenBy(c => c.Contract.StartsUtc)],
            Terms());
    }
}
