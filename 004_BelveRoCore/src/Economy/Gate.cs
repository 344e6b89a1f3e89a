/*
 * Decides whether an aircraft class pays its way under the given economy settings. CostsOf gathers
 * the class's yearly owning costs (first officer, hangar, average loan interest and depreciation)
 * from its cost record. Check scales the class's hourly rate, builds a well-run year and a low-use
 * year from the balancing options, prices each check leg, and turns these into pass or fail rules.
 * When the rate or the costs are missing, Check returns one failing Data rule and no years or
 * trips. Money rounds every amount to whole dollars, and Signed formats amounts for the rule
 * messages.
 */
namespace BelveRo.Core.Economy;

/// <summary>
/// Factors applied to the hourly rate before a class is checked.
/// <see cref="None"/> changes nothing.
/// </summary>
public sealed record GatePricing(
    double AircraftFactor = 1.0,
    double BilledPerFlownHour = 1.0,
    // Multiplies the rate charged for occupied hours only.
    double PassengerFactor = 1.0)
{
    /// <summary>Changes nothing.</summary>
    public static readonly GatePricing None = new(1.0, 1.0, 1.0);
}

/// <summary>
/// Whether <c>EconomyOptions</c> makes one aircraft class pay its way.
/// </summary>
public static class Gate
{
    public static GateCosts? CostsOf(Domain.AircraftType type, EconomyOptions e, GateAssumptions a)
    {
        var costs = e.CostsFor(type.JetCardName);
        var value = costs?.MarketValueUsd ?? 0m;
        // Without positive fuel burn, non-fuel variable cost and market value there is nothing to
        // measure, so the caller gets null rather than a partial cost set.
        if (costs == null || costs.FuelBurnGalPerBlockHour <= 0
            || costs.NonFuelVariableCostPerBlockHour <= 0 || value <= 0) return null;

        // A missing MinCrew counts as one pilot, and only crews of two or more pay for a first
        // officer.
        var crew = type.MinCrew ?? 1;
        var firstOfficer = crew >= 2 ? Money(Crew.CrewRules.PerPilotYearly(type, costs)) : 0m;
        // A cost record with no "Hangar" entry yields zero from GetValueOrDefault, so renting then
        // adds nothing.
        var hangar = a.RentsHangar
            ? Money(costs.FixedCostsPerYear.GetValueOrDefault("Hangar") * (decimal)a.HangarTierFactor)
            : 0m;
        // This average yearly loan interest becomes InterestPerYear on the result.
        var outstanding = Balancing.AverageYearlyInterest(value, new BalancingOptions
        {
            LoanDownPaymentPercent = a.LoanDownPaymentPercent,
            LoanTermYears = a.LoanTermYears,
            LoanInterestPercent = a.LoanRatePercent,
        });
        // A 2,000,000 value losing 5% a year gives 100,000 of depreciation.
        var depreciation = Money(value * (decimal)(a.YearlyValueLossPercent / 100));

        return new GateCosts(crew, costs.FuelBurnGalPerBlockHour,
            costs.NonFuelVariableCostPerBlockHour, firstOfficer, hangar,
            value, outstanding, depreciation);
    }

    /// <summary>
    /// The economy's scale and the pricing factors are applied to the hourly rate here,
    /// then a well-run year, a low-use year and each check leg are measured against it.
    /// </summary>
    public static GateReport Check(Domain.AircraftType type, EconomyOptions e, GateAssumptions a,
        GatePricing? pricing = null)
    {
        var t = TypeEconomics.From(type, e);
        var p = pricing ?? GatePricing.None;
        var c = CostsOf(type, e, a);
        var crew = type.MinCrew ?? 1;
        // The cost record is looked up again because c is null when any cost figure is missing,
        // and the fallback report still shows whatever is known.
        var costs = e.CostsFor(type.JetCardName);

        if (t.RatePerHour == null || c is null)
        {
            // The single failing "Data" rule lists t.Missing, and both years are null.
            return new GateReport(t, crew,
                crew >= 2 ? Money(Crew.CrewRules.PerPilotYearly(type, costs!)) : 0m,
                a.RentsHangar && costs != null
                    ? Money(costs.FixedCostsPerYear.GetValueOrDefault("Hangar") * (decimal)a.HangarTierFactor)
                    : 0m,
                costs?.MarketValueUsd ?? 0m,
                null, null, System.Array.Empty<GateTrip>(),
                new[] { new RuleResult("Data", false,
                    "Missing " + string.Join(", ", t.Missing)) });
        }

        var fo = c.FirstOfficerPerYear;
        var hangar = c.HangarPerYear;
        var value = c.Value;
        var interest = c.InterestPerYear;
        var depreciation = c.DepreciationPerYear;
        // PassengerFactor is left out here because it is applied only to occupied hours. For
        // example, 5,000 × scale 1.2 with both factors at 1 gives a rate of 6,000.
        var rate = t.RatePerHour.Value * e.Scale * (decimal)p.AircraftFactor * (decimal)p.BilledPerFlownHour;
        var b = e.Balancing;

        GateYear Year(double hours)
        {
            // At 400 h and 60% occupied there are 240 occupied and 160 empty hours, and 2 h legs
            // give 200 legs with 120 of them occupied. A zero leg length gives zero legs.
            var occupied = hours * b.OccupiedSharePercent / 100;
            var empty = hours - occupied;
            var legs = b.AverageLegHours > 0 ? hours / b.AverageLegHours : 0;
            var occupiedLegs = b.AverageLegHours > 0 ? occupied / b.AverageLegHours : 0;
            var revenue = rate * (decimal)p.PassengerFactor * (decimal)occupied *
                (1 + (decimal)a.ReputationPayoutBonusPercent / 100) +
                rate * (decimal)(a.EmptyLegYieldPercent / 100 * empty * a.EmptyHoursOfferedPercent / 100) +
                e.FeesFor(t.Class) * (decimal)occupiedLegs;
            // Cabin cleaning is charged per occupied leg, spread over the flights between cleans.
            var cabin = a.Cabin is { } cab
                ? (Cabin.CabinRules.CleanUsd(t.Class, cab) is { } usd && cab.Clean.DueAfterFlights > 0
                    ? usd * (decimal)occupiedLegs / cab.Clean.DueAfterFlights
                    : decimal.Zero)
                : decimal.Zero;
            return new GateYear(hours, Money(revenue),
                Money((decimal)(hours * c.FuelBurnGalPerHour) * e.Fuel.PricePerUsGallon),
                Money(c.MaintenancePerHour * (decimal)hours),
                Money(e.FeesFor(t.Class) * (decimal)legs),
                fo, hangar, Money(interest), depreciation, Money(cabin));
        }

        // A leg's cost is the flight out and back at hourly rates, with the fixed costs
        // spread over the well-run hours; cabin cleaning is left out.
        GateTrip Trip(double legHours)
        {
            // The return leg is valued at EmptyLegYieldPercent of the rate for its full length. It
            // is not reduced by EmptyHoursOfferedPercent and does not depend on SellsEmptyLegs.
            var charge = rate * (decimal)p.PassengerFactor *
                (decimal)legHours * (1 + (decimal)a.ReputationPayoutBonusPercent / 100) +
                e.FeesFor(t.Class) +
                rate * (decimal)(a.EmptyLegYieldPercent / 100 * legHours);
            var flownHours = 2 * legHours;
            // Depreciation is left out. For example, (120,000 + 60,000 + 120,000) / 400 h is 750
            // per hour, so a 2 h leg flown out and back (4 h) carries 3,000.
            var perHourFixed = b.WellRunHoursPerYear > 0 ? (fo + hangar + interest) / (decimal)b.WellRunHoursPerYear : 0m;
            return new GateTrip(legHours, Money(charge),
                Money((decimal)(flownHours * c.FuelBurnGalPerHour) * e.Fuel.PricePerUsGallon +
                      c.MaintenancePerHour * (decimal)flownHours +
                      2 * e.FeesFor(t.Class) +
                      perHourFixed * (decimal)flownHours));
        }

        var wellRun = Year(b.WellRunHoursPerYear);
        var low = Year(b.LowHoursPerYear);
        var trips = b.TripCheckLegHours.Select(Trip).ToList();

        var results = new List<RuleResult>();
        // The margin rule is added only when exactly two target values are given.
        if (b.TargetMarginPercent is [var lo, var hi])
        {
            results.Add(new RuleResult("Well-run margin",
                wellRun.MarginPercent >= lo && wellRun.MarginPercent <= hi,
                $"{wellRun.MarginPercent:0.0}% after financing at {b.WellRunHoursPerYear:0} h/yr " +
                $"(target {lo:0}–{hi:0}%); {wellRun.MarginAfterDepreciationPercent:0.0}% after depreciation"));
        }
        // This rule passes when a low-use year loses money after depreciation.
        results.Add(new RuleResult("Low use loses", low.NetAfterDepreciation < 0,
            $"{Signed(low.NetAfterDepreciation)} after depreciation at {b.LowHoursPerYear:0} h/yr"));
        results.Add(new RuleResult("Class can profit", wellRun.Net > 0,
            $"{Signed(wellRun.Net)} at {b.WellRunHoursPerYear:0} h/yr"));
        foreach (var trip in trips)
        {
            // A leg that exactly breaks even still passes.
            results.Add(new RuleResult($"{trip.LegHours:0.#} h leg pays", trip.Net >= 0,
                Signed(trip.Net) + " " + (a.SellsEmptyLegs
                    ? $"with the empty return offered (worth {a.EmptyLegYieldPercent:0}% of the rate on average)"
                    : "with the return flown empty")));
        }

        return new GateReport(t, crew, fo, hangar, value, wellRun, low, trips, results);
    }

    public static decimal Median(IEnumerable<decimal> values)
    {
        // The input is sorted first, so its order does not matter.
        var xs = values.Order().ToList();
        if (xs.Count == 0) throw new ArgumentException("A median needs at least one value.",
            nameof(values));
        int mid = xs.Count / 2;
        // With an even count the two middle values are averaged: [1,3,5,7] gives mid 2 and (3+5)/2
        // = 4. With an odd count the middle value is taken: [1,3,5] gives 3.
        return xs.Count % 2 != 1
            ? (xs[mid - 1] + xs[mid]) / 2
            : xs[mid];
    }

    /// <summary>
    /// Halves round away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
    /// </summary>
    private static decimal Money(decimal v) => Math.Round(v, 0,
        MidpointRounding.AwayFromZero);
    /// <summary>
    /// Positive amounts print as "+$1,234", negative ones as "-$1,234" and zero as "$0". The
    /// invariant culture keeps the comma separators the same on every machine.
    /// </summary>
    private static string Signed(decimal v) => v.ToString("+$#,0;-$#,0;$0",
        System.Globalization.CultureInfo.InvariantCulture);
}
