/*
 * Sets how legs are billed and how each aircraft type's price compares with others in its class.
 * Legs are billed at no less than a minimum number of hours. FlownPerBilledHour works out how an
 * average leg's flown hours relate to its billed hours for a type, and Factors combines that with
 * gate costs. Each type gets its cost per billed hour divided by its class median and raised to
 * the elasticity. GateFor packages a type's factor and hour ratio. Factors are keyed by
 * JetCardName, ignoring case.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Charters;

/// <summary>Per-aircraft pricing: billed hours per leg (with the minimum), when the fallback price applies, the passenger premium, and per-type price factors.</summary>
public static class AircraftPricing
{
    /// <summary>Hours a leg is billed at: at least the minimum billed hours per leg.</summary>
    public static double BilledHours(double blockHours, PricingOptions o) => Math.Max(o.MinBilledHoursPerLeg, blockHours);

    /// <summary>Whether the fallback price applies: not a freelance, tender, agreed-price or empty-leg trip, not yet booked, and the aircraft is of the trip's minimum class.</summary>
    public static bool AppliesTo(Trip trip, AircraftType type)
        => trip is { IsFreelance: false, IsTender: false, PriceAgreed: false, EmptyLegOfferId: null, Status: not TripStatus.Booked }
            && type.Class == trip.MinClass;

    /// <summary>Billed hours across the trip's own legs.</summary>
    public static double BilledHours(Trip trip, PricingOptions o) => Itinerary.Of(trip).Sum(l => BilledHours(l.BlockHours, o));

    /// <summary>The premium for carrying more passengers than the usual cabin: a percentage per cabin's worth over, capped; 1 when within it.</summary>
    public static double PassengerFactor(int pax, int usualCabin, PricingOptions o)
        => usualCabin > 0 && pax > usualCabin
            ? 1 + Math.Min(o.PassengerPremiumMaxPercent, o.PassengerPremiumAtTwiceCabinPercent * (pax / (double)usualCabin - 1)) / 100
            : 1;

    /// <summary>Average leg hours per billed hour for an aircraft type flying an average leg at its own cruise speed.</summary>
    public static double FlownPerBilledHour(AircraftType type, ClassProfile profile, EconomyOptions e)
    {
        BlockTimeOptions bt = e.BlockTime;
        double avgLeg = e.Balancing.AverageLegHours;
        // The cruise speed falls back from the type's own maximum, to its jet-card figure, to the
        // class profile's speed.
        double cruise = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? profile.CruiseKtas;
        // Any zero or negative input returns a neutral 1, which keeps the divisions below away
        // from zero.
        if (avgLeg <= 0 || cruise <= 0 || profile.CruiseKtas <= 0 || bt.DistanceFactor <= 0) return 1;
        // This product is airborne time times the type's cruise speed, so it scales with the
        // distance covered. A taxi allowance longer than the leg leaves 0.
        double flyingHours = Math.Max(0, (avgLeg - bt.TaxiClimbAllowanceHours) / bt.DistanceFactor * cruise);
        // The same distance is re-timed at the class profile speed, then the taxi allowance is
        // added and the per-leg minimum applied. With avgLeg 2, allowance 0.3, factor 1, type
        // cruise 450 and class cruise 400, 1.7 × 450 / 400 + 0.3 = 2.2125 billed hours.
        double billed = BilledHours(flyingHours / profile.CruiseKtas * bt.DistanceFactor + bt.TaxiClimbAllowanceHours, e.Pricing);
        // Continuing the example, 2 / 2.2125 ≈ 0.904. A type faster than its class is billed for
        // more hours than it flies.
        return billed > 0 ? avgLeg / billed : 1;
    }

    /// <summary>Per-type price factors: each type's cost per billed hour against its class median, raised to the elasticity.</summary>
    public static IReadOnlyDictionary<string, double> Factors(IReadOnlyList<AircraftType> types, EconomyOptions e, GateAssumptions a)
    {
        // Profiles come from the same list of types. A type whose class has no profile gets no
        // cost and ends with a factor of 1.
        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles = ClassProfiles.Build(types);
        // The value is passed to PerFlownHour as yearly hours. At zero or below the loop is
        // skipped, and every factor becomes 1.
        double airplaneHourlyAsk = e.Balancing.WellRunHoursPerYear;
        Dictionary<string, double> perBilled = new(StringComparer.OrdinalIgnoreCase);
        if (airplaneHourlyAsk > 0)
            foreach (AircraftType t in types)
            {
                if (!profiles.TryGetValue(t.Class, out ClassProfile? p)) continue;
                // Types that Gate.CostsOf returns null for are left out of the medians.
                GateCosts? c = Gate.CostsOf(t, e, a);
                // Cost per flown hour times flown hours per billed hour gives cost per billed
                // hour.
                if (c is not null) perBilled[t.JetCardName] = (double)c.PerFlownHour(airplaneHourlyAsk, e.Fuel.PricePerUsGallon) * FlownPerBilledHour(t, p, e);
            }
        // Medians are taken only over types that have a cost, so each group is non-empty.
        Dictionary<AircraftClass, double> mids = types.Where(t => perBilled.ContainsKey(t.JetCardName)).GroupBy(t => t.Class)
            .ToDictionary(g => g.Key, g => Median(g.Select(t => perBilled[t.JetCardName]).ToList()));
        double elasticity = e.Pricing.AircraftFactorElasticity;
        Dictionary<string, double> result = new(StringComparer.OrdinalIgnoreCase);
        // Every type gets an entry. It is 1 when elasticity is zero or below, the type has no
        // cost, or the median isn't positive. A cost of 1200 against a median of 1000, at
        // elasticity 0.5, gives 1.2^0.5 ≈ 1.095.
        foreach (AircraftType t in types)
            result[t.JetCardName] = elasticity > 0 && perBilled.TryGetValue(t.JetCardName, out double aft) && mids.TryGetValue(t.Class, out double mid) && mid > 0
                ? Math.Pow(aft / mid, elasticity) : 1;
        return result;
    }

    /// <summary>The pricing a gate uses for an aircraft: its price factor and billed hours per flown hour.</summary>
    public static GatePricing GateFor(AircraftType type, IReadOnlyDictionary<string, double> factors, IReadOnlyDictionary<AircraftClass, ClassProfile> profiles, EconomyOptions e)
        => new(factors.GetValueOrDefault(type.JetCardName, 1), profiles.TryGetValue(type.Class, out ClassProfile? p) ? 1.0 / FlownPerBilledHour(type, p, e) : 1, 1);

    static double Median(IReadOnlyList<double> values)
    {
        List<double> v = values.Order().ToList();
        int mid = v.Count / 2;
        // For [3, 5, 8, 9], mid is 2 and the median is (5 + 8) / 2 = 6.5. For an odd count, the
        // middle value is used.
        return v.Count % 2 == 1 ? v[mid] : (v[mid - 1] + v[mid]) / 2;
    }
}
