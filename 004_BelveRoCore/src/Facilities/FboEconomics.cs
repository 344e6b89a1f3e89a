/*
 * Values fuel desks from FacilityOptions. Posted prices and attraction split an airport's trade
 * into shares; tier, share and margin then give daily income and yearly profit. That profit, as
 * years of earnings, sets the purchase price, while profit booked over the months owned sets the
 * sale value. Tier settings are looked up by the tier's name and count as zero when absent.
 */
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Facilities;

/// <summary>One fuel desk's posted price at an airport.</summary>
public sealed record FboStanding(string FboId, decimal JetA, double Attraction);

/// <summary>The FBO arithmetic shared by everything that reads FacilityOptions, so
/// the services and what they report cannot drift apart. Pure functions; no IO.</summary>
public static class FboEconomics
{
    /// <summary>Each standing's share of an airport's fuel trade: a low price buys
    /// visits (falling off exponentially with the price over the cheapest, weighted
    /// by the standing's pull).</summary>
    public static IReadOnlyDictionary<string, double> Shares(IReadOnlyList<FboStanding> fbos, FacilityOptions o)
    {
        if (fbos.Count == 0) return new Dictionary<string, double>();
        var cheapest = fbos.Min(f => f.JetA);
        // The weight is attraction, with negatives taken as zero, times e^(−sensitivity × dollars
        // over the cheapest); at sensitivity 1, a desk 0.50 dearer keeps about 0.61 of its weight.
        var w = fbos.ToDictionary(f => f.FboId,
            f => Math.Max(0.0, f.Attraction) * Math.Exp(-o.PriceSensitivityPerUsd * (double)(f.JetA - cheapest)));
        var total = w.Values.Sum();
        // The weights are scaled to sum to one; when every weight is zero, each share is zero
        // instead of a division by zero.
        return w.ToDictionary(kv => kv.Key, kv => total > 0 ? kv.Value / total : 0.0);
    }

    /// <summary>Start-up ramp: a standing that is new enters at a fraction of its
    /// trade and grows until it is its full size.</summary>
    public static double Ramp(bool openedNew, DateTime openedUtc, DateTime nowUtc, FacilityOptions o)
    {
        if (!openedNew || o.NewFboRampMonths <= 0) return 1.0;
        // A month counts as 30.4 days, and an opening date still in the future counts as zero
        // months.
        var months = Math.Max(0.0, (nowUtc - openedUtc).TotalDays / 30.4);
        var start = o.NewFboStartPercent / 100.0;
        // The factor climbs linearly from the start share: starting at 40% with a 6-month ramp, 3
        // months in it is 0.4 + 0.6 × 3/6 = 0.7, capped at 1.
        return Math.Min(1.0, start + (1.0 - start) * months / o.NewFboRampMonths);
    }

    /// <summary>A day of income for a FBO holding this share of an airport's trade: visitsPerDay[tier] × share visits a day,
    /// each buying GallonsPerVisit at the margin over the cost basis, plus the tier's handling fee.</summary>
    public static decimal DailyIncome(AirportTier tier, double share, decimal jetA, decimal costBasis, FacilityOptions o, double visitsFactor = 1.0)
    {
        var visits = o.VisitsPerDay.GetValueOrDefault(tier.ToString()) * visitsFactor * share;
        // A price below the cost basis earns no fuel margin, but the handling fee is still earned.
        var perVisit = (decimal)o.GallonsPerVisit * Math.Max(0m, jetA - costBasis) + o.HandlingFeeUsd.GetValueOrDefault(tier.ToString());
        return Math.Round((decimal)visits * perVisit, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>A full year of that income, less twelve months of the tier's running cost.</summary>
    public static decimal YearlyProfit(AirportTier tier, double share, decimal jetA, decimal costBasis, FacilityOptions o, double visitsFactor = 1.0) =>
        DailyIncome(tier, share, jetA, costBasis, o, visitsFactor) * 365m - o.MonthlyCost.GetValueOrDefault(tier.ToString()) * 12m;

    /// <summary>What a desk with that year's margin is worth: so many years of it, floored.</summary>
    public static decimal PurchasePrice(decimal yearlyProfit, FacilityOptions o) =>
        Fleet.AircraftMarket.RoundTo(Math.Max(o.MinPurchaseUsd, yearlyProfit * (decimal)o.PurchaseYearsOfProfit), 1000m);

    /// <summary>What a desk fetches now, owned so far: the second-hand price of the margin booked while owned, over the months it actually was.</summary>
    public static decimal SaleValue(decimal bookedProfit, double monthsOwned, decimal cost, FacilityOptions o)
    {
        var months = Math.Min(o.SaleBookedMonths, monthsOwned);
        // Too short an ownership annualizes to zero, so only the purchase floor applies; otherwise
        // 6000 booked over 6 months annualizes to 12000.
        var price = monthsOwned < o.SaleMinBookedMonths || months <= 0 ? 0m : bookedProfit * 12m / (decimal)months;
        // The annualized profit is priced like a purchase, floor included, then cut to
        // SalePercentOfValue.
        var value = Math.Round(PurchasePrice(price, o) * (decimal)o.SalePercentOfValue / 100m, 0, MidpointRounding.AwayFromZero);
        // A young desk is also capped at a share of its cost, when that share is set.
        return monthsOwned < o.YoungFboMonths && o.YoungSalePercentOfCost > 0
            ? Math.Min(value, Math.Round(cost * (decimal)o.YoungSalePercentOfCost / 100m, 0, MidpointRounding.AwayFromZero))
            : value;
    }

    /// <summary>A monthly hangar rent: the yearly cost over twelve, scaled by the tier's factor (one when the tier is unlisted).</summary>
    public static decimal HangarRent(decimal hangarCostPerYear, AirportTier tier, FacilityOptions o) =>
        Math.Round(hangarCostPerYear / 12m * (decimal)o.HangarTierFactor.GetValueOrDefault(tier.ToString(), 1.0), 0, MidpointRounding.AwayFromZero);

    /// <summary>Clamps an offset to the configured step range.</summary>
    public static decimal ClampAdjust(decimal adjust, FacilityOptions o)
    {
        var range = o.PriceAdjustRange;
        // Only a two-element range clamps, and Math.Clamp throws if its first value exceeds its
        // second.
        return range is { Length: 2 } ? Math.Clamp(adjust, range[0], range[1]) : adjust;
    }

    /// <summary>What a large fill at these prices is worth to the pump: the
    /// gallons times what the posted price leaves over the cost basis. A fill
    /// cannot return a negative premium.</summary>
    public static decimal SaleMargin(decimal gallons, decimal postedPerGallon, decimal costBasis) =>
        Math.Round(gallons * Math.Max(0m, postedPerGallon - costBasis), 0, MidpointRounding.AwayFromZero);

    /// <summary>Instalments a purchase has actually been paid as of <paramref name="nextPayUtc"/>: one per whole month since the acquisition date.</summary>
    public static int MonthsPaid(DateTime acquiredUtc, DateTime nextPayUtc)
    {
        var months = 0;
        // Counts whole months that fit at or before nextPayUtc, stepping from the running date, so
        // AddMonths' month-end clamping carries forward. The loop stops at 1200.
        for (var d = acquiredUtc; d.AddMonths(1) <= nextPayUtc && months < 1200; months++, d = d.AddMonths(1)) { }
        return months;
    }
}
