/*
 * Turns counts of served and unserved charter offers into a regional pay percentage. Count decays
 * the old tallies by elapsed days and adds new offers. ServedPercent turns the tallies into a
 * share, and TargetPercent maps that share onto a pay target. Next moves the stored pay toward
 * that target by at most a daily step. Scale and Note then apply the result to a payout and
 * describe it. Every step reads one shared DemandOptions, which must be the same across the calls.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Market;

/// <summary>One region's decaying tally of offers made and not taken overnight.</summary>
/// <remarks>
/// How a payout is JUDGED, not how much it pays. A destination the charters are passing on
/// accumulates a high rate; a coveted one a low rate.
/// </remarks>
public static class RegionDemand
{
    /// <summary>The decayed count and the offers that arrived since it was taken.</summary>
    public static (double Served, double Unserved) Count(
        double served, double unserved, double days, int newlyServed, int newlyUnserved, DemandOptions o)
    {
        // The weight falls exponentially with elapsed days: with a 14-day window, 14 days leave a
        // weight of about 0.37. Negative days are clamped to zero, so the weight never exceeds
        // one, and a window of zero or less gives a weight of zero, which drops all history.
        var decay = o.ServiceWindowDays > 0 ? Math.Exp(-Math.Max(0, days) / o.ServiceWindowDays) : 0;
        // Negative new counts are clamped to zero, so a tally never falls below its decayed value.
        return (
            served * decay + Math.Max(0, newlyServed),
            unserved * decay + Math.Max(0, newlyUnserved));
    }

    /// <summary>The share of judged offers a region's operators have been FLOWN, not simply offered to.</summary>
    public static double? ServedPercent(double served, double unserved, DemandOptions o)
    {
        // A null result means "not enough evidence", and TargetPercent then keeps the usual rate
        // of 100.
        var judged = served + unserved;
        // The MinJobs test applies to the decayed sum, so a region that goes quiet drops back to
        // null as its counts fade.
        return judged <= 0 || judged < o.MinJobs ? null : 100.0 * served / judged;
    }

    /// <summary>The pay, as a percentage of the usual rate, the share above pays for.</summary>
    /// <remarks>
    /// A serving share AT the target pays the usual rate. Below it the pay rises toward the
    /// maximum, above it the pay falls toward the minimum, each along its own line.
    /// </remarks>
    public static double TargetPercent(double served, double unserved, DemandOptions o)
    {
        // If no share can be judged yet, the region gets the usual rate.
        if (ServedPercent(served, unserved, o) is not { } s) return 100;

        // The target is clamped to 1–99, so neither denominator below can be zero.
        var target = Math.Clamp(o.TargetServedPercent, 1, 99);
        // With target 60, maximum 150 and a share of 30, the pay is 100 + 50 × 30 / 60 = 125. With
        // minimum 80 and a share of 80, it is 100 − 20 × 20 / 40 = 90. The maximum is forced to at
        // least 100 and the minimum to at most 100, so each line runs the right way from 100.
        return s <= target
            ? 100 + (Math.Max(100, o.MaxPayoutPercent) - 100) * (target - s) / target
            : 100 - (100 - Math.Min(100, o.MinPayoutPercent)) * (s - target) / (100 - target);
    }

    /// <summary>The pay after some days of being approached, moved toward its target, boundedly.</summary>
    public static double Next(double current, double target, double days, DemandOptions o)
    {
        // The bounds are widened to include 100, the same way as in TargetPercent, so the usual
        // rate is always reachable.
        var lo = Math.Min(100, o.MinPayoutPercent);
        var hi = Math.Max(100, o.MaxPayoutPercent);
        // With a step of 2 per day over 3 days the reach is 6, so pay at 100 aiming at 125 becomes
        // 106. A zero or negative step freezes the pay.
        var reach = Math.Max(0, o.MaxChangePercentPerDay) * Math.Max(0, days);
        // The result is rounded to two places after clamping, so a stored value stays within the
        // bounds.
        return Math.Round(Math.Clamp(current + Math.Clamp(target - current, -reach, reach), lo, hi), 2);
    }

    /// <summary>The exact rounding the charter-price rule uses, so a named payout and a judged one
    /// can never drift apart by cents.</summary>
    public static decimal Scale(decimal payoutPercent, double demandPercent)
        => Math.Round(payoutPercent * (decimal)demandPercent / 100m, 1, MidpointRounding.AwayFromZero);

    /// <summary>What a judged payout means, in words, for the screen.</summary>
    /// <remarks>
    /// <c>null</c> at the usual rate and thereabouts, and where there is nothing judged to judge.
    /// </remarks>
    public static string? Note(decimal? demandPercent)
        => demandPercent is not { } d || Math.Abs(d - 100) < 1 ? null
            : d > 100 ? $"Pays {d - 100:0}% above the usual rate: few operators fly this area's work."
            : $"Pays {100 - d:0}% below the usual rate: many operators compete for this area's work.";
}

/// <summary>How per-region charter demand is judged.</summary>
public sealed class DemandOptions
{
    /// <summary>Whether a region's closure shows in its charter pay. OFF keeps the usual rates exactly.</summary>
    public bool Enabled { get; set; }

    /// <summary>The time, in days, over which a counted offer decays.</summary>
    public double ServiceWindowDays { get; set; }

    /// <summary>The share of open charter work a region's operators take that reads as normal.</summary>
    public double TargetServedPercent { get; set; }

    /// <summary>The pay at a NIL share of served work.</summary>
    public double MaxPayoutPercent { get; set; }

    /// <summary>The pay at a SATURATED share of served work. BELOW the usual rate, but not to a floor.</summary>
    public double MinPayoutPercent { get; set; }

    /// <summary>The most pay may move in one day, so a fortnight of flying is felt.</summary>
    public double MaxChangePercentPerDay { get; set; }

    /// <summary>Fewer judged offers than this mean nothing yet, and leave a region at the usual rate.</summary>
    public double MinJobs { get; set; }
}
