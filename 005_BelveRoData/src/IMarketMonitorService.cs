using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// Backs the server's monitor endpoint.
/// </summary>
public interface IMarketMonitorService
{
    /// <summary>
    /// The monitor report for the last <paramref name="hours"/> hours.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true, ReadOnly = true)]
    Task<MarketMonitorReport> ReportAsync(int hours, CancellationToken ct = default);

    /// <summary>
    /// The world's figures over the last <paramref name="days"/> days. Null
    /// <paramref name="regions"/> is every region.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true, ReadOnly = true)]
    Task<WorldFiguresReport> FiguresAsync(int days, string[]? regions = null,
        CancellationToken ct = default);

    /// <summary>The market's headline figures and what they say, read from the given save.</summary>
    Task<(List<MonitorFigure> Figures, List<MonitorObservation> Observations)>
        LoadAsync(SaveDbContext db, CancellationToken ct);
}
