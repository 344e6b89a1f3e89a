/*
 * The fleet's hangars as the Facilities page lists them, one row per aircraft: where it stands,
 * what a monthly spot and a night cost at the FBO it's parked at, and which rentals it holds. Also
 * the reads the owned-FBO view and the operators' basing take from this service: an operator's
 * basing need, an owned FBO's sale value from the profit it booked, and its offerings ladder.
 * Everything here reads; nothing is saved.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class FacilityService
{
    /// <summary>
    /// Every aircraft in the fleet with its hangar state: the open monthly rental, tonight's
    /// booked night, the rates at the FBO it's parked at, and whether the company's own FBO
    /// shelters it there.
    /// </summary>
    public async Task<IReadOnlyList<HangarOffer>> HangarsAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var fleet = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .Where(a => a.DeletedUtc == null).OrderBy(a => a.Registration).ToListAsync(ct);
        var ids = fleet.Select(a => a.Id).ToList();
        var open = await db.HangarRentals.AsNoTracking()
            .Where(h => ids.Contains(h.AircraftId) && h.EndedUtc == null).ToListAsync(ct);
        var result = new List<HangarOffer>();
        foreach (var a in fleet)
        {
            var icao = a.LocationIcao;
            var parked = a.ParkedAtIcao == icao ? a.ParkedFboId : null;
            // The FBO's quote is read only for an aircraft parked with one.
            var quote = parked is null ? null : await _fuel.QuoteAsync(icao, ct);
            decimal month = 0m, night = 0m;
            string? name = null, free = null;
            if (quote is not null && quote.Prices.Any(p => p.Fbo.Id == parked))
                (month, night, name, free) = await FboDeals.HangarRatesAsync(
                    db, _fuel, _economy, _options, a, icao, parked, Now, ct, quote);
            else
                month = await HangarRentAsync(a, icao, ct);
            result.Add(new HangarOffer(a.Id, a.Registration, icao, month,
                open.FirstOrDefault(h => h.AircraftId == a.Id && h.Kind == HangarKind.Monthly),
                parked is not null && quote!.IsOwned(parked),
                night, open.FirstOrDefault(h => h.AircraftId == a.Id && h.Kind == HangarKind.Nightly),
                parked, name, a.HangarOvernight, a.InFlightSinceUtc is not null, free));
        }
        return result;
    }

    /// <summary>
    /// An operator's standing basing need: a yearly hangar cost per aircraft of its fleet (the
    /// type's "Hangar" fixed cost), the gallons a day it takes at its base, and its style.
    /// </summary>
    internal static BasingNeed NeedOf(Operator op, EconomyOptions economy, OperatorStyle style) =>
        new([.. op.Fleet.Select(a => economy.CostsFor(a.TypeName)?.FixedCostsPerYear.GetValueOrDefault("Hangar") ?? 0m)],
            op.BaseGallonsPerDay, style);

    /// <summary>
    /// What the FBO fetches if sold now: the profit it booked while held (its income less its
    /// costs in the ledger) over the months held, priced as FboEconomics.SaleValue prices it.
    /// </summary>
    private async Task<decimal> SaleValueAsync(SaveDbContext db, OwnedFbo fbo, decimal dailyIncome, CancellationToken ct)
    {
        var line = $"{fbo.Name} at {fbo.AirportIcao}:";
        var booked = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.CompanyId == fbo.CompanyId && e.OccurredUtc >= fbo.AcquiredUtc
                && (e.Category == LedgerCategory.FboIncome || e.Category == LedgerCategory.FboCosts)
                && e.Description.StartsWith(line))
            .Select(e => e.Amount).ToListAsync(ct);
        var months = Math.Max(0, (Now - fbo.AcquiredUtc).TotalDays / 30.44);
        return FboEconomics.SaleValue(booked.Sum(), months, fbo.PurchasePrice, _options);
    }

    /// <summary>
    /// The offerings ladder of an owned FBO, one row per offering: its level now, the level up
    /// with its one-off cost and what it adds to the month, and the level down with what it takes
    /// off the month. Empty while offerings are off.
    /// </summary>
    private IReadOnlyList<FboOfferingView> Views(OwnedFbo fbo, FboOfferings offered, FboOfferings cameWith, decimal tierBase)
    {
        if (!On) return [];
        var now = FboOfferingRules.RunningCost(tierBase, offered, cameWith, Offer);
        decimal Monthly(FboOfferings? f) => f is null ? 0m : FboOfferingRules.RunningCost(tierBase, f, cameWith, Offer) - now;
        return [.. FboOfferingRules.Keys.Select(key =>
        {
            var at = FboOfferingRules.Level(offered, key);
            var up = at < FboOfferingRules.MaxLevel(key, Offer) ? FboOfferingRules.With(offered, key, at + 1, Offer) : null;
            var down = at > 0 ? FboOfferingRules.With(offered, key, at - 1, Offer) : null;
            return new FboOfferingView(key, FboOfferingRules.Name(key), at, FboOfferingRules.LevelName(key, at, Offer),
                up is null ? null : FboOfferingRules.LevelName(key, at + 1, Offer),
                up is null ? 0m : FboOfferingRules.UpgradeCost(key, at, at + 1, Offer), Monthly(up),
                down is null ? null : FboOfferingRules.LevelName(key, at - 1, Offer), Monthly(down));
        })];
    }
}
