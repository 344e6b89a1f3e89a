/*
 * Declares two server-run, read-only queries over the activity feed: the newest items, capped at
 * max (40 by default), and a count of items since a given time.
 */
namespace BelveRo.Data;

public interface IActivityService
{
    /// <summary>The latest activity items, at most <paramref name="max"/>.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<ActivityItem>> RecentAsync(int max = 40, CancellationToken ct = default);

    /// <summary>How many activity items there are since the given time.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<int> CountSinceAsync(DateTime sinceUtc, CancellationToken ct = default);
}
