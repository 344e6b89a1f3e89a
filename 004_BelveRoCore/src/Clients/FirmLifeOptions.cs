/*
 * Holds the settings tree for the firms' life. One root class carries a sector map, an on/off
 * switch and one nested settings object per concern. Each nested object is created with its
 * defaults, so none starts null. The nested classes are plain property bags with default values.
 * Only the talks settings compute anything: they turn raw two-number arrays into ranges and fall
 * back to fixed ranges when an array is missing or malformed.
 */
using System;
using System.Collections.Generic;

namespace BelveRo.Core.Clients;

/// <summary>F7's options for the firms' life: sectors, ceiling, health, folding, takeovers, talks,
/// splits, people, refills, stepping and news.</summary>
public sealed class FirmLifeOptions
{
    /// <summary>
    /// Kept as a constant so the section name can be read from the type without building an
    /// instance.
    /// </summary>
    public const string SectionName = "FirmLife";

    /// <summary>The sector lists, by key.</summary>
    public Dictionary<string, string[]> Sectors { get; set; } = new();

    /// <summary>
    /// Every nested block is built with its own defaults, so a fresh instance can be read without
    /// null checks unless a caller assigns null.
    /// </summary>
    public FirmCeilingOptions Ceiling { get; set; } = new();
    public FirmHealthOptions Health { get; set; } = new();
    public FirmFoldOptions Fold { get; set; } = new();
    public FirmTakeoverOptions Takeover { get; set; } = new();
    public FirmTalksOptions Talks { get; set; } = new();
    public FirmSplitOptions Split { get; set; } = new();
    public FirmPeopleOptions People { get; set; } = new();
    public FirmRefillOptions Refill { get; set; } = new();
    public FirmStepOptions Step { get; set; } = new();
    public FirmNewsOptions News { get; set; } = new();

    /// <summary>Whether the whole job is on.</summary>
    public bool Enabled { get; set; }
}

/// <summary>
/// SharePercent defaults to 25 while MaxDebtShare defaults to 0.5, so the two are written on
/// different scales by both name and value.
/// </summary>
public sealed class FirmCeilingOptions
{
    /// <summary>A share of the industry's travellers in the market.</summary>
    public double SharePercent { get; set; } = 25;
    public int FloorTravellers { get; set; } = 3;
    public int MinMarketTravellers { get; set; } = 6;
    public int MaxGroupTravellers { get; set; } = 24;
    public int MaxSubsidiaries { get; set; } = 4;
    public double MaxDebtShare { get; set; } = 0.5;
}

/// <summary>
/// The four monthly chances pair off: steady moves toward growing or struggling at 3 each by
/// default, and the way back to steady is 8 from growing and 10 from struggling.
/// </summary>
public sealed class FirmHealthOptions
{
    /// <summary>The chance of moving off steady a month, at rest.</summary>
    public double SteadyToGrowingPercent { get; set; } = 3;
    public double SteadyToStrugglingPercent { get; set; } = 3;
    /// <summary>The chance of stepping back to steady, at rest.</summary>
    public double GrowingToSteadyPercent { get; set; } = 8;
    public double StrugglingToSteadyPercent { get; set; } = 10;
    /// <summary>How far the climate moves those chances.</summary>
    public double ClimateSwing { get; set; } = 0.5;
    public int ClimateMonths { get; set; } = 36;
    public double DebtFactor { get; set; } = 1.5;
    public int YoungMonths { get; set; } = 36;
    public double YoungFactor { get; set; } = 2;
    /// <summary>
    /// These three maps start empty and hold entries only once something fills the settings.
    /// </summary>
    public Dictionary<string, double> OfficeFactor { get; set; } = new();
    public Dictionary<string, double> IntroductionFactor { get; set; } = new();
    public Dictionary<string, double> BudgetPercent { get; set; } = new();
}

/// <summary>
/// By default a firm can fold after 3 struggling months and then faces 1.4 percent a month; the
/// factors below default to 2, 1.5 and 1.
/// </summary>
public sealed class FirmFoldOptions
{
    /// <summary>How many struggling months before a firm can fold.</summary>
    public int AfterStrugglingMonths { get; set; } = 3;
    /// <summary>The chance of folding a month once it can.</summary>
    public double MonthPercent { get; set; } = 1.4;
    public double YoungFactor { get; set; } = 2;
    public double OneTravellerFactor { get; set; } = 1.5;
    public double DebtFactor { get; set; } = 1;
    public double FoundPercent { get; set; } = 30;
    public int KeepClosedDays { get; set; } = 365;
}

/// <summary>
/// PercentPerYear is a yearly rate, unlike the monthly chances in the health and fold settings; by
/// default it is 2.5 percent a year, with 20 percent of debt repaid a year.
/// </summary>
public sealed class FirmTakeoverOptions
{
    /// <summary>The base chance of a takeover, a year.</summary>
    public double PercentPerYear { get; set; } = 2.5;
    public double StrugglingFactor { get; set; } = 2;
    public double BuyerPower { get; set; } = 1;
    public double DebtPerTraveller { get; set; } = 1;
    /// <summary>Of its debt, how much is paid off a year in the buyer's hands.</summary>
    public double DebtRepaidPercentPerYear { get; set; } = 20;
    public int PreferredHoldDays { get; set; } = 90;
    public int RivalExtraTrips { get; set; } = 1;
}

/// <summary>
/// The three raw arrays start empty, so until they are set each range property returns its
/// fallback.
/// </summary>
public sealed class FirmTalksOptions
{
    /// <summary>How long talks run, in weeks; falls back to 6-10 when <see cref="Weeks"/> is not a valid range.</summary>
    public int[] WeeksRange => Weeks is { Length: 2 } w && w[0] > 0 && w[1] >= w[0] ? w : new[] { 6, 10 };
    /// <summary>How often the offices meet; falls back to 2-3 when <see cref="Visits"/> is not a valid range.</summary>
    public int[] VisitsRange => Visits is { Length: 2 } v && v[0] > 0 && v[1] >= v[0] ? v : new[] { 2, 3 };
    /// <summary>People aboard; falls back to 2-4 when <see cref="Aboard"/> is not a valid range.</summary>
    public int[] AboardRange => Aboard is { Length: 2 } a && a[0] > 0 && a[1] >= a[0] ? a : new[] { 2, 4 };

    /// <summary>
    /// A valid value holds exactly two numbers, the first above zero and the second no smaller. So
    /// {4, 8} is returned as is, while {8, 4}, {0, 5} or a three-item array all yield 6-10.
    /// </summary>
    public int[] Weeks { get; set; } = Array.Empty<int>();
    public int[] Visits { get; set; } = Array.Empty<int>();
    public int[] Aboard { get; set; } = Array.Empty<int>();
}

/// <summary>
/// Holds a yearly base chance of 1 percent alongside separate percentages per subsidiary, per
/// recent takeover, for size, for struggling and for being past the ceiling.
/// </summary>
public sealed class FirmSplitOptions
{
    /// <summary>The base chance a year.</summary>
    public double BasePercent { get; set; } = 1;
    /// <summary>Per standing subsidiary.</summary>
    public double PerSubsidiaryPercent { get; set; } = 4;
    public double SizePercent { get; set; } = 20;
    /// <summary>Per recent purchase.</summary>
    public double PerRecentTakeoverPercent { get; set; } = 3;
    public double StrugglingPercent { get; set; } = 10;
    public double PastCeilingPercent { get; set; } = 25;
    /// <summary>A purchase is recent for this long.</summary>
    public int RecentMonths { get; set; } = 36;
    public double SellPercent { get; set; } = 40;
    public int DivisionFromTravellers { get; set; } = 5;
    public double DivisionPercent { get; set; } = 2;
}

/// <summary>
/// Yearly rates for founding (1) and changing firms (5), with a first-call loyalty of 60 by
/// default.
/// </summary>
public sealed class FirmPeopleOptions
{
    public double FoundPercentPerYear { get; set; } = 1;
    public double FirstCallLoyalty { get; set; } = 60;
    public double ChangeFirmsPercentPerYear { get; set; } = 5;
}

/// <summary>
/// Defaults to 0.65 independents per traveller, with 10 percent of the shortfall made up each
/// month.
/// </summary>
public sealed class FirmRefillOptions
{
    public double IndependentsPerTraveller { get; set; } = 0.65;
    /// <summary>How much of the shortfall is made up a month.</summary>
    public double GapPercentPerMonth { get; set; } = 10;
}

/// <summary>
/// Caps how many months a catch-up covers, 3 by default.
/// </summary>
public sealed class FirmStepOptions
{
    public int MaxCatchUpMonths { get; set; } = 3;
}
