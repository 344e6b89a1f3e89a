/*
 * Reads the company's fuel-stop contracts and its last 90 days of chain stops, and turns them into
 * one view. The view has an optional card for the active contract and an offer row for each chain
 * whose summed stop length reaches a tier. Card figures come from the active contract's own month
 * window. Offer tiers come only from the 90-day stops.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    public async Task<FboContractsView> ContractsAsync(CancellationToken ct = default)
    {
        // The book is off until the world opens it.
        if (!Contracts.Enabled) return new FboContractsView(false, null, []);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Takes the first company id found. Every later query filters on it.
        var company = await db.Companies.AsNoTracking().Select(c => c.Id).FirstOrDefaultAsync(ct);
        var now = Now;
        var contracts = await db.FboContracts.AsNoTracking().Where(c => c.CompanyId == company).ToListAsync(ct);
        // The active contract is the first one in force. Contracts that ended still count for the
        // offer rows below.
        var active = contracts.FirstOrDefault(c => c.Status == FboContractStatus.Active);
        var since = now.AddDays(-90);
        // Every stop inside the book's own time — the active card's bonus
        // counts and the offer level read them alike.
        var uses = await db.FboUses.AsNoTracking().Where(u => u.CompanyId == company && u.AtUtc >= since && u.ChainKey != null).ToListAsync(ct);
        FboContractCard? card = null;
        // The card is built only when the active contract's stored level maps to a tier.
        if (active is not null && FboContracts.Level(active.Level, Contracts) is { } held)
        {
            // The month window starts at MonthFromUtc, else StartedUtc, else now. It is queried by
            // contract id, so it does not depend on the 90-day list.
            var monthUses = await db.FboUses.AsNoTracking()
                .Where(u => u.ContractId == active.Id && u.AtUtc >= (active.MonthFromUtc ?? active.StartedUtc ?? now))
                .ToListAsync(ct);
            // Only judged stops count. For example, 8 judged stops with 6 kept give
            // Compliance(6, 8).
            var counted = monthUses.Count(u => u.Kept != null);
            var kept = monthUses.Count(u => u.Kept == true);
            // Keeps the 20 newest broken stops, newest first.
            var stops = monthUses.Where(u => u.Kept == false)
                .OrderByDescending(u => u.AtUtc).Take(20)
                .Select(u => new FboContractStop(u.AtUtc, u.AirportIcao, u.FboId, u.Kind.ToString(), u.LegId))
                .ToList();
            // The last-month text is null when nothing was counted. A breach switches "saved" to
            // "charged back".
            card = new FboContractCard(
                active.Id, active.ChainKey!, active.ChainName!,
                FboContractTerms.Of(held, Contracts), active.StartedUtc ?? now,
                active.RenewsUtc ?? now,
                kept, counted, FboContracts.Compliance(kept, counted),
                monthUses.Sum(u => u.Saved), stops,
                active.BreachMonths,
                active.LastMonthCounted <= 0 ? null
                    : string.Create(CultureInfo.InvariantCulture, $"{active.LastMonthKept} of {active.LastMonthCounted} stops kept")
                      + (active.LastMonthBreached
                          ? $", charged back {Usd.Text(active.LastMonthSaved)}"
                          : $", saved {Usd.Text(active.LastMonthSaved)}"),
                Contracts.MinCompliancePercent);
        }
        // After the loop, offers are sorted unblocked first, then by more gallons, then by more
        // stops.
        var offers = new List<FboChainOffer>();
        foreach (var chain in FboContracts.Chains(_fuel.CuratedFbos, true, Contracts))
        {
            var mine = uses.Where(u => u.ChainKey == chain.Key).ToList();
            var gallons = mine.Sum(u => u.Gallons);
            // Chains whose total falls below every tier get no offer.
            if (FboContracts.Level(gallons, Contracts) is not { } level) continue;
            // What the level's margin off would have saved on the fuel bought at the chain.
            var wouldHaveSaved = mine.Sum(u => (decimal)u.Gallons * Math.Max(0m, u.Posted - u.CostBasis))
                                 * (decimal)level.FuelMarginOffPercent / 100m;
            // Matches any contract for the chain, abandoned or not. Its offer expiry is passed
            // through.
            var declined = contracts.FirstOrDefault(c => c.ChainKey == chain.Key);
            offers.Add(new FboChainOffer(chain.Key, chain.Name, chain.IsNetwork, chain.Locations,
                mine.Select(u => u.AirportIcao).Distinct().Count(),
                Math.Round(gallons), mine.Count,
                // Rounded to a whole USD.
                Math.Round(wouldHaveSaved, 0, MidpointRounding.AwayFromZero),
                FboContractTerms.Of(level, Contracts), declined?.OfferExpiresUtc,
                Blocked(contracts, chain.Key, now)));
        }
        // Standing first, the one nearest a tier beside.
        return new FboContractsView(true, card, [.. offers
            .OrderByDescending(o => o.Blocked is null).ThenByDescending(o => o.Gallons90d)
            .ThenByDescending(o => o.Stops90d)]);
    }
}
