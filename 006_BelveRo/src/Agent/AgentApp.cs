/*
 * Runs the tray icon and its menu on the UI thread while AgentLoop works on a pool task. The
 * loop's status, notices and the simulator closing are posted back through the captured
 * synchronization context, and so is a request signalled on the quit wait handle. Menu items are
 * recomputed each time the menu opens. Every way out goes through QuitAsync, which cancels the
 * loop, waits for it, disposes it and ends the message loop.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Core.Tracking;

namespace BelveRo.Agent;

/// <summary>
/// The notification area icon and its menu, for the life of the process.
/// </summary>
internal sealed class AgentApp : ApplicationContext
{
    private readonly AgentServer _server;
    private readonly AgentLoop _loop;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly SynchronizationContext _ui;
    private readonly CancellationTokenSource _stopping = new();
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _status = new() { Enabled = false },
        _link = new("Link this PC…"), _restore = new("Restore the aircraft…") { Visible = false },
        _tablet = new("Reconnect the tablet") { Visible = false }, _withSim = new("Start with MSFS 2024") { CheckOnClick = false },
        _unlink = new("Unlink this PC…"), _logs = new("Open the logs"), _quit = new("Quit");
    private readonly Task _work;

    private readonly RegisteredWaitHandle _quitAsked;
    private LinkForm? _linkForm;
    private bool _quitting;

    public AgentApp(AgentServer server, Microsoft.Extensions.Logging.ILoggerFactory logs, bool fromSim, EventWaitHandle quit)
    {
        _server = server;
        _logger = logs.CreateLogger("Tray");
        // Every later Post goes through this context, so the constructor has to run on the thread
        // that runs the message loop.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _loop = new AgentLoop(server, logs);

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            _status, new ToolStripSeparator(), _link, _restore, _tablet, _withSim, _unlink, _logs, new ToolStripSeparator(), _quit,
        });
        // Recomputed on every open, so visibility and checks follow the loop and the add-on list
        // without their own notifications.
        menu.Opening += (_, _) => Refresh();

        _icon = new NotifyIcon
        {
            Icon = AppIcon, Text = "FenneTia", ContextMenuStrip = menu, Visible = true,
        };
        _icon.DoubleClick += (_, _) => Restore();

        _link.Click += (_, _) => ShowLink();
        _restore.Click += (_, _) => Restore();
        _tablet.Click += (_, _) => _loop.ReconnectTablet();
        _withSim.Click += (_, _) => ToggleWithSim();
        _unlink.Click += async (_, _) => await UnlinkAsync();
        _logs.Click += (_, _) => Open(AppPaths.LogDirectory);
        _quit.Click += async (_, _) => await QuitAsync();

        // The loop reports from its own task; the tray lives on this one.
        _loop.StatusChanged += status => _ui.Post(_ => Show(status), null);
        _loop.Notice += (title, line) => _ui.Post(_ => Balloon(title, line), null);
        // The agent runs for MSFS: with it gone, there's nothing to serve.
        _loop.SimClosed += () => _ui.Post(async (_) =>
        {
            _logger.LogInformation("MSFS 2024 closed: the agent closes with it");
            await QuitAsync(false);   // asked by the sim, not the crew: no dialog
        }, null);
        // One-shot wait: when another process sets the handle, the quit is posted to the UI thread
        // and runs without a confirmation, even mid-flight.
        _quitAsked = ThreadPool.RegisterWaitForSingleObject(quit,
            (_, _) => _ui.Post(async (_) =>
            {
                _logger.LogInformation("Asked to close (an update, the uninstall or SolreVo's switch)");
                await QuitAsync(false);
            }, null),
            null, Timeout.Infinite, executeOnlyOnce: true);

        // Not linked yet: the link form opens, unless launched from the simulator's list.
        if (server.Device is null && !fromSim) ShowLink();

        // The loop runs off the UI thread; WatchAsync is left unawaited and ends the app if the
        // loop stops by itself.
        _work = Task.Run(() => _loop.RunAsync(_stopping.Token));
        _ = WatchAsync();
    }

    public static Icon AppIcon { get; } = LoadIcon();

    private async Task WatchAsync()
    {
        try { await _work; }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "The agent's work stopped");
            Balloon("FenneTia stopped", "See its log. An open flight stays open.");
        }
        // Reached after a fault and also when the loop returns normally: either way the tray has
        // nothing left to drive.
        if (!_quitting) await QuitAsync(false);
    }

    private void Show(AgentStatus status)
    {
        _status.Text = status.Line;
        var tip = "FenneTia · " + status.Line;   // Text is capped at 127 characters
        // Example: a 140-character tip keeps its first 126 characters plus the ellipsis, 127 in
        // all.
        _icon.Text = tip.Length <= 127 ? tip : tip[..126] + "…";
        _restore.Visible = status.State == AgentState.Suspended;
        _link.Visible = status.State == AgentState.NotLinked;
    }

    private void Refresh()
    {
        Show(_loop.Status);
        // Overrides the state-based choice Show just made: the item appears whenever a restore
        // point exists.
        _restore.Visible = _loop.RestorePoint is not null;
        _tablet.Visible = _loop.TabletOn;
        _unlink.Visible = _server.Device is not null;
        _unlink.Enabled = !_loop.Flying;   // not while a flight is tracked
        _withSim.Checked = SimAddOns.Enabled(Environment.ProcessPath);
        _withSim.Enabled = SimAddOns.FilePath() is not null;
    }

    private void Balloon(string title, string line)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = line;
        _icon.ShowBalloonTip(5000);
    }

    private void ShowLink()
    {
        // Only one link form at a time: a second request brings the open one forward, and clearing
        // the field on close lets the next request build a fresh one.
        if (_linkForm is { IsDisposed: false } open) { open.Activate(); return; }

        _linkForm = new LinkForm(_server, device =>
        {
            _server.Device = device;
            _loop.Linked();
        }, _logger);
        _linkForm.FormClosed += (_, _) => _linkForm = null;
        _linkForm.Show();
    }

    private void Restore()
    {
        if (_loop.RestorePoint is not { } where) return;
        if (MessageBox.Show(
            $"Put the aircraft back where the flight stopped?\n\n" +
            $"{where.Latitude:F4}, {where.Longitude:F4} at {where.AltitudeFt:N0} ft, {where.GroundSpeedKt:N0} kt.",
            "Restore the aircraft", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            _loop.Restore();
    }

    private void ToggleWithSim()
    {
        // The path is this process's own (Environment.ProcessPath).
        if (SimAddOns.Enabled(Environment.ProcessPath)
            ? !SimAddOns.SwitchOff(_logger)
            : !SimAddOns.Enable(Environment.ProcessPath, _logger))
            Balloon("MSFS 2024's list wasn't changed", "See the agent's log.");
        _withSim.Checked = SimAddOns.Enabled(Environment.ProcessPath);
    }

    private async Task UnlinkAsync()
    {
        if (_server.Device is not { } device || _loop.Flying) return;
        if (MessageBox.Show($"Unlink this PC from {device.Email}?\n\nIt stops tracking until it's linked again.",
            "Unlink this PC", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!ReferenceEquals(_server.Device, device)) return;   // arrived while deciding

        // The device is cleared before Busy is read; if the loop is busy, the same device is put
        // back and Linked is called, so the server and the stored link are left untouched.
        _server.Device = null;                                   // the loop shows NotLinked
        if (_loop.Busy)
        {
            _server.Device = device;
            _loop.Linked();
            Balloon("This PC stays linked", _loop.Flying
                ? "A flight is under way. Unlink it once the flight is sent."
                : "The agent is busy for a moment. Try again shortly.");
            return;
        }
        // A server failure is only logged and the local record is forgotten anyway; a cancellation
        // isn't caught and skips the forgetting.
        try { await _server.UnlinkAsync(device, _stopping.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _logger.LogWarning(ex, "The server didn't take the unlink"); }
        LinkedDevice.Forget(device.DeviceId);
        _logger.LogInformation("Unlinked {Device}", device);
        Balloon("This PC is unlinked", "Link it again from the menu.");
    }

    private async Task QuitAsync(bool confirm = true)
    {
        // Once set, later calls return at once, whichever of the menu, the simulator, the wait
        // handle or WatchAsync makes them.
        if (_quitting) return;
        if (confirm && _loop.Flying && MessageBox.Show(
            "A flight is being tracked. Quit anyway?\n\nIt stays open: SolreVo or the agent takes it up.",
            "Quit the agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _quitting = true;
        // Hide the icon and close the form, cancel, wait for the loop to finish, then dispose it
        // and end this context's message loop.
        _icon.Visible = false;
        _linkForm?.Close();
        _stopping.Cancel();
        try { await _work; }
        catch (Exception ex) when (ex is OperationCanceledException || _work.IsFaulted) { }
        await _loop.DisposeAsync();
        ExitThread();
    }

    private static Icon LoadIcon()
    {
        using var stream = typeof(AgentApp).Assembly.GetManifestResourceStream("SolreVo.ico");
        // Without the embedded resource the stock application icon is used, so start-up goes on.
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    private void Open(string folder)
    {
        try
        {
            // Created first so the shell always has a folder to open; the Process handle, if any,
            // is disposed at once.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        { _logger.LogWarning(ex, "The folder didn't open"); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _quitAsked.Unregister(null);
            _icon.Dispose();
            _stopping.Dispose();
        }
        base.Dispose(disposing);
    }
}
