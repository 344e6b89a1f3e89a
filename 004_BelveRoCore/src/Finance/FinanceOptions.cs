/*
 * Carries the financing house's pricing and terms as a plain settable options class. It sets no
 * initial values and checks no ranges, so any property that is never set keeps the type's default
 * of zero. For example, the minimum term is not compared with the maximum, and no percentage is
 * bounded. Whatever reads these values gets exactly what was assigned to them, with only
 * SectionName fixed in code.
 */
namespace BelveRo.Core.Finance;

/// <summary>
/// The financing house's pricing and terms: the interest rate and how the term lengthens it, the
/// term choices, the minimum loan, the starting credit a brand-new charter opens with and how
/// income grows it, credit from delivered trips, and what late or missed payments cost.
/// </summary>
public sealed class FinanceOptions
{
    /// <summary>
    /// Names the configuration section that holds these terms; keeping it as a constant lets
    /// callers refer to the key without repeating the string.
    /// </summary>
    public const string SectionName = "Finance";

    /// <summary>The base interest rate.</summary>
    public decimal BaseInterestPercent { get; set; }
    /// <summary>What each five years of term adds to the rate.</summary>
    public decimal TermPremiumPercentPer5Years { get; set; }
    /// <summary>The shortest term on offer, in years.</summary>
    public int MinTermYears { get; set; }
    /// <summary>The longest term on offer, in years.</summary>
    public int MaxTermYears { get; set; }
    /// <summary>The minimum a loan can be quoted at.</summary>
    public decimal MinLoanUsd { get; set; }
    /// <summary>Starting credit on a brand-new charter.</summary>
    public decimal StartingCreditUsd { get; set; }
    /// <summary>Income has to come to this multiple of a payment, over the income window, for a line to grow.</summary>
    public decimal IncomeMultiple { get; set; }
    /// <summary>The window, in days, the income has to come in over.</summary>
    public int IncomeWindowDays { get; set; }
    /// <summary>Credit each completed delivered trip adds.</summary>
    public decimal CreditPerDeliveredTrip { get; set; }
    /// <summary>The most track-record credit adds.</summary>
    public decimal TrackRecordCreditMax { get; set; }
    /// <summary>Past its due date a payment costs this share of the payment as a late fee.</summary>
    public decimal LateFeePercent { get; set; }
    /// <summary>Floor of that late fee, so it never costs nothing.</summary>
    public decimal LateFeeMinUsd { get; set; }
    /// <summary>
    /// Interest applied to an overdrawn balance; like the other percentages it is stored as a
    /// percent figure and is not converted here.
    /// </summary>
    public decimal OverdraftInterestPercent { get; set; }
    /// <summary>Missed payments in a row after which the bank calls the default in.</summary>
    public int DefaultAfterMissedPayments { get; set; }
    /// <summary>…and bars new lending for this long afterwards.</summary>
    public int DefaultBanMonths { get; set; }
}
