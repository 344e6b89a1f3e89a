/*
 * Prices owner rental offers against the game's rate, decides whether simulated pool renters take
 * an airframe on a pool day, and turns handback damage into a money charge. Every method is static
 * and pure, reading its settings from FleetOptions. NpcFlying hands its hours to NpcCycles, and
 * ChargedPoints produces the points that DamageCharge converts to dollars. Day handling works in
 * local solar time derived from longitude, converting back to UTC only for the window end.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Fleet;

/// <summary>Rent-out arithmetic: pricing from the game's own rate, the NPC
/// renter deciding, and paying for damage on the airframe's value.</summary>
public static class RentOutRules
{
    /// <summary>The band an offer may be priced within — either order of the two
    /// percentages, each end rounded to $10, the minimum at least $10 and the maximum
    /// never below the minimum.</summary>
    public static (decimal Minimum, decimal Maximum) RateBand(decimal gameRate, FleetOptions o)
    {
        // Any option array that is not exactly two entries falls back to 100% at both ends,
        // collapsing the band to the rounded game rate.
        var band = o.RentOutRatePercent is { Length: 2 } r ? (r[0], r[1]) : (100, 100);
        // Example: game rate 250 with percents [120, 80] gives a minimum of 250 × 80% = 200 and a
        // maximum of 300, whichever order the two are stored in.
        var minimum = Math.Max(10m,
            AircraftMarket.RoundTo(gameRate * (decimal)Math.Min(band.Item1, band.Item2) / 100m, 10m));
        // Clamping the maximum to the minimum matters when the $10 floor lifts the minimum above a
        // rounded maximum, as with tiny game rates.
        return (minimum, Math.Max(minimum,
            AircraftMarket.RoundTo(gameRate * (decimal)Math.Max(band.Item1, band.Item2) / 100m, 10m)));
    }

    /// <summary>The standing terms an offer pins: a daily minimum, a refundable deposit.</summary>
    public static (decimal DailyMinimum, decimal Deposit) Terms(decimal hourly, FleetOptions o)
    {
        // Example: hourly 150 with a 3-hour daily minimum gives 450.
        var floor = AircraftMarket.RoundTo(hourly * (decimal)o.RentalDailyMinimumHours, 10m);
        // The deposit is the already rounded floor times the deposit days and is not rounded
        // again, so 450 × 2 days gives 900.
        return (floor, floor * (decimal)o.RentalDepositDays);
    }

    /// <summary>May this airframe be offered at all? Never a rented one, and only under a
    /// tenure the options allow.</summary>
    public static bool CanOffer(AircraftTenure tenure, FleetOptions o)
        => tenure != AircraftTenure.Rented
           && o.RentOutTenures.Contains(tenure.ToString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>The pool's mean rental, as the NPC-chance formula wants it.</summary>
    public static double MeanNpcHours(FleetOptions o) => o.RentOutNpcHoursPerDay is { Length: 2 } h
        ? (h[0] + h[1]) / 2.0
        : 0;

    /// <summary>Chance PER DAY that some pool renter takes THIS airframe:
    /// the class's daily demand in rentals (demand hours over the
    /// mean rental) × the game's rate over the owner's rate, raised to elasticity. Capped.
    /// Zero when the option's off, there is no pool demand at all, or either rate is not
    /// positive.</summary>
    public static double NpcChance(AircraftClass c, decimal gameRate, decimal ownerRate, FleetOptions o)
    {
        var hours = MeanNpcHours(o);
        // These checks run first so that the division by hours below and the division by ownerRate
        // can never see zero.
        if (!o.RentOutNpcRenters || hours <= 0 || gameRate <= 0 || ownerRate <= 0)
            return 0;
        // Example: 300 class hours a year at 50% demand is 150 hours, about 0.411 a day, divided
        // by a 3-hour mean rental, about 0.137 rentals a day.
        var dailyDemand = o.HoursPerYear(c) * o.RentOutNpcDemandPercent / 100.0 / 365.0 / hours;
        // An owner pricing under the game rate raises the pull above 1; for instance, game 200
        // over owner 250 with elasticity 2 gives 0.64, so the chance above becomes about 0.088.
        var pull = Math.Pow((double)(gameRate / ownerRate), o.RentOutNpcPriceElasticity);
        return Math.Clamp(dailyDemand * pull, 0, o.RentOutNpcMaxChance);
    }

    /// <summary>The pool's local solar time. Longitude given east-positive; the whole
    /// solar offset lives here.</summary>
    public static DateTime LocalSolar(DateTime utc, double longitude) => utc + TimeSpan.FromHours(longitude / 15.0);

    /// <summary>Where THIS solar day's renting window ends, as a UTC instant — or null
    /// before the window opens, or when less than an hour of it remains.</summary>
    public static DateTime? NpcDayEnds(DateTime utc, double longitude, FleetOptions o)
    {
        // Fifteen degrees of longitude per hour: longitude −90 shifts UTC back six hours.
        var local = LocalSolar(utc, longitude);
        var end = local.Date.AddHours(o.RentOutNpcToLocalHour);
        // Example with a window from 8 to 20: at local 18:30, 1.5 h remain, so the result is UTC
        // plus 1.5 h. At 19:15 only 45 minutes remain, and at 07:00 the window has not opened, so
        // both give null.
        return local.Hour < o.RentOutNpcFromLocalHour || end - local < TimeSpan.FromHours(1)
            ? null
            : utc + (end - local);
    }

    /// <summary>The pool's day as a date — the local solar time shifted back by the
    /// window's opening hour, so a window never splits across two dates.</summary>
    public static DateTime NpcDay(DateTime utc, double longitude, FleetOptions o)
        => (LocalSolar(utc, longitude) - TimeSpan.FromHours(o.RentOutNpcFromLocalHour)).Date;

    /// <summary>The day's draw as FLYING: a fraction over [Min, Max] hours,
    /// rounded to a tenth of an hour, with the cycle estimate the same draw implies.</summary>
    public static (double Hours, int Cycles) NpcFlying(double draw, FleetOptions o)
    {
        // With no valid two-entry band both ends are zero, so every draw yields zero hours and
        // therefore zero cycles.
        var band = o.RentOutNpcHoursPerDay is { Length: 2 } h ? (h[0], h[1]) : (0, 0);
        // Example: band [2, 6] and draw 0.37 give 2 + 4 × 0.37 = 3.48, rounded to 3.5; draws
        // outside 0..1 are pinned to the band's ends.
        var hours = Math.Round(
            Math.Min(band.Item1, band.Item2) + (Math.Max(band.Item1, band.Item2) - Math.Min(band.Item1, band.Item2))
            * Math.Clamp(draw, 0, 1), 1);
        return (hours, NpcCycles(hours, o));
    }

    /// <summary>The cycle estimate a flown draw implies — zero flying, zero landings,
    /// otherwise at least one.</summary>
    public static int NpcCycles(double hours, FleetOptions o)
        => hours <= 0 ? 0 : Math.Max(1, (int)Math.Round(
            hours / Math.Max(0.1, o.RentOutNpcHoursPerCycle), MidpointRounding.AwayFromZero));

    /// <summary>The airframe wear a day's draw adds — per flight hour and per cycle,
    /// rounded to the thousandth.</summary>
    public static double NpcWear(double hours, int cycles, FleetOptions o)
        => Math.Round(hours * o.WearPerFlightHour + cycles * o.WearPerCycle, 3);

    /// <summary>The points charged for handback state. Whether the
    /// renter pays for ordinary use wear is the operator's choice; heavy landing and
    /// overspeed are always charged, plus the crash loss when crashed. Clamped at zero,
    /// rounded to the thousandth.</summary>
    public static double ChargedPoints(FlightWear wear, double factor, bool crashed, FleetOptions o)
    {
        if (!o.RentOutDamageCharged)
            return 0;
        // The factor scales only the flight wear, and the crash loss is added unscaled. Example:
        // use 1.0, heavy 0.4, overspeed 0.1, factor 2 with use wear not charged gives 1.0 point.
        var points = (o.RentOutRenterPaysUseWear ? wear.Total : wear.HeavyLanding + wear.Overspeed) * factor
                     + (crashed ? o.CrashConditionLoss : 0);
        // Negative wear or factor cannot turn into a credit, because the sum is floored at zero.
        return Math.Round(Math.Max(0, points), 3);
    }

    /// <summary>The money of it: points × airframe value × the operator's direction
    /// (whole dollars). Value zero → charge zero.</summary>
    public static decimal DamageCharge(decimal value, double points, FleetOptions o)
        => points <= 0 || value <= 0 ? 0
            : Math.Round(value * (decimal)(points * o.ValuePercentPerConditionPoint / 100.0),
                0, MidpointRounding.AwayFromZero);
}
