/*
 * Runs the helper copy of the app. Arguments pulls the pipe name and the parent's process id from
 * the command line; Run turns off crash boxes, opens its own daily log, starts its own
 * SimConnectManager, connects to the app's pipe as a client and hands both to TabletLinkRelay
 * until the parent process exits. Run returns 0 when the relay ends and 1 when the pipe can't be
 * reached; any other exception is left to escape.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using BelveRo.Core.Tracking;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Efb;

// The link's copy of the app, started by --tablet-link: it holds its own connection to the simulator, relays between it and the
// app over a named pipe, and stops with the app that started it.
internal static class TabletLinkHost
{
    public const string Argument = "--tablet-link";
    public const string ParentArgument = "--parent";

    // The link's copy has no window to report on: its last fault goes down a text file beside the logs instead.
    public const string TrailFileName = "tablet-last-message.txt";

    /// <summary>
    /// Null unless both flags are present, each followed by a value, and the parent id is plain
    /// digits (NumberStyles.None rejects signs and spaces): "--tablet-link p1 --parent 42", in
    /// either order, gives ("p1", 42).
    /// </summary>
    public static (string Pipe, int Parent)? Arguments(string[] args)
    {
        var at = Array.IndexOf(args, Argument);
        var by = Array.IndexOf(args, ParentArgument);
        if (at < 0 || at + 1 >= args.Length || by < 0 || by + 1 >= args.Length) return null;
        if (!int.TryParse(args[by + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var parent)) return null;
        return (args[at + 1], parent);
    }

    public static int Run(string pipeName, int parentId)
    {
        ExitAtOnceOnACrash();
        // Log files roll daily, each capped at 1 GiB, seven kept.
        using var log = new SerilogLoggerFactory(new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.LogDirectory, "tablet-link-.log"), rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1_073_741_824, retainedFileCountLimit: 7,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger(), dispose: true);
        var logger = log.CreateLogger("TabletLink");
        logger.LogInformation("The tablet's link started for the app's process {Parent}", parentId);
        using var sim = new SimConnectManager(log.CreateLogger<SimConnectManager>(), TimeProvider.System, new TrackingOptions())
        {
            ConnectionName = "Charter Inc tablet link",
            TrailFile = Path.Combine(AppPaths.LogDirectory, TrailFileName),
        };
        try
        {
            // The simulator connection is started before the pipe, so it is already underway when
            // the relay begins.
            sim.Start();
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Blocks up to 30 seconds for the app's server end; running out throws
            // TimeoutException, which the catch below turns into exit code 1.
            pipe.Connect(30000);
            // The app going down is the copy's too.
            using var stop = new CancellationTokenSource();
            // Ends the relay when the parent exits; a parent id that no longer exists makes
            // GetProcessById throw ArgumentException and cancels at once, and if stop is cancelled
            // first the watcher just returns.
            _ = Task.Run(async () =>
            {
                try { using var parent = Process.GetProcessById(parentId); await parent.WaitForExitAsync(stop.Token); }
                catch (ArgumentException) { } // already gone
                catch (OperationCanceledException) { return; }
                await stop.CancelAsync();
            });
            // Blocks this thread until the relay finishes; PagesListen is passed as a delegate so
            // the relay reads it when it needs it, not once here. It beats each second, well within
            // the app's watch (TabletLinkProcess.SilentFor).
            new TabletLinkRelay(sim, pipe, logger, () => sim.PagesListen, TimeSpan.FromSeconds(1)).RunAsync(stop.Token).GetAwaiter().GetResult();
            logger.LogInformation("The tablet's link ends");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "The tablet's link couldn't reach the app");
            return 1;
        }
    }

    // ---- a crash gets no window for this copy ---------------------------
    // No critical-error or fault box is shown for this copy, and its crash report leaves the heap out: the copy has no window,
    // and a box left standing would keep it from going.
    private static void ExitAtOnceOnACrash()
    {
        try
        {
            // The new flags are ORed into the current error mode, so bits already set stay set;
            // the WerSetFlags result is ignored.
            SetErrorMode(GetErrorMode() | SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
            _ = WerSetFlags(WerFaultReportingFlagNoHeap);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { } // not Windows
    }

    private const uint SemFailCriticalErrors = 0x0001, SemNoGpFaultErrorBox = 0x0002, SemNoOpenFileErrorBox = 0x8000;
    private const uint WerFaultReportingFlagNoHeap = 0x0001;

    [DllImport("kernel32.dll")] private static extern uint GetErrorMode();
    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);
    [DllImport("kernel32.dll")] private static extern int WerSetFlags(uint flags);
}
