/*
 * Holds the configured figures that Luggage reads: weights, bag counts, volumes, airport zones,
 * ski months, the tight threshold and the courier rate. Nested classes group the figures by haul,
 * trip kind and bag kind.
 */
namespace BelveRo.Core.Trips;

/// <summary>The figures the luggage model works with.</summary>
public sealed class LuggageOptions
{
    /// <summary>
    /// The name of the settings section these figures come from.
    /// </summary>
    public const string SectionName = "Luggage";
    public bool Enabled { get; set; }
    /// <summary>Adult weight by seat band: the smallest band that covers the seat count.</summary>
    public List<SeatBandMass> AdultKg { get; set; } = [];
    /// <summary>Bags per person by trip kind.</summary>
    public LuggageBagCountOptions Bags { get; set; } = new();
    /// <summary>Bag weight by haul.</summary>
    public LuggageBagKgOptions BagKg { get; set; } = new();
    /// <summary>
    /// A flat weight per child, not banded by seat count.
    /// </summary>
    public double ChildKg { get; set; }
    /// <summary>Weight per crew member aboard.</summary>
    public double CrewKg { get; set; }
    /// <summary>What each kind of bag occupies in the hold, in cubic feet.</summary>
    public LuggageVolumeOptions BagCuFt { get; set; } = new();
    /// <summary>
    /// Each of these weights is added once per item of its kind.
    /// </summary>
    public double SkiBagKg { get; set; }
    public double GolfBagKg { get; set; }
    public double TeamKitKg { get; set; }
    /// <summary>
    /// The pet adds weight but has no volume figure, and it is left out of the courier shortfall.
    /// </summary>
    public double PetKg { get; set; }
    /// <summary>Zones by the first letters of the airport codes they cover.</summary>
    public Dictionary<string, string> Zones { get; set; } = new();
    /// <summary>The ski months of each hemisphere.</summary>
    public LuggageSkiMonthsOptions SkiMonths { get; set; } = new();
    /// <summary>The party's bag count is spread by +/- this many bags, seeded by the trip.
    /// 0 gives every trip the same bags.</summary>
    public int SpreadBags { get; set; }
    /// <summary>How close to the limit counts as tight, in percent of it.</summary>
    public double TightPercent { get; set; }
    public double EstimateAlternateNm { get; set; }
    /// <summary>What a courier costs per kilogram, in US dollars.</summary>
    public decimal CourierPerKgUsd { get; set; }
    public double BagsLeftLoyalty { get; set; }
}

/// <summary>An adult weight for parties up to a seat count.</summary>
public sealed class SeatBandMass
{
    /// <summary>
    /// The band covers seat counts up to and including this number.
    /// </summary>
    public int UpToSeats { get; set; }
    public double Kg { get; set; }
}

/// <summary>Weight of one regular bag by haul.</summary>
public sealed class LuggageBagKgOptions
{
    /// <summary>
    /// Domestic is also used for any haul not listed here.
    /// </summary>
    public double Domestic { get; set; }
    public double Regional { get; set; }
    public double Intercontinental { get; set; }
}

/// <summary>Regular bags per person by trip kind.</summary>
public sealed class LuggageBagCountOptions
{
    public int ExecutiveSameDay { get; set; }
    public int ExecutiveAway { get; set; }
    public int LeisureShort { get; set; }
    public int LeisureLong { get; set; }
    /// <summary>
    /// Stays of at least this many days count as long.
    /// </summary>
    public double LongFromNights { get; set; }
    /// <summary>
    /// Team takes precedence over every other trip kind.
    /// </summary>
    public int Team { get; set; }
    /// <summary>
    /// Added to each person's count, not to the party's count.
    /// </summary>
    public int ExtraBaggage { get; set; }
}

/// <summary>What each kind of bag occupies in the hold, in cubic feet.</summary>
public sealed class LuggageVolumeOptions
{
    /// <summary>
    /// Multiplied by the party's total count of regular bags.
    /// </summary>
    public double Bag { get; set; }
    public double SkiBag { get; set; }
    public double GolfBag { get; set; }
    public double TeamKit { get; set; }
}

/// <summary>The ski months, by hemisphere.</summary>
public sealed class LuggageSkiMonthsOptions
{
    /// <summary>
    /// Matched against the month passed to SkiSeason, chosen by whether the destination latitude is
    /// at or above zero.
    /// </summary>
    public int[] North { get; set; } = [];
    public int[] South { get; set; } = [];
}
