/*
 * Holds one app-wide On flag that mirrors whether the window is in the foreground. The private
 * constructor subscribes to AppPresence.Changed, and Update re-reads the presence and raises
 * PropertyChanged for On only when the flag actually flips, so bindings get one notification per
 * transition.
 */
using System.ComponentModel;

namespace BelveRo.App.Controls;

/// <summary>The in-window clock's worklet: an endlessly
/// repeating animation runs only while the window is frontmost, so the window draws
/// nothing between frames (a stopped clock is a valid clock). One instance, suspended
/// and resumed by <see cref="AppPresence.Changed"/>.</summary>
public sealed class AnimationGate : INotifyPropertyChanged
{
    /// <summary>The single shared gate.</summary>
    public static AnimationGate Instance { get; } = new AnimationGate();

    /// <summary>True from the moment the app is active: the clock runs — and so does every
    /// other independent animation bound to this gate.</summary>
    public bool On { get; private set; } = AppPresence.Window == WindowPresence.Foreground;

    /// <summary>
    /// The handler is never removed, so the subscription lasts as long as the static instance.
    /// </summary>
    private AnimationGate() => AppPresence.Changed += (_, _) => Update();

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Update()
    {
        var on = AppPresence.Window == WindowPresence.Foreground;
        // A Changed event that leaves the foreground test unchanged raises nothing.
        if (on == On) return;
        On = on;
        PropertyChanged?.Invoke(this, new(nameof(On)));
    }
}
