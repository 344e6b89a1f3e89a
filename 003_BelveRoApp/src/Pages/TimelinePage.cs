/*
 * Wraps one scheduling technique as an on/off switch that calls the owner's callback each time
 * IsOn changes. A plain record holds one tally line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Operators;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// One scheduling technique, as a switch that can be turned on or off; each change
/// is reported to the owner.
/// </summary>
public sealed partial class TimelineChoice : ObservableObject
{
    private readonly Action changed;

    public TimelineChoice(string name, bool isOn, Action changed)
    {
        this.changed = changed;
        Name = name;
        // Sets the backing field directly, so the starting value doesn't call the owner's
        // callback.
        _isOn = isOn;
    }

    public string Name { get; }

    [ObservableProperty] private bool _isOn;

    /// <summary>
    /// The generated setter calls this only when the value actually differs.
    /// </summary>
    partial void OnIsOnChanged(bool value) => changed();
}

/// <summary>One line of the timeline's tally: a label, a figure, what it means.</summary>
public sealed record TimelineFact(string Label, string Figure, string Note, string Tone = "");
