/*
 * Feeds AppPresence while Enabled: the main window's state each time the application is activated
 * or deactivated (in front, behind other windows, minimised or hidden) and, every few seconds, whether the sim's process runs. Turned on
 * once the main window exists; turned off, it stops feeding and leaves the last values.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace BelveRo.App;

/// <summary>Watches the window and the sim for <see cref="AppPresence"/>.</summary>
public static class PresenceWatcher
{
    /// <summary>The sim whose running counts.</summary>
    public const string SimProcess = "FlightSimulator2024";

    private static readonly TimeSpan SimEvery = TimeSpan.FromSeconds(5);
    private static DispatcherTimer? _simTimer;
    private static bool _enabled;

    /// <summary>On: the window's events and the sim's process are followed (on the UI thread).</summary>
    public static bool Enabled
    {
        get => _enabled;
        set
        {
            if (value == _enabled || Application.Current is not { } app) return;
            _enabled = value;
            if (value)
            {
                app.Activated += OnWindowChanged;
                app.Deactivated += OnWindowChanged;
                _simTimer ??= new DispatcherTimer(SimEvery, DispatcherPriority.Background, (_, _) => CheckSim(), app.Dispatcher);
                _simTimer.Start();
                CheckSim();
            }
            else
            {
                app.Activated -= OnWindowChanged;
                app.Deactivated -= OnWindowChanged;
                _simTimer?.Stop();
            }
        }
    }

    private static void OnWindowChanged(object? sender, EventArgs e)
    {
        if (!_enabled || Application.Current?.MainWindow is not { } window) return;
        AppPresence.SetWindow(
            !window.IsVisible || window.WindowState == WindowState.Minimized ? WindowPresence.Hidden
            : window.IsActive ? WindowPresence.Foreground
            : WindowPresence.Background);
    }

    private static void CheckSim()
    {
        var sims = Process.GetProcessesByName(SimProcess);
        foreach (var sim in sims) sim.Dispose();
        AppPresence.SetSimRunning(sims.Length > 0);
    }
}
