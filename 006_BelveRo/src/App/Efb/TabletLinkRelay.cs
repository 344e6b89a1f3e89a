/*
 * Relays tablet-link messages out to the pipe and reads the pipe's incoming lines, which are only
 * logged. The event handler only queues frames on an unbounded channel, and one WriteBack loop
 * writes them to the pipe under a lock, so the raising side never waits on pipe I/O. On the way
 * out the handler is detached, then the shared token is cancelled and the writer awaited.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Efb;

/// <summary>
/// The relay between the tablet link and the pipe: each message the tablet
/// link raises goes to the pipe as one line, until the pipe closes or the
/// caller stops it.
/// </summary>
internal sealed class TabletLinkRelay
{
    public const string Ready = "ready";

    private readonly ITabletLink link;
    private readonly Stream pipe;
    private readonly ILogger logger;
    private readonly Func<bool>? ready;
    private readonly TimeSpan? beatEvery;

    public TabletLinkRelay(ITabletLink link, Stream pipe, ILogger logger,
        Func<bool>? ready = null, TimeSpan? beatEvery = null)
    {
        this.link = link;
        this.pipe = pipe;
        this.logger = logger;
        this.ready = ready;
        this.beatEvery = beatEvery;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Unbounded and never completed here, so TryWrite in OnJs doesn't refuse a frame;
        // SingleReader matches WriteBack being the only consumer.
        var back = Channel.CreateUnbounded<string>(
            new UnboundedChannelOptions { SingleReader = true });
        var gate = new object();
        // The writer owns the pipe and disposes it on exit; the reader, declared later with
        // leaveOpen, is disposed first without closing the stream under the writer.
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        using var reader = new StreamReader(pipe, leaveOpen: true);
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        async Task WriteBack()
        {
            await foreach (var frame in back.Reader.ReadAllAsync(stop.Token))
                lock (gate) writer.WriteLine(frame);
        }
        void OnJs(object? _, JsMessage m) =>
            back.Writer.TryWrite(new TabletLinkLine("js", m.Name, m.Data).Write());
        var writing = WriteBack();
        link.OnMessage += OnJs;
        try
        {
            // Ends when the other side closes (a null line) or when stop is cancelled; in that
            // case the cancellation leaves RunAsync once the finally block has run.
            while (await reader.ReadLineAsync(stop.Token) is { } line)
                logger.LogDebug("Tablet link: a line from the pipe, {Length} chars", line.Length);
        }
        finally
        {
            link.OnMessage -= OnJs;
            stop.Cancel();
            try { await writing; }
            catch (OperationCanceledException) { }
        }
    }
}
