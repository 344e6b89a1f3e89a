/*
 * Prices aircraft and their upkeep from FleetOptions. The market filter picks which types appear,
 * AgeValue gives the age curve, and Value scales that curve by hours and condition and rounds it
 * to the thousand. Separate functions give per-flight wear in three parts, parked nights, ferry
 * cost and time, and the lease-end wear charge; each takes its tunables as an argument and keeps
 * no state.
 */
namespace BelveRo.Core.Fleet;

using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

/// <summary>
/// Price inputs for one type: the new price and whether it still sells new, the used value at
/// UsedAgeYears, and an optional past-middle rate that overrides the fallback beyond that age.
/// </summary>
public readonly record struct TypePrices(decimal NewPrice, bool SoldNew, decimal UsedValue, double UsedAgeYears, double? PastMiddleLossPercent = null);

/// <summary>The aircraft market's pricing rules, kept separate so the curves are testable in isolation: the two-line resale curve, the
/// value modifiers, the wear per flight, the overnight counter, the ferry, and the lease wear charge.</summary>
public static class AircraftMarket
{
    /// <summary>The types the market can list: those with a price (a jet-card price or a configured market value), not in development,
    /// and already delivered by the current year.</summary>
    public static IReadOnlyList<AircraftType> ListableTypes(IEnumerable<AircraftType> types, EconomyOptions economy, DateTime nowUtc) =>
        [.. types.Where(t =>
            t.JetCardPriceMillionsUsd is not null
            || economy.CostsFor(t.JetCardName) is { } costs && costs.MarketValueUsd > 0)
        .Where(t => !t.InProduction.Contains("development", StringComparison.OrdinalIgnoreCase)
            && (t.FirstDeliveryYear is not { } first || first <= nowUtc.Year))];

    /// <summary>The day's market inventory: the listable types, plus every type the operators already use, so those stay visible and a
    /// picker distinct by name resolves them.</summary>
    public static IReadOnlyList<AircraftType> MarketTypes(IEnumerable<AircraftType> types, EconomyOptions economy, DateTime nowUtc,
        IEnumerable<string> operatorTypes)
    {
        var listable = types.ToList();
        var rented = operatorTypes.ToHashSet(StringComparer.Ordinal);
        // Listable types come first, so DistinctBy keeps them and adds an operator type only when
        // it is not already listed; the input is materialised once because it is read twice.
        return [.. ListableTypes(listable, economy, nowUtc).Concat(listable.Where(t => rented.Contains(t.JetCardName))).DistinctBy(t => t.JetCardName)];
    }

    /// <summary>
    /// E.g. 1,234,567 at step 1000 gives 1,235,000, and a half step such as 1,500 goes up to 2,000.
    /// </summary>
    public static decimal RoundTo(decimal value, decimal step) => Math.Round(value / step, 0, MidpointRounding.AwayFromZero) * step;

    /// <summary>Two-line depreciation: from the new price down to the used value at the type's used age, then the past-middle rate (the
    /// type's own if given, else the singular fallback) beyond it, never above the new price. With no used value, one rate for all ages.</summary>
    public static double AgeValue(TypePrices p, double ageYears, FleetOptions o)
    {
        var nominal = (double)p.NewPrice;
        var listed = (double)p.UsedValue;
        var age = Math.Max(0, ageYears);
        // No used price: one depreciation rate for all ages.
        if (listed <= 0)
        {
            return nominal * Math.Pow(1 - o.YearlyValueLossPercent / 100, age);
        }
        if (p.SoldNew && nominal > 0)
        {
            listed = Math.Min(listed, nominal);
            if (age < p.UsedAgeYears)
            {
                // Geometric path from new to used: new 10M and used 5M at 10 years give 10M ×
                // 0.5^0.5 ≈ 7.07M at age 5.
                return nominal * Math.Pow(listed / nominal, age / p.UsedAgeYears);
            }
        }
        // Without a sold-new price, a younger age gives a negative exponent, so the value climbs
        // above the used value and only a positive new price caps it. Past the used age, 5M at 8%
        // five years on is about 3.30M.
        var past = age > p.UsedAgeYears ? p.PastMiddleLossPercent ?? o.YearlyValueLossPercent : o.YearlyValueLossPercent;
        var value = listed * Math.Pow(1 - past / 100, age - p.UsedAgeYears);
        return nominal > 0 ? Math.Min(nominal, value) : value;
    }

    /// <summary>Price at age, airframe hours, and condition vs the typical hours for that age -- each a multiplicative factor on the
    /// age-value curve, the combined factor floored at 5%. <paramref name="hoursPerYear"/> is the expected airframe hours per year (the app
    /// passes <see cref="FleetOptions.HoursPerYear"/> by class), else the typical value.</summary>
    public static decimal Value(TypePrices prices, double ageYears, double airframeHours, double conditionPercent, FleetOptions o, double? hoursPerYear = null)
    {
        var age = Math.Max(0, ageYears);
        var typicalHours = age * (hoursPerYear ?? o.TypicalHoursPerYear);
        // E.g. age 10 at 400 h/yr expects 4000 h. With a cap of 5% or more, 5000 h at 5% per 1000
        // excess takes 5% off, and condition 90 at 0.5 per point takes another 5%, giving a factor
        // of 0.9025.
        var hoursAdj = Math.Clamp(-(airframeHours - typicalHours) / 1000 * o.ValuePercentPer1000ExcessHours, -o.MaxHoursAdjustmentPercent, o.MaxHoursAdjustmentPercent) / 100;
        var condAdj = -(100 - Math.Clamp(conditionPercent, 0, 100)) * o.ValuePercentPerConditionPoint / 100;
        var factor = Math.Max(0.05, (1 + hoursAdj) * (1 + condAdj));
        return RoundTo((decimal)AgeValue(prices, ageYears, o) * (decimal)factor, 1000);
    }

    public static FlightWear FlightWear(double airborneHours, double? touchdownFpm, double overspeedSeconds, double flapOverspeedSeconds, double gearOverspeedSeconds, FleetOptions o)
    {
        // The touchdown rate counts by its magnitude, so a negative vertical speed works too: with
        // a threshold of 600, an 800 fpm landing is 2 hundreds over. No touchdown reading means no
        // heavy-landing wear.
        var heavy = touchdownFpm is { } fpm && Math.Abs(fpm) > o.HeavyLandingFpm ? (Math.Abs(fpm) - o.HeavyLandingFpm) / 100 * o.WearPer100FpmOverHeavy : 0;
        return new(
            Math.Max(0, airborneHours) * o.WearPerFlightHour + o.WearPerCycle,
            heavy,
            Math.Max(0, overspeedSeconds) * o.WearPerSecondOverspeed + Math.Max(0, flapOverspeedSeconds) * o.WearPerSecondFlapOverspeed + Math.Max(0, gearOverspeedSeconds) * o.WearPerSecondGearOverspeed);
    }

    /// <summary>Local midnights passed while the aircraft is not in flight.</summary>
    public static int NightsOutside(DateTime fromUtc, DateTime toUtc, double longitude, IEnumerable<(DateTime OffUtc, DateTime OnUtc)> flights)
    {
        if (toUtc <= fromUtc)
        {
            return 0;
        }
        // Local time comes from longitude alone at 15 degrees per hour, not from time zones:
        // longitude -75 gives -5 h, so local midnight falls at 05:00 UTC.
        var offset = TimeSpan.FromHours(longitude / 15);
        var sorted = flights.ToList();
        var nights = 0;
        // First local midnight after the purchase.
        for (var midnight = (fromUtc + offset).Date.AddDays(1) - offset; midnight <= toUtc; midnight = midnight.AddDays(1))
        {
            // Only a flight that left before the midnight and landed at or after it removes that
            // night, and a midnight falling exactly at toUtc still counts.
            if (!sorted.Any(f => f.OffUtc < midnight && midnight <= f.OnUtc))
            {
                nights++;
            }
        }
        return nights;
    }

    /// <summary>Distance-driven ferry-in estimate: a ferry factor on the distance, flown at the type's cruise, plus a fixed allowance, paid
    /// at the hourly variable cost plus fuel burn times fuel price, plus crew per elapsed ferry day. The elapsed time is interpolated from
    /// the configured hour ranges within and beyond the ferry range.</summary>
    public static (decimal Cost, int Days, double AirframeHours, double ElapsedHours) Ferry(double distanceNm, double cruiseKtas, decimal variablePerHour, double fuelGalPerHour, decimal fuelPricePerGal, FleetOptions o)
    {
        // Interpolates between the two ends of a configured hour range.
        static double Between(double[] ends, double share) => ends[0] + (ends[1] - ends[0]) * Math.Clamp(share, 0, 1);
        if (distanceNm <= 0)
        {
            return (0, 0, 0, 0);
        }
        var airframeDistance = distanceNm * o.FerryDistanceFactor;
        var airframe = cruiseKtas > 0 ? airframeDistance / cruiseKtas + o.FerryAllowanceHours : 0;
        // Elapsed time comes from the hour ranges, not from cruise speed: with FerryRangeNm 2000
        // and FerryHours [4, 10], 1000 nm gives 7 h. Beyond the range, the share runs up to the
        // fixed distance and is clamped at 1.
        var elapsed = Math.Round(distanceNm <= o.FerryRangeNm
            ? Between(o.FerryHours, distanceNm / o.FerryRangeNm)
            : Between(o.FerryBeyondRangeHours, (distanceNm - o.FerryRangeNm) / (10807.282931871372 - o.FerryRangeNm)), 2);
        // At least one crew day is charged, even for a short hop.
        var days = Math.Max(1, (int)Math.Ceiling(elapsed / 24));
        // A cruise of zero or less leaves the airframe hours at zero, so only the crew days are
        // charged.
        var variable = RoundTo((decimal)airframe * (variablePerHour + (decimal)fuelGalPerHour * fuelPricePerGal) + o.FerryCrewUsdPerDay * days, 100);
        return (variable, days, Math.Round(airframe, 2), elapsed);
    }

    /// <summary>The charge at lease end: the condition lost beyond the lease term's fair wear, charged at the value-per-condition-point
    /// rate on the value at the start. Zero when the aircraft came back in fair-or-better condition.</summary>
    public static decimal LeaseWearCharge(decimal valueAtStart, double conditionAtStart, double conditionNow, double years, FleetOptions o)
    {
        var over = conditionAtStart - conditionNow - o.LeaseFairWearPerYear * Math.Max(0, years);
        // E.g. condition falling from 95 to 80 over 3 years, with 3 fair points per year, leaves 6
        // points over; at 0.5% per point on 2,000,000, the charge is 60,000.
        return over <= 0 ? 0 : Math.Round(valueAtStart * (decimal)(over * o.ValuePercentPerConditionPoint / 100), 0, MidpointRounding.AwayFromZero);
    }
}
