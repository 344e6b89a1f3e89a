/*
 * Closes every contract that is still open for bids and whose bidding time has passed. For each
 * one it loads the bids and the ordered flights, keeps only bids whose aircraft can be found, and
 * looks up client loyalty for player bids. It then lets ContractRules.Award pick a winner. With no
 * winner the contract lapses; a player winner receives the contract and an aircraft; otherwise the
 * contract goes to a rival and its flights are removed. Changes are only tracked on db, and
 * nothing here saves them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    public async Task CloseDueAsync(
        SaveDbContext db,
        DateTime now,
        List<string> news,
        CancellationToken ct)
    {
        // The comparison is <=, so a contract whose bidding closes exactly at now is closed in
        // this pass.
        var due = (await db.Contracts.Where(
                c => c.Status == ContractStatus.Tendered && c.BidClosesUtc <= now)
            .ToListAsync(ct));
        foreach (var contract in due)
        {
            var bids = await db.ContractBids.Where(b => b.ContractId == contract.Id).ToListAsync(ct);
            // The flights are sorted by Sequence before they go to Award when a player wins, or to
            // RemoveRange when a rival wins.
            var others = (await db.ContractOccurrences.Where(o => o.ContractId == contract.Id)
                .OrderBy(o => o.Sequence).ToListAsync(ct));
            // Player bids are the ones with a CompanyId; the other bids come from rival airlines.
            var mine = bids.Where(b => b.CompanyId != null).ToList();
            var craftIds = mine.Where(b => b.AircraftId != null).Select(b => b.AircraftId!.Value).ToList();
            // Lifting the "Company" query filter lets aircraft of any company match, and the Type
            // is loaded with each one.
            var craft = await db.Aircraft.IgnoreQueryFilters(["Company"])
                .Include(a => a.Type)
                .Where(a => craftIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, ct);
            // A bid that names an aircraft not found in craft is dropped, while a bid with no
            // aircraft is kept.
            var bidders = bids.Where(b => b.AircraftId is null || craft.ContainsKey(b.AircraftId.Value)).ToList();
            var loyalty = new Dictionary<Guid, double>();
            if (contract.ClientId is { } clientId)
            {
                foreach (var bid in bidders.Where(b => b.CompanyId != null))
                    loyalty[bid.Id] = await ClientRelations.LoyaltyAsync(db, clientId, bid.CompanyId!.Value, ct);
            }
            var winner = ContractRules.Award(contract, bidders, b => loyalty[b.Id], Tenders);
            if (winner is null)
            {
                await LapseAsync(db, contract, now, ct);
                log.LogInformation("Contract {Key}: no bids; lapsed", contract.ContractKey);
                continue;
            }

            if (winner.IsPlayer)
            {
                var award = craft[winner.AircraftId!.Value];
                Award(contract, others, winner.CompanyId!.Value, award,
                    ContractRules.Money(winner.Price * Math.Max(1, contract.Occurrences)), now);
                await PostTakenAsync(db, contract, winner.BidderName, contract.Price, tendered: true, ct);
                Tell(news, winner.CompanyId, $"Won: {Owner(contract)} {Kind(contract)} {Route(contract)}, " +
                    $"{ContractRules.Tag(contract)}, at {Usd.Text(winner.Price)} a flight with {award.Registration}. " +
                    $"Each flight is booked {options.BookDaysAhead:0} days ahead (Charter board, Contracts).", now);
            }
            else
            {
                contract.Status = ContractStatus.Taken;
                contract.TakenByOperatorName = winner.BidderName;
                contract.OperatorId = winner.OperatorId;
                contract.EndedUtc = now;
                await PostTakenAsync(db, contract, winner.BidderName,
                    ContractRules.Money(winner.Price * Math.Max(1, contract.Occurrences)), tendered: true, ct);
                db.ContractOccurrences.RemoveRange(others);
            }
            // This loop runs over every player bid, including those dropped at the aircraft check.
            // When the winner's CompanyId is null, every player bid counts as lost.
            foreach (var lost in mine.Where(b => b.CompanyId is { } c && c != winner.CompanyId))
                Tell(news, lost.CompanyId, $"Lost: {Who(contract)} chose {winner.BidderName} at {Usd.Text(winner.Price)} " +
                    $"a flight for its {Kind(contract)} {Route(contract)} (your bid {Usd.Text(lost.Price)}).", now);
            log.LogInformation(
                "Contract {Key} closed: {Winner} at {Price:N0} USD a flight of {Count} bids (the client's {Expected:N0})",
                contract.ContractKey, winner.BidderName, winner.Price, bids.Count, ContractRules.ExpectedPerOccurrence(contract));
        }
    }
}
