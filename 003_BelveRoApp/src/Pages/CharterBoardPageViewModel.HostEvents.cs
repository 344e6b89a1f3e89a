/*
 * Part of the charter board page's view model: it re-applies game rules when the host's rules
 * change, refreshes the overlay on each timer tick, measures leg gaps and holds a recorded search.
 */
using System.Text.Json;
using System.Windows;
using BelveRo.Contracts;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    private void OnHostPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to the host's Rules property triggers Ruled; other property changes are
        // ignored.
        if (e.PropertyName == "Rules") Ruled();
    }

    /// <summary>
    /// Declared async void to match the event handler signature; each tick awaits one overlay
    /// refresh.
    /// </summary>
    private async void OnOverlayTick(object sender, EventArgs e)
    {
        await RefreshOverlayAsync();
    }

    /// <summary>Seconds between two leg times, or -1 when either is unknown.</summary>
    internal static long LegGapSeconds(long from, long to) =>
        from >= 0 && to >= 0 ? to - from : -1;

    /// <summary>
    /// Captures a player's search as immutable values: region choices, origin and destination
    /// chips, time, text, previous regions and mode.
    /// </summary>
    private sealed record EventSearch(IReadOnlyList<BoardRegionChoice> Regions,
        IReadOnlyList<PlaceChip> From, IReadOnlyList<PlaceChip> To,
        string When, string Search, IReadOnlyList<string> LastRegions, string Mode);
}
