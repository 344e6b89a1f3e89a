/*
 * Prices a flight from its log, or predicts one from distance. Compute takes the fuel burn from
 * the log's weights, converts it to gallons by the configured density and prices it. It adds
 * per-type hourly upkeep over ActiveBlockHours and, once landed, one stop's fees. Estimate uses
 * per-hour burn and cruise speed instead, and RepositionText words its result. Dollar figures pass
 * through Money.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Economy;

/// <summary>
/// Derived cost of one flight, whether it is still en route or already logged.
/// Fuel is the fuel the aircraft actually used, derived from its logged weights,
/// not what you were charged:
///     block out − block in
/// (falling back to the landing, then the take-off figure, for a log that has
/// not blocked in yet).
/// </summary>
public static class FlightCosts
{
    /// <summary>
    /// Example: block-out 5,000 lb, landing 3,200 lb, no block-in gives 1,800 lb burned, about
    /// 268.7 gal at 6.7 lb/gal. The class fee applies when a class is given, the flat per-stop fee
    /// otherwise.
    /// </summary>
    public static FlightCost Compute(FlightLog log, string typeKey,
        EconomyOptions economy, AircraftClass? aircraftClass = null)
    {
        var hours = ActiveBlockHours(log);
        var start = log.FuelBlockOutLb;
        var end = log.FuelBlockInLb ?? log.FuelLandingLb ?? log.FuelTakeoffLb ?? start;
        // Clamped at zero, so a refuel between weights never yields a negative burn; with no
        // block-out weight the burn is zero.
        var burned = start is { } s && end is { } e1 ? Math.Max(0, s - e1) : 0;
        var gallons = economy.Fuel.DensityLbPerUsGallon > 0
            ? burned / (double)economy.Fuel.DensityLbPerUsGallon
            : 0;
        // A type with no cost entry has no hourly upkeep.
        var rate = economy.CostsFor(typeKey)?.NonFuelVariableCostPerBlockHour ?? 0m;
        return new FlightCost(
            BlockHours: Math.Round(hours, 2),
            FuelBurnLb: Math.Round(burned),
            FuelGallons: Math.Round(gallons, 1),
            Fuel: Money((decimal)gallons * economy.Fuel.PricePerUsGallon),
            Variable: Money(rate * (decimal)hours),
            Fees: log.LandingUtc != null
                ? (aircraftClass is { } cls ? economy.FeesFor(cls) : economy.FeesPerStop)
                : 0m);
    }

    /// <summary>
    /// Active block time: block-out to block-in (or landing), less the paused
    /// and interrupted time.
    /// </summary>
    public static double ActiveBlockHours(FlightLog log)
    {
        // Example: out 10:00, in 12:30, 900 s paused gives (9,000 − 900) / 3,600 = 2.25 h. With no
        // block-in or landing the end stays at the start, which gives zero.
        var downAt = log.BlockOutUtc;
        var upAt = log.BlockInUtc ?? log.LandingUtc ?? downAt;
        if (downAt is not { } from || upAt is not { } to || to <= from)
        {
            return 0;
        }

        var gaps = Math.Max(0, log.PausedSeconds) + Math.Max(0, log.InterruptedSeconds);
        return Math.Max(0, (to - from).TotalSeconds - gaps) / 3600.0;
    }

    /// <summary>
    /// The seconds of a logged flight that were gaps: paused or interrupted.
    /// </summary>
    public static double Gaps(FlightLog log) =>
        Math.Max(0, log.PausedSeconds) + Math.Max(0, log.InterruptedSeconds);

    /// <summary>
    /// Airborne hours of a logged flight from take-off up to <paramref name="end"/>,
    /// less the gaps that could not have fallen in the block time outside the
    /// air leg.
    /// </summary>
    public static double AirborneActiveHours(FlightLog log, DateTime end)
    {
        if (log.TakeoffUtc is not { } takeoff || end <= takeoff)
        {
            return 0;
        }

        var span = (end - takeoff).TotalSeconds;
        var blockSpan = log.BlockOutUtc is { } blockOut
            && (log.BlockInUtc ?? end) is var blockIn && blockIn > blockOut
            ? (blockIn - blockOut).TotalSeconds
            : span;
        // Gaps that fit in the block time outside the air leg are taken as spent on the ground.
        // Example: block 10,800 s, airborne 9,000 s, gaps 2,400 s, so 600 s come off the air time,
        // giving 2.33 h.
        var gaps = Math.Max(0, Gaps(log) - Math.Max(0, blockSpan - span));
        return Math.Max(0, span - gaps) / 3600.0;
    }

    /// <summary>
    /// Block time and the cost of fuel, upkeep and fees for flying an aircraft
    /// `nm` miles, or null when there is no distance or the aircraft has no
    /// cruise speed.
    /// </summary>
    public static (double Hours, decimal Cost)? Estimate(
        double nm, AircraftType type, EconomyOptions economy)
    {
        // Max cruise is preferred, then jet-card cruise; neither means no estimate.
        var cruise = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0;
        if (cruise <= 0 || nm <= 0)
        {
            return null;
        }

        var hours = Charters.CharterPricing.EstimateBlockHours(nm, cruise, economy.BlockTime);
        // Keyed by jet-card name, where Compute takes the caller's type key.
        var perType = economy.CostsFor(type.JetCardName);
        var fuel = (decimal)((perType?.FuelBurnGalPerBlockHour ?? 0) * hours)
            * economy.Fuel.PricePerUsGallon;
        var variable = (perType?.NonFuelVariableCostPerBlockHour ?? 0m) * (decimal)hours;
        return (hours, Money(fuel + variable + economy.FeesFor(type.Class)));
    }

    /// <summary>
    /// A plain-language figure for positioning an aircraft `nm` miles to a charter
    /// from a base: roughly how many hours and how much fuel/upkeep, with the
    /// distance, so an operator sees the tradeoff rather than just a mile count.
    /// </summary>
    public static string RepositionText(double nm, string fromIcao,
        AircraftType? type, EconomyOptions economy)
    {
        if (type == null || Estimate(nm, type, economy) is not { } est)
        {
            return $"{nm:N0} nm from {fromIcao}";
        }

        return $"{nm:N0} nm from {fromIcao}, about {est.Hours:0.0} h and "
            + $"{Usd.Text(est.Cost)} in fuel, upkeep and fees";
    }

    /// <summary>
    /// Halves round away from zero: 12.5 becomes 13, −12.5 becomes −13.
    /// </summary>
    private static decimal Money(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);
}
