/*
 * Holds the operator-wide economy settings as one object bound from configuration. Fuel,
 * balancing, pricing, penalty, validation, flight-check and block-time settings are child objects,
 * and each starts as a fresh empty instance. Apart from plain values, it resolves three things
 * other code asks for: the effective rate scale, a type's cost row and a class's fee per stop.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Economy;

/// <summary>Operator-level charter economics, read from the "Economy" section of appsettings.</summary>
public sealed class EconomyOptions
{
    public const string SectionName = "Economy";

    public decimal PeakSurchargePercent { get; set; }
    public decimal EmptyLegRatePercent { get; set; }
    /// <summary>The excise rate as a percentage of the quote, like every other percent here.</summary>
    public decimal ExciseTaxPercent { get; set; }
    public decimal StartingCash { get; set; }
    /// <summary>The scale applied to a type's rate per hour. Zero or less means no scaling.</summary>
    public decimal PayoutScale { get; set; }
    /// <summary>
    /// Example: a PayoutScale of 1.25 turns a $4,000 hourly rate into $5,000, while 0 or -1 leaves
    /// it at $4,000.
    /// </summary>
    public decimal Scale => PayoutScale > 0 ? PayoutScale : 1m;

    /// <summary>Working hours per year.</summary>
    public decimal UtilizationHoursPerYear { get; set; }

    /// <summary>Per-type costing inputs - fuel burn per block-hour, the non-fuel variable cost and the fixed costs.
    /// <see cref="CostsFor" /> also resolves the ICAO so a typed fleet row still finds its row.</summary>
    public Dictionary<string, TypeCostOptions> TypeCosts { get; set; } = new();

    /// <summary>
    /// Tries the key exactly first, since the dictionary uses the default case-sensitive comparer.
    /// It then takes the first row whose Icao matches ignoring case and returns null when neither
    /// lookup finds a row. If two rows share an Icao, whichever the dictionary enumerates first
    /// wins.
    /// </summary>
    public TypeCostOptions? CostsFor(string key) =>
        TypeCosts.TryGetValue(key, out var c) ? c
        : TypeCosts.Values.FirstOrDefault(c => string.Equals(c.Icao, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Flat handling fee per stop, applied to every charter regardless of type. Per-class overrides live in
    /// <see cref="FeesPerStopByClass" />.</summary>
    public decimal FeesPerStop { get; set; }

    /// <summary>Per-class fee overrides, keyed by <see cref="Charters.ClassProfiles.RateKey" />. Falls back to the flat
    /// <see cref="FeesPerStop" /> for any class without its own row.</summary>
    public Dictionary<string, decimal> FeesPerStopByClass { get; set; } = new();

    /// <summary>
    /// The class is turned into its rate key before the lookup, so a row must use exactly that key.
    /// A class without a row pays FeesPerStop, which is zero until configured.
    /// </summary>
    public decimal FeesFor(AircraftClass c) =>
        FeesPerStopByClass.TryGetValue(Charters.ClassProfiles.RateKey(c), out var v) ? v : FeesPerStop;

    /// <summary>Hours per day the operator counts as standby.</summary>
    public decimal StandbyHoursPerDay { get; set; }

    public FuelOptions Fuel { get; set; } = new();

    public Dictionary<string, decimal> CharterRatesPerHour { get; set; } = new();

    public BalancingOptions Balancing { get; set; } = new();

    public LongRangeOptions LongRange { get; set; } = new();

    public PricingOptions Pricing { get; set; } = new();

    public List<PeakPeriod> PeakPeriods { get; set; } = [];

    public List<PeakPeriod> PeakRules { get; set; } = [];

    public List<string> HolidayCountries { get; set; } = [];

    public UpgradeBonusOptions UpgradeBonus { get; set; } = new();

    public PenaltyOptions Penalties { get; set; } = new();

    /// <summary>Policy knobs for the charter integrity checks.</summary>
    public ValidationOptions Validation { get; set; } = new();

    /// <summary>Thresholds for the flight checks.</summary>
    public FlightCheckOptions FlightChecks { get; set; } = new();

    /// <summary>Tuning for the planned block (<see cref="BlockTimeOptions" />).</summary>
    public BlockTimeOptions BlockTime { get; set; } = new();
}
