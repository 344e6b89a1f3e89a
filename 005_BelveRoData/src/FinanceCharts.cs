/*
 * Immutable records holding one period's finance chart data, with headline figures alongside
 * per-day cash and the other chart series; derived totals are computed on each read.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed record FinanceCharts(
    ChartPeriod Period,
    DateTime FromUtc,
    DateTime ToUtc,
    ChartFigures Figures,
    IReadOnlyList<CashDay> Cash,
    IReadOnlyList<CashMove> Moves,
    IReadOnlyList<MonthFigures> Months,
    IReadOnlyList<CategoryShare> Costs,
    IReadOnlyList<CategoryShare> Revenue,
    IReadOnlyList<AircraftFigures> Aircraft,
    AircraftFigures Untied,
    IReadOnlyList<TripFigures> Trips,
    TripSummary TripSummary,
    IReadOnlyList<SheetPoint> Sheets,
    IReadOnlyList<LoanFigures> Loans)
{
    /// <summary>
    /// Empty means no cash days, even if the other lists have entries.
    /// </summary>
    public bool IsEmpty => Cash.Count == 0;
}

public sealed record ChartFigures(
    decimal CashNow,
    decimal CashAtStart,
    decimal Revenue,
    decimal OperatingCosts,
    decimal FinancingCosts,
    decimal NetIncome,
    decimal? MarginPercent,
    CashDay Lowest,
    CashDay Highest)
{
    /// <summary>
    /// Example: operating 800 plus financing 200 gives 1000.
    /// </summary>
    public decimal Costs => OperatingCosts + FinancingCosts;

    /// <summary>
    /// Negative when cash fell: 500 at start and 300 now gives -200.
    /// </summary>
    public decimal CashChange => CashNow - CashAtStart;
}

public sealed record CashDay(DateTime Day, decimal Close, decimal In, decimal Out);
