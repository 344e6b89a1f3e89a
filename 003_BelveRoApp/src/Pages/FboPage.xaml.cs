/*
 * Holds the display rows for the FBO page as immutable records: credit-score bars,
 * facility-service rows with their upgrade and downgrade ladder and affordability, and lease
 * offers with rent, profit, purchase and hangar options. Values arrive already formatted as
 * strings, and the only logic is the two computed flags on the service row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>One credit-quality bar: a property's risk, the premium it charges, or the overall score tint.</summary>
public sealed record FboScoreBar(string Name, string Value, double Percent, bool IsOverall = false);

/// <summary>One leaseholdable facility service a tenant airline has a stake in (the facilities tab): its level gauge
/// and the dollar-only upgrade ladder.</summary>
public sealed record FboOfferingRow(
    Guid FboId, string Fbo, string Key, string Name,
    string Level, int At,
    string UpText, string DownText,
    string Next = "", string NextNow = "", string NextMonthly = "",
    string Lower = "", string LowerMonthly = "",
    bool CanAffordUp = true, string UpTip = "")
{
    /// <summary>
    /// True whenever UpText is not null, so an empty string still counts as an upgrade option; only
    /// passing null clears it.
    /// </summary>
    public bool HasUp => UpText is not null;
    /// <summary>
    /// Follows the same rule for DownText: only null reports no downgrade option.
    /// </summary>
    public bool HasDown => DownText is not null;
}

/// <summary>A lease a rival (or you) is holding: who, the rent they pay, and their score.</summary>
public sealed record FboOfferRow(
    string FboId, string Name, string Price, string Share, string Profit,
    string BuyPrice, bool CanBuy, string Score = "", bool Affordable = true, string BuyTip = "",
    string Hangar = "", bool CanRentHangar = false);
