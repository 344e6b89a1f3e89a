using System.Collections.Generic;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One ledger category's total on a monthly report.</summary>
public sealed record ReportLine(LedgerCategory Category, decimal Amount);

/// <summary>One tail's flying and costs over a monthly report's month.</summary>
public sealed record TailReport(
    string Registration,
    string TypeName,
    int Flights,
    double BlockHours,
    decimal Fuel,
    decimal Maintenance,
    decimal Fees,
    decimal Total,
    decimal? PerHour);

/// <summary>
/// One month's report: the revenue and cost lines, the profit figures, the cash flows
/// and the tails that were in flight.
/// </summary>
/// <param name="Revenue">Revenue lines.</param>
/// <param name="OperatingCosts">Operating cost lines.</param>
/// <param name="FinancingCosts">Financing cost lines.</param>
/// <param name="Tails">The tails that were in flight during the month.</param>
public sealed record MonthlyReport(
    int Year,
    int Month,
    IReadOnlyList<ReportLine> Revenue,
    IReadOnlyList<ReportLine> OperatingCosts,
    IReadOnlyList<ReportLine> FinancingCosts,
    decimal OperatingProfit,
    decimal NetIncome,
    decimal OperatingCash,
    decimal InvestingCash,
    decimal FinancingCash,
    decimal OpeningCash,
    decimal ClosingCash,
    IReadOnlyList<TailReport> Tails,
    BalanceSheet? SheetAtEnd = null);

/// <summary>
/// The reputation record as the screens read it: each group's standing, the pilot's, and
/// the average.
/// </summary>
public sealed record ReputationState(
    IReadOnlyDictionary<BelveRo.Core.Domain.ClientGroup, double> Groups,
    double Pilot,
    double Average,
    decimal LoanRateAdjust,
    IReadOnlyList<BelveRo.Core.Domain.ReputationEvent> Recent,
    IReadOnlyList<LoyalClient> LoyalClients);

/// <summary>
/// A client loyal to the pilot, with the relation that makes it so.
/// </summary>
public sealed record LoyalClient(
    BelveRo.Core.Domain.Client Client,
    BelveRo.Core.Domain.ClientRelation Relation);
