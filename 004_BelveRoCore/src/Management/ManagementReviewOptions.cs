/*
 * Loyalty amounts that Management.Review puts on a month's items. Problems requires the good month
 * to be 0 or more and the three penalties 0 or less.
 */
namespace BelveRo.Core.Management;

/// <summary>
/// What a month under management did to an owner's loyalty, by the amount.
/// </summary>
public sealed class ManagementReviewOptions
{
    public double GoodMonthLoyalty { get; set; } = 2;

    public double OpenSquawkDays { get; set; } = 7;

    public double OpenSquawkLoyalty { get; set; } = -3;

    public double DamageLoyalty { get; set; } = -5;

    /// <summary>
    /// Charter that cost the owner more than it earned them.
    /// </summary>
    public double CharterLossLoyalty { get; set; } = -3;
}
