/*
 * Turns hub events into queued HeardOrder values. Listen subscribes Heard and Dropped. Heard
 * stamps each order with the current time and the current link's token, and Dropped swaps in a
 * fresh link and cancels the old one. A single consumer reads the queue through Orders.
 */
using System.Threading.Channels;
using BelveRo.Contracts;
using BelveRo.Online;

namespace BelveRo.App;

// The orders the agent heard from the hub, queued for a single reader with the time each was
// heard and the link it arrived over.
internal sealed class AgentOrderInbox
{
    private readonly TimeProvider _time;
    private readonly Channel<HeardOrder> _orders;
    /// <summary>
    /// Read with Volatile and swapped with Interlocked. An order heard during a drop gets either
    /// the old token, which that drop cancels, or the new one.
    /// </summary>
    private CancellationTokenSource _link;

    public AgentOrderInbox(TimeProvider time)
    {
        _time = time;
        // Unbounded, so TryWrite in Heard does not fail for lack of room. SingleReader allows only
        // one reader of Orders at a time.
        _orders = Channel.CreateUnbounded<HeardOrder>(new UnboundedChannelOptions { SingleReader = true });
        _link = new();
    }

    public ChannelReader<HeardOrder> Orders => _orders.Reader;

    public void Listen(SimHubClient hub)
    {
        hub.Order += Heard;
        hub.Dropped += Dropped;
    }

    // Also the seam a test drives, without standing up a connection to hear an order from.
    public void Heard(SimOrder order) => _orders.Writer.TryWrite(new HeardOrder(order, _time.GetUtcNow(), Volatile.Read(ref _link).Token));

    // A lost hub cancels the link every order heard over it carries; later orders get a new one.
    public void Dropped() => Interlocked.Exchange(ref _link, new()).Cancel();

    /// <summary>
    /// Empties the queue by reading until nothing is left. It leaves the link alone, so later
    /// orders still carry the current token.
    /// </summary>
    public void Clear() { while (_orders.Reader.TryRead(out _)) { } }
}

// One order the hub reported, with the link it was read over. The link is cancelled once the hub
// it arrived on has dropped.
internal readonly record struct HeardOrder(SimOrder Order, DateTimeOffset HeardAt, CancellationToken Link = default);
