/*
 * Gives long flights extra loyalty. Factor turns block hours into a multiplier of at least 1,
 * capped at Max, and Extra takes own × (factor − 1) of the flight's gain. Any disabled,
 * non-positive or non-finite setting makes the factor 1.
 */
namespace BelveRo.Core.Reputation;

/// <summary>
///     The options the length-of-flight loyalty bonus reads, off the settings file.
/// </summary>
public sealed class LengthLoyaltyOptions
{
    public bool Enabled { get; set; }

    /// <summary>
    ///     Block hours a flight must exceed before the bonus starts.
    /// </summary>
    public double FromHours { get; set; }

    /// <summary>
    ///     Factor added for each hour above FromHours.
    /// </summary>
    public double PerHour { get; set; }

    /// <summary>The highest factor.</summary>
    public double Max { get; set; }
}

/// <summary>
///     The length-of-flight loyalty bonus: a flight longer than a set number of block hours gains extra loyalty.
/// </summary>
public static class LengthLoyalty
{
    /// <summary>The extra loyalty on a flight's own gain; 0 when off or not above FromHours.</summary>
    public static double Extra(double own, double blockHours, LengthLoyaltyOptions o)
    {
        var f = Factor(blockHours, o);
        // Zero, negative or non-finite gains earn no extra.
        return f <= 1 || own <= 0 || !double.IsFinite(own) ? 0 : own * (f - 1);
    }

    /// <summary>The length-of-flight factor on a block time; 1 (none) when off, unset, or not above FromHours.</summary>
    public static double Factor(double blockHours, LengthLoyaltyOptions? o)
    {
        if (o is not { Enabled: true } || !(o.PerHour > 0) || !(o.Max > 1)
                                       || !double.IsFinite(blockHours) || !double.IsFinite(o.PerHour)
                                       || !double.IsFinite(o.FromHours) || !double.IsFinite(o.Max))
            return 1;
        // A negative FromHours counts as 0. With FromHours 4, PerHour 0.05 and Max 1.5, a 10 h
        // flight is 6 hours above, giving 1.3, and a 14 h flight reaches the cap of 1.5.
        var above = blockHours - Math.Max(0, o.FromHours);
        return above <= 0 ? 1 : Math.Round(Math.Min(1 + above * o.PerHour, o.Max), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>The "+N loyalty" bit of the logged event's words (a flight's gain); empty at 0.</summary>
    public static string Words(double blockHours, double extra)
    {
        // The extra is rounded to one place first, so 0.04 becomes 0 and gives an empty result.
        // NaN also fails the r > 0 test.
        var r = Math.Round(extra, 1, MidpointRounding.AwayFromZero);
        return !(r > 0)
            ? ""
            : FormattableString.Invariant($", a {blockHours:0.#} h trip: {"+"}{r:0.#} loyalty");
    }
}
