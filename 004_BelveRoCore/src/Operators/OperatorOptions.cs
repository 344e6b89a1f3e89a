/*
 * Settings for the small operators, read by OperatorBooks and Acquisitions; nested objects carry
 * the rivals, ties, drift, page and relation settings. Defaults apply when a value is not set;
 * array settings default to empty. In the shown code, a WindowDays of zero or less turns off
 * fading and typical hours, and zeroes yearly revenue.
 */
namespace BelveRo.Core.Operators;

/// <summary>
/// The settings for the small airlines.
/// </summary>
public sealed class OperatorOptions
{
    public const string SectionName = "Operators";

    public bool Enabled { get; set; }

    public bool CapacityBound { get; set; }

    public bool Trade { get; set; }

    /// <summary>
    /// The rolling window in days, used as the time constant of the exponential fading and filling.
    /// </summary>
    public double WindowDays { get; set; } = 30;

    public double StartingCashMonths { get; set; } = 6;

    /// <summary>
    /// Above 100, because a growing operator must fly more than its typical hours (in
    /// OperatorBooks.Health).
    /// </summary>
    public double GrowUtilizationPercent { get; set; } = 110;

    public double GrowCashMonths { get; set; } = 6;

    public double StruggleUtilizationPercent { get; set; } = 60;

    public double SettleAfterDays { get; set; } = 14;

    /// <summary>
    /// A value of zero or less leaves the fleet as it is in SettleKeep.
    /// </summary>
    public double SettleTargetUtilizationPercent { get; set; } = 100;

    public double BuyWithinNm { get; set; } = 800;

    public double DownPaymentPercent { get; set; } = 10;

    public double MonthlyChargePercentOfPrice { get; set; } = 1;

    /// <summary>
    /// OperatorBooks.WantsToShrink halves this when the index is below CutBackIndexBelow.
    /// </summary>
    public int ShrinkAfterStrugglingDays { get; set; } = 14;

    public double RentCheaperPercent { get; set; } = 20;

    public int SellAfterRentCheaperDays { get; set; } = 14;

    public double[] SaleAskingPercent { get; set; } = Array.Empty<double>();

    public int MaxFleetPerOperator { get; set; } = 25;

    public int GigFloorExtra { get; set; } = 2;

    public double MaxRegionFleetPercentOfSeeded { get; set; } = 200;

    public int MaxChangesPerRegionPerDay { get; set; } = 3;

    /// <summary>
    /// A percent of the fleet, truncated, with at least one change a day.
    /// </summary>
    public double MaxChangesPercentOfFleetPerDay { get; set; } = 1;

    public double GrowIndexAtLeast { get; set; } = 1;

    public double CutBackIndexBelow { get; set; } = 0.95;

    public int FoldAfterDaysInRed { get; set; } = 21;

    public int MaxFoldsPerWeek { get; set; } = 3;

    public int RegionFoldEveryDays { get; set; } = 90;

    public double[] FoldAskingPercent { get; set; } = Array.Empty<double>();

    public double FoundTurnedAwayAtLeast { get; set; } = 10;

    public int MaxFoundsPerWeek { get; set; } = 3;

    public int[] FoundFleetSize { get; set; } = Array.Empty<int>();

    public int RegularsLookingDays { get; set; } = 30;

    public double LookingTakeFactor { get; set; } = 0.5;

    public double LookingLoyaltyFactor { get; set; } = 2;

    public RivalOptions Rivals { get; set; } = new();

    public TieOptions Ties { get; set; } = new();

    public DriftOptions Drift { get; set; } = new();

    public OperatorPageOptions Pages { get; set; } = new();

    public RelationOptions Relations { get; set; } = new();
}
