/*
 * Starts a second process from the app's own executable, serves it a named pipe, sends it one text
 * line per request and awaits the answer carrying the same id. StartAsync creates the pipe server,
 * launches the copy, waits for it to connect, and then publishes a Run. The Run holds the outgoing
 * channel, the process, a stop token and the table of waiting requests. Each request method goes
 * through AskAsync, which registers a completion under a fresh id, queues the line and waits
 * within a deadline; Remove and Clear only queue. A ground read that times out drops the current
 * Run so a later StartAsync builds a fresh copy, and Dispose cancels everything and stops the last
 * copy.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Ramp;
using BelveRo.Sim.Ramp;

namespace BelveRo.App.Ramp;

/// <summary>
/// The ramp link as a copy of the app's own executable, in a process of its own.
/// It is started when a flight wants it and is spoken to over a named pipe, one
/// line per request. An answer is paired with its request by id. The copy is
/// stopped when the link is disposed, or recycled when a ground read goes
/// unanswered.
/// </summary>
public sealed partial class RampLinkProcess : IRampLink, IDisposable
{
    private readonly ILogger<RampLinkProcess> _log;
    /// <summary>
    /// Held for a whole start, from creating the pipe through the connection, so concurrent callers
    /// queue here.
    /// </summary>
    private readonly SemaphoreSlim _starting = new(1, 1);
    /// <summary>
    /// Cancelled only by Dispose; each connection wait and every Run's stop token are linked to it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The Run that requests go to; null before the first start and after a recycle.
    /// </summary>
    private Run? _run;
    /// <summary>
    /// Set with _run but never cleared by Recycle, so Dispose can still reach the newest copy's
    /// process.
    /// </summary>
    private Run? _last;
    private Task? _running;
    /// <summary>
    /// Shared across runs and bumped atomically, so ids stay distinct within this instance until
    /// the counter wraps.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// 0 until Dispose flips it to 1 once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Static, so pipe names differ even between instances: attempt 3 in process 4120 yields a name
    /// ending in 4120.3.
    /// </summary>
    private static int _attempt;

    /// <summary>
    /// Bounds the wait for the copy to connect, together with the caller's token and Dispose.
    /// </summary>
    private static readonly TimeSpan ConnectWithin = TimeSpan.FromSeconds(30);

    public RampLinkProcess(ILogger<RampLinkProcess> logger)
    {
        _log = logger;
    }

    /// <summary>Nothing of the sim says for this long and the sim has stopped.</summary>
    internal TimeSpan SilentAfter { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The floor that Ground applies to a read's own deadline.
    /// </summary>
    internal double RelayLeastSeconds { get; set; } = 5;

    public bool Running => Volatile.Read(ref _run) is not null;
    public bool SimConnected
    {
        // Read once into a local, because Recycle can null _run between two reads of the field.
        get { var run = Volatile.Read(ref _run); return run is not null && run.SimConnected; }
    }

    public event EventHandler? Ended;
    /// <summary>The sim's state changed unasked: it left, or it returned.</summary>
    public event EventHandler<bool>? SimChanged;

    // How a fresh copy's process comes into being; the app's own executable is the default.
    internal Func<string, Process?> StartCopy { get; set; } = StartThisExe;

    private static Process? StartThisExe(string pipe)
    {
        // This exception is among those StartAsync catches, so an unknown path makes the start
        // return false.
        var copy = Environment.ProcessPath
            ?? throw new InvalidOperationException("The app's path isn't known.");
        return Process.Start(new ProcessStartInfo(copy)
        {
            // The copy is told the pipe to connect to and the parent's pid.
            ArgumentList = { "--ramp-link", pipe, "--parent",
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture) },
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    // The answer deadlines of the ground reads.
    internal double StandsWithinSeconds { get; set; } = 10;
    internal double UserWithinSeconds { get; set; } = 5;
    internal double TrafficWithinSeconds { get; set; } = 5;

    public async Task<bool> StartAsync(CancellationToken ct = default)
    {
        // One start at a time: a competing start would make a copy of its own.
        if (Running) return true;
        // A disposed link never starts a copy.
        if (Volatile.Read(ref _disposed) == 1) return false;
        await _starting.WaitAsync(ct);
        try
        {
            if (Running) return true;
            // A fresh counter value per start means no two starts ever share a pipe name.
            var name = $"SolreVo.RampLink.{Environment.ProcessId}.{Interlocked.Increment(ref _attempt)}";
            // The pipe takes one client, accepts connections only from the current user, and is
            // asynchronous so the connection wait can be cancelled.
            var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            Process? copy = null;
            try
            {
                // If Process.Start yields no process, copy stays null and the wait below ends only
                // by timeout or cancellation.
                copy = StartCopy(name);
                using var within = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
                // The wait ends at the first of: caller cancellation, Dispose, or thirty seconds.
                within.CancelAfter(ConnectWithin);
                await server.WaitForConnectionAsync(within.Token);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException
                or InvalidOperationException or Win32Exception)
            {
                // No copy to be had.
                _log.LogWarning(e, "The ramp link didn't start");
                // A failed start leaves no pipe and no process behind; copy may still be null
                // here.
                await server.DisposeAsync();
                Stop(copy);
                return false;
            }

            _log.LogInformation("The ramp link runs in a process of its own (pid {Pid})", copy?.Id);
            // Unbounded, so TryWrite fails only once the writer is completed; the stop token is
            // linked so Dispose stops every run while Recycle can stop just this one.
            var run = new Run(Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true }),
                copy, CancellationTokenSource.CreateLinkedTokenSource(_cts.Token));
            Volatile.Write(ref _last, run);
            Volatile.Write(ref _run, run);
            // The server goes to RunAsync, and the task is kept so Dispose can wait on it.
            _running = Task.Run(() => RunAsync(server, run));
            return true;
        }
        finally { _starting.Release(); }
    }

    private async Task<RampLinkLine> AskAsync(RampLinkLine line, TimeSpan within,
        CancellationToken ct, bool ground = false)
    {
        // Snapshot the current Run, so a recycle during the wait still lets this call clean up the
        // table it registered in.
        var run = Volatile.Read(ref _run);
        if (run is null) return new RampLinkLine { T = "failed", Why = "the ramp link isn't running" };
        var id = Interlocked.Increment(ref _nextId);
        // Completing the source won't run the awaiting caller inline on the completing thread.
        var pending = new TaskCompletionSource<RampLinkLine>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the line is queued, so an answer that comes back quickly finds its
        // entry.
        run.Waiting[id] = pending;

        // The with expression stamps the id onto a copy, leaving the caller's line unchanged.
        if (!run.Out.Writer.TryWrite((line with { Id = id }).Write()))
        {
            // The copy's pipe is gone.
            run.Waiting.TryRemove(id, out _);
            return new RampLinkLine { T = "failed", Id = id, Why = "the ramp link isn't running" };
        }
        try
        {
            // WaitAsync raises TimeoutException at the deadline and OperationCanceledException on
            // ct; the source itself stays pending.
            return await pending.Task.WaitAsync(within, ct);
        }
        catch (TimeoutException)
        {
            // With its entry gone, a late answer has nothing to complete.
            run.Waiting.TryRemove(id, out _);
            // A ground read gives the copy up: the next look starts a fresh one.
            if (ground) Recycle(run, line.T);
            return new RampLinkLine { T = "failed", Id = id, Why = "the ramp link didn't answer in time" };
        }
        catch (OperationCanceledException)
        {
            // The wait was abandoned by its caller.
            run.Waiting.TryRemove(id, out _);
            throw;
        }
    }

    private void Recycle(Run run, string what)
    {
        // Only while it's still the current copy.
        if (Interlocked.CompareExchange(ref _run, null, run) != run) return;
        // Marks this Run as given up; the flag lives on the Run, not on this instance.
        run.Recycled = true;
        _log.LogWarning("The ramp link said nothing to a {What} read in its time: that copy is stopped, and the next look starts a fresh one; the flight's tracking goes on",
            what);
        // Only this Run's token is cancelled; _cts stays live so later starts still work.
        run.Stop.Cancel();
        // The copy may exit between the check and Kill; those races are swallowed.
        try { var copy = run.Copy; if (copy is { HasExited: false }) copy.Kill(); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }

    /// <summary>Ask the sim for its aircraft.</summary>
    public async Task<IReadOnlyList<SimTitle>> ListAsync(CancellationToken ct = default)
    {
        // The copy gets 60 s, and this side waits 10 s longer, so the copy's own failure answer
        // can arrive first. It isn't a ground read, so a timeout doesn't recycle.
        var answer = await AskAsync(new RampLinkLine { T = "list", Within = 60 }, TimeSpan.FromSeconds(70), ct);
        if (answer.T != "listed")
            throw new InvalidOperationException(answer.Why ?? "The ramp link couldn't list the sim's aircraft.");
        return answer.Items ?? [];
    }

    /// <summary>Create an aircraft on the sim, within a deadline.</summary>
    public async Task<RampCreated> CreateAsync(string title, string? livery, string? tailNumber,
        string? icao, double withinSeconds, CancellationToken ct = default)
    {
        var answer = await AskAsync(new RampLinkLine
        {
            T = "create", Title = title, Livery = livery, Tail = tailNumber, Icao = icao,
            Within = withinSeconds,
        }, TimeSpan.FromSeconds(withinSeconds + 10), ct);
        // Any other answer, including a local failure, becomes a failed result, with a default
        // reason when none came back.
        return answer.T == "created"
            ? new(answer.Obj, null)
            : new(null, answer.Why ?? "not made");
    }

    /// <summary>Place an aircraft on the sim where it's asked, within a deadline.</summary>
    public async Task<RampCreated> PlaceAsync(string title, double latitude, double longitude,
        double headingTrue, double withinSeconds, CancellationToken ct = default)
    {
        var answer = await AskAsync(new RampLinkLine
        {
            T = "place", Title = title, Lat = latitude, Lon = longitude, Heading = headingTrue,
            Within = withinSeconds,
        }, TimeSpan.FromSeconds(withinSeconds + 10), ct);
        return answer.T == "created"
            ? new(answer.Obj, null)
            : new(null, answer.Why ?? "not placed");
    }

    /// <summary>Place an aircraft on the sim at an altitude, within a deadline.</summary>
    public async Task<RampCreated> PlaceAtAsync(string title, double latitude, double longitude,
        double altitudeFt, double headingTrue, double withinSeconds, CancellationToken ct = default)
    {
        // Alt is the only field that sets this apart from PlaceAsync's request.
        var answer = await AskAsync(new RampLinkLine
        {
            T = "place", Title = title, Lat = latitude, Lon = longitude, Heading = headingTrue,
            Alt = altitudeFt,
            Within = withinSeconds,
        }, TimeSpan.FromSeconds(withinSeconds + 10), ct);
        return answer.T == "created"
            ? new(answer.Obj, null)
            : new(null, answer.Why ?? "not placed");
    }

    /// <summary>Park an aircraft at a stand, within a deadline.</summary>
    public async Task<RampCreated> ParkAsync(string title, string livery, string tailNumber,
        double latitude, double longitude, double headingTrue, double withinSeconds,
        CancellationToken ct = default)
    {
        var answer = await AskAsync(new RampLinkLine
        {
            T = "park", Title = title, Livery = livery, Tail = tailNumber,
            Lat = latitude, Lon = longitude, Heading = headingTrue,
            Within = withinSeconds,
        }, TimeSpan.FromSeconds(withinSeconds + 10), ct);
        return answer.T == "created"
            ? new(answer.Obj, null)
            : new(null, answer.Why ?? "not parked");
    }

    /// <summary>Remove an aircraft from the sim: the copy removes the id it's given,
    /// and this sends nothing back.</summary>
    public void Remove(uint objectId)
    {
        // Fire and forget: with no current Run, or a completed writer, the line is dropped
        // silently.
        Volatile.Read(ref _run)?.Out.Writer.TryWrite(
            new RampLinkLine { T = "remove", Obj = objectId }.Write());
    }

    /// <summary>Take the placed aircraft away from the sim; nothing is sent back.</summary>
    public void Clear() => Volatile.Read(ref _run)?.Out.Writer.TryWrite(
        new RampLinkLine { T = "clear" }.Write());

    /// <summary>A facility's stands from the sim; null if the sim couldn't be asked.</summary>
    public async Task<SimStandList?> StandsAsync(string icao, CancellationToken ct = default)
    {
        // Waits Ground(10) = max(5, 10) + 5 = 15 s locally, while the copy is told 10.
        var answer = await AskAsync(new RampLinkLine { T = "stands", Icao = icao, Within = StandsWithinSeconds },
            Ground(StandsWithinSeconds), ct, ground: true);
        if (answer.T != "stood")
            _log.LogInformation("No stands for {Icao} from the sim: {Why}", icao, answer.Why);
        return answer.T == "stood" ? answer.Stands : null;
    }

    /// <summary>The sim's traffic near the plane; empty if the sim couldn't be asked.</summary>
    public async Task<IReadOnlyList<double[]>> TrafficAsync(double radiusM, CancellationToken ct = default)
    {
        var traffic = await TrafficOrNullAsync(radiusM, ct);
        return traffic ?? [];
    }

    /// <summary>The sim's traffic near the plane; null if the sim couldn't be asked.
    /// An empty list is an answer: nothing is near.</summary>
    public async Task<IReadOnlyList<double[]>?> TrafficOrNullAsync(double radiusM,
        CancellationToken ct = default)
    {
        var answer = await AskAsync(new RampLinkLine { T = "traffic", Radius = radiusM, Within = TrafficWithinSeconds },
            Ground(TrafficWithinSeconds), ct, ground: true);
        // A failure or any other answer type gives null; "seen" without points means nothing is
        // near.
        if (answer.T != "seen") return null;
        return answer.Points ?? [];
    }

    /// <summary>The user's aircraft as the sim reads it; null if the sim couldn't be asked.</summary>
    public async Task<UserAircraft?> UserAsync(CancellationToken ct = default)
    {
        // With the defaults, Ground(5) = max(5, 5) + 5 = 10 s.
        var answer = await AskAsync(new RampLinkLine { T = "user", Within = UserWithinSeconds },
            Ground(UserWithinSeconds), ct, ground: true);
        return answer.T == "user" ? answer.User : null;
    }

    /// <summary>The sim's own read of where a plane is; null if the sim couldn't be asked.</summary>
    public async Task<SimObjectPlace?> WhereAsync(uint objectId, CancellationToken ct = default)
    {
        // Reuses the user read's deadline.
        var answer = await AskAsync(new RampLinkLine { T = "where", Obj = objectId, Within = UserWithinSeconds },
            Ground(UserWithinSeconds), ct, ground: true);
        return answer.T == "where" ? answer.Place : null;
    }

    /// <summary>The sim's time of day; null if the sim couldn't be asked.</summary>
    public async Task<int?> TimeOfDayAsync(CancellationToken ct = default)
    {
        var answer = await AskAsync(new RampLinkLine { T = "tod", Within = UserWithinSeconds },
            Ground(UserWithinSeconds), ct, ground: true);
        return answer.T == "tod" ? answer.Tod : null;
    }

    /// <summary>
    /// Local wait for a ground read: the read's own deadline, at least RelayLeastSeconds, plus
    /// SilentAfter. For 2 s that is max(5, 2) + 5 = 10 s.
    /// </summary>
    private TimeSpan Ground(double withinSeconds) =>
        TimeSpan.FromSeconds(Math.Max(RelayLeastSeconds, withinSeconds)) + SilentAfter;

    /// <summary>
    /// Kills the copy if it's still alive, then always disposes it; null does nothing.
    /// </summary>
    private static void Stop(Process? copy)
    {
        try { if (copy is { HasExited: false }) copy.Kill(); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        copy?.Dispose();
    }

    public void Dispose()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // Cancels a pending connection wait and every Run linked to _cts.
        _cts.Cancel();
        // RunAsync gets at most 2 s to finish, and a fault from it is swallowed.
        try { _running?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        var copy = Interlocked.Exchange(ref _last, null)?.Copy;
        // The copy gets up to 3 s to exit on its own before Stop kills it.
        try { copy?.WaitForExit(3000); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        Stop(copy);
        _cts.Dispose();
    }

    /// <summary>
    /// The state of one copy: its outgoing lines, its process, its stop token and its unanswered
    /// requests.
    /// </summary>
    private sealed class Run
    {
        /// <summary>
        /// Volatile, because the flag is written and read on different threads without a lock.
        /// </summary>
        public volatile bool SimConnected;
        public volatile bool Recycled;

        public Run(Channel<string> output, Process? copy, CancellationTokenSource stop)
        {
            Out = output;
            Copy = copy;
            Stop = stop;
            Waiting = new ConcurrentDictionary<int, TaskCompletionSource<RampLinkLine>>();
        }

        public Channel<string> Out { get; }
        public Process? Copy { get; }
        public CancellationTokenSource Stop { get; }
        /// <summary>
        /// Keyed by request id; an entry lives from AskAsync's registration until an answer, a
        /// timeout or a cancellation removes it.
        /// </summary>
        public ConcurrentDictionary<int, TaskCompletionSource<RampLinkLine>> Waiting { get; }
    }
}
