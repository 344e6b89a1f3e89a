/*
 * Settable properties with defaults, bound from the JetCards configuration section, hold the
 * scheme's thresholds for offers, card size, call notice, peak pricing, misses, expiry and
 * renewal. The class only carries values and checks none of them, so ranges such as a valid
 * percent or a positive hour count rest on the code that reads them. Dictionary and array defaults
 * are empty rather than null, so readers can iterate them without a null check.
 */
namespace BelveRo.Core.JetCards;

/// <summary>
/// The jet card scheme's settings. Off by default.
/// </summary>
public sealed class JetCardOptions
{
    /// <summary>The configuration section these options bind from.</summary>
    public const string SectionName = "JetCards";

    /// <summary>
    /// No initialiser is given, so this defaults to false.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>How well the company must stand with a client before they are made an
    /// offer.</summary>
    public double MinLoyalty { get; set; } = 70;
    /// <summary>How many trips a client must have delivered before they are eligible.</summary>
    public int MinTrips { get; set; } = 5;
    /// <summary>The client groups who may be offered a card.</summary>
    public string[] Groups { get; set; } = Array.Empty<string>();
    /// <summary>The chance, in percent, that an eligible client is made an offer.</summary>
    public double OfferChancePercent { get; set; } = 10;
    public double OfferHours { get; set; } = 48;
    /// <summary>Hours on the card at issue.</summary>
    public double Hours { get; set; } = 25;
    /// <summary>The notice, in hours, a call on the card is given by.</summary>
    public double CallNoticeHours { get; set; } = 24;
    public double PeakNoticeHours { get; set; } = 72;
    /// <summary>The percentage by which a call into a peak day costs more.</summary>
    public decimal PeakSurchargePercent { get; set; } = 10;
    /// <summary>The day's minimum flying charge per aircraft class, in hours.</summary>
    public Dictionary<string, double> DailyMinimumHoursByClass { get; set; } = new();
    /// <summary>
    /// Unlike MinLoyalty's 70, the default here is negative.
    /// </summary>
    public double SubCharterLoyalty { get; set; } = -5;
    /// <summary>How many misflown calls end a card.</summary>
    public int MissesToEnd { get; set; } = 3;
    /// <summary>The card's validity, in months from the sale.</summary>
    public int ExpiryMonths { get; set; } = 24;
    /// <summary>How many hours left at which the holder is offered a renewal.</summary>
    public double RenewAtHoursLeft { get; set; } = 3;
    public double CommitHours { get; set; } = 6;
    public double ServiceAreaNm { get; set; } = 2450;
    public int HandOverRetries { get; set; } = 1;
    /// <summary>
    /// This is on the same percent scale as OfferChancePercent, with a default of 100.
    /// </summary>
    public double MinWorthPercentOfBalances { get; set; } = 100;
    public double BudgetFitPercent { get; set; } = 100;
}
