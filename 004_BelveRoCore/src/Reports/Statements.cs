/*
 * Maps each ledger category to one statement section. From that section alone it derives whether a
 * posting is in profit and loss and which cash-flow group it joins, so moving a category in
 * Section moves it on every statement at once. PerHour turns a cost into a whole-unit rate per
 * flown hour; 1000 over 3 hours gives 333.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Reports;

/// <summary>
/// Which statement a posting belongs on; any category not named here falls to
/// operating cost.
/// </summary>
public static class Statements
{
    /// <summary>Where each kind of money belongs on the statement of activities.</summary>
    public static StatementSection Section(LedgerCategory c) => c switch
    {
        LedgerCategory.CharterRevenue or LedgerCategory.PilotPay or LedgerCategory.FboIncome
            or LedgerCategory.RentalIncome or LedgerCategory.TripServiceIncome
            or LedgerCategory.ManagementIncome => StatementSection.Revenue,
        LedgerCategory.LoanInterest or LedgerCategory.LoanFee or LedgerCategory.OverdraftInterest
            => StatementSection.FinancingCost,
        LedgerCategory.ExciseCollected or LedgerCategory.ExciseRemitted => StatementSection.PassThrough,
        LedgerCategory.AircraftPurchase or LedgerCategory.AircraftSale or LedgerCategory.AircraftDelivery
            or LedgerCategory.LeaseDeposit
            or LedgerCategory.FboPurchase or LedgerCategory.FboSale or LedgerCategory.CabinInstall
            or LedgerCategory.Acquisition => StatementSection.Investing,
        LedgerCategory.StartingCapital or LedgerCategory.LoanProceeds or LedgerCategory.LoanPrincipal
            or LedgerCategory.JetCardBalance => StatementSection.Financing,
        _ => StatementSection.OperatingCost,
    };

    /// <summary>
    /// True for revenue, operating cost, financing cost and pass-through; investing and financing
    /// answer false.
    /// </summary>
    public static bool InProfitAndLoss(LedgerCategory c)
        => Section(c) is StatementSection.Revenue or StatementSection.OperatingCost or StatementSection.FinancingCost
            or StatementSection.PassThrough;

    /// <summary>
    /// Everything that is neither investing nor financing, revenue and pass-through included, is
    /// grouped as operating cash.
    /// </summary>
    public static string CashFlowGroup(LedgerCategory c) => Section(c) switch
    {
        StatementSection.Investing => "Investing",
        StatementSection.Financing => "Financing",
        _ => "Operating",
    };

    /// <summary>Per-flight-hour unit cost; null when nothing was flown.</summary>
    public static decimal? PerHour(decimal cost, double hours)
        => hours > 0
            ? Math.Round(cost / (decimal)hours, 0, MidpointRounding.AwayFromZero)
            : null;
}
