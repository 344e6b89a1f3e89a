/*
 * Works out the line crew's handling charge as a share of the stop fee, and whether a contract or
 * enough fuel waives it.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Facilities;

/// <summary>
/// The line crew's handling charge, beyond the fuel uplift. Waived under contract, or when the
/// fuel bought clears the threshold for the aircraft's class.
/// </summary>
public sealed class RampFeeOptions
{
    /// <summary>
    /// When false, Waived always returns false; Handling ignores this flag.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>The handling charge as a share of the base stop fee.</summary>
    public double HandlingPercent { get; set; } = 30;

    /// <summary>Gallons of uplift at or above which the handling charge is waived, per class.</summary>
    public Dictionary<string, double> WaiveGallonsByClass { get; set; } = [];
}

public static class RampFees
{
    /// <summary>
    /// The percent is held between 0 and 100, so a stop fee of 400 at 30 percent gives 120.
    /// </summary>
    public static decimal Handling(decimal stopFee, RampFeeOptions o) =>
        Math.Round(stopFee * (decimal)Math.Clamp(o.HandlingPercent, 0, 100) / 100m,
            0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Null when no threshold is listed for the class's rate key, which leaves only a contract to
    /// waive the charge.
    /// </summary>
    public static double? WaiveGallons(AircraftClass c, RampFeeOptions o) =>
        o.WaiveGallonsByClass.TryGetValue(ClassProfiles.RateKey(c), out var g) ? g : null;

    /// <summary>
    /// A contract waives regardless of gallons; otherwise the uplift must reach the threshold, and
    /// exactly 200 against 200 counts.
    /// </summary>
    public static bool Waived(AircraftClass c, double gallonsBought, bool underContract, RampFeeOptions o) =>
        o.Enabled && (underContract || WaiveGallons(c, o) is { } gallons && gallonsBought >= gallons);
}
