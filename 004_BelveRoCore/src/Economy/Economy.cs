/*
 * Resolves each aircraft type's charter rate, price, fuel burn and costs from the economy options
 * into a record whose null fields mark missing figures. It also defines the yearly, per-trip and
 * rule-check result records, which work out costs, net and margin from their stored amounts.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Economy;

/// <summary>Per-type economics resolved from <see cref="EconomyOptions"/>.</summary>
public sealed record TypeEconomics(
    string Icao, string Name, AircraftClass Class,
    decimal? RatePerHour, decimal? PriceNewUsd,
    double? FuelBurnGalPerHour, decimal? NonFuelVariablePerHour, decimal? FixedPerYear)
{
    /// <summary>
    /// Labels come out in this array's fixed order, and the list is rebuilt on every read, so
    /// IsComplete rebuilds it too.
    /// </summary>
    public IReadOnlyList<string> Missing => new (string Field, bool Missing)[]
        {
            ("charter rate", RatePerHour is null), ("new price", PriceNewUsd is null),
            ("fuel burn", FuelBurnGalPerHour is null), ("variable cost", NonFuelVariablePerHour is null),
            ("fixed costs", FixedPerYear is null),
        }.Where(x => x.Missing).Select(x => x.Field).ToList();

    public bool IsComplete => Missing.Count == 0;

    public static TypeEconomics From(AircraftType type, EconomyOptions economy)
    {
        // The rate is looked up by the class's rate key, not by the type, so a class with no
        // configured rate gives null.
        decimal? rate = economy.CharterRatesPerHour.TryGetValue(ClassProfiles.RateKey(type.Class), out var r) ? r : null;
        var card = economy.CostsFor(type.JetCardName);
        // The aircraft's own market value wins; otherwise the jet-card price (in millions) is scaled up.
        decimal? priceRaw = card is { MarketValueUsd: > 0 } ? card.MarketValueUsd
            : type.JetCardPriceMillionsUsd is { } c ? c * 1_000_000m
            : null;
        decimal? price = priceRaw;
        // A zero or negative card value, or no card at all, counts as missing. Fixed costs include
        // crew salary and training and are taken only when the card lists fixed costs.
        return new TypeEconomics(type.Icao, type.JetCardName, type.Class, rate, price,
            card is { FuelBurnGalPerBlockHour: > 0 } ? card.FuelBurnGalPerBlockHour : null,
            card is { NonFuelVariableCostPerBlockHour: > 0 } ? card.NonFuelVariableCostPerBlockHour : null,
            card is { FixedCostsPerYear.Count: > 0 } ? card.FixedCostPerYear + card.CrewSalaryPerYear + card.CrewTrainingPerYear : null);
    }
}

public sealed record YearResult(double Hours, decimal Revenue, decimal Fuel, decimal Variable, decimal Fees, decimal Fixed, decimal Interest)
{
    public decimal Costs => Fuel + Variable + Fees + Fixed + Interest;
    public decimal Net => Revenue - Costs;
    /// <summary>
    /// Zero revenue gives 0 instead of dividing; revenue 200 and net 50 give 25.0.
    /// </summary>
    public decimal MarginPercent => Revenue == 0 ? 0 : Math.Round(Net / Revenue * 100, 1);
}

public sealed record TripResult(double LegHours, decimal Revenue, decimal Costs)
{
    public decimal Net => Revenue - Costs;
}

public sealed record RuleResult(string Rule, bool Pass, string Detail);
