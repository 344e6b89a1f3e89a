/*
 * Reads the save's active rival operators and market regions without tracking, and turns them into
 * four headline figures and a few informational observations. Only operators whose books have
 * opened and who have not folded are loaded, and only the columns used here. When none qualify,
 * both lists come back empty.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>Read-only, over the active save: the figures the board stands on, and what they say.</summary>
public sealed partial class MarketMonitorService : IMarketMonitorService
{
    public async Task<(List<MonitorFigure> Figures, List<MonitorObservation> Observations)>
        LoadAsync(SaveDbContext db, CancellationToken ct)
    {
        var books = await db.Operators.AsNoTracking()
            .Where(o => o.BooksFromUtc != null && o.FoldedUtc == null)
            .Select(o => new
            {
                o.RegionId,
                o.Cash,
                o.WindowRevenue,
                o.UtilizationPercent,
                o.Health,
            }).ToListAsync(ct);

        // Returning early also keeps the cash median below from indexing an empty list.
        if (books.Count == 0)
            return ([], []);

        var sizes = RegionSizes();
        // Turned-away counts come from the regions rather than from operators, so every region
        // counts, including those with no active operator.
        var regions = await db.MarketRegions.AsNoTracking()
            .Select(r => new { r.RegionId, r.NpcTurnedAway }).ToListAsync(ct);
        // Sorted ascending so the middle element serves as the median. With four operators, index
        // 2 is taken, which is the upper of the two middle values.
        var cash = books.Select(b => b.Cash).Order().ToList();

        var figures = new List<MonitorFigure>
        {
            new("NPC books", books.Count.ToString("N0", Us),
                $"{books.Count(b => b.Health == OperatorHealth.Growing):N0} growing · {books.Count(b => b.Health == OperatorHealth.Steady):N0} steady · " +
                $"{books.Count(b => b.Health == OperatorHealth.Struggling):N0} struggling · {books.Count(b => b.Health == OperatorHealth.InTheRed):N0} in the red"),
            new("NPC utilization",
                Median(books.Select(b => b.UtilizationPercent)) is double m ? $"{m:0}%" : "–",
                "of a typical year, median: " + ByRegion(books, b => b.RegionId,
                    rows => Median(rows.Select(r => r.UtilizationPercent)) is double p ? $"{p:0}%" : "–")),
            new("NPC cash", cash[cash.Count / 2].ToString("C0", Us),
                "median; " + books.Sum(b => b.WindowRevenue).ToString("C0", Us) + " earned over the window"),
            new("NPC turned away", regions.Sum(r => r.NpcTurnedAway).ToString("N0", Us),
                "jobs with no aircraft to fly them, over the window: " +
                ByRegion(regions, r => r.RegionId, rows => rows.Sum(r => r.NpcTurnedAway).ToString("N0", Us))),
        };

        var observations = new List<MonitorObservation>();
        // Takes, for each region size, the median utilization of operators whose region maps to
        // that size. Operators in unmapped regions are skipped. A size is reported only when it
        // has a median and options are present with that median under the struggle threshold.
        foreach (var (size, util) in Enum.GetValues<RegionSize>()
                     .Select(s => (s, u: Median(books.Where(b => sizes.TryGetValue(b.RegionId, out var r) && r == s)
                                                  .Select(b => b.UtilizationPercent))))
                     .Where(x => x.u is double median && _operatorBooks != null
                                 && median < _operatorBooks.StruggleUtilizationPercent)
                     .ToList())
            observations.Add(new("Info",
                $"{size} regions' operators fly {util:0}% of a typical year (median): they'd shrink if they could sell."));

        // Added only when capacity bounding is explicitly off and at least one job was turned
        // away.
        if (_operatorBooks is { CapacityBound: false })
        {
            var turned = regions.Sum(r => r.NpcTurnedAway);
            if (turned > 0)
                observations.Add(new("Info",
                    $"NPC operators had no aircraft for {turned:N0} jobs over the window: with Operators.CapacityBound " +
                    "on, those would stay for players."));
        }
        return (figures, observations);
    }

    /// <summary>
    /// One figure per region, by region name, in name order: "Alps 40% · Baltic 55%". Rows without
    /// a region are left out.
    /// </summary>
    private string ByRegion<T>(IEnumerable<T> rows, Func<T, string?> region, Func<IEnumerable<T>, string> figure) =>
        string.Join(" · ", rows.Where(r => region(r) is not null).GroupBy(r => region(r)!)
            .Select(g => (Name: RegionNames().GetValueOrDefault(g.Key, g.Key), Rows: g))
            .OrderBy(g => g.Name, StringComparer.Ordinal).Select(g => $"{g.Name} {figure(g.Rows)}"));
}
