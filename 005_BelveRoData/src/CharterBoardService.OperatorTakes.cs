/*
 * Reports operators whose automatically tendered jobs out of an airport today first reach a
 * configured minimum, and sums posted market jobs by region and aircraft class over a range of
 * days. The first method counts today's earlier takes from saved trips, adds the incoming takes,
 * and posts one airport news item per operator and origin whose total crosses the minimum. The
 * second groups posted day totals in the database, then keeps only positive totals whose class
 * text exactly names an AircraftClass member.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
  /// <summary>Posts the news of any operator whose jobs out of an airport today first reach the threshold.</summary>
  /// <remarks>
  /// A take is reported once, when the jobs already taken today plus the new ones
  /// cross the configured minimum.
  /// </remarks>
  public async Task RecordOperatorTakesAsync(
    SaveDbContext save,
    Dictionary<(string Name, string Origin), (string Destination, int Jobs, Guid? OperatorId)> takes,
    DateTime now,
    CancellationToken ct)
  {
    var options = _newswire?.Options?.OperatorTakes;
    // Nothing is posted when the newswire or its options are absent, the feature is off, or there
    // are no takes.
    if (options is not { Enabled: true } || takes.Count is 0) return;

    // Earlier takes are counted from midnight of now's date up to, but not including, now.
    var day = now.Date;

    // Jobs each operator had already taken out of each airport today.
    var reported = (await save.Trips
      .Where(t => t.TakenByOperatorName != null
               && t.TakenUtc >= day && t.TakenUtc < now
               && t.TenderKind == TenderKind.None)
      .GroupBy(t => new { t.TakenByOperatorName, t.OriginIcao })
      .Select(g => new { g.Key.TakenByOperatorName, g.Key.OriginIcao, Count = g.Count() })
      .ToListAsync(ct))
      .ToDictionary(s => (s.TakenByOperatorName!, s.OriginIcao), s => s.Count);

    foreach (var ((name, origin), (destination, jobs, operatorId)) in takes)
    {
      var before = reported.GetValueOrDefault((name, origin));
      // With MinJobs 5: before 3 plus 2 new jobs gives 5 and posts, before 5 is skipped as already
      // reported, and before 1 plus 2 stays below and is skipped.
      if (before >= options.MinJobs || before + jobs < options.MinJobs) continue;

      await _newswire.PostAsync(save, NewsPost.Airport(
        origin, destination, "operator.took",
        $"{name} has booked {NewsText.Count(before + jobs, "job")} out of {origin} today",
        $"took:{name}:{origin}:{day:yyyy-MM-dd}") with
      {
        Weight = options.Weight,
        OperatorId = operatorId
      }, ct);
    }
  }

  /// <summary>Jobs posted per region and aircraft class over a range of days.</summary>
  /// <remarks>
  /// Keyed by region id; returns <c>null</c> when nothing was posted.
  /// </remarks>
  public async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<AircraftClass, int>>?> DailyTotalsAsync(
    SaveDbContext save,
    IReadOnlyList<string> regionIds,
    DateTime fromUtc,
    DateTime toUtc,
    CancellationToken ct)
  {
    // The range is inclusive of both converted days.
    var (first, last) = (WorldFigures.Day(fromUtc), WorldFigures.Day(toUtc));
    var rows = await save.MarketDayTotals
      .AsNoTracking()
      .Where(d => regionIds.Contains(d.RegionId) && d.Outcome == "posted"
               && d.Day >= first && d.Day <= last)
      .GroupBy(d => new { d.RegionId, d.Class })
      .Select(g => new { RegionId = g.Key.RegionId, Class = g.Key.Class, Jobs = g.Sum(d => d.Jobs) })
      .ToListAsync(ct);

    // A class the game no longer lists has no place in a market's composition.
    var dict = rows
      .Where(r => r.Jobs > 0 && Enum.TryParse<AircraftClass>(r.Class, out var cls) && Enum.GetName(cls) == r.Class)
      .GroupBy(r => r.RegionId)
      .ToDictionary(
        g => g.Key,
        g => (IReadOnlyDictionary<AircraftClass, int>)g.ToDictionary(
          r => Enum.Parse<AircraftClass>(r.Class), r => r.Jobs),
        StringComparer.Ordinal);
    // Null, not an empty dictionary, signals that nothing was posted.
    return dict.Count is 0 ? null : dict;
  }
}
