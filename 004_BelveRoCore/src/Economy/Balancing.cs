/*
 * Works out whole-dollar yearly and round-trip results for one aircraft type and judges them
 * against the balancing thresholds. Check drives it: it runs Year at the well-run and low-use
 * hours, runs Trip once per configured leg length, and builds the rule list from those results.
 * Year and Trip both charge the type's fixed cost plus AverageYearlyInterest, Year as a yearly
 * line and Trip as a share per block-hour.
 */
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Economy;

/// <summary>Balances a type over a year of work and over single round trips, so it can be checked that its rate covers what it costs to run.</summary>
public static class Balancing
{
    /// <summary>One year at the block structure the options describe, on one type.</summary>
    public static YearResult Year(TypeEconomics t, double hours, EconomyOptions e)
    {
        var b = e.Balancing;
        var scaledRate = t.RatePerHour.Value * e.Scale;
        // Example: 1,000 h at 60% gives 600 occupied and 400 idle hours. With 2 h legs that is 500
        // legs, 300 of them occupied. An average leg of zero or less counts no legs, which avoids
        // a division by zero.
        var occupied = hours * b.OccupiedSharePercent / 100.0;
        var idle = hours - occupied;
        var legs = b.AverageLegHours > 0 ? hours / b.AverageLegHours : 0;
        var occupiedLegs = b.AverageLegHours > 0 ? occupied / b.AverageLegHours : 0;

        // Fees earn only on occupied legs but are charged as a cost on every leg below. Idle hours
        // earn only their sold share, at the empty-leg percent of the scaled rate.
        var revenue = scaledRate * (decimal)occupied
            + scaledRate * e.EmptyLegRatePercent / 100m * (decimal)(idle * b.EmptyHoursSoldPercent / 100.0)
            + e.FeesFor(t.Class) * (decimal)occupiedLegs;

        return new YearResult(
            hours,
            Money(revenue),
            Money((decimal)(hours * t.FuelBurnGalPerHour.Value) * e.Fuel.PricePerUsGallon),
            Money(t.NonFuelVariablePerHour.Value * (decimal)hours),
            Money(e.FeesFor(t.Class) * (decimal)legs),
            Money(t.FixedPerYear.Value),
            Money(AverageYearlyInterest(t.PriceNewUsd.Value, b)));
    }

    /// <summary>One block check: a round trip of the same leg, one occupied leg out and one empty leg back.</summary>
    public static TripResult Trip(TypeEconomics t, double legHours, EconomyOptions e)
    {
        var b = e.Balancing;
        var scaledRate = t.RatePerHour.Value * e.Scale;
        // The return leg is sold in full at the empty-leg percent, but only the occupied leg earns
        // a fee, while the cost below pays the fee twice.
        var revenue = scaledRate * (decimal)legHours
            + e.FeesFor(t.Class)
            + scaledRate * e.EmptyLegRatePercent / 100m * (decimal)legHours;

        var tripHours = 2 * legHours;
        var annual = t.FixedPerYear.Value + AverageYearlyInterest(t.PriceNewUsd.Value, b);
        // Fixed cost and interest are spread over the well-run hours: $500,000 a year over 1,000 h
        // adds $500 per block-hour, applied to both legs. With no well-run hours there is no
        // share.
        var hourly = b.WellRunHoursPerYear > 0 ? annual / (decimal)b.WellRunHoursPerYear : 0m;

        var cost = (decimal)(tripHours * t.FuelBurnGalPerHour.Value) * e.Fuel.PricePerUsGallon
            + t.NonFuelVariablePerHour.Value * (decimal)tripHours
            + 2 * e.FeesFor(t.Class)
            + hourly * (decimal)tripHours;

        return new TripResult(legHours, Money(revenue), Money(cost));
    }

    /// <summary>The interest paid over the loan's term on the financed part of the purchase price, averaged per year.</summary>
    public static decimal AverageYearlyInterest(decimal price, BalancingOptions b)
    {
        var financed = price * (1m - b.LoanDownPaymentPercent / 100m);
        // A price the down payment covers, or a term or rate that is not positive, charges nothing
        // and keeps the payment formula below from dividing by zero.
        if (financed <= 0 || b.LoanTermYears <= 0 || b.LoanInterestPercent <= 0) return 0m;
        var monthly = (double)b.LoanInterestPercent / 100.0 / 12.0;
        var n = b.LoanTermYears * 12;
        // Level monthly payment of an amortized loan. Example: $800,000 financed at 6% over 10
        // years is 120 payments of about $8,882. That is about $265,800 of interest in total, or
        // about $26,580 a year.
        var payment = (double)financed * monthly / (1 - Math.Pow(1 + monthly, -n));
        return ((decimal)(payment * n - (double)financed)) / b.LoanTermYears;
    }

    /// <summary>Runs the well-run and low-use years and every trip check on one type, and lists each rule with its outcome.</summary>
    public static TypeReport Check(TypeEconomics t, EconomyOptions e)
    {
        // An incomplete type gets null years, no trips and one failing Data rule that lists what
        // is missing.
        if (!t.IsComplete)
            return new TypeReport(t, null, null, [], [new RuleResult("Data", false, "Missing " + string.Join(", ", t.Missing))]);

        var b = e.Balancing;
        var wellRun = Year(t, b.WellRunHoursPerYear, e);
        var low = Year(t, b.LowHoursPerYear, e);
        var trips = b.TripCheckLegHours.Select(h => Trip(t, h, e)).ToList();

        var rules = new List<RuleResult>();
        // The margin rule is added only when exactly two bounds are given, and both bounds count
        // as inside the band.
        if (b.TargetMarginPercent is [var min, var max])
        {
            rules.Add(new RuleResult("Well-run margin", wellRun.MarginPercent >= min && wellRun.MarginPercent <= max,
                $"{wellRun.MarginPercent:0.0}% at {b.WellRunHoursPerYear:0} h/yr (target {min:0}–{max:0}%)"));
        }
        // Passes when the low-use year loses money, so a profit at low use shows as a failure.
        rules.Add(new RuleResult("Low use loses", low.Net < 0m, $"{Signed(low.Net)} at {b.LowHoursPerYear:0} h/yr"));
        rules.Add(new RuleResult("Class can profit", wellRun.Net > 0m, $"{Signed(wellRun.Net)} at {b.WellRunHoursPerYear:0} h/yr"));
        foreach (var trip in trips)
        {
            rules.Add(new RuleResult($"{trip.LegHours:0.#} h leg pays", trip.Net >= 0m, Signed(trip.Net) + " with the empty return sold"));
        }

        return new TypeReport(t, wellRun, low, trips, rules);
    }

    /// <summary>
    /// Whole dollars with halves rounded away from zero: 2.5 becomes 3 and -2.5 becomes -3.
    /// </summary>
    private static decimal Money(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Invariant culture fixes the grouping whatever the machine locale: 1234 prints +$1,234, -1234
    /// prints -$1,234 and zero prints $0.
    /// </summary>
    private static string Signed(decimal v) => v.ToString("+$#,0;-$#,0;$0", CultureInfo.InvariantCulture);
}
