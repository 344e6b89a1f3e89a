/*
 * Queues company news lines in a bounded channel for one consumer to drain, and once 10,000 items
 * are waiting each new write evicts the oldest. Add only writes to the channel, and the Told event
 * fires only through RaiseTold.
 */
namespace BelveRo.Data;

using System.Threading.Channels;

/// One news item: which company it's about, the line to show, and when.
public sealed record CompanyNewsItem(System.Guid CompanyId, string Line, System.DateTime AtUtc);

/// A rolling in-memory log of company news items. It feeds a bounded channel with a single reader, dropping the oldest item when full.
/// Not persisted: it resets when the process restarts.
public sealed class CompanyNewsLog
{
    /// <summary>
    /// DropOldest makes TryWrite succeed even on a full channel, so Add ignores its result.
    /// </summary>
    private readonly Channel<CompanyNewsItem> _news = Channel.CreateBounded<CompanyNewsItem>(
        new BoundedChannelOptions(10_000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    // Raised by RaiseTold for anything listening.
    public event System.Action<CompanyNewsItem>? Told;

    /// The channel readers drain, as items arrive.
    public ChannelReader<CompanyNewsItem> Reader => _news.Reader;

    public void Add(System.Guid companyId, string line, System.DateTime atUtc) =>
        _news.Writer.TryWrite(new CompanyNewsItem(companyId, line, atUtc));

    /// <summary>
    /// Every line gets the same company and timestamp, and the lines are queued in enumeration
    /// order.
    /// </summary>
    public void Add(System.Guid companyId, System.Collections.Generic.IEnumerable<string> lines, System.DateTime atUtc)
    {
        foreach (var line in lines)
            Add(companyId, line, atUtc);
    }

    /// Pushes an item out to anything listening.
    public void RaiseTold(CompanyNewsItem item) => Told?.Invoke(item);
}
