/*
 * Holds the board's size, ready-day, rhythm and find fields and reacts to change hooks for
 * properties declared elsewhere in the class. Most filter and toggle changes only call Show to
 * refilter the list. Mode, view, origin and selection changes first adjust linked state, then
 * refresh. The filter-bar and all-routes toggles are written through to PlayerSettings, and mode
 * changes start loads for contracts, bookings or a re-search without awaiting them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Data;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{








    /// <summary>
    /// A change here also raises HasFoundRegion, so bindings on that flag update too.
    /// </summary>

    partial void OnFromTextChanged(string value) => SuggestSoon(FromSide, value);

    partial void OnToTextChanged(string value) => SuggestSoon(ToSide, value);

    partial void OnOnlyEventsChanged(bool value) => Show();

    partial void OnBarOpenChanged(bool value)
    {
        // Settings are loaded fresh and saved only when the stored value differs, so setting the
        // same value twice writes nothing.
        var settings = PlayerSettings.Load();
        if (settings.BoardFiltersOpen == value) return;
        settings.BoardFiltersOpen = value;
        settings.Save();
    }

    partial void OnViewChanged(BoardRegionChoice? value)
    {
        // Picking any region other than the first one turns an origin of "Here" into "Anywhere". A
        // null view or an empty choice list leaves the origin unchanged.
        if (value is not null && RegionChoices.Count > 0 && value != RegionChoices[0] && OriginFilter == "Here")
            OriginFilter = "Anywhere";
        RegionsHint = "";
        QuickChanged();
        if (value is not null)
            ViewPicked(value);
    }

    partial void OnOnlyEligibleChanged(bool value) => Show();

    partial void OnOnlyPremiumChanged(bool value) => Show();

    partial void OnOnlyFuelStopsChanged(bool value) => Show();

    partial void OnOnlyQuickStopsChanged(bool value) => Show();

    partial void OnModeChanged(string value)
    {
        Ruled();
        OnPropertyChanged(nameof(IsFreelanceMode));
        OnPropertyChanged(nameof(IsPastMode));
        OnPropertyChanged(nameof(IsContractsMode));
        OnPropertyChanged(nameof(IsBookedMode));

        if (value == "Contracts" && Contracts is not null)
            _ = Contracts.LoadAsync();

        Bookings.IsShown = value == BookedView;
        if (value == BookedView)
            _ = Bookings.LoadAsync();

        // The "@past-anywhere" choice exists only in Past mode. It is inserted at position 2 when
        // Past is entered and removed when Past is left.
        var pastAnywhere = RegionChoices.FirstOrDefault(c => c.Id == "@past-anywhere");
        if (value == "Past" && pastAnywhere is null)
        {
            RegionChoices.Insert(2, AnywhereChoice);
        }
        else if (value != "Past" && pastAnywhere is not null)
        {
            // If the choice being removed is the current view, View moves to the first choice
            // first, so it never points at a removed item.
            if (View == pastAnywhere)
                View = RegionChoices[0];
            RegionChoices.Remove(pastAnywhere);
        }

        // _lastMode still holds the previous mode here, so PastDefaults(false) runs only when
        // leaving Past, not on every other change.
        if (value == "Past")
            PastDefaults(true);
        else if (_lastMode == "Past")
            PastDefaults(false);

        // A running search reloads only when switching into or out of Past. This check must come
        // before _lastMode is overwritten.
        if (IsSearching && (value == "Past" || _lastMode == "Past"))
            _ = LoadAsync();

        _lastMode = value;
        Show();

        // The booked view draws its own map framing and returns early. Every other mode clears
        // that framing instead.
        if (value == BookedView)
        {
            _ = ShowBookedEarthAsync();
            return;
        }
        ForgetBookedFraming();
    }

    partial void OnTypeFilterChanged(string value) => Show();

    partial void OnOriginFilterChanged(string value)
    {
        QuickChanged();
        OnPropertyChanged(nameof(RepositionOnly));
        Show();
    }

    partial void OnSortByChanged(string value)
    {
        OnPropertyChanged(nameof(SortChoice));
        Show();
    }

    partial void OnSearchTextChanged(string value) => Show();

    partial void OnAircraftFilterChanged(string value) => Show();

    partial void OnSelectedJobIdChanged(Guid? value)
    {
        // Exactly one row ends up selected. A null or unmatched id clears every row and leaves
        // SelectedJob null.
        foreach (var row in Jobs)
            row.IsSelected = row.Id == value;

        SelectedJob = Jobs.FirstOrDefault(r => r.Id == value);
        OnPropertyChanged(nameof(HasSelection));
        KeepPick();
        ShowEarth();
        // Town and request-mark loads are started without awaiting them.
        _ = PickedTownsAsync();
        if (SelectedJob is { } job)
            _ = LoadRequestMarksAsync(job);
    }

    partial void OnShowAllRoutesChanged(bool value)
    {
        // Unlike the filter-bar toggle, this saves every time, then redraws the map with the new
        // route setting.
        var settings = PlayerSettings.Load();
        settings.BoardMapAllRoutes = value;
        settings.Save();
        ShowEarth();
    }

    partial void OnAirportFilterChanged(string value)
    {
        OnPropertyChanged(nameof(AirportFilterText));
        Show();
    }

    partial void OnWhenFilterChanged(string value) => Show();

    partial void OnMinSizeChanged(string value) => Show();

    partial void OnMaxSizeChanged(string value) => Show();

    partial void OnReadyFromChanged(string value) => Show();

    partial void OnReadyToChanged(string value) => Show();
}
