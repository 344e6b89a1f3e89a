/*
 * The supervision loop of the tablet's link. Each round serves a named pipe, starts a copy of the
 * app on it (TabletLinkHost in that copy relays between the pipe and its own simulator link) and
 * waits for it to connect. Connected, the link is ready: the names listened for are sent, queued
 * lines go out, and the copy's "js" lines come back as JsMessageReceived; every line, its beats
 * among them, tells TabletLinkSilence the copy is there. The round ends when the pipe closes, the
 * copy is silent past SilentFor, Reconnect cancels it or the link is disposed; the copy is then given CleanEndWithin
 * to end, stopped if it doesn't, its exit and last message logged, and after RestartDelay the next
 * round starts a fresh copy.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Efb;

public sealed partial class TabletLinkProcess
{
    /// <summary>How long a copy that ended is waited after before the next one.</summary>
    private static readonly TimeSpan AgainAfter = TimeSpan.FromSeconds(3);

    private async Task SuperviseAsync(CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            var name = $"SolreVo.TabletLink.{Environment.ProcessId}.{_number}.{++attempt}";
            var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            Process? copy = null;
            try
            {
                copy = StartCopy(name);
                _copy = copy;
                using var within = CancellationTokenSource.CreateLinkedTokenSource(ct);
                within.CancelAfter(ConnectWithin);
                await server.WaitForConnectionAsync(within.Token);
                _logger.LogInformation("The tablet's link {Number} runs in a copy of its own (pid {Pid})", _number, copy?.Id);
                await RunAsync(server, ct);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                if (!ct.IsCancellationRequested) _logger.LogWarning(ex, "The tablet's link {Number} didn't come up", _number);
            }
            finally
            {
                await server.DisposeAsync();
                if (!await EndsWithinAsync(copy, CleanEndWithin, CancellationToken.None)) Stop(copy);
                _logger.LogInformation("The tablet's link {Number} copy ended (exit {Exit}); its last message: {Trail}",
                    _number, ExitOf(copy), ReadTrail() ?? "none");
                if (ReferenceEquals(_copy, copy)) _copy = null;
            }
            try { await RestartDelay(AgainAfter, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One connected copy: lines both ways until the pipe closes or the round is cancelled.</summary>
    private async Task RunAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        using var round = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Volatile.Write(ref _reconnect, round);
        var output = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        foreach (var listened in _listening.Keys)
            output.Writer.TryWrite(new TabletLinkLine(T: "listen", E: listened).Write());
        _out = output;
        _ready = true;
        LinkReady?.Invoke(this, EventArgs.Empty);
        var writing = Task.Run(async () =>
        {
            var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            await foreach (var line in output.Reader.ReadAllAsync(round.Token))
                await writer.WriteLineAsync(line.AsMemory(), round.Token);
        }, CancellationToken.None);
        // The copy's lines, its beats among them, say it is still there; a copy silent past
        // SilentFor ends the round, and the next round starts a fresh one.
        var silence = new TabletLinkSilence(SilentFor, Clock());
        var watching = Task.Run(async () =>
        {
            while (!round.IsCancellationRequested)
            {
                await WatchDelay(TimeSpan.FromSeconds(1), round.Token);
                if (!silence.Look(Clock(), out var quiet)) continue;
                _logger.LogWarning("The tablet's link {Number} copy said nothing for {Quiet} ms: it is stopped and a fresh one started", _number, quiet);
                round.Cancel();
            }
        }, CancellationToken.None);
        try
        {
            using var reader = new StreamReader(pipe);
            while (await reader.ReadLineAsync(round.Token) is { } raw)
            {
                silence.Heard(Clock());
                if (TabletLinkLine.Read(raw) is { T: "js", E: { } eventName } line)
                    JsMessageReceived?.Invoke(this, new JsMessage(eventName, line.D ?? ""));
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // The copy went, Reconnect asked for a fresh one, or the link is stopping.
        }
        finally
        {
            _ready = false;
            _out = null;
            output.Writer.TryComplete();
            round.Cancel();
            Interlocked.CompareExchange(ref _reconnect, null, round);
            try { await Task.WhenAll(writing, watching); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }
}
