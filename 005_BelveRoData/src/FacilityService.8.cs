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
        // The active contract is the first one with no abandonment time. Contracts that were
        // abandoned still count for the offer rows below.
        var active = contracts.FirstOrDefault(c => c.AbandonedUtc == null);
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
            // Only metered stops count. For example, 8 metered stops with 6 AtKerosene give
            // Compliance(6, 8).
            var counted = monthUses.Count(u => u.Metered);
            var kept = monthUses.Count(u => u.Metered && u.AtKerosene);
            // Keeps the 20 newest metered stops, newest first.
            var stops = monthUses.Where(u => u.Metered)
                .OrderByDescending(u => u.AtUtc).Take(20)
                .Select(u => new FboContractStop(u.At, u.AtKerosene))
                .ToList();
            // The last-month text is null when nothing was counted. A breach switches "saved" to
            // "charged back".
            card = new FboContractCard(
                active.Id, active.ChainKey!, active.ChainName!,
                FboContractTerms.Of(held, Contracts), active.StartedUtc ?? now,
                active.RenewsUtc ?? now,
                kept, counted, FboContracts.Compliance(kept, counted),
                monthUses.Sum(u => u.FeeWaivedUsd), stops,
                active.BreachMonths,
                active.LastMonthCounted <= 0 ? null
                    : string.Create(CultureInfo.InvariantCulture, $"{active.LastMonthKept} of {active.LastMonthCounted} stops kept")
                      + (active.LastMonthBreached
                          ? $", charged back {Usd.Text(active.LastMonthSaved)}"
                          : $", saved {Usd.Text(active.LastMonthSaved)}"),
                Contracts.MinCompliancePercent);
        }
        // After the loop, offers are sorted unblocked first, then by larger CastFt, then by more
        // metered stops.
        var offers = new List<FboChainOffer>();
        foreach (var chain in FboContracts.Chains(_fuel.CuratedFbos, true, Contracts))
        {
            var mine = uses.Where(chain.Owns).ToList();
            // A missing length adds zero, so stops of 40, none and 60 ft give 100.
            var castFt = mine.Sum(u => u.AtLengthFt.GetValueOrDefault());
            // Chains whose total falls below every tier get no offer.
            if (FboContracts.Level(castFt, Contracts) is not { } level) continue;
            // Sums the fees from the last 24 hours. Waived handling is added only when
            // HandlingWaived is set.
            var chargedToday = mine.Where(u => u.AtUtc >= now.AddDays(-1)).Sum(u => u.FeeChargedUsd)
                             + (Contracts.HandlingWaived
                                 ? mine.Where(u => u.AtUtc >= now.AddDays(-1)).Sum(u => u.HandlingWaivedUsd)
                                 : 0m);
            // Matches any contract for the chain, abandoned or not. Its offer expiry is passed
            // through.
            var declined = contracts.FirstOrDefault(c => c.ChainKey == chain.Key);
            offers.Add(new FboChainOffer(chain.Key, chain.Name, chain.IsNetwork, chain.Locations,
                mine.Select(u => u.AtIcao).Distinct().Count(),
                Math.Round(castFt), mine.Count(u => u.Metered),
                // Rounded to a whole USD.
                Math.Round(chargedToday, 0, MidpointRounding.AwayFromZero),
                FboContractTerms.Of(level, Contracts), declined?.OfferExpiresUtc,
                Blocked(contracts, chain.Key, now)));
        }
        // Standing first, the one nearest a tier beside.
        return new FboContractsView(true, card, [.. offers
            .OrderByDescending(o => o.Blocked is null).ThenByDescending(o => o.CastFt)
            .ThenByDescending(o => o.Stops)]);
    }
}
