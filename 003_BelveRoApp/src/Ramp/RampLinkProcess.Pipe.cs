/*
 * The pipe's two directions for one copy. RunAsync writes the Run's queued lines to the copy and
 * reads its lines back: a "sim" line says whether the copy's own simulator connection is up (kept
 * on the Run, and raised as SimChanged), any other line answers the request waiting under its id.
 * When the pipe ends, or the Run is stopped, every request still waiting is answered as failed,
 * the Run stops taking lines, and, if it was still the current Run, the link has ended.
 */
using System.IO;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;

namespace BelveRo.App.Ramp;

public sealed partial class RampLinkProcess
{
    private async Task RunAsync(NamedPipeServerStream server, Run run)
    {
        var stop = run.Stop.Token;
        var writing = Task.Run(async () =>
        {
            var writer = new StreamWriter(server) { AutoFlush = true };
            await foreach (var line in run.Out.Reader.ReadAllAsync(stop))
                await writer.WriteLineAsync(line.AsMemory(), stop);
        }, stop);
        try
        {
            using var reader = new StreamReader(server);
            while (await reader.ReadLineAsync(stop) is { } raw)
            {
                if (RampLinkLine.Read(raw) is not { } line) continue;
                if (line.T == "sim")
                {
                    if (run.SimConnected == line.On) continue;
                    run.SimConnected = line.On;
                    SimChanged?.Invoke(this, line.On);
                }
                else if (run.Waiting.TryRemove(line.Id, out var waiting))
                {
                    waiting.TrySetResult(line);
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // The copy went, or the link is stopping: what follows is the same either way.
        }
        finally
        {
            run.Out.Writer.TryComplete();
            run.Stop.Cancel();
            try { await writing; } catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
            foreach (var id in run.Waiting.Keys)
                if (run.Waiting.TryRemove(id, out var waiting))
                    waiting.TrySetResult(new RampLinkLine { T = "failed", Id = id, Why = "the ramp link ended" });
            await server.DisposeAsync();
            if (Interlocked.CompareExchange(ref _run, null, run) == run)
            {
                _log.LogInformation("The ramp link's copy ended");
                Ended?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
