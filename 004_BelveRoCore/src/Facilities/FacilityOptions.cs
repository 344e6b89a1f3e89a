/*
 * Gathers the numbers the facility rules read. The plain values drive desk income, pricing and
 * sale, and the dictionaries are keyed by airport tier name. The nested option objects each carry
 * one rule's own settings and start as new instances, so none of them is null.
 */
using BelveRo.Core.Airports;

namespace BelveRo.Core.Facilities;

/// <summary>The settings for fuel desks, hangars and the services around them.</summary>
public sealed class FacilityOptions
{
    public const string SectionName = "Facilities";

    /// <summary>The gallons one visit buys.</summary>
    public double GallonsPerVisit { get; set; }
    /// <summary>How strongly a dearer price loses trade, per dollar over the cheapest.</summary>
    public double PriceSensitivityPerUsd { get; set; }
    /// <summary>The share of its trade a new desk starts at, in percent.</summary>
    public double NewFboStartPercent { get; set; }
    /// <summary>The months a new desk takes to reach its full trade.</summary>
    public double NewFboRampMonths { get; set; }
    /// <summary>How many years of profit a desk's purchase price is.</summary>
    public double PurchaseYearsOfProfit { get; set; }
    /// <summary>The lowest purchase price.</summary>
    public decimal MinPurchaseUsd { get; set; }
    /// <summary>The share of its value a sold desk fetches, in percent.</summary>
    public double SalePercentOfValue { get; set; }
    /// <summary>The most months of booked profit a sale is judged on.</summary>
    public int SaleBookedMonths { get; set; }
    /// <summary>The fewest months owned before booked profit counts toward a sale.</summary>
    public double SaleMinBookedMonths { get; set; }
    /// <summary>Months under which a desk counts as young.</summary>
    public double YoungFboMonths { get; set; }
    /// <summary>The most a young desk fetches, as a share of its cost, in percent.</summary>
    public double YoungSalePercentOfCost { get; set; }
    /// <summary>
    /// When a tier is missing here, HangarRent falls back to a factor of one.
    /// </summary>
    public Dictionary<string, double> HangarTierFactor { get; set; } = new();
    /// <summary>
    /// An unlisted tier gets zero visits, and so zero fuel income in DailyIncome.
    /// </summary>
    public Dictionary<string, double> VisitsPerDay { get; set; } = new();
    /// <summary>
    /// An unlisted tier's handling fee is zero.
    /// </summary>
    public Dictionary<string, decimal> HandlingFeeUsd { get; set; } = new();
    /// <summary>
    /// YearlyProfit subtracts twelve of these, and zero when the tier is unlisted.
    /// </summary>
    public Dictionary<string, decimal> MonthlyCost { get; set; } = new();
    public Dictionary<string, decimal> OpenCost { get; set; } = new();
    public Dictionary<string, int> MaxFbos { get; set; } = new();
    /// <summary>The lowest and highest price offset, when two are given.</summary>
    public decimal[] PriceAdjustRange { get; set; } = Array.Empty<decimal>();
    public BasingOptions Basing { get; set; } = new();
    public FboOfferingOptions Offerings { get; set; } = new();
    public FboOperationsOptions Operations { get; set; } = new();
    public PullOptions Pull { get; set; } = new();
    public FboArrivalOptions Arrivals { get; set; } = new();
    public FboContractOptions Contracts { get; set; } = new();
    public RampFeeOptions RampFees { get; set; } = new();
    public HangarNightOptions HangarNights { get; set; } = new();
    /// <summary>
    /// De-icing stays off until Enabled is set, and its band prices and precipitation codes start
    /// empty.
    /// </summary>
    public DeIcingOptions DeIcing { get; set; } = new();
    public StandOptions Stands { get; set; } = new();
    public FboLoyaltyOptions Loyalty { get; set; } = new();
}
