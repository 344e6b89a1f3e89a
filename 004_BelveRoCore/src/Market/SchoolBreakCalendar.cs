/*
 * Groups school breaks into clusters of overlapping or adjoining runs. Each cluster spreads one
 * unit of weight across its members' start days and end days. StartingWithin and EndedWithin then
 * sum that weight over a short window of days, capped at one.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Market;

/// <summary>The days school breaks start and end on, weighted so overlapping breaks share one unit.</summary>
public sealed class SchoolBreakCalendar
{
    /// <summary>
    /// Each key is a date and each value is the fraction of a cluster starting on it. Two breaks
    /// starting on the same date in one cluster of two give that date 1.0.
    /// </summary>
    public IReadOnlyDictionary<DateOnly, double> Starts { get; }
    public IReadOnlyDictionary<DateOnly, double> Ends { get; }

    private SchoolBreakCalendar(Dictionary<DateOnly, double> starts, Dictionary<DateOnly, double> ends)
    {
        Starts = starts;
        Ends = ends;
    }

    public bool IsEmpty => Starts.Count == 0;

    /// <summary>Breaks of at least <paramref name="minDays"/> days, with overlapping or adjoining
    /// breaks grouped so each group's starts and ends add up to one.</summary>
    public static SchoolBreakCalendar Build(IEnumerable<SchoolBreak> breaks, int minDays)
    {
        // Length counts both ends, so a break from day 1 to day 3 is three days long. Reversed
        // breaks and breaks shorter than minDays are dropped, and exact duplicates are removed so
        // they cannot split a cluster's unit.
        var ordered = breaks
            .Where(b => b.End >= b.Start && b.End.DayNumber - b.Start.DayNumber + 1 >= minDays)
            .DistinctBy(b => (b.Start, b.End, b.Name, b.Id))
            .OrderBy(b => b.Start)
            .ThenBy(b => b.End)
            .ToList();

        var starts = new Dictionary<DateOnly, double>();
        var ends = new Dictionary<DateOnly, double>();
        var cluster = new List<SchoolBreak>();
        var clusterEnd = DateOnly.MinValue;

        // Each member of the cluster adds 1/n to its start date and to its end date, so the
        // cluster's starts sum to one and its ends sum to one. Flushing an empty cluster changes
        // nothing.
        void Flush()
        {
            foreach (var b in cluster)
            {
                starts[b.Start] = starts.GetValueOrDefault(b.Start) + 1.0 / cluster.Count;
                ends[b.End] = ends.GetValueOrDefault(b.End) + 1.0 / cluster.Count;
            }
            cluster.Clear();
        }

        foreach (var b in ordered)
        {
            // A break starting on the day right after the cluster's latest end still joins the
            // cluster. Only a gap of a full day or more starts a new cluster.
            if (cluster.Count > 0 && b.Start > clusterEnd.AddDays(1)) Flush();
            cluster.Add(b);
            // This keeps clusterEnd at the latest end seen so far. A short break nested inside a
            // long one does not pull the end back.
            if (b.End > clusterEnd || cluster.Count == 1) clusterEnd = b.End;
        }
        Flush();

        return new SchoolBreakCalendar(starts, ends);
    }

    /// <summary>How much of a break starts on the day or the <paramref name="within"/> days after it, at most one.</summary>
    public double StartingWithin(DateOnly day, int within)
    {
        var sum = 0.0;
        // The sum runs over the day and the next `within` days, forward in time. Several clusters
        // close together can add up to more than one, which the cap removes. A negative `within`
        // gives zero.
        for (var i = 0; i <= within; i++) sum += Starts.GetValueOrDefault(day.AddDays(i));
        return Math.Min(1, sum);
    }

    /// <summary>How much of a break ended on the day or the <paramref name="within"/> days before it, at most one.</summary>
    public double EndedWithin(DateOnly day, int within)
    {
        var sum = 0.0;
        // This mirrors StartingWithin, but looks backward from the day.
        for (var i = 0; i <= within; i++) sum += Ends.GetValueOrDefault(day.AddDays(-i));
        return Math.Min(1, sum);
    }
}
