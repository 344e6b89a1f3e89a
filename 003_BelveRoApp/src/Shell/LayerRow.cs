/*
 * Backs one switch on the layers list: when IsOn changes from the view, the owner given at
 * construction is called back, while Set lets the owner change the switch itself without hearing
 * that call back. Note and IsAvailable carry why a switch can't be used, for display.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.App.Controls;

namespace BelveRo.App.Shell;

/// <summary>One layer switch on the Layers menu list: its name, what it shows, and whether it's on.</summary>
public sealed partial class LayerRow : ObservableObject
{
    private readonly Action<LayerRow> _changed;

    /// <summary>Builds a row for <paramref name="name"/>; <paramref name="changed"/> names who to tell when the switch is flipped.</summary>
    public LayerRow(string name, string shows, Action<LayerRow> changed, EarthLayer layer = EarthLayer.None)
    {
        _changed = changed;
        Layer = layer;
        Name = name;
        Shows = shows;
        // The fields are set directly, so construction raises no change notifications.
        _note = "";
        _isAvailable = true;
    }

    /// <summary>The Earth view layer the row drives, or None.</summary>
    public EarthLayer Layer { get; }

    /// <summary>Name shown on the list.</summary>
    public string Name { get; }

    /// <summary>What switching the layer on puts on the Earth.</summary>
    public string Shows { get; }

    /// <summary>Sets the switch without telling the list it was switched.</summary>
    public void Set(bool on)
    {
        // OnIsOnChanged reads this flag from inside the IsOn setter; the finally clears it even if
        // a PropertyChanged handler throws, so later flips from the view still reach the owner.
        _setting = true;
        try
        {
            IsOn = on;
        }
        finally
        {
            _setting = false;
        }
    }

    /// <summary>What the row shows about a switch that can't be switched on (why it's off, how to fix it).</summary>
    [ObservableProperty]
    private string _note;

    /// <summary>Whether the layer is switched on.</summary>
    [ObservableProperty]
    private bool _isOn;

    /// <summary>Whether the switch can be switched on now, for what's there.</summary>
    [ObservableProperty]
    private bool _isAvailable;

    private bool _setting;

    /// <summary>
    /// The generated setter calls this only when the value really changes, so setting IsOn to its
    /// current value never calls the owner.
    /// </summary>
    partial void OnIsOnChanged(bool value)
    {
        if (!_setting)
            _changed(this);
    }
}
