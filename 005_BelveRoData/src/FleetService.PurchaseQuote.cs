/*
 * Builds a purchase quote for either a market listing or a new aircraft, returning a quote or a
 * user-facing problem message and never both. Listing lookups validate availability and take the
 * location and asking price, while new aircraft use the type's list price and are quoted at the
 * destination. The code then finds both airports, prices the ferry, and derives cash, loan, lease
 * and lease-to-buy figures from the loan settings and the company's rate.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Finance;
using BelveRo.Core.Fleet;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService {
    public async Task<(PurchaseQuote? Quote, string? Problem)> QuoteAsync(
        Guid? listingId, string? newTypeName, string toIcao, CancellationToken ct = default, bool collectYourself = false, int leaseToBuyYears = 0) {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Normalised so it matches the airport dictionary keys and compares reliably with the
        // listing's location.
        toIcao = toIcao.Trim().ToUpperInvariant();

        AircraftType? type;
        decimal askingPrice, newPrice;
        string fromIcao;
        if (listingId is not null) {
            var listing = await db.AircraftListings.AsNoTracking().SingleOrDefaultAsync(l => l.Id == listingId!.Value, ct);
            if (listing is null || listing.ExpiresUtc <= Now || listing.SoldToOperatorUtc is not null)
                return (null, "That aircraft has been sold or withdrawn.");
            if (listing.RentedByCompanyId is not null)
                return (null, "That aircraft is rented out: it's back on the market when it's returned.");
            type = await db.AircraftTypes.AsNoTracking().SingleOrDefaultAsync(t => t.JetCardName == listing.TypeName, ct);
            if (type is null) return (null, $"{listing.TypeName} isn't in the aircraft table.");
            askingPrice = listing.AskingPrice;
            // For a listing, newPrice holds this valuation from age, hours and condition rather
            // than a factory price, and it drives the monthly lease.
            newPrice = ValueOf(type, listing.YearBuilt, listing.AirframeHours, listing.ConditionPercent);
            fromIcao = listing.LocationIcao;
            // Collecting makes the listing's airport the destination, so the ferry leg starts and
            // ends at the same airport.
            if (collectYourself) toIcao = fromIcao;
        } else {
            type = await db.AircraftTypes.AsNoTracking().SingleOrDefaultAsync(t => t.JetCardName == newTypeName, ct);
            if (type?.JetCardPriceMillionsUsd is not { } priceMillions) return (null, $"{type?.DisplayName ?? newTypeName} has no new price.");
            askingPrice = newPrice = priceMillions * 1000000m;
            fromIcao = toIcao;
        }

        var airports = await AirportsAsync([fromIcao, toIcao], ct);
        if (!airports.TryGetValue(toIcao, out var to)) return (null, $"{toIcao} isn't in the airport database.");
        // An unknown origin is treated as zero distance, while an unknown destination already
        // failed above.
        double nm = airports.TryGetValue(fromIcao, out var from) ? GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude) : 0;

        var costs = _economy.CostsFor(type.JetCardName);
        // Missing cruise speeds or cost data become zero rather than failing the quote.
        var (ferryCost, deliveryDays, _, deliveryHours) = AircraftMarket.Ferry(nm, type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0, costs?.NonFuelVariableCostPerBlockHour ?? 0, costs?.FuelBurnGalPerBlockHour ?? 0, _economy.Fuel.PricePerUsGallon, _options);
        // New aircraft take the fixed delivery time and discard the ferry timing, although
        // ferryCost is still reported.
        if (listingId is null) {
            deliveryDays = _options.NewDeliveryDays;
            deliveryHours = _options.NewDeliveryDays * 24d;
        }

        // With a 2,000,000 asking price and 20 percent down, the down payment is 400,000 and
        // 1,600,000 is financed.
        var down = Math.Round(askingPrice * _options.LoanDownPaymentPercent / 100m, 0, MidpointRounding.AwayFromZero);
        var rate = LoanRate(await db.Companies.AsNoTracking().SingleAsync(ct));
        var leaseMonthly = Math.Round(newPrice * _options.LeaseMonthlyPercentOfValue / 100m, 0, MidpointRounding.AwayFromZero);
        // A term outside the allowed list falls back to the longest allowed term, or 5 if the list
        // is empty; for example, with terms {3, 5, 7}, a request for 4 gives 7.
        var leaseToBuyTerm = _options.LeaseTermYears.Contains(leaseToBuyYears) ? leaseToBuyYears : _options.LeaseTermYears.DefaultIfEmpty(5).Max();
        var leaseToBuyRate = rate + _options.LeaseToBuyRatePremiumPercent;
        var leaseToBuyFinal = Math.Round(askingPrice * _options.LeaseToBuyFinalPercent / 100m, 0, MidpointRounding.AwayFromZero);
        // Payments leave leaseToBuyFinal outstanding at the end, at the company rate plus the
        // lease-to-buy premium.
        var leaseToBuyMonthly = LoanMath.MonthlyPaymentWithFinal(askingPrice, leaseToBuyFinal, leaseToBuyRate, leaseToBuyTerm * 12, 12);
        var (cash, credit) = await CashAndCreditAsync(db, ct);
        return (new PurchaseQuote(
            type.JetCardName,
            listingId is null,
            askingPrice,
            newPrice,
            fromIcao,
            toIcao,
            Math.Round(nm),
            ferryCost,
            deliveryDays,
            down,
            askingPrice - down,
            rate,
            LoanMath.MonthlyPayment(askingPrice - down, rate, _options.LoanTermYears * 12),
            leaseMonthly,
            leaseMonthly * _options.LeaseDepositMonths,
            cash,
            credit,
            leaseToBuyMonthly,
            leaseToBuyRate,
            leaseToBuyFinal,
            Math.Round(leaseToBuyMonthly * _options.LeaseDepositMonths, 0, MidpointRounding.AwayFromZero),
            leaseToBuyTerm,
            deliveryHours), null);
    }

}
