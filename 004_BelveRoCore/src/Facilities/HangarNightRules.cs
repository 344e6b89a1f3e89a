/*
 * Prices hangar storage from the airport's monthly rent. Month scales that rent by the FBO tier's
 * factor. Night divides the month by BreakEvenNights, so 2,100 over 7 nights is 300 a night. An
 * event multiplier only ever raises that price, and a break-even of zero or less makes nights
 * free. SettingBooks decides from the overnight setting and the forecast whether tonight's night
 * is bought; Freezing books at or below 0 °C or when precipitation is forecast.
 */
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Facilities;

public sealed class HangarNightOptions
{
    public bool Enabled { get; set; }

    /// <summary>Nights a month at which paying by the night costs the same as the monthly charge.</summary>
    public double BreakEvenNights { get; set; } = 7;
}

/// <summary>What an aircraft stored under a roof costs a month, a night, and whether tonight you buy the night.</summary>
public static class HangarNights
{
    /// <summary>Scale on the airport's hangar charge for the FBO's tier; 1 when the tier is unknown or not listed.</summary>
    public static double TierFactor(FboTier? tier, FacilityOptions o) =>
        tier is { } t && o.Basing.HangarTierFactor.TryGetValue(t.ToString(), out var f) ? f : 1;

    /// <summary>
    /// A rent of 1,400 at a tier factor of 1.5 gives 2,100, rounded to whole dollars.
    /// </summary>
    public static decimal Month(decimal airportMonthlyRent, FboTier? tier, FacilityOptions o) =>
        Math.Round(airportMonthlyRent * (decimal)TierFactor(tier, o), 0, MidpointRounding.AwayFromZero);

    /// <summary>What one night costs at this airport: the FBO's monthly facility charge over the break-even night count.</summary>
    public static decimal Night(decimal airportMonthlyRent, FboTier? tier, FacilityOptions o,
        decimal eventMultiplier = 1m) =>
        o.HangarNights.BreakEvenNights <= 0
            ? 0
            : Math.Round(Month(airportMonthlyRent, tier, o) / (decimal)o.HangarNights.BreakEvenNights
                * Math.Max(1m, eventMultiplier), 0, MidpointRounding.AwayFromZero);

    /// <summary>Whether the overnight setting books a hangar tonight.</summary>
    public static bool SettingBooks(HangarOvernight setting, double? temperatureC, bool precipitationForecast) =>
        setting switch
        {
            HangarOvernight.Freezing => temperatureC <= 0 || precipitationForecast,
            HangarOvernight.Always => true,
            _ => false
        };
}
