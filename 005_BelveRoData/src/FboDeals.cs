/*
 * Works out contract and loyalty fuel boards, contract verdicts, and contract-reduced hangar
 * rates, and bills nightly hangar stays. Every contract path first finds the contract with
 * ActiveAsync and then compares an FBO's chain from ChainOf with the contract's chain key. ChainOf
 * puts company-owned FBOs in no chain, so own bases never get a discount or a verdict. Nightly
 * stays run from BookNight through BillNightsAsync, whose cursor only moves forward, to
 * EndNightsAsync. Each bill posts a charge and passes the same amount to PayOwnerAsync. Nothing
 * here saves the context, so the caller must save the added or changed entities.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

internal static class FboDeals
{
    // ── reads ───────────────────────────────────────────────────────────────

    /// <summary>The chain contract to honour here: the claimant's own, else the only one in
    /// the save (a solo save has one company, so its contract holds wherever the player
    /// is). Null when none — which is every old save.</summary>
    internal static async Task<FboContract?> ActiveAsync(
        SaveDbContext db, Guid? companyId, CancellationToken ct) =>
        companyId is null && await db.Companies.IgnoreQueryFilters(["Company"]).CountAsync(ct) != 1
            ? null
            : await db.FboContracts.IgnoreQueryFilters(["Company"])
                .Where(c => c.Status == FboContractStatus.Active
                    && (companyId == null || c.CompanyId == companyId))
                .OrderBy(c => c.StartedUtc).FirstOrDefaultAsync(ct);

    /// <summary>The board with a contract's margin off applied at each of the chain's
    /// branches — what the player sees and pays when buying there. Own bases are omitted,
    /// as is every branch when contracts are off or the contract's level is unknown.</summary>
    internal static Dictionary<string, ContractFuelPrice> Prices(
        FboContract? contract, IEnumerable<FboPrice> prices, decimal costBasis,
        IReadOnlySet<string> owned, FacilityOptions o, decimal minMargin)
    {
        // An empty dictionary, never null, is the "no reductions" answer, so callers can look up
        // any FBO id without a null check.
        var result = new Dictionary<string, ContractFuelPrice>();
        if (contract is null || !o.Contracts.Enabled) return result;
        // Level yields null for a level name the options don't define, and then no branch is
        // discounted.
        if (FboContracts.Level(contract.Level, o.Contracts) is not { } level) return result;
        var label = contract.ChainName + ", " + level.Name;
        // Only unowned branches of the contracted chain make the board; it is keyed by FBO id, so
        // a repeated id keeps its last price.
        foreach (var p in prices.Where(p => !owned.Contains(p.Fbo.Id)
            && FboContracts.ChainOf(p.Fbo, o.Contracts) == contract.ChainKey))
            result[p.Fbo.Id] = new ContractFuelPrice(
                FboContracts.FuelPrice(p.JetA, costBasis, level, minMargin),
                FboContracts.FuelPrice(p.AvgasFullService, costBasis, level, minMargin), label);
        return result;
    }

    // The loyalty reductions' price board: the Preferred-grade margin off at every FBO
    // whose saved tier unlocks it (tier three and up), with no margin off below that
    // floor.
    internal static Dictionary<string, ContractFuelPrice> LoyaltyPrices(
        IEnumerable<FboPrice> prices, IReadOnlyDictionary<string, FboLoyaltyTier> tiers,
        decimal costBasis, IReadOnlySet<string> owned, FboLoyaltyOptions o, decimal minMargin)
    {
        var result = new Dictionary<string, ContractFuelPrice>();
        // No saved tiers, or a margin off of zero or below, leaves the board empty before any FBO
        // is looked at.
        if (tiers.Count == 0 || o.PreferredFuelMarginOffPercent <= 0) return result;
        // A level is built here from the loyalty option alone, so FboContracts.FuelPrice applies
        // the loyalty margin the same way it applies a contract's.
        var level = new FboContractLevel { Name = "Preferred", FuelMarginOffPercent = o.PreferredFuelMarginOffPercent };
        // An FBO missing from the tiers map is compared using the enum's default value.
        foreach (var p in prices.Where(p => !owned.Contains(p.Fbo.Id)
            && tiers.GetValueOrDefault(p.Fbo.Id) >= FboLoyaltyTier.Preferred))
            result[p.Fbo.Id] = new ContractFuelPrice(
                FboContracts.FuelPrice(p.JetA, costBasis, level, minMargin),
                FboContracts.FuelPrice(p.AvgasFullService, costBasis, level, minMargin),
                "Preferred at " + (p.Fbo.DisplayNameOverride ?? p.Fbo.Name));
        return result;
    }

    /// <summary>A buyer's call on the contract, judged from the priced quote they bought from:
    /// True kept (they fuelled at the home brand), false broken, null unjudged — contracts
    /// off, no chain among the quote's branches, or the FBO used one a company owns.
    /// <paramref name="exemption"/> is passed through to the verdict when the contract
    /// is not kept.</summary>
    internal static (bool? Kept, ContractExemption Exemption) Judge(
        FboContract? contract, FuelQuote quote, string fboId, FacilityOptions o,
        ContractExemption exemption = ContractExemption.None)
    {
        if (contract is null || !o.Contracts.Enabled)
            return (null, ContractExemption.None);
        // The set holds every quoted FBO id on the contracted chain; ChainOf already leaves out
        // company-owned FBOs.
        var chain = quote.Prices.Where(p => ChainOf(quote, p.Fbo.Id, o) == contract.ChainKey)
            .Select(p => p.Fbo.Id).ToHashSet();
        // With no branch of the chain at this airport there was nothing to honour, so no verdict
        // is given.
        if (chain.Count == 0) return (null, ContractExemption.None);
        if (chain.Contains(fboId)) return (true, ContractExemption.None);
        // A company's own base is the claimant's business where privately held, and a
        // sibling's where not — no judgement in either direction.
        if (OwnedByACompany(quote, fboId)) return (null, ContractExemption.OwnFbo);
        // The broken verdict goes through FboContracts.Kept with the caller's exemption, and that
        // exemption is returned beside it.
        return (FboContracts.Kept(false, exemption), exemption);
    }

    /// <summary>The contract level to honour at an FBO's services: the company's active
    /// contract, at a branch of its chain — independent of the post-fuelling judgement
    /// the fee for the very fuelling it marks has to see.</summary>
    internal static async Task<FboContractLevel?> ServicesLevelAsync(
        SaveDbContext db, FuelService fuel, Guid companyId, string icao, string? fboId,
        CancellationToken ct)
    {
        // The "!= true" test treats missing facility or contract options the same as contracts
        // being switched off.
        if (fuel.Facilities?.Contracts?.Enabled != true) return null;
        // A company id is always given here, so only that company's own active contract is taken,
        // never the single-company fallback.
        if (await ActiveAsync(db, companyId, ct) is not { } contract) return null;
        var quote = await fuel.QuoteAsync(icao, ct);
        // An FBO id that is null or not in the quote falls back to the quote's default FBO.
        var chosenId = fboId is not null && quote.Prices.Any(p => p.Fbo.Id == fboId)
            ? fboId
            : FuelService.DefaultFbo(quote, null);
        // No chosen FBO, an owned one, or one off the contracted chain gets no level.
        return chosenId is null || quote.IsOwned(chosenId)
            || ChainOf(quote, chosenId, fuel.Facilities) != contract.ChainKey
                ? null
                : FboContracts.Level(contract.Level, fuel.Facilities.Contracts);
    }

    // The monthly and nightly hangar rates for an aircraft at an FBO, with the contract's
    // reductions applied at a branch of the company's contracted chain; own bases charge
    // nothing.
    internal static async Task<(decimal Month, decimal NightlyLoss, string FboName, string? Exemption)>
        HangarRatesAsync(SaveDbContext db, FuelService fuel, EconomyOptions economy, FacilityOptions o,
        Aircraft a, string icao, string? fboId, DateTime now, CancellationToken ct,
        FuelQuote? quote = null)
    {
        // A quote the caller already has is reused, so the airport is not quoted twice.
        var q = quote ?? await fuel.QuoteAsync(icao, ct);
        var fbo = q.Prices.FirstOrDefault(p => p.Fbo.Id == fboId)?.Fbo;
        // When the FBO is not in the quote, the raw FBO id stands in for its name.
        var fboName = fbo?.DisplayNameOverride ?? fbo?.Name ?? fboId;
        if (q.IsOwned(fboId))   // own base — rent owed to a sibling or no one
            return (0m, 0m, fboName!, "OwnFbo");
        // The base rent is the aircraft type's yearly "Hangar" fixed cost, or zero when the type
        // or entry is absent.
        var costs = economy.CostsFor(a.Type?.JetCardName ?? "");
        var baseRent = costs?.FixedCostsPerYear.GetValueOrDefault("Hangar") ?? 0m;
        var month = FboEconomics.HangarRent(baseRent, q.Setup.Tier, o);
        var eventCrowd = fuel.Crowds is null
            ? null : await fuel.Crowds.AtAsync(icao, now, ct);
        // An event crowd's fee multiplier reaches only the nightly rate; with no crowd service or
        // event it is 1.
        decimal FeeMultiplier() => eventCrowd?.Rules.FeeMultiplier ?? 1m;
        var month2 = HangarNights.Month(month, fbo?.Tier, o);
        var night = HangarNights.Night(month, fbo?.Tier, o, FeeMultiplier());
        string? exemption = null;
        if (o.Contracts.Enabled && await ActiveAsync(db, a.CompanyId, ct) is { } contract
            && fbo is not null && ChainOf(q, fbo.Id, o) == contract.ChainKey
            && FboContracts.Level(contract.Level, o.Contracts) is { } level)
        {
            // The undiscounted night is kept so the code can tell whether the contract alone made
            // the night free.
            var freeNight = night;
            (month2, night) = (FboContracts.HangarMonth(month2, level),
                FboContracts.HangarNight(night, level));
            // "Contract" is set only when a charged night was cut to zero or less; a night that
            // was already free gets no exemption.
            if (night <= 0 && freeNight > 0)
                exemption = "Contract";
        }
        return (month2, night, fboName!, exemption);
    }

    // The nightly hangar members end wherever the aircraft is kept: every open nightly
    // rental on it is closed at the given time.
    internal static async Task EndNightsAsync(SaveDbContext db, Guid aircraftId, DateTime at,
        CancellationToken ct)
    {
        // Query filters are bypassed, so open nightly rentals on the aircraft are closed whichever
        // company they belong to.
        foreach (var h in await db.HangarRentals.IgnoreQueryFilters(["Company"])
            .Where(h => h.AircraftId == aircraftId && h.EndedUtc == null
                && h.Kind == HangarKind.Nightly)
            .ToListAsync(ct))
            h.EndedUtc = at;
    }

    // A nightly-hangar engagement at ``rate`` a night, billed from ``now`` thereafter.
    internal static HangarRental BookNight(SaveDbContext db, Aircraft a, string? fboId, decimal rate,
        DateTime now) =>
        db.HangarRentals.Add(new HangarRental
        {
            CompanyId = a.CompanyId, AircraftId = a.Id, AirportIcao = a.LocationIcao,
            FboId = fboId, Kind = HangarKind.Nightly, NightlyRent = rate,
            StartedUtc = now, NextPayUtc = now, NightsBilledThroughUtc = now,
        }).Entity;

    // Bills a nightly hangar for each night between its count-through point and
    // ``untilUtc`` at the rental's nightly rent, the owner paid its take.
    // Once per occasion: the count-through cursor only advances.
    internal static async Task BillNightsAsync(SaveDbContext db, FuelService fuel,
        HangarRental h, DateTime untilUtc, string registration, CancellationToken ct)
    {
        // A rental whose cursor was never set is counted from its start.
        var billedFrom = h.NightsBilledThroughUtc ?? h.StartedUtc;
        if (untilUtc <= billedFrom) return;
        // Nights are counted at the airport's longitude; an unknown one counts as zero.
        var billOffset = await fuel.LongitudeAsync(h.AirportIcao, ct);
        // An unknown longitude counts nights at offset zero, so night boundaries are not shifted.
        var nights = AircraftMarket.NightsOutside(billedFrom, untilUtc, billOffset ?? 0, []);
        // The cursor moves even when no nights or no rent come out, so that span is never counted
        // again.
        h.NightsBilledThroughUtc = untilUtc;
        if (nights <= 0 || h.NightlyRent <= 0) return;
        // For example, 3 nights at 120 give 360: a ledger entry of -360 for the renter, and 360
        // offered to the FBO's owner.
        var amount = h.NightlyRent * nights;
        // Invariant culture keeps the amount text the same whatever the host's locale.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = h.CompanyId, OccurredUtc = untilUtc,
            Category = LedgerCategory.HangarRent, Amount = -amount,
            AircraftId = h.AircraftId,
            Description = string.Create(CultureInfo.InvariantCulture,
                $"Hangar for {registration} at {h.AirportIcao}: {nights} night{(nights == 1 ? "" : "s")} × {Usd.Text(h.NightlyRent)}"),
        });
        // Only a rental tied to an FBO pays an owner; an airport-only rental is charged with no
        // counterpart.
        if (h.FboId is { } hangarFbo)
            await PayOwnerAsync(db, hangarFbo, h.CompanyId, h.AirportIcao, amount,
                string.Create(CultureInfo.InvariantCulture,
                    $"hangar nights, {nights} × {Usd.Text(h.NightlyRent)}"), untilUtc, ct);
    }

    // FBO money paid to its live owner; a company's own base pays no one.
    internal static async Task PayOwnerAsync(SaveDbContext db, string fboId, Guid payerId, string icao,
        decimal amount, string what, DateTime at, CancellationToken ct)
    {
        // A zero or negative amount credits no one.
        if (amount <= 0) return;
        // The earliest-acquired unsold ownership record is the owner; it is read without tracking
        // because it is only consulted.
        var owner = await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(f => f.FboId == fboId && f.SoldUtc == null)
            .OrderBy(f => f.AcquiredUtc)
            .FirstOrDefaultAsync(ct);
        // No live owner, or the payer owning the FBO itself, means no credit, so a company never
        // pays itself.
        if (owner is null || owner.CompanyId == payerId) return;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = owner.CompanyId, OccurredUtc = at,
            Category = LedgerCategory.FboIncome, Amount = amount,
            Description = $"{owner.Name} at {icao}: {what}",
        });
    }

    // The chain of an FBO in the quote, for the judgement and for the per-branch
    // discounts alike; an FBO a company owns belongs to no chain.
    internal static string? ChainOf(FuelQuote quote, string fboId, FacilityOptions? o)
    {
        // Missing options, or an FBO owned by any company, give no chain, which keeps owned FBOs
        // out of every contract comparison.
        if (o is null || OwnedByACompany(quote, fboId)) return null;
        var fbo = quote.Prices.FirstOrDefault(p => p.Fbo.Id == fboId)?.Fbo;
        // An FBO id not in the quote has no chain.
        return fbo is null ? null : FboContracts.ChainOf(fbo, o.Contracts);
    }

    /// <summary>
    /// An FBO counts as owned if the quote marks it so or if it appears in the quote's owners map;
    /// a null map counts as not owned.
    /// </summary>
    internal static bool OwnedByACompany(FuelQuote quote, string? fboId) =>
        quote.IsOwned(fboId) || (quote.Owners?.ContainsKey(fboId!) ?? false);
}
