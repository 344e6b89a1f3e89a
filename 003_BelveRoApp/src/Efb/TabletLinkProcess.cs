/*
 * Supervises the helper copy from the app's side. Start launches SuperviseAsync once on _cts's
 * token; while a copy is connected _out holds the channel that SendToJs and ListenToJs write lines
 * to, and it is null otherwise, so both then send nothing. Reconnect cancels the current copy's
 * token source, taken atomically from _reconnect; Dispose cancels everything, kills the copy and
 * waits briefly for the loop. State is read across threads through volatile fields and Interlocked
 * exchanges.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Efb;

// The app's side of the link: it starts a copy of this program to do with the simulator whatever the tablet asks, and
// keeps the copy going — restarted when it stops. The copy is the app's: it sees the app's process go and leaves,
// and the app puts it down when it is disposed.
public sealed partial class TabletLinkProcess : ITabletLink, IDisposable
{
    /// <summary>
    /// Connected needs only a channel; Ready also needs _ready set.
    /// </summary>
    public bool Connected => _out is not null;
    public bool Ready => _ready && _out is not null;
    public bool CanReconnect => true;

    public event EventHandler? LinkReady;
    public event EventHandler<JsMessage>? JsMessageReceived;

    // How a copy is started — this program, again, in its mode. Swapped in a test, which puts another program in its place.
    internal Func<string, Process?> StartCopy { get; set; }
    internal TimeSpan CleanEndWithin { get; set; } = TimeSpan.FromSeconds(8);

    internal string? TrailFile { get; set; }
    internal Func<TimeSpan, CancellationToken, Task> RestartDelay { get; set; } = Task.Delay;
    internal TimeSpan SilentFor { get; set; } = TimeSpan.FromSeconds(5);
    internal Func<TimeSpan, CancellationToken, Task> WatchDelay { get; set; } = Task.Delay;
    /// <summary>
    /// Milliseconds from Environment.TickCount64 unless replaced.
    /// </summary>
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;
    public TabletLinkProcess(ILogger<TabletLinkProcess> logger)
    {
        _logger = logger;
        // Each instance takes the next value of a counter shared by all instances, so numbers
        // start at 1 and never repeat, even across threads.
        _number = Interlocked.Increment(ref _links);
        StartCopy = StartThisExe;
    }

    public void Start()
    {
        // Later calls do nothing once _loop is set.
        if (_loop is null) _loop = Task.Run(() => SuperviseAsync(_cts.Token));
    }

    public bool SendToJs(string eventName, string data)
    {
        // False when no copy is connected or the channel refuses the line; true only once the
        // serialized line is queued.
        return _out?.Writer.TryWrite(new TabletLinkLine(T: "js", E: eventName, D: data).Write()) == true;
    }

    public void ListenToJs(string eventName)
    {
        // TryAdd succeeds only for a name's first claim, so a repeated name sends nothing again.
        if (_listening.TryAdd(eventName, 0))
        {
            // Sent only if there is a link to send it over: one that starts after the call announces the name itself
            // (_listening is read on the way up).
            _out?.Writer.TryWrite(new TabletLinkLine(T: "listen", E: eventName).Write());
        }
    }

    // ---- supervision -------------------------------------------------------

    // Asks the copy to come down and the supervision to start a new one: the pilot restarted the simulator, and the link's own
    // connection to the old one can no longer be trusted.
    public void Reconnect()
    {
        // Exchange takes the source and leaves null, so two quick calls cancel once and the second
        // only logs.
        var copy = Interlocked.Exchange(ref _reconnect, null);
        if (copy is null) { _logger.LogInformation("Reconnect the tablet's link: a copy is starting, or the link isn't running, so nothing more"); return; }
        _logger.LogInformation("Reconnect the tablet's link: its copy is closed and the next one started");
        try { copy.Cancel(); }
        catch (ObjectDisposedException) { } // gone between the taking and the cancelling
    }

    private static Process? StartThisExe(string pipe) =>
        Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The app's path isn't known."))
        {
            ArgumentList = { TabletLinkHost.Argument, pipe, TabletLinkHost.ParentArgument, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) },
            UseShellExecute = false,
            CreateNoWindow = true,
        });

    // Waits for the copy to end: true when it ends within the time given (or never ran), false when it doesn't or ct is cancelled.
    private static async Task<bool> EndsWithinAsync(Process? copy, TimeSpan within, CancellationToken ct)
    {
        // A copy that was never started counts as ended.
        if (copy is null) return true;
        // Linked, so either the caller's token or the timer cancels the wait, and both give false.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(within);
        try { await copy.WaitForExitAsync(wait.Token); return true; }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return true; } // never ran, or went while timing
    }

    private static readonly TimeSpan ConnectWithin = TimeSpan.FromSeconds(30);

    // The copy's last fault, from the trail file it writes beside the logs.
    private string? ReadTrail()
    {
        var file = TrailFile;
        return file is null ? null : SimConnectManager.ReadTrail(file);
    }

    private static string ExitOf(Process? copy)
    {
        // Gives "none", the exit code, "running", or "unknown" when the process can't be asked.
        try { return copy is null ? "none" : copy.HasExited ? copy.ExitCode.ToString(CultureInfo.InvariantCulture) : "running"; }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return "unknown"; }
    }

    private static void Stop(Process? copy)
    {
        // Kills only a copy still running; the Dispose below runs on every path.
        try { if (copy is not null && !copy.HasExited) copy.Kill(); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { } // never started, or gone first
        copy?.Dispose();
    }

    public void Dispose()
    {
        // Only the first call goes on; later ones return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // The loop's token is cancelled before its copy is killed, so the loop is told to stop
        // first.
        _cts.Cancel();
        Stop(_copy);
        _copy = null;
        // Waits at most 2 seconds; a faulted loop's AggregateException is swallowed, and a timeout
        // passes silently.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        _cts.Dispose();
    }

    private readonly ILogger<TabletLinkProcess> _logger;
    private static int _links;
    private readonly int _number;
    // Every name some page has claimed.
    private readonly ConcurrentDictionary<string, byte> _listening = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Volatile so callers on other threads see the channel the loop last set.
    /// </summary>
    private volatile Channel<string>? _out;
    private volatile bool _ready;
    private Process? _copy;
    private Task? _loop;
    /// <summary>
    /// The current copy's token source for Reconnect; null while none is running or once Reconnect
    /// has taken it.
    /// </summary>
    private CancellationTokenSource? _reconnect;
    /// <summary>
    /// 0 or 1, flipped by Interlocked in Dispose.
    /// </summary>
    private int _disposed;
}
