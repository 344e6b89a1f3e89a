/*
 * Holds the charter board page's presentation state: labels, open or closed flags for the bar and
 * its menus, filter toggles, text filters, sort key, search text, selection and footer figures.
 * Each ObservableProperty field becomes a generated public property that raises a change
 * notification when its value changes, so bindings react without hand-written setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.App.Chrome;
using BelveRo.Contracts.Charter;
using BelveRo.Contracts.Jobs;
using BelveRo.Contracts.World;

namespace BelveRo.App.Pages;

/// <summary>
/// The job board: the day's offered work (or current availability for a non-premium
/// character) as a filterable, sortable grid. Rows come from the offer / availability
/// endpoints—no sim-core logic, no live invention. The configurable column set and the
/// bar's chip content are the layouts of the fence.
/// </summary>
public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    // Chrome wording: role names only, registered singular (scripts/check_product_ui.sh).
    [ObservableProperty] private string _eventsLabel = "Events";
    /// <summary>
    /// Label fields hold fixed default wording, but because they are observable, a new value
    /// assigned at runtime also reaches bound views.
    /// </summary>
    [ObservableProperty] private string _premiumLabel = "Premium";
    [ObservableProperty] private string _fuelStopsLabel = "Fuel stops";
    [ObservableProperty] private string _quickStopsLabel = "Quick stops";
    [ObservableProperty] private string _typeLabel = "Type";

    // The disclosure bar is closed by default; the lateral BoardView is the whole zone
    // behind it. Both are presentation state (XAML triggers), never a new owner.
    [ObservableProperty] private bool _barOpen;

    // The filter chip group: one disclosure for the whole set, like the chart and
    // debrief regions — chips stay inside it instead of standing on the bar.
    [ObservableProperty] private string _filtersLabel = "Filters";

    // The remaining charter inputs, folded into one disclosure next to Filters so the
    // bar carries only the two most-used words next to the headline.
    [ObservableProperty] private string _moreLabel = "More";

    // Only the filter vocabularies earn the group: sort order, mode, the solvency and
    // offer-context toggles and wide-only detail all stay reachable beside the headline
    // and need no tucking.
    [ObservableProperty] private bool _hasFilters;

    // Mode and solvency stay one keystroke from the headline; the disclosure holds the
    // rest (offer context, sort context, filter vocabularies, wide-only detail).
    [ObservableProperty] private bool _moreOpen;

    /// <summary>
    /// TypeOpen starts false like BarOpen and MoreOpen, so every disclosure begins closed.
    /// </summary>
    [ObservableProperty] private bool _typeOpen;
    [ObservableProperty] private BoardRegionChoice _view = Projections.Boards.BoardView.List;
    [ObservableProperty] private string _problem = string.Empty;
    /// <summary>
    /// All the Only toggles start false, so the board begins unfiltered by eligibility, premium,
    /// fuel stops or quick stops.
    /// </summary>
    [ObservableProperty] private bool _onlyEligible;
    [ObservableProperty] private bool _onlyPremium;
    [ObservableProperty] private bool _onlyFuelStops;
    [ObservableProperty] private bool _onlyQuickStops;
    [ObservableProperty] private string _mode = CharterMode.Tycoon;
    [ObservableProperty] private bool _hasOwnAircraft;
    [ObservableProperty] private bool _isCareer;
    /// <summary>
    /// Text filters start as empty strings rather than null, so bindings read a string from the
    /// first access.
    /// </summary>
    [ObservableProperty] private string _typeFilter = string.Empty;
    [ObservableProperty] private string _originFilter = string.Empty;
    /// <summary>
    /// Setting SortBy also raises a notification for SortTitle, so a title derived from the sort
    /// key refreshes with it instead of going stale.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SortTitle))] private string _sortBy = SortDeadline;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _aircraftFilter = string.Empty;
    /// <summary>
    /// Footer starts as an empty collection, so views can enumerate it before any figures arrive.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<BoardFigure> _footer = [];
    /// <summary>
    /// Null here means that no job is selected.
    /// </summary>
    [ObservableProperty]
    private Guid? _selectedJobId;
    [ObservableProperty]
    private bool _showAllRoutes;
    [ObservableProperty]
    private string _overlayStatus;
    /// <summary>
    /// AirportFilter is nullable but starts empty, so it reads as an empty string until null is
    /// assigned.
    /// </summary>
    [ObservableProperty] private string? _airportFilter = string.Empty;
    [ObservableProperty] private CharterRow? _selectedJob;
    [ObservableProperty] private string _whenFilter = string.Empty;
    [ObservableProperty] private string _narrowView = ViewList;
    /// <summary>
    /// These are read-only lists, so a change must assign a new list; only assigning the property
    /// raises the notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _pickedTowns = [];
    [ObservableProperty] private IReadOnlyList<string> _pickedCodes = [];
}
