/*
 * Holds the front page's display state as observable fields for the view to bind to, with dash
 * placeholders until figures arrive. The read helpers never let a failure escape: TryReadAsync
 * gives null, and WorldRegionsAsync gives an empty list. WorldRegionsAsync and PlaceAsync keep
 * what they read in fields, so later calls skip the lookup. Switching feed tabs and selecting a
 * past flight start background loads, and the commands navigate through Owner.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>The front page: the operating summary, the next flight and the feeds.</summary>
public sealed partial class HomePageViewModel : PageViewModel
{
    // The top bar: a slim one-glance strip above the briefing.
    [ObservableProperty] private double guideShare = 1;
    /// <summary>The next booked flight, or null while there is none.</summary>
    /// <summary>True while a NextFlight exists, so the strip shows or stands down
    /// without juggling nulls in XAML.</summary>
    /// <summary>
    /// Each summary string starts as a dash and stays that way until a value is written to it.
    /// </summary>

    internal static readonly TimeSpan UpcomingKept = TimeSpan.FromHours(1);

    /// <summary>Replaces a list's rows with the given ones.</summary>
    internal static void Refill<T>(ObservableCollection<T> list, IReadOnlyList<T> rows)
    {
        // Refilling keeps the same collection instance, so anything bound to it stays attached.
        list.Clear();
        foreach (var row in rows) list.Add(row);
    }

    /// <summary>Runs one read, or gives null when it fails.</summary>
    private async Task<T?> TryReadAsync<T>(Func<Task<T>> read) where T : class
    {
        try
        {
            // The await sits inside the try, so a fault from the returned task is caught along
            // with a synchronous throw from read.
            return await read();
        }
        catch (Exception ex)
        {
            // The failure is only logged at debug level, so callers must treat null as "nothing to
            // show".
            logger.LogDebug(ex, "A milestone's read failed");
            return null;
        }
    }

    /// <summary>The regions shown on the world map, read once and then kept.</summary>
    private async Task<IReadOnlyList<MapRegionPick>> WorldRegionsAsync()
    {
        try
        {
            var picks = _worldRegions;
            // Only a successful read is kept. A failure reaches the catch before assignment, so
            // the next call tries again.
            if (picks is null)
            {
                var regions = await board.RegionsAsync(CancellationToken.None);
                picks = _worldRegions = await MapScenes.RegionPicksAsync(board, regions);
            }
            return picks;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "The regions couldn't be read for the world map");
            // The empty list is not kept, so the regions are read again on the next call.
            return Array.Empty<MapRegionPick>();
        }
    }

    /// <summary>Where an airport lies, kept once read; its town is noted alongside.</summary>
    private async Task<GeoPoint?> PlaceAsync(string icao)
    {
        // Only airports that were found are kept. An unknown code returns null and is looked up
        // again on every call.
        if (_places.TryGetValue(icao, out var known)) return known;
        var info = await airportService.InfoAsync(icao, CancellationToken.None);
        if (info is null) return null;
        // An empty municipality adds no entry, so _towns can lack airports that _places has.
        if (info.Municipality.Length > 0) _towns[icao] = info.Municipality;
        return _places[icao] = new GeoPoint(info.Latitude, info.Longitude);
    }

    /// <summary>Loads the feed tab that was switched to.</summary>
    partial void OnFeedTabChanged(string value)
    {
        // The loads are not awaited, and any other tab value loads nothing.
        if (value == "Flights") _ = LoadPastFlightsAsync();
        else if (value == "News") _ = LoadNewsAsync();
    }

    /// <summary>The row being left stops wearing its marker, the one arriving starts, and
    /// the arriving flight's sharing reads.</summary>
    partial void OnPastFlightChanged(FlightDebriefView? oldValue, FlightDebriefView? newValue)
    {
        // The old row is cleared before the new one is marked, so only one row wears the marker
        // when both are set.
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
        // This is skipped when nothing is selected or the row has no Sharing, and it is not
        // awaited.
        _ = newValue?.Sharing?.ReadAsync();
    }

}
