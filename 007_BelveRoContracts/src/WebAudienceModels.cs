using System;
using System.Collections.Generic;

namespace BelveRo.Contracts;

/// <summary>One row of a public ranking: its place, name, code and the value it shows.</summary>
public sealed record WebRankingLine(
    int Rank, string Name, string Code, bool Npc, string ValueText,
    string Detail, string RegionName, bool You, bool Hidden);

/// <summary>A firm's books for a period.</summary>
/// <remarks>
/// What came in and out in the period, where the firm's cash stood day by
/// day, the monthly rollups, the shares of revenue and cost, the loans, the
/// sheet, and optionally the deals behind the result.
/// </remarks>
public sealed record WebMoneyResponse(
    string Period, DateTime FromUtc, DateTime ToUtc,
    decimal Cash, decimal RecentIncome, decimal CreditLimit, decimal CreditAvailable,
    decimal CashAtStart, decimal Revenue, decimal OperatingCosts,
    decimal FinancingCosts, decimal NetIncome, decimal? MarginPercent,
    IReadOnlyList<WebCashDay> CashByDay, IReadOnlyList<WebMonthLine> Months,
    IReadOnlyList<WebShareLine> Revenues, IReadOnlyList<WebShareLine> Costs,
    IReadOnlyList<WebLoanLine> Loans, WebSheetLine Sheet,
    IReadOnlyList<WebDealLine>? Deals = null);
