namespace BelveRo.Data;

/// <summary>The Operator's company reports. Reports fill by period and expenses carry categories; the month list and report are
/// server-served, and it is the server that owns that truth (lesson 0808) - there is no client half to fall back on.</summary>
public interface IReportService
{
    /// <summary>The months an Operator has something to show for (year, month) and how many businesses it settled that
    /// month - newest first: only what has happened, from everything the Operator's members have settled. A member logged
    /// in offline sees this month and last once the fetch has been written down.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<(int Year, int Month)>> MonthsAsync(CancellationToken ct = default);

    /// <summary>An Operator's report for one calendar month, from everything its sims settled that month: revenue
    /// booked then, the settlement fees charged that month (their own category), and what income tax the month cost -
    /// computed once by the server, not overwritten by a desktop rounding. Served from what the server's ledger has
    /// written down (lesson 0808); a stats box when there is no Operator to report (never sent up, or the host has
    /// lost its copy).</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<MonthlyReport?> MonthAsync(int year, int month, CancellationToken ct = default);

    /// <summary>The numbers the Reports page paints as a picture (Milestone IX-b): per month through a year - revenue
    /// after the odometer charge, fuel, and profit - and the cost split by reason. Months with no business are present and
    /// empty. One GET, one callback, an analysis of the sim's own record and never mirrored (the IX-f plan's listing);
    /// Reports - the only page that can draw them.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, KeepSeconds = 60)]
    Task<FinanceCharts> ChartsAsync(ChartPeriod period = ChartPeriod.Months12, CancellationToken ct = default);
}
