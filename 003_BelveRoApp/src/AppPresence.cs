/*
 * How present the program is right now: whether its window is in front, behind others or hidden,
 * whether the sim runs and whether a flight is flown. Level follows the window: Normal in front,
 * Low behind others, Quiet hidden. Every change raises Changed once, from whichever thread made it;
 * PresenceWatcher feeds the window and the sim, the flight page the flight.
 */
namespace BelveRo.App;

/// <summary>The program's presence, read by whatever spends work on being seen.</summary>
public static class AppPresence
{
    private static readonly object Gate = new();
    private static WindowPresence _window = WindowPresence.Foreground;
    private static bool _simRunning, _flightActive;

    public static WindowPresence Window => _window;

    public static bool SimRunning => _simRunning;

    public static bool FlightActive => _flightActive;

    /// <summary>How much work being seen is worth now.</summary>
    public static PresenceLevel Level => _window switch
    {
        WindowPresence.Foreground => PresenceLevel.Normal,
        WindowPresence.Background => PresenceLevel.Low,
        _ => PresenceLevel.Quiet,
    };

    /// <summary>Something above changed.</summary>
    public static event EventHandler? Changed;

    public static void SetWindow(WindowPresence window) => Set(ref _window, window);

    public static void SetSimRunning(bool running) => Set(ref _simRunning, running);

    public static void SetFlightActive(bool active) => Set(ref _flightActive, active);

    private static void Set<T>(ref T field, T value)
    {
        lock (Gate)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
