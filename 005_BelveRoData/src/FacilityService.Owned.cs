/*
 * Reads a company's unsold FBO holdings and builds one view for each. A view combines the FBO's
 * standing, its offered scores and ramp end, its tier-priced monthly cost, crew readiness and sale
 * value. Hangar rent comes from an aircraft type's yearly hangar cost and the airport's tier. A
 * static pass over all companies' holdings keeps one owner per FBO, books refunds to later buyers
 * and closes their holdings. It saves only if something changed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    /// <summary>
    /// The FBOs still held, oldest purchase first, each with its standing, the
    /// services it offers, its score ramp and what it would fetch if sold.
    /// </summary>
    public async Task<IReadOnlyList<OwnedFboView>> OwnedAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Reads are untracked, since nothing is saved here; sold holdings are dropped and the
        // ordering puts the oldest purchase first.
        var owned = await db.OwnedFbos.AsNoTracking()
            .Where(o => o.SoldUtc == null)
            .OrderBy(o => o.AcquiredUtc)
            .ToListAsync(ct);

        var result = new List<OwnedFboView>();
        foreach (var fbo in owned)
        {
            // Each FBO's lookups are awaited in turn, because the one context shared with
            // SaleValueAsync cannot run queries concurrently.
            var (price, level, worth, fboTier, scores, traffic, based) = await StandingAsync(fbo, ct);
            var airportTier = await _fuel.TierAsync(fbo.AirportIcao, ct);
            // When On is false, offered stays null, so risingUntil and the view's offered scores
            // are null too.
            var offered = On
                ? FboOfferingRules.Scores(FboOfferingRules.InService(fbo, fboTier, Now, Offer), Offer)
                : null;
            DateTime? risingUntil = offered is not null
                ? FboOfferingRules.RisingUntil(offered, FboScores.Parse(fbo.ScoresFrom),
                    fbo.ScoresChangedUtc, Now, _options.NewFboRampMonths)
                : null;
            var saleValue = await SaleValueAsync(db, fbo, worth, ct);

            // The monthly cost is keyed by the tier's string form and falls back to the map's
            // default when that tier is absent; the crew-ready time is passed only while it is
            // still in the future.
            result.Add(new OwnedFboView(
                fbo, price, level, worth, saleValue, scores,
                Views(fbo, OfferingsOf(fbo, fboTier), CameWith(fbo, fboTier),
                    _options.MonthlyCost.GetValueOrDefault(airportTier.ToString())),
                risingUntil is null ? null : offered,
                risingUntil,
                traffic,
                fbo.LineCrewReadyUtc > Now ? fbo.LineCrewReadyUtc : null,
                based));
        }

        return result;
    }

    private async Task<decimal> HangarRentAsync(Aircraft a, string icao, CancellationToken ct)
    {
        // A missing type becomes an empty name, and missing costs give a yearly hangar cost of 0.
        var costs = _economy.CostsFor(a.Type?.JetCardName ?? "");
        var fixedPerYear = costs?.FixedCostsPerYear.GetValueOrDefault("Hangar") ?? 0m;
        var tier = await _fuel.TierAsync(icao, ct);
        return FboEconomics.HangarRent(fixedPerYear, tier, _options);
    }

    /// <summary>
    /// An FBO has one owner: where several companies hold the same one, the first
    /// buyer keeps it and every later buyer is refunded its purchase price, its
    /// accrued income and the months of costs it paid, and its holding is closed.
    /// </summary>
    /// <returns>The number of holdings refunded.</returns>
    public static async Task<int> RefundDuplicateOwnersAsync(SaveDbContext db, CancellationToken ct,
        DateTime now, ILogger logger)
    {
        // Lifting the "Company" filter lets every company's holdings be seen, and they stay
        // tracked so the changes below are saved.
        var held = await db.OwnedFbos.IgnoreQueryFilters(["Company"])
            .Where(o => o.SoldUtc == null)
            .ToListAsync(ct);

        var refunded = 0;
        foreach (var group in held.GroupBy(o => o.FboId).Where(g => g.Count() > 1))
        {
            // Acquisition time decides, with creation time breaking ties, so owners[0] keeps the
            // FBO.
            var owners = group.OrderBy(o => o.AcquiredUtc).ThenBy(o => o.CreatedUtc).ToList();
            foreach (var later in owners.Skip(1))
            {
                var months = FboEconomics.MonthsPaid(later.AcquiredUtc, later.NextPayUtc);
                // Income is rounded to a whole unit with midpoints away from zero, so 12.5 becomes
                // 13; a zero amount books nothing.
                var income = Math.Round(later.AccruedIncome, 0, MidpointRounding.AwayFromZero);
                if (income != 0m)
                    Book(db, later.CompanyId, LedgerCategory.FboIncome, income,
                        $"{later.Name} at {later.AirportIcao}: income to the refund", now);
                Book(db, later.CompanyId, LedgerCategory.FboSale, later.PurchasePrice,
                    $"{later.Name} at {later.AirportIcao}: refunded, as another company had bought it first (an FBO has one owner)", now);
                // For example, a monthly cost of 2000 over 3 months paid books a refund of 6000.
                var costs = later.MonthlyCost * months;
                if (costs > 0m)
                    Book(db, later.CompanyId, LedgerCategory.FboCosts, costs,
                        $"{later.Name} at {later.AirportIcao}: its {months} month{(months == 1 ? "" : "s")} of staff and rent refunded", now);

                // Closing the holding removes it from OwnedAsync and from later runs; its income
                // is cleared because it has just been booked.
                later.SoldUtc = now;
                later.AccruedIncome = 0m;
                refunded++;
                logger.LogInformation(
                    "FBO {Name} at {Icao}: company {Later} refunded {Price:N0} USD and {Months} months of costs; company {First} keeps it",
                    later.Name, later.AirportIcao, later.CompanyId, later.PurchasePrice, months, owners[0].CompanyId);
            }
        }

        if (refunded > 0)
            await db.SaveChangesAsync(ct);
        return refunded;
    }
}
