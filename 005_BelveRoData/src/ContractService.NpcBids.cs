/*
 * Adds competing operator bids for a newly tendered contract. It picks one aircraft type per
 * operator in the contract's region, shuffles those operators, and draws how many of them bid.
 * Each bid is priced from the contract's per-occurrence expected value.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    private async Task SeedNpcBidsAsync(SaveDbContext db, Contract c, IReadOnlyList<ContractOccurrence> legs, DrawWorld world, DateTime now, CancellationToken ct)
    {
        var operators = await db.Operators
            .AsNoTracking()
            .Include(o => o.Fleet)
            .Where(o => o.RegionId == c.RegionId)
            .ToListAsync(ct);

        // DefaultIfEmpty keeps Max from throwing when there are no legs; a zero distance lets
        // every type pass the range test.
        double longest = legs.Select(l => l.DistanceNm).DefaultIfEmpty(0).Max();
        // Draws come in a fixed order: shuffle, then bidder count, then one price per bid.
        // Reordering them changes every result for the same seed.
        var random = new Random(StableSeed(c.ContractKey + ":npc"));
        IReadOnlyList<(Operator Op, AircraftType Type)> candidates = operators
            .Select(o =>
            {
                // Types that reach the longest leg sort first, then the cheapest typical jet
                // hourly rate. If none has the range, the cheapest type is still taken.
                var bestClass = o.Fleet
                    .Select(a => world.Types.GetValueOrDefault(a.TypeName))
                    .Where(t => t is not null)
                    .OrderByDescending(t => t!.RangeNm >= longest)
                    .ThenBy(t => t!.JetCardRatePerHour ?? decimal.MaxValue)
                    .FirstOrDefault();
                return (Op: o, Type: bestClass);
            })
            .Where(x => x.Type is not null)
            .OrderBy(_ => random.Next())
            .ToList()!;

        // The upper bound is inclusive: [2,4] with 3 candidates draws 2–4, capped at 3. Any other
        // shape lets all candidates bid.
        int count = Tenders.NpcBidders is [var lo, var hi]
            ? Math.Min(candidates.Count, random.Next(lo, hi + 1))
            : candidates.Count;

        decimal basePrice = ContractRules.ExpectedPerOccurrence(c);

        foreach (var (op, type) in candidates.Take(count))
        {
            // Bids are only added to the context, so the caller must save them.
            db.ContractBids.Add(new ContractBid
            {
                ContractId = c.Id,
                BidderName = op.Name,
                OperatorId = op.Id,
                AircraftType = type.JetCardName,
                AircraftClass = type.Class,
                Price = BelveRo.Core.Charters.Tenders.NpcBidPrice(basePrice, Tenders, random),
                Reputation = BelveRo.Core.Charters.Tenders.NpcReputation(op.Id, Tenders),
                PlacedUtc = now
            });
        }
    }
}
