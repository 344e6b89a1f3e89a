/*
 * Carries line-based requests from a pipe to the simulator and writes each answer back as one
 * line. RunAsync reads one request at a time and starts its handler without awaiting it, so
 * answers can come back in any order and carry the request's Id to be matched. The handlers and a
 * watcher all push text into one unbounded channel, and a single writer task drains that channel
 * to the pipe. The ids of aircraft this link made are kept in a set guarded by a lock. Place, park
 * and create add to it, remove and clear take from it, a simulator disconnect empties it, and when
 * the link ends its aircraft are removed from the simulator.
 */
using System.IO;
using System.Linq;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Ramp;
using BelveRo.Sim.Ramp;

namespace BelveRo.App.Ramp;

/// <summary>
/// Serves the studio's answering process, doing what the studio asks of the open MSFS 2024
/// over its pipe.
/// </summary>
internal sealed class RampLinkRelay
{
    private readonly IRampSim _sim;
    private readonly Stream _pipe;
    private readonly ILogger _log;

    /// <summary>The aircraft this link made, and so the only ones it takes away.</summary>
    private readonly HashSet<uint> _made = new();

    public RampLinkRelay(IRampSim sim, Stream pipe, ILogger logger)
    {
        _sim = sim;
        _pipe = pipe;
        _log = logger;
    }

    /// <summary>The aircraft this link made and has not taken away.</summary>
    public IReadOnlyCollection<uint> Made
    {
        // Copies the set under the lock, so a caller can enumerate it while handlers keep adding
        // from other threads.
        get { lock (_made) return _made.ToArray(); }
    }

    /// <summary>
    /// Holds the pipe open and answers, until the studio leaves the tab.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // SingleWriter is false because the watcher and every handler write at the same time, and
        // the channel is unbounded so TryWrite does not fail for lack of room.
        var back = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleWriter = false });
        // stop follows ct, but it is also cancelled in finally, so the writer and watcher end when
        // the studio closes the pipe even though ct is still live.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // AutoFlush sends each answer out as soon as it is written, instead of leaving it in the
        // buffer.
        var writer = new StreamWriter(_pipe) { AutoFlush = true };
        // Starting from no state means the first look sends the sim's state, even one already
        // open before the pipe, and later ones only on a change.
        bool? connected = null;
        // One task writes the pipe, every request answers off to another, and the one
        // that watches whether MSFS 2024 is open sends it when that changes, so the tab
        // can say the link is up and say that it fell away.
        var writing = Task.Run(async () =>
        {
            await foreach (var line in back.Reader.ReadAllAsync(stop.Token))
                await writer.WriteLineAsync(line.AsMemory(), stop.Token);
        });
        var watching = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                // This polls every half second, and once stop is cancelled the delay throws, which
                // ends the task; the WhenAll in finally absorbs that.
                await Task.Delay(500, stop.Token);
                if (_sim.Connected == connected) continue;
                connected = _sim.Connected;
                // An Id of 0 marks this line as unasked rather than as the answer to a request.
                back.Writer.TryWrite(new RampLinkLine("sim", 0, null, null, null, null, 0, 0, null, null, connected.Value,
                    null, null, null, 0, 0, 0, 0).Write());
                // When the simulator drops, its ids are forgotten without Remove calls, so the
                // link neither claims them nor removes them later.
                if (connected == false) lock (_made) _made.Clear();
            }
        });

        var reader = new StreamReader(_pipe);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // ReadLineAsync returns null at the end of the stream, which is how the studio
                // closing its end shows up.
                var raw = await reader.ReadLineAsync(ct);
                if (raw is null) break;                 // the studio left the tab
                if (raw.Length == 0) continue;          // the studio had nothing to ask

                // When Read gives null, line?.T is null and the request falls to the default
                // answer with Id 0.
                var line = RampLinkLine.Read(raw);
                switch (line?.T)
                {
                    // Handlers are not awaited, so a slow simulator call never holds up reading
                    // the next request, and each handler writes its own answer to back.
                    case "place": _ = PlaceAsync(line, back.Writer, stop.Token); break;
                    case "list": _ = ListAsync(line, back.Writer, stop.Token); break;
                    case "create": _ = CreateAsync(line, back.Writer, stop.Token); break;
                    case "park": _ = ParkAsync(line, back.Writer, stop.Token); break;
                    // stands, traffic, user, where and tod share one handler, which picks its
                    // query again by T.
                    case "stands" or "traffic" or "user" or "where" or "tod": _ = GroundAsync(line, back.Writer, stop.Token); break;
                    // remove and clear are not answered: the app sends them and waits for nothing.
                    case "remove": Remove(line.Obj); break;
                    case "clear": Clear(); break;
                    default:
                        // Any other type, or a line that did not parse, gets a failed answer that
                        // echoes its Id, or 0.
                        back.Writer.TryWrite(new RampLinkLine("failed", line?.Id ?? 0, null, null, null, null, 0, 0,
                            "an airport is needed", null, false, null, null, null, 0, 0, 0, 0).Write());
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Cancelling stop ends the writer's ReadAllAsync and the watcher's delay, and handlers
            // still in flight see their linked tokens cancel.
            stop.Cancel();
            // With the link gone, the aircraft it made are taken away.
            Clear();
            // Both tasks end by throwing cancellation, so that is swallowed; awaiting them first
            // means the writer task is done with writer before it is disposed.
            try { await Task.WhenAll(writing, watching); } catch (Exception) { }
            // Disposing the StreamWriter also disposes the pipe stream under it.
            await writer.DisposeAsync();
        }
    }

    // Each sim call is given its own deadline, taken from the request and linked to the
    // one the link stops by.
    private async Task ListAsync(RampLinkLine line, ChannelWriter<string> back, CancellationToken ct)
    {
        try
        {
            using var within = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Listing gets at least five seconds, so a Within of 0 or 2 becomes 5 and a Within of
            // 12 stays 12.
            within.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, line.Within)));
            var all = await _sim.ListAsync(within.Token);
            back.TryWrite(new RampLinkLine("listed", line.Id, null, null, null, null, 0, 0, null, all,
                false, null, null, null, 0, 0, 0, 0).Write());
        }
        catch (Exception e) when (e is InvalidOperationException or OperationCanceledException)
        {
            // A stopped link is reported first; otherwise a timeout is told apart from the
            // simulator's InvalidOperationException, whose message is passed through.
            back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
                ct.IsCancellationRequested
                    ? "the ramp link stopped"
                    : e is OperationCanceledException ? "MSFS 2024 didn't list its aircraft in time" : e.Message,
                null, false, null, null, null, 0, 0, 0, 0).Write());
        }
    }

    private async Task PlaceAsync(RampLinkLine line, ChannelWriter<string> back, CancellationToken ct)
    {
        // A place needs a non-empty title, finite coordinates within ±90 and ±180 and, when Alt is
        // set, a finite altitude from -1500 to 20000. Without Alt, the plain PlaceAsync is used.
        if (line is null || line.Title is not { Length: > 0 } || !double.IsFinite(line.Lat) ||
            !double.IsFinite(line.Lon) || !double.IsFinite(line.Heading) || Math.Abs(line.Lat) > 90 ||
            Math.Abs(line.Lon) > 180 || line.Alt is { } at && (!double.IsFinite(at) || at < -1500 || at > 20000))
        {
            back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
                "a title and a place are needed", null, false, null, null, null, 0, 0, 0, 0)
                .Write());
            return;
        }
        using var within = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Place, park and create get a floor of one second, not the five seconds the queries get,
        // so a Within of 0 gives 1 second.
        within.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, line.Within)));
        RampCreated made;
        try
        {
            made = line.Alt is { } altitude
                ? await _sim.PlaceAtAsync(line.Title, line.Lat, line.Lon, altitude, line.Heading, within.Token)
                : await _sim.PlaceAsync(line.Title, line.Lat, line.Lon, line.Heading, within.Token);
        }
        catch (OperationCanceledException)
        {
            // A timeout is turned into an ordinary failed result, so the one answer path below
            // reports it.
            made = new RampCreated(null, "MSFS 2024 didn't answer in time");
        }
        if (made.ObjectId is { } obj)
        {
            // Only ids recorded here are removed by Clear when the link ends.
            lock (_made) _made.Add(obj);
            // The new object id goes back in the eighth field of the answer, and the request's Id
            // matches it to its ask.
            back.TryWrite(new RampLinkLine("created", line.Id, null, null, null, null, 0, obj, null, null,
                false, null, null, null, 0, 0, 0, 0).Write());
        }
        else back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
            made.Problem ?? "not placed", null, false, null, null, null, 0, 0, 0, 0).Write());
    }

    private async Task ParkAsync(RampLinkLine line, ChannelWriter<string> back, CancellationToken ct)
    {
        // Parking also needs a tail number, which must not be null but may be empty. There is no
        // altitude check because no altitude is passed.
        if (line is null || line.Title is not { Length: > 0 } || line.Tail is null ||
            !double.IsFinite(line.Lat) || !double.IsFinite(line.Lon) || !double.IsFinite(line.Heading) ||
            Math.Abs(line.Lat) > 90 || Math.Abs(line.Lon) > 180)
        {
            back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
                "a title, a tail number and a place are needed", null, false, null, null, null, 0, 0, 0, 0)
                .Write());
            return;
        }
        using var within = CancellationTokenSource.CreateLinkedTokenSource(ct);
        within.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, line.Within)));
        RampCreated made;
        try
        {
            // A missing livery is passed as an empty string.
            made = await _sim.ParkAsync(line.Title, line.Livery ?? "", line.Tail,
                line.Lat, line.Lon, line.Heading, within.Token);
        }
        catch (OperationCanceledException)
        {
            made = new RampCreated(null, "MSFS 2024 didn't answer in time");
        }
        if (made.ObjectId is { } obj)
        {
            lock (_made) _made.Add(obj);
            back.TryWrite(new RampLinkLine("created", line.Id, null, null, null, null, 0, obj, null, null,
                false, null, null, null, 0, 0, 0, 0).Write());
        }
        else back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
            made.Problem ?? "not parked", null, false, null, null, null, 0, 0, 0, 0).Write());
    }

    private async Task CreateAsync(RampLinkLine line, ChannelWriter<string> back, CancellationToken ct)
    {
        // Create takes an airport code instead of a position, so it checks that Icao is non-empty
        // rather than checking coordinates.
        if (line is null || line.Title is not { Length: > 0 } || line.Tail is null || line.Icao is not { Length: > 0 })
        {
            back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
                "a title, a tail number and an airport are needed", null, false, null, null,
                null, 0, 0, 0, 0).Write());
            return;
        }
        using var within = CancellationTokenSource.CreateLinkedTokenSource(ct);
        within.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, line.Within)));
        RampCreated made;
        try
        {
            made = await _sim.CreateAsync(line.Title, line.Livery ?? "", line.Tail, line.Icao, within.Token);
        }
        catch (OperationCanceledException)
        {
            made = new RampCreated(null, "MSFS 2024 didn't answer in time");
        }
        if (made.ObjectId is { } obj)
        {
            lock (_made) _made.Add(obj);
            back.TryWrite(new RampLinkLine("created", line.Id, null, null, null, null, 0, obj, null, null,
                false, null, null, null, 0, 0, 0, 0).Write());
        }
        else back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
            made.Problem ?? "not made", null, false, null, null, null, 0, 0, 0, 0).Write());
    }

    private async Task GroundAsync(RampLinkLine line, ChannelWriter<string> back, CancellationToken ct)
    {
        try
        {
            using var within = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The queries share the five-second floor used by ListAsync.
            within.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, line.Within)));
            RampLinkLine answer;
            switch (line.T)
            {
                // stands needs an Icao of at least three characters; a shorter or missing one
                // falls to the default failed answer.
                case "stands"
                    when line.Icao is { Length: >= 3 }:
                {
                    var icao = line.Icao;
                    var stands = await _sim.StandsAsync(icao, within.Token);
                    answer = new RampLinkLine("stood", line.Id, null, null, null, null, 0, 0, null, null, false,
                        stands, null, null, 0, 0, 0, 0);
                    break;
                }

                case "traffic":
                {
                    var id = line.Id;
                    // Radius is passed to the simulator as given.
                    var near = await _sim.TrafficAsync(line.Radius, within.Token);
                    answer = new RampLinkLine("seen", id, null, null, null, null, 0, 0, null, null, false,
                        null, near, null, 0, 0, 0, 0);
                    break;
                }

                case "user":
                {
                    var id = line.Id;
                    var it = await _sim.UserAsync(within.Token);
                    answer = new RampLinkLine("user", id, null, null, null, null, 0, 0, null, null, false,
                        null, null, it, 0, 0, 0, 0);
                    break;
                }

                // where answers only for objects this link made, as checked by Mine; any other Obj
                // falls to the next case and fails.
                case "where" when Mine(line.Obj):
                {
                    var id = line.Id;
                    var it = await _sim.WhereAsync(line.Obj, within.Token);
                    answer = new RampLinkLine("where", id, null, null, null, null, 0, 0, null, null, false,
                        null, null, null, 0, 0, 0, 0, null, it);
                    break;
                }
                case "where":
                    answer = new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
                        "not one this link made", null, false, null, null, null, 0, 0, 0, 0);
                    break;

                case "tod":
                {
                    var id = line.Id;
                    var hour = await _sim.TimeOfDayAsync(within.Token);
                    answer = new RampLinkLine("tod", id, null, null, null, null, 0, 0, null, null, false,
                        null, null, null, 0, 0, 0, 0, null, null, hour);
                    break;
                }

                default:
                    answer = new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
                        "an airport is needed", null, false, null, null, null, 0, 0, 0, 0);
                    break;
            }
            // Every case sets answer, so a single write after the switch covers them all.
            back.TryWrite(answer.Write());
        }
        catch (Exception e) when (e is InvalidOperationException or OperationCanceledException or
            NotSupportedException)
        {
            // NotSupportedException is also caught here, and its message is passed through like
            // that of InvalidOperationException.
            back.TryWrite(new RampLinkLine("failed", line.Id, null, null, null, null, 0, 0,
                ct.IsCancellationRequested ? "the ramp link stopped" : e is OperationCanceledException
                    ? "MSFS 2024 didn't answer in time" : e.Message,
                null, false, null, null, null, 0, 0, 0, 0).Write());
        }
    }

    private bool Mine(uint obj)
    {
        // Reads the set under the same lock the handlers use when they add to it.
        lock (_made) return _made.Contains(obj);
    }

    private void Remove(uint obj)
    {
        bool had;
        lock (_made) had = _made.Remove(obj);
        // The simulator is asked to remove obj only if this link had made it, so an aircraft made
        // elsewhere is never removed.
        if (had) _sim.Remove(obj);
    }

    private void Clear()
    {
        uint[] objs;
        lock (_made)
        {
            // The set is copied and emptied inside the lock. The simulator is called outside it,
            // so a slow removal never blocks handlers waiting on the lock.
            objs = _made.ToArray();
            _made.Clear();
        }
        foreach (var obj in objs) _sim.Remove(obj);
        // The log line is written only when something was removed.
        if (objs.Length > 0)
            _log.LogInformation("Removed the {Count} aircraft the ramp link had parked", objs.Length);
    }
}
