/*
 * Estimates a costing for an aircraft type that has no matched costing of its own. ClassEstimate
 * keeps the types whose costing is a real match and picks the nearest class in Pools that has one.
 * It takes the medians of that class's costs, and scales the fuel burn per pound of MTOW from
 * peers that burn the same fuel, as judged by FuelOf. The market value is passed through
 * unchanged.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.ModelScans;

/// <summary>
/// Costing for a type without a matched costing of its own: the medians of its class's matched types,
/// the fuel burn taken per pound of MTOW from peers on the same fuel, and the market value as given.
/// </summary>
public static class TypeCostEstimate
{
    // The classes searched for matched peers, nearest first: a piston single or twin may borrow from
    // the other piston class, and a Regional may borrow VVIP costing.
    private static readonly Dictionary<AircraftClass, AircraftClass[]> Pools = new()
    {
        [AircraftClass.PistonSingle] = [AircraftClass.PistonSingle, AircraftClass.PistonTwin],
        [AircraftClass.PistonTwin] = [AircraftClass.PistonTwin, AircraftClass.PistonSingle],
        [AircraftClass.Regional] = [AircraftClass.Regional, AircraftClass.Vvip],
    };

    /// <summary>
    /// Returns null when the type has no usable MTOW or no class has a matched peer. Costings it
    /// produces carry a "class estimate" Method, never "match", so they are never picked up as
    /// peers on a later call.
    /// </summary>
    public static TypeCostOptions? ClassEstimate(
        AircraftType type, IReadOnlyCollection<AircraftType> types,
        IReadOnlyDictionary<string, TypeCostOptions> costs,
        decimal marketValueUsd, double marketValueAgeYears, string valueSource,
        // ICAOs of piston types that burn jet A; such a type is costed on jet-fuel peers.
        IReadOnlyCollection<string>? jetAPistonIcaos = null)
    {
        // A null, zero or negative MTOW leaves nothing to scale the per-pound fuel burn against.
        if (type.MtowLb is not (>0)) return null;
        var mtow = type.MtowLb.Value;

        // Types with a real ready-made costing and a known MTOW.
        var matched = types
            .Where(t => t.MtowLb is > 0 && costs.TryGetValue(t.JetCardName, out var m) && m.Method == "match")
            .Select(t => (Type: t, Costs: costs[t.JetCardName]))
            .ToList();

        // The nearest class that has matched types, an ultra-long-range jet being the last resort.
        var cls = (Pools.TryGetValue(type.Class, out var classes) ? classes : [type.Class])
            .Cast<AircraftClass?>()
            .FirstOrDefault(k => matched.Any(m => m.Type.Class == k))
            ?? (matched.Any(m => m.Type.Class == AircraftClass.UltraLongRangeJet) ? AircraftClass.UltraLongRangeJet : null);
        // A class missing from Pools searches only itself, then ultra-long-range jets.
        if (cls is null) return null;

        var pool = matched.Where(m => m.Type.Class == cls).ToList();

        // Fuel burn comes from the class's types on the new type's own fuel, or from the whole
        // class when none of them share it.
        var fuel = FuelOf(type, jetAPistonIcaos);
        var sameFuel = pool.Where(m => FuelOf(m.Type, jetAPistonIcaos) == fuel).ToList();
        // For example, a jet-A piston single whose peers all burn avgas takes its burn ratio from
        // the whole pool.
        if (sameFuel.Count == 0) sameFuel = pool;
        // Keys are the ordinal-sorted union over the pool, and a peer lacking a key counts as
        // zero. With 0, 0 and 1200 the median is 0 and the key is dropped. With 0, 900 and 1200 it
        // is kept at 900.
        Dictionary<string, decimal> fixedCosts = pool.Select(m => m.Costs)
            .SelectMany(m => m.FixedCostsPerYear.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Select(k => (k, Median(pool.Select(m => m.Costs.FixedCostsPerYear.GetValueOrDefault(k)))))
            .Where(x => x.Item2 > 0).ToDictionary(x => x.k, x => Math.Round(x.Item2));
        // Peers with no first officer salary are left out, so they don't pull the median toward
        // zero. When none has one, the result is 0.
        var trained = pool.Where(m => m.Costs.FirstOfficerSalaryPerYear > 0).ToList();

        // The fuel burn is the median burn per pound times the new MTOW. Peers at 60 gal/h and
        // 12,000 lb (0.005) and at 80 gal/h and 20,000 lb (0.004) give a median of 0.0045, so a
        // 16,000 lb type gets 72 gal/h.
        return new TypeCostOptions
        {
            Icao = type.Icao,
            NonFuelVariableCostPerBlockHour = Math.Round(Median(pool.Select(m => m.Costs.NonFuelVariableCostPerBlockHour))),
            FuelBurnGalPerBlockHour = Math.Round(MedianD(sameFuel.Select(m => m.Costs.FuelBurnGalPerBlockHour / m.Type.MtowLb!.Value)) * mtow),
            FixedCostsPerYear = fixedCosts,
            CrewSalaryPerYear = Math.Round(Median(pool.Select(m => m.Costs.CrewSalaryPerYear))),
            CrewTrainingPerYear = Math.Round(Median(pool.Select(m => m.Costs.CrewTrainingPerYear))),
            CaptainSalaryPerYear = Math.Round(Median(pool.Select(m => m.Costs.CaptainSalaryPerYear))),
            FirstOfficerSalaryPerYear = trained.Count == 0 ? 0 : Math.Round(Median(trained.Select(m => m.Costs.FirstOfficerSalaryPerYear))),
            MarketValueUsd = marketValueUsd,
            MarketValueAgeYears = marketValueAgeYears,
            Method = "class estimate" + (cls == type.Class ? "" : $" (from {cls})"),
            Source = $"CRAFT medians of matched {cls} types; fuel scaled by MTOW (Harborview Ltd's server, an admin's approved type); value = {valueSource}",
        };
    }

    // A piston type burns avgas unless it is listed as a jet-A piston; every other class burns jet A.
    private static string FuelOf(AircraftType t, IReadOnlyCollection<string>? jetAPistonIcaos) =>
        t.Class is AircraftClass.PistonSingle or AircraftClass.PistonTwin
        && (jetAPistonIcaos == null || !jetAPistonIcaos.Contains(t.Icao, StringComparer.OrdinalIgnoreCase))
            ? "avgas" : "jet-a";

    /// <summary>
    /// Sorts a copy of the values. An empty input gives 0, and an even count averages the middle
    /// two, so 3, 5, 8 and 10 give 6.5.
    /// </summary>
    private static decimal Median(IEnumerable<decimal> values)
    {
        var v = values.Order().ToArray();
        return v.Length switch
        {
            0 => 0,
            _ when v.Length % 2 == 1 => v[v.Length / 2],
            _ => (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2,
        };
    }

    /// <summary>
    /// Same rule as Median, in double, used for the fuel-per-pound ratios.
    /// </summary>
    private static double MedianD(IEnumerable<double> values)
    {
        var v = values.Order().ToArray();
        return v.Length switch
        {
            0 => 0,
            _ when v.Length % 2 == 1 => v[v.Length / 2],
            _ => (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2,
        };
    }
}
