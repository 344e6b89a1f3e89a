/*
 * Sets up fuel contracts with ramp chains: which chain a field belongs to, which chains can be
 * signed, and which discount rung a fleet's flying earns. It also covers how that rung cuts fuel,
 * service and hangar prices and how monthly compliance turns into strikes. `ChainOf` and `Chains`
 * build the catalogue from the fields. `Level` maps volume or a stored name to a rung, and the
 * pricing methods apply that rung. `Kept`, `Compliance` and `Breached` judge flights in that
 * order. The option classes hold the configuration, including loyalty tiers, and the static
 * methods read them without changing them.
 */
namespace BelveRo.Core.Facilities;

using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

/// <summary>The contract programme's footing: the minimum chain size, the open network's name
/// and share of the generated fields, the term, the level ladder, the breach judgement (the
/// kept share needed, the strikes that end it, the lockout), and the offer terms.</summary>
public sealed class FboContractOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// `Chains` keeps a company chain only when it has at least this many fields in the catalogue.
    /// </summary>
    public int MinChainLocations { get; set; } = 3;
    public string NetworkName { get; set; } = "Open Ramp Network";
    /// <summary>
    /// `ChainOf` puts an unchained generated field in the network when its seeded draw falls below
    /// this share. At 40, a draw under 0.40 joins.
    /// </summary>
    public double NetworkGeneratedPercent { get; set; } = 40.0;
    public int TermMonths { get; set; } = 12;
    /// <summary>
    /// With an empty list, both `Level` overloads return null.
    /// </summary>
    public List<FboContractLevel> Levels { get; set; } = [];
    public bool HandlingWaived { get; set; } = true;
    /// <summary>
    /// `Breached` counts a month as a strike only when compliance is strictly below this. At 90, 18
    /// kept of 20 gives 90.0, which is not a strike.
    /// </summary>
    public double MinCompliancePercent { get; set; } = 90.0;
    public int BreachMonthsToEnd { get; set; } = 2;
    public int LockoutDays { get; set; } = 90;
    public double OfferFromGallons90d { get; set; } = 5000.0;
    public int OfferHoldDays { get; set; } = 7;
}

/// <summary>One rung of the contract ladder: the flying to reach it and every surface it
/// discounts.</summary>
public sealed class FboContractLevel
{
    public string Name { get; set; } = "";
    /// <summary>
    /// A rung applies once 90-day gallons reach this figure. The highest threshold reached wins.
    /// </summary>
    public double FromGallons90d { get; set; }
    /// <summary>
    /// The share of the posted price's markup over the cost basis that `FuelPrice` takes off. It is
    /// clamped to 0–100 there.
    /// </summary>
    public double FuelMarginOffPercent { get; set; }
    /// <summary>
    /// This and the two hangar percentages go through `Off`, clamped to 0–100, with results rounded
    /// to whole dollars.
    /// </summary>
    public double ServicesOffPercent { get; set; }
    public double HangarNightOffPercent { get; set; }
    public double HangarMonthOffPercent { get; set; }
}

/// <summary>One contractable ramp chain: a company chain with enough locations, or the
/// synthetic open network (<see cref="FboContracts.NetworkKey"/>).</summary>
public sealed record FboChain(string Key, string Name, bool IsNetwork, int Locations);

/// <summary>
/// Ramp programmes: pricing, level maths, breach judgement and the chain catalogue. Pure
/// functions.
/// </summary>
public static class FboContracts
{
    /// <summary>The synthetic network chain's key.</summary>
    public const string NetworkKey = "network";

    /// <summary>The chain a field belongs to: its company, else (generated fields only, a
    /// seeded chance) the open network. Null is independent.</summary>
    public static string? ChainOf(Fbo fbo, FboContractOptions o)
    {
        // A company chain always wins, even for generated fields, so the network draw applies only
        // to fields without one.
        if (!string.IsNullOrEmpty(fbo.Chain))
        {
            return fbo.Chain;
        }

        // The draw is seeded from the field id, so the same field gets the same answer on every
        // call. Fields that are not generated are never in the network and come back independent
        // (null).
        return fbo.IsGenerated && Seeded.Unit(fbo.Id + ":network") < (decimal)(o.NetworkGeneratedPercent / 100.0)
            ? NetworkKey
            : null;
    }

    /// <summary>The programmes a contract could be signed with: the company chains at or over
    /// the minimum location count, and the network when asked for.</summary>
    public static IReadOnlyList<FboChain> Chains(IEnumerable<Fbo> catalog, bool withNetwork, FboContractOptions o)
    {
        // Company chains are listed first, with the network added after them, so the network is
        // always last when requested.
        var chains = new List<FboChain>();
        // Chain names are grouped ordinally, so names differing only in case form separate chains.
        // Larger chains come first and ties sort by key. A company chain's display name is its
        // key.
        chains.AddRange(catalog
            .Where(f => f.Chain is { Length: > 0 })
            .GroupBy(f => f.Chain!, StringComparer.Ordinal)
            .Where(g => g.Count() >= o.MinChainLocations)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new FboChain(g.Key, g.Key, false, g.Count())));
        // The network has no fixed location count, so it is listed with zero locations. Its name
        // comes from the options.
        chains.AddRange(withNetwork ? [new FboChain(NetworkKey, o.NetworkName, true, 0)] : []);
        // The result is copied into a new list, so callers get a list separate from the working
        // one.
        return [.. chains];
    }

    /// <summary>The level a gallons-in-90-days figure entitles: its rung, else the lowest.</summary>
    public static FboContractLevel Level(double gallons90d, FboContractOptions o)
        => o.Levels.OrderBy(l => l.FromGallons90d).LastOrDefault(l => gallons90d >= l.FromGallons90d)
           ?? o.Levels.OrderBy(l => l.FromGallons90d).FirstOrDefault();

    /// <summary>A named rung, else the lowest.</summary>
    public static FboContractLevel Level(string name, FboContractOptions o)
        => o.Levels.FirstOrDefault(l => l.Name == name) ?? o.Levels.OrderBy(l => l.FromGallons90d).FirstOrDefault();

    /// <summary>The fuel price a contracted level charges: the posted price unchanged at or under
    /// <c>costBasis + minMargin</c>, else the level's share of the markup off posted -- never
    /// below that limit.</summary>
    public static decimal FuelPrice(decimal posted, decimal costBasis, FboContractLevel level, decimal minMargin)
    {
        // The floor is the lowest price a contract may charge: the cost basis plus the minimum
        // margin.
        var floor = costBasis + minMargin;
        // A posted price already at or below the floor gets no discount, and it is never raised to
        // the floor.
        if (posted <= floor)
        {
            return posted;
        }

        // The discount is a share of the markup over the cost basis. For example, posted 6.00,
        // basis 5.00 and 30% gives a margin of 0.30.
        var margin = (posted - costBasis) * (decimal)Math.Clamp(level.FuelMarginOffPercent, 0, 100) / 100m;
        // Continuing the example, 6.00 − 0.30 = 5.70, which is above a floor of 5.25. At 90%, 6.00
        // − 0.90 = 5.10 is lifted to the floor of 5.25.
        return decimal.Round(decimal.Max(floor, posted - margin), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The service cost after the rung's services percentage.
    /// </summary>
    public static decimal Services(decimal cost, FboContractLevel level)
        => Off(cost, level.ServicesOffPercent);

    public static decimal HangarNight(decimal price, FboContractLevel level)
        => Off(price, level.HangarNightOffPercent);

    public static decimal HangarMonth(decimal price, FboContractLevel level)
        => Off(price, level.HangarMonthOffPercent);

    /// <summary>
    /// Cuts the amount by the clamped percent and rounds to whole dollars, away from zero. For
    /// example, 1000 at 15% gives 850. A percent above 100 acts as 100 and yields zero.
    /// </summary>
    private static decimal Off(decimal amount, double percent)
        => decimal.Round(amount * (1m - (decimal)Math.Clamp(percent, 0, 100) / 100m),
                         0,
                         MidpointRounding.AwayFromZero);

    /// <summary>A flight as the contract judges it: kept (landed the contracted chain),
    /// broken (landed elsewhere), or not counted when exempt.</summary>
    public static bool? Kept(bool usedChain, ContractExemption exemption)
        => exemption == ContractExemption.None ? usedChain : null;

    /// <summary>The kept share of the sample (0-100).</summary>
    public static double Compliance(int kept, int counted)
        => counted > 0 ? Math.Round(100.0 * kept / counted, 1) : 100;

    /// <summary>Whether a month's sample is a strike.</summary>
    public static bool Breached(int kept, int counted, FboContractOptions o)
        => Compliance(kept, counted) < o.MinCompliancePercent;
}

/// <summary>
/// Loyalty options: the rolling window, the status bars, the milestones and the preferred
/// perks.
/// </summary>
public sealed class FboLoyaltyOptions
{
    /// <summary>
    /// Loyalty defaults to on, unlike contracts, whose `Enabled` defaults to off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int WindowMonths { get; set; } = 12;

    /// <summary>The statement's status bars: at/over which the reading is Regular, Valued,
    /// Preferred (below <see cref="RegularFrom"/>: Standard).</summary>
    public int RegularFrom { get; set; } = 5;
    /// <summary>
    /// At or above this count the reading is Valued.
    /// </summary>
    public int ValuedFrom { get; set; } = 15;
    /// <summary>
    /// At or above this count the reading is Preferred.
    /// </summary>
    public int PreferredFrom { get; set; } = 30;

    /// <summary>The milestone targets.</summary>
    public int[] Milestones { get; set; } = [];

    /// <summary>Free cleans per month.</summary>
    public int FreeCleansPerMonth { get; set; } = 1;

    /// <summary>The preferred fuel discount, in percent of the fuel margin.</summary>
    public double PreferredFuelMarginOffPercent { get; set; } = 3;
}
