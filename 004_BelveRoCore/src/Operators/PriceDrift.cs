/*
 * Moves the shops' price shift, in points, a bounded step per day toward a target set by market
 * pressure. Target turns pressure into the goal, Step advances the stored shift toward it,
 * SaleShift caps that same shift for the sale price, and Settled reports when both pressure and
 * shift are within 0.01 of zero. Caps are taken as absolute values, so a negative cap still gives
 * a symmetric range; with a cap of 5 and one point per aircraft, a pressure of 8 targets 5.
 */
namespace BelveRo.Core.Operators;

/// <summary>
/// The shops' prices following their own pressure, pure (p.156): pressure sets
/// a target shift in points per aircraft, capped at the asking price's bound,
/// and each day steps the shift toward that target at a per-day rate, rounded
/// to three places; the sale price takes the same shift under its own cap.
/// </summary>
public static class PriceDrift
{
    /// <summary>
    /// The target shift a pressure asks for, one point per aircraft and capped
    /// at the price's own bound (p.156).
    /// </summary>
    public static double Target(double pressure, DriftOptions o)
        => Math.Clamp(pressure * o.PointsPerAircraft, -Math.Abs(o.MaxAskingPoints), Math.Abs(o.MaxAskingPoints));

    /// <summary>
    /// One step toward the target, the rate times the days (p.156), never past
    /// the target.
    /// </summary>
    public static double Step(double shift, double target, double days, DriftOptions o)
    {
        // A negative rate or day count gives no reach, so the shift stays where it is.
        var reach = Math.Max(0, o.StepPointsPerDay) * Math.Max(0, days);
        // The move is clamped to the reach, so it stops at the target. Shift 0, target 3, rate 0.5
        // and 2 days give 1; shift 2.8 with the same reach gives 3.
        return Math.Round(shift + Math.Clamp(target - shift, -reach, reach), 3);
    }

    /// <summary>
    /// The drift in points on the sale's own price: the same shift the asking
    /// shows, capped at the sale's own bound.
    /// </summary>
    public static double SaleShift(double askingShift, DriftOptions o)
        => Math.Clamp(askingShift, -Math.Abs(o.MaxSalePoints), Math.Abs(o.MaxSalePoints));

    /// <summary>
    /// Whether nothing drifts any more, pressure spent and shift back at zero
    /// (p.156).
    /// </summary>
    public static bool Settled(double pressure, double shift)
        => Math.Abs(pressure) < 0.01 && Math.Abs(shift) < 0.01;
}
