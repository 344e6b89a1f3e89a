/*
 * Offers each company at most one fuel-chain contract per call. A company is skipped if it has an
 * open offer, an active contract or any offer in the last 90 days. Otherwise its fuel purchases
 * from each chain over the last 90 days are totalled, and chains are tried from largest total
 * down. The first chain that clears the gallon threshold, is in the curated chain list, is not
 * blocked and maps to a level gets an Offered contract, a news item and a log line. New rows are
 * only added to db; nothing is saved here.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    /// <inheritdoc />
    public async Task OfferFboContractsAsync(DateTime now, SaveDbContext db, CancellationToken ct)
    {
        var companyIds = await db.Companies.Select(c => c.Id).ToListAsync(ct);
        foreach (var company in companyIds)
        {
            var existing = await db.FboContracts.Where(c => c.CompanyId == company).ToListAsync(ct);

            if (existing.Any(c => c.Status is FboContractStatus.Offered or FboContractStatus.Active))
            {
                continue;
            }

            // Any earlier contract offered within 90 days delays a new offer, whatever its status
            // now.
            if (existing.Any(c => c.OfferedUtc >= now.AddDays(-90)))
            {
                continue;
            }

            var since = now.AddDays(-90);
            var uses = await db.FboUses
                .Where(u => u.CompanyId == company && u.Kind == FboUseKind.Fuel
                    && u.ChainKey != null && u.AtUtc >= since)
                .Select(u => new { u.ChainKey, u.Gallons })
                .ToListAsync(ct);
            // Example: buys of 300 and 500 gallons at chain A and 700 at chain B total A 800 and B
            // 700, so A is tried first.
            var byChain = uses.GroupBy(u => u.ChainKey!)
                .Select(g => (Key: g.Key, Gallons: g.Sum(u => u.Gallons)))
                .OrderByDescending(g => g.Gallons)
                .ToList();

            var chains = FboContracts.Chains(_fuel.CuratedFbos, true, Contracts).ToDictionary(c => c.Key);
            foreach (var (key, gallons) in byChain)
            {
                if (gallons < Contracts.OfferFromGallons90d || !chains.TryGetValue(key, out var chain))
                {
                    continue;
                }

                if (Blocked(existing, key, now) is not null)
                {
                    continue;
                }

                var level = FboContracts.Level(gallons, Contracts);
                if (level is null)
                {
                    // Break ends this company's search once a qualifying chain maps to no level,
                    // so chains with smaller totals are not tried.
                    break;
                }

                db.FboContracts.Add(new FboContract
                {
                    CompanyId = company,
                    ChainKey = key,
                    ChainName = chain.Name,
                    Level = level.Name,
                    Status = FboContractStatus.Offered,
                    OfferedUtc = now,
                    OfferExpiresUtc = now.AddDays(Contracts.OfferHoldDays),
                });
                // When _companyNews is null no news is posted, but the contract is still added.
                _companyNews?.Add(
                    company,
                    FormattableString.Invariant($"{chain.Name} offers you a {level.Name} contract: {level.FuelMarginOffPercent:0}% off its fuel margin, fees waived, services {level.ServicesOffPercent:0}% less, for parking and fuelling with it wherever it's on the field. It holds for {Contracts.OfferHoldDays} days (Facilities, Contracts)."),
                    now);
                _logger.LogInformation(
                    "{Chain} offers company {Company} a {Level} contract on {Gallons:N0} gal in 90 days",
                    chain.Name, company, level.Name, gallons);
                // Break keeps each company to one new offer per call.
                break;
            }
        }
    }
}
