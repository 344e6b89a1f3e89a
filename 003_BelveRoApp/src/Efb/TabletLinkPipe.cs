/*
 * Relays newline-delimited JSON lines between the tablet's pipe and an ITabletLink. RunAsync runs
 * three tasks that share one StreamWriter behind a lock. The first drains the link's JS messages,
 * which its event queues into a channel. The second parses the tablet's lines and acts on the link
 * by type. The third writes a beat on a timer. A local flag records that a restart or ready
 * exchange has already happened, so pings and IsolateUi:0 lines trigger one only before that.
 */
namespace BelveRo.App.Efb;

using System.IO;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Tracking;
using BelveRo.Sim.Tracking;

/// <summary>
/// One line on the pipe that links the tablet: a type, and an optional name and data, written as
/// camel-cased JSON.
/// </summary>
internal sealed record TabletLinkLine(string T, string? E = null, string? D = null)
{
    /// <summary>
    /// Camel case turns T, E and D into the keys t, e and d, and nulls are still written, so new
    /// TabletLinkLine("pong").Write() gives {"t":"pong","e":null,"d":null}.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    public string Write() => JsonSerializer.Serialize(this, Json);

    // Null rather than a throw: a line must never fail a loop.
    public static TabletLinkLine? Read(string text)
    {
        // The JSON literal null also deserializes to null, so callers see one null for both cases.
        try { return JsonSerializer.Deserialize<TabletLinkLine>(text, Json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Relays between the tablet's pipe and the link: the link's JS messages go out on the pipe, the
/// tablet's lines are read and handed to the link, and a beat goes out at a fixed interval.
/// </summary>
internal sealed class TabletLinkRelay(ITabletLink link, Stream pipe, Microsoft.Extensions.Logging.ILogger logger, Func<bool>? ready = null, TimeSpan? beatEvery = null)
{
    public const string Ready = "ready";

    public async Task RunAsync(CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Unbounded and never completed here, so TryWrite from the event handler always succeeds
        // without waiting; several threads may raise JsMessageReceived, while only the drain task reads.
        var back = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

        // One writer for both directions, guarded: the answers and the beat both head for the
        // pipe, and a line must never go out with another's half behind it.
        var gate = new object();
        // AutoFlush puts each line on the pipe as soon as it is written, and each line ends in a
        // bare \n rather than \r\n.
        var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
        // The handler only queues, so the link's event never waits on the pipe or the lock.
        link.JsMessageReceived += (_, m) => back.Writer.TryWrite(new TabletLinkLine("js", m.Name, m.Data).Write());
        var every = beatEvery ?? TimeSpan.FromMinutes(2);

        // The reader ending cancels stop, so the drain and the beat end with it; their
        // cancellation is the relay's end, not a fault.
        try { await Task.WhenAll(
            Task.Run(async () =>
            {
                await foreach (var line in back.Reader.ReadAllAsync(stop.Token))
                    lock (gate) writer.WriteLine(line);
            }, CancellationToken.None),
            Task.Run(async () =>
            {
                using var reader = new StreamReader(pipe);
                // A restart the tablet asks for is held back while the link is not ready.
                bool asking() => ready is not null && !ready();
                bool restarted = false;

                string? line;
                // ReadLineAsync answers null at the end of the stream, which ends the loop.
                while (!stop.IsCancellationRequested && (line = await reader.ReadLineAsync(stop.Token)) is not null)
                {
                    if (line.Length == 0) continue;
                    var msg = TabletLinkLine.Read(line);
                    // A line that cannot be parsed does not end the pull.
                    switch (msg?.T)
                    {
                        // Reached both when Read returned null and when a parsed line carries a
                        // null type.
                        case null:
                            logger.LogWarning("Tablet link message could not be parsed: {Line}", line);
                            break;
                        case "ping":
                            logger.LogInformation("Tablet ping {Msg}", msg.D);
                            // Only a ping before any restart or ready exchange restarts the link;
                            // every ping gets a pong.
                            if (!restarted)
                            {
                                link.Reconnect();
                                restarted = true;
                            }
                            lock (gate) writer.WriteLine(new TabletLinkLine("pong").Write());
                            break;
                        case "ready":
                            logger.LogInformation("Tablet build {Version}", msg.D);
                            // Only a build that parses as a version above 0.2.97 is sent ready
                            // here; a missing or unparsable one is only logged.
                            if (msg.D is not null && Version.TryParse(msg.D, out var b) && b > new Version(0, 2, 97))
                            {
                                lock (gate) writer.WriteLine(new TabletLinkLine(Ready).Write());
                                restarted = true;
                            }
                            // With the link ready, or no readiness check given, the exchange
                            // counts as done whatever the build, so later pings do not restart the
                            // link.
                            if (!asking()) restarted = true;
                            break;
                        case "js":
                            link.SendToJs(msg.E!, msg.D);
                            if (msg.E is "IsolateUi:0" && !restarted)
                            {
                                lock (gate) writer.WriteLine(new TabletLinkLine(Ready).Write());
                                restarted = true;
                            }
                            break;
                        case "beat":
                            link.Beat();
                            break;
                        case "listen":
                            // A name the app's pages listen for, heard from now on.
                            if (msg.E is { } listened) link.ListenToJs(listened);
                            break;
                        case "restart":
                            // The flag is set even when the restart is held back, so a later ping
                            // will not restart the link either.
                            lock (gate) restarted = true;
                            if (!asking()) link.Reconnect();
                            break;
                        default:
                            logger.LogWarning("Unknown tablet link message type {Type}", msg.T);
                            break;
                    }
                }
                // The pipe closed: nothing should be promised until the next stream arrives.
                link.Hold();
                stop.Cancel();
            }, CancellationToken.None),
            // The beat, so a stretch the tablet said nothing about reads as a gap and not a wait.
            Task.Run(async () =>
            {
                // The first beat goes out one interval after RunAsync starts, not at once.
                using var t = new PeriodicTimer(every);
                while (await t.WaitForNextTickAsync(stop.Token))
                    lock (gate) writer.WriteLine(new TabletLinkLine("beat").Write());
            }, CancellationToken.None)); }
        catch (OperationCanceledException) { }
    }
}
