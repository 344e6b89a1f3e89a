/*
 * Main routes each start by its arguments. Link-host arguments go straight to a link process,
 * which exits before logging starts. Every other start sets up daily Serilog files behind a
 * Microsoft.Extensions.Logging factory, then chooses one action: quit the running copy, uninstall,
 * remove from or add to the simulator, or run. Run goes on only in the copy that gets the named
 * mutex. Quit is shared by three of these paths and polls the lock until the running copy is gone.
 * The exit code is 0 on success and 1 on failure.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using BelveRo.Online;
using BelveRo.App;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace BelveRo.Agent;

/// <summary>
/// One copy of the agent runs: the one that holds the lock. Any other copy finds the mutex taken and closes, so there is one agent
/// to reason about and one place the state is decided.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Link ends the process through Environment.Exit, so a link start never reaches the log
        // setup or the try block below.
        if (BelveRo.App.Ramp.RampLinkHost.Arguments(args) is { } ramp)
            return Link("Ramp link", () => BelveRo.App.Ramp.RampLinkHost.Run(ramp.Item1, ramp.Item2));
        if (BelveRo.App.Efb.TabletLinkHost.Arguments(args) is { } tablet)
            return Link("Tablet link", () => BelveRo.App.Efb.TabletLinkHost.Run(tablet.Item1, tablet.Item2));

        var fromSim         = args.Contains("--from-sim", StringComparer.OrdinalIgnoreCase);

        Directory.CreateDirectory(AppPaths.LogDirectory);
        // Files get a date per day after the "agent-" prefix, and 30 are kept; each may reach 1L
        // << 30 = 1,073,741,824 bytes, and with rollOnFileSizeLimit false a full file is not
        // rolled to a new one that day. Shared mode lets, for example, a --quit copy and the
        // running agent write the same file.
        Log.Logger = new LoggerConfiguration()
                     .MinimumLevel.Debug()
                     .WriteTo.File(Path.Combine(AppPaths.LogDirectory, "agent-.log"),
                                   LogEventLevel.Verbose,
                                   "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                                   rollingInterval       : RollingInterval.Day,
                                   fileSizeLimitBytes    : 1L << 30,
                                   rollOnFileSizeLimit   : false,
                                   retainedFileCountLimit: 30,
                                   shared                : true)
                     .CreateLogger();

        // AddSerilog with no logger argument writes through the static Log.Logger set just above,
        // so the order of these two steps matters.
        using var logs     = LoggerFactory.Create(static builder => builder.SetMinimumLevel(LogLevel.Debug).AddSerilog());
        var       logger   = logs.CreateLogger("Agent");

        try
        {
            // Quit is true only when no copy is left running afterwards.
            if (args.Contains("--quit", StringComparer.OrdinalIgnoreCase))
                return Quit(logger) ? 0 : 1;

            if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
                return Uninstall(logger);

            // Takes the agent out of the simulator, once the running copy has been asked to close.
            if (args.Contains("--remove-from-sim", StringComparer.OrdinalIgnoreCase))
            {
                // Its result is ignored: the add-on is removed even if the running copy did not
                // close in time.
                Quit(logger);

                return SimAddOns.Disable(logger) ? 0 : 1;
            }

            // Puts the agent into the simulator.
            if (args.Contains("--add-to-sim", StringComparer.OrdinalIgnoreCase))
                return SimAddOns.Enable(Environment.ProcessPath!, logger) ? 0 : 1;

            return Run(fromSim, logs, logger);
        }
        catch (Exception ex)
        {
            // An exception from any branch ends here and gives exit code 1.
            logger.LogCritical(ex, "The agent couldn't run");

            return 1;
        }
        finally
        {
            // Runs on every return path inside the try, so buffered events reach the file before
            // the process ends.
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Runs the agent if this copy holds the lock. A copy started by the simulator without a linked device closes right away.
    /// </summary>
    private static int Run(bool fromSim, ILoggerFactory logs, ILogger logger)
    {
        // The lock is the one thing that tells two copies apart.
        using var mutex       = new Mutex(initiallyOwned: true, AgentNames.AgentLock(AppPaths.DataDirectory), out var owned);

        // Another copy holds the lock for this data directory, so this start ends quietly with
        // success.
        if (!owned)
            return 0;

        // Created only after the lock is owned, and handed to AgentApp for the life of the window.
        using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, AgentNames.AgentQuit(AppPaths.DataDirectory));

        AppDomain.CurrentDomain.UnhandledException += (_, e) => logger.LogCritical(e.ExceptionObject as Exception, "The agent failed");
        TaskScheduler.UnobservedTaskException      += (_, e) =>
                                                      {
                                                          logger.LogError(e.Exception, "A task failed unobserved");
                                                          // Marking the exception observed keeps it from
                                                          // escalating after it is logged.
                                                          e.SetObserved();
                                                      };

        logger.LogInformation("FenneTia {Version} started{From} on {Machine}",
                              AppPaths.Version,
                              fromSim ? " by MSFS 2024" : "",
                              Environment.MachineName);

        var server = new AgentServer(logs);

        try
        {
            // Only a saved device that belongs to this server is used.
            server.Device = LinkedDevice.Load() is { } device && device.On(server.Url) ? device : null;

            logger.LogInformation("Server {Url}; {Device}", server.Url, server.Device?.ToString() ?? "not linked");

            // Started by the simulator and not linked: nothing to do, so it closes.
            if (fromSim && server.Device is null)
            {
                logger.LogInformation("Not linked: the agent closes. SolreVo links it, or run it from the Start menu.");

                // This return is inside the try, so the finally still disposes the server.
                return 0;
            }

            ApplicationConfiguration.Initialize();
            // CatchException sends window-thread exceptions to ThreadException below instead of
            // ending the process; it has to be set before the first window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => logger.LogError(e.Exception, "The agent's window failed");

            // Application.Run blocks until the form closes, and the app is disposed before the
            // server.
            using (var app = new AgentApp(server, logs, fromSim, quit))
                Application.Run(app);
        }
        finally
        {
            // Disposal waits synchronously, and it also runs on the early unlinked return and when
            // the window loop throws.
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        logger.LogInformation("FenneTia closed");

        return 0;
    }

    /// <summary>
    /// Takes this install off the PC: the running agent is asked to close, the simulator add-on is taken out, and a linked device is
    /// ended at the server and forgotten.
    /// </summary>
    private static int Uninstall(ILogger logger)
    {
        // The result is ignored; removal and the unlink go ahead either way.
        Quit(logger);

        var removed = SimAddOns.Disable(logger);

        if (LinkedDevice.Load() is { } device)
        {
            // The client timeout is one second longer than the wait given to EndAsync: 5 s plus 1
            // s is 6 s.
            using var http = new HttpClient { Timeout = UnlinkWait + TimeSpan.FromSeconds(1) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(AgentServer.UserAgent);

            device.EndAsync(http, UnlinkWait, logger).GetAwaiter().GetResult();
        }

        // Runs whether or not a device was loaded.
        LinkedDevice.Forget();

        logger.LogInformation("The agent is uninstalled from this PC");

        // The exit code reflects only the add-on removal.
        return removed ? 0 : 1;
    }

    /// <summary>
    /// Runs a link process after this process has stepped aside, and exits with its result.
    /// </summary>
    private static int Link(string who, Func<int> run)
    {
        ProcessPower.StepAsideLink(who);

        var result  = run();

        // Exit ends the process with the link's result, so the return after it is not reached.
        Environment.Exit(result);

        return result;
    }

    /// <summary>
    /// Asks the running copy to close and waits until it is gone, or until <see cref="QuitWait"/> has passed. Only the
    /// single-instance lock says a copy is there.
    /// </summary>
    private static bool Quit(ILogger logger)
    {
        var dataDirectory = AppPaths.DataDirectory;

        // If there was nothing to ask, the result only depends on whether a copy is still running.
        if (!AgentNames.AskAgentToQuit(dataDirectory)) // nothing to ask: nothing to wait for
            return !AgentNames.AgentRunning(dataDirectory);

        logger.LogInformation("Asked the running agent to close");

        var waited = Stopwatch.StartNew();

        // Checks every 250 ms for up to 20 s, which is about 80 checks.
        while (AgentNames.AgentRunning(dataDirectory) && waited.Elapsed < QuitWait)
            Thread.Sleep(250);

        // Checked again after the loop, so a copy that closed during the last sleep counts as
        // gone.
        var clear  = !AgentNames.AgentRunning(dataDirectory);

        if (!clear)
            logger.LogWarning("The running agent didn't close within {Seconds} s", QuitWait.TotalSeconds);

        return clear;
    }

    /// <summary>
    /// The longest time Quit polls for the running copy to close.
    /// </summary>
    private static readonly TimeSpan QuitWait   = TimeSpan.FromSeconds(20);
    /// <summary>
    /// The wait EndAsync gets for ending the device at the server during uninstall.
    /// </summary>
    private static readonly TimeSpan UnlinkWait = TimeSpan.FromSeconds(5);
}
