namespace BelveRo.Data;

/// <summary>The sim's reports, sifted - what they can do about it, where the reaction falls, tidied for the window. <see cref="FeedAsync"/> is
/// the server's ranked copy of the feed; the desktop's NEWS page and its compact mode (alerts raised over the sim) read that copy row for row, and the news Hub's public
/// page reads the same posts unranked and across the server. Server-only, an endpoint that joins nothing, so no caching and no degraded holding - when the host cannot be
/// asked, say so. REST is offline-first: nothing here is decided without the host.</summary>
public interface INewsService
{
    /// <summary>The feed under a view: <see cref="NewsFilter.NearYou"/> the sim's own judgement of what reaches the Operator, <see cref="NewsFilter.Outside"/> the
    /// same posts at other Operators, <see cref="NewsFilter.Domestic"/> within a radius of the Operator's sim, position or virtual home. Newest first; <paramref name="before"/>
    /// is the made time of the last row already read, for the next page.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<NewsLine>> FeedAsync(NewsFilter filter = NewsFilter.NearYou, long? before = null,
        int limit = 50, CancellationToken ct = default);
}
