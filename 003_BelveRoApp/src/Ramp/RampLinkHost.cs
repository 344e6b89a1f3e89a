/*
 * Runs the ramp link as a separate process. It reads its pipe name and parent process id from the
 * command line, opens its own simulator connection, connects to the app's pipe and hands both to
 * RampLinkRelay. The relay runs until the pipe closes or a background watcher cancels it when the
 * parent process exits. The return value is the process exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using BelveRo.Sim.Ramp;

namespace BelveRo.App.Ramp;

/// <summary>
/// What an extra run of the app does instead of starting: the ramp link, which reaches the
/// simulator and carries its answers to the app that asked, so the app never waits on it.
/// </summary>
internal static class RampLinkHost
{
    /// <summary>What the link is called in the application arguments.</summary>
    public const string Argument = "--ramp-link";

    /// <summary>
    /// The pipe to connect to and the app's process id, or null when the launch wasn't the
    /// ramp link's.
    /// </summary>
    public static (string PipeName, int ParentId)? Arguments(string[] args)
    {
        int at = Array.IndexOf(args, Argument);
        int parent = Array.IndexOf(args, "--parent");

        // Both flags need a following value, and the parent id must be plain digits: --ramp-link p
        // --parent 4242 gives (p, 4242), while a missing value, a sign or spaces give null.
        if (at < 0 || at + 1 >= args.Length || parent < 0 || parent + 1 >= args.Length
            || !int.TryParse(args[parent + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int id))
            return null;

        return (args[at + 1], id);
    }

    /// <summary>
    /// Relays until the pipe closes (the app stopped or was closed) or this process's parent
    /// exits. Returns 0 when it leaves knowingly, 1 when the pipe wasn't reachable.
    /// </summary>
    public static int Run(string pipeName, int parentId)
    {
        using SerilogLoggerFactory factory = new(new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.LogDirectory, "ramp-link-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger(), dispose: true);

        Microsoft.Extensions.Logging.ILogger logger = factory.CreateLogger("RampLink");
        logger.LogInformation("The ramp link started for the app's process {Parent}", parentId);

        try
        {
            using RampSimConnection sim = new(factory.CreateLogger<RampSimConnection>());
            sim.Start();

            using NamedPipeClientStream pipe = new(".", pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            // Blocks for up to 30 seconds; a timeout here lands in the catch below and makes Run
            // return 1.
            pipe.Connect(timeout: 30_000);

            using CancellationTokenSource stop = new();

            //stops the relay when the app's process exits
            _ = Task.Run(async () =>
            {
                // If the parent is already gone, GetProcessById throws ArgumentException, which
                // falls through to cancel the relay at once; a canceled wait just ends the
                // watcher.
                try { using Process parent = Process.GetProcessById(parentId); await parent.WaitForExitAsync(stop.Token); }
                catch (ArgumentException) { }
                catch (OperationCanceledException) { return; }
                await stop.CancelAsync();
            });

            // Blocking on the relay keeps the process alive and rethrows its exceptions unwrapped,
            // so the catch below also sees IO failures from the relay.
            new RampLinkRelay(sim, pipe, logger).RunAsync(stop.Token).GetAwaiter().GetResult();

            sim.Flush(TimeSpan.FromSeconds(2));
            logger.LogInformation("The ramp link ends");
            return 0;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // Any of these three exceptions anywhere in the try, not only at connect, gives exit
            // code 1; other exceptions propagate.
            logger.LogWarning(ex, "The ramp link couldn't reach the app");
            return 1;
        }
    }
}
