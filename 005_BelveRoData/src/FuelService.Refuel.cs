/*
 * Refuels an aircraft at an airport and books the money for it. De-icing runs first. The fuel is
 * then priced from the quote for the FBO where the jet is parked and charged to the operator's
 * ledger. If another company holds that FBO, that company is credited with its margin. Finally the
 * on-board fuel goes up, and the purchase is logged and returned; null means nothing was bought.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FuelService : IFuelService
{
    public async Task<FuelPurchase?> RefuelAsync(
        SaveDbContext db, Aircraft jet, string icao, double gallons, DateTime atUtc,
        Guid tripId, CancellationToken ct = default)
    {
        // De-icing is booked even when the fuel step below returns null.
        await ChargeDeIcingAsync(jet, atUtc, db, tripId, ct);

        // The amount is rounded to tenths first, so a request that rounds below half a gallon buys
        // nothing.
        gallons = Math.Round(gallons, 1);
        if (gallons < 0.5) return null;

        var quote = await QuoteAsync(icao, ct);
        var grade = FuelGrades.For(jet.Type, Fuel);
        // Only the FBO the jet is parked at, at this same airport, can sell; a jet parked
        // elsewhere or with no FBO gets no price and null.
        var keep = jet.ParkedAtIcao == icao ? jet.ParkedFboId : null;

        var price = quote.Prices.FirstOrDefault(p => keep != null && p.Fbo.Id == keep);
        if (price == null) return null;

        var unit = quote.CompanyPrice(price, grade);
        // The charge is rounded to whole dollars, midpoint away from zero: 10.1 gal × 4.95 =
        // 49.995, booked as 50.
        var total = Math.Round((decimal)gallons * unit, 0, MidpointRounding.AwayFromZero);
        var cult = System.Globalization.CultureInfo.InvariantCulture;
        var seat = quote.IsOwned(price.Fbo.Id) ? " (your FBO, at cost)" : "";
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = jet.CompanyId, OccurredUtc = atUtc, Category = LedgerCategory.Fuel,
            Amount = -total, TripId = tripId, AircraftId = jet.Id,
            Description = string.Create(cult, $"Fuel at {icao}, {price.Fbo.Name}: {gallons:N1} gal {FuelGrades.Name(grade)} × ${unit:0.00}{seat}, by the crew"),
        });

        // Filling up at another company's FBO: its owner books the margin.
        if (quote.Owners?.ContainsKey(price.Fbo.Id) == true
            && await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
                   .Where(o => o.FboId == price.Fbo.Id && o.SoldUtc == null)
                   .OrderBy(o => o.AcquiredUtc).FirstOrDefaultAsync(ct) is { } held
            && held.CompanyId != jet.CompanyId)
        {
            // This runs only when the earliest-acquired unsold holding of the FBO belongs to
            // another company. A margin of zero or below books nothing.
            var cut = FboEconomics.SaleMargin((decimal)gallons, unit, quote.CostBasis);
            if (cut > 0)
            {
                var name = await db.Companies.AsNoTracking().Where(c => c.Id == jet.CompanyId)
                    .Select(c => c.Name).FirstOrDefaultAsync(ct) ?? "a company";
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = held.CompanyId, OccurredUtc = atUtc, Category = LedgerCategory.FboIncome, Amount = cut,
                    Description = string.Create(cult, $"{held.Name} at {icao}: fuel for {name}, {gallons:N1} gal × ${unit - quote.CostBasis:0.00} margin"),
                });
            }
        }

        await RecordFuelAsync(db, jet, quote, price, grade, gallons, unit, atUtc, tripId, ct);
        // Unknown fuel on board counts as zero before the purchase is added.
        jet.FuelOnBoardGal = Math.Round((jet.FuelOnBoardGal ?? 0) + gallons, 1);
        _logger.LogInformation("Crew bought {Gallons:N1} gal {Grade} at {Icao} from {Fbo} at {Price:0.00} USD/gal = {Total:N0} USD, trip {Trip}",
            gallons, FuelGrades.Name(grade), icao, price.Fbo.Name, unit, total, tripId);
        return new FuelPurchase(icao, price.Fbo.Name, gallons, unit, total, tripId);
    }
}
