/*
 * Builds one fuel quote for an airport from the provider setup, a benchmark and price history,
 * plus the airport's unsold owned FBOs and their owners read in a short-lived context. Owned FBOs
 * are merged into the setup, and each FBO is priced with its owner's adjustment, an ownership flag
 * and any event surcharge, then sorted by Jet A price. Contract deals are derived from those
 * prices against a rounded cost basis, and so are loyalty deals when loyalty is enabled and a
 * scope company exists. Empty deal and tier maps are returned as null.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>
/// The quote engine — candidates, owned FBOs, loyalty, history and event surcharge joined
/// into one quote.
/// </summary>
public sealed partial class FuelService : IFuelService
{
    public async Task<FuelQuote> QuoteAsync(string icao, CancellationToken ct = default)
    {
        // Normalises the code so the owned-FBO query, the surcharge lookup and the returned quote
        // all use the same upper-case form.
        icao = icao.ToUpperInvariant();

        // The provider fetch is I/O, no transaction; the EF work below is its own context.
        var (setup, source) = await SetupAsync(icao, ct);
        var benchmark = await BenchmarkAsync(ct);
        var history = await HistoryAsync(ct);

        Guid? me;
        FboContract? contract;
        List<OwnedFbo> owned;
        Dictionary<Guid, string> companies;
        // The context is disposed before pricing, so only the values copied into these locals
        // survive it.
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            // Outside a scope, the save's one company is the caller (none when there are several).
            me = db.ScopeCompanyId ?? (await db.Companies.AsNoTracking().Select(c => c.Id).Take(2).ToListAsync(ct) is [Guid one] ? one : null);
            contract = _facilities is { Contracts.Enabled: true }
                ? await FboDeals.ActiveAsync(db, me, ct)
                : null;

            // Owned FBOs at it, and the companies that own them.
            owned = await db.OwnedFbos.IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(o => o.AirportIcao == icao && o.SoldUtc == null)
                .OrderBy(o => o.AcquiredUtc)
                .ToListAsync(ct);
            // The distinct ids keep the Contains filter short.
            var companyIds = owned.Select(o => o.CompanyId).Distinct().ToList();
            companies = await db.Companies.IgnoreQueryFilters(["Company"])
                .AsNoTracking()
                .Where(c => companyIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        }

        var fbos = WithOwned(icao, setup.Fbos, owned);
        setup = setup with { Fbos = fbos };
        var airport = AirportPricing.From(setup);
        // Without usable history, the cost basis is the list price minus the tier markup, for
        // example 6.00 minus 0.40 gives 5.60. A tier missing from the markup map subtracts zero.
        var costBasis = history.CostBasis(Today) ?? Fuel.PricePerUsGallon - Fuel.AirportTierMarkup.GetValueOrDefault(setup.Tier.ToString());

        // One FBO can have several unsold records, and the earliest acquired wins, because the
        // rows are ordered by AcquiredUtc. Without this step the ToDictionary calls below would
        // throw on duplicate FBO ids.
        var perFbo = owned.GroupBy(o => o.FboId).Select(g => g.First()).ToList();
        var adjust = perFbo.ToDictionary(o => o.FboId, o => o.PriceAdjust);
        var mine = perFbo.Where(o => o.CompanyId == me).Select(o => o.FboId).ToHashSet();
        // FBOs owned by other companies map to their owner's name, with fallback text when the
        // company row was not found.
        var named = perFbo.Where(o => o.CompanyId != me).ToDictionary(o => o.FboId, o => companies.GetValueOrDefault(o.CompanyId) ?? "a company you own");

        var crowd = _crowds is null ? null : await _crowds.AtAsync(icao, _time.GetUtcNow().UtcDateTime, ct);
        // A missing surcharge service or no active event leaves the surcharge at zero.
        var surcharge = crowd?.Rules.FuelSurchargeUsd ?? 0m;

        var prices = fbos
            .Select(f => Fbos.Quote(f, airport, history, Today, Fuel,
                adjust.GetValueOrDefault(f.Id), surcharge))
            .OrderBy(p => p.JetA)
            .ToList();

        // Every owned FBO, whether the caller's or another company's, is held to the minimum
        // own-FBO margin.
        var deals = _facilities is null ? null
            : FboDeals.Prices(contract, prices, Math.Round(costBasis, 2, MidpointRounding.AwayFromZero),
                new HashSet<string>(mine.Concat(named.Keys)),
                _facilities, Fuel.OwnFboMinMarginPerUsGallon);

        // Loyalty deals: only when the loyalty system is on.
        Dictionary<string, ContractFuelPrice>? loyaltyDeals = null;
        Dictionary<string, string>? loyaltyTiers = null;
        var loyalty = _facilities?.Loyalty;
        if (loyalty is { Enabled: true } && me is { } companyId)
        {
            // Their own context.
            Dictionary<string, FboLoyaltyTier> standing;
            await using (var loyaltyDb = await _saveFactory.CreateDbContextAsync(ct))
            {
                // Tiers are read in a fresh context because the first one is already disposed.
                standing = await FboLoyaltyReads.TiersAtAsync(loyaltyDb, companyId, icao,
                    _time.GetUtcNow().UtcDateTime, loyalty, ct);
            }
            loyaltyDeals = FboDeals.LoyaltyPrices(prices, standing, Math.Round(costBasis, 2, MidpointRounding.AwayFromZero),
                new HashSet<string>(mine.Concat(named.Keys)),
                loyalty, Fuel.OwnFboMinMarginPerUsGallon);

            // Only real tiers are exposed, keyed by FBO and named by their enum text.
            loyaltyTiers = standing
                .Where(t => t.Value != FboLoyaltyTier.None)
                .ToDictionary(t => t.Key, t => t.Value.ToString());
        }

        return new FuelQuote(icao, source, setup, benchmark, prices, mine,
            Math.Round(costBasis, 2, MidpointRounding.AwayFromZero), named,
            deals is { Count: > 0 } ? deals : null,   // null, not an empty dictionary
            loyaltyDeals is { Count: > 0 } ? loyaltyDeals : null,
            loyaltyTiers is { Count: > 0 } ? loyaltyTiers : null);
    }
}
