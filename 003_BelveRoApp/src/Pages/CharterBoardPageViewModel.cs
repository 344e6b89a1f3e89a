/*
 * Runs the charter board's From/To place search and decides which job list the board reads. Each
 * side has its own cancellation source: typing cancels that side's pending read and starts a new
 * one. The new read waits SuggestPause, then takes places from a cache or from the home-base
 * service, and refills that side's suggestion box. The From chips are rebuilt from the chosen
 * regions followed by the typed places, and the accepted chip tokens of both sides feed ListView.
 * ListView picks a search view when a place is chosen, a regions view when only regions are
 * chosen, and the region filter's own view otherwise.
 */
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.App.Controls;
using BelveRo.Core.Charters;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Core.Vatsim;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Pages;

/// <summary>The charter board page: the jobs on offer, their filters and the
/// From/To place search.</summary>
public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    /// <summary>
    /// Side names passed in by the page's commands. SuggestSoon and CancelSuggesting test against
    /// FromSide, so any other string is handled as To there. CloseSuggestions tests against ToSide,
    /// so any other string is handled as From.
    /// </summary>
    public const string FromSide = "From";
    public const string ToSide = "To";

    // The places typed into the From box, apart from the region chips.
    private readonly List<PlaceChip> _fromPlaces = [];

    /// <summary>What the From box has typed.</summary>
    [ObservableProperty] private string _fromText;

    /// <summary>What the To box has typed.</summary>
    [ObservableProperty] private string _toText;

    // One read of places is held per cleaned query, so the same typing is
    // not read again.
    private readonly Dictionary<string, IReadOnlyList<PlaceMatch>> _placesRead = [];
    /// <summary>
    /// The cancellation source of each side's latest pending suggestion read. SuggestSoon cancels
    /// the previous one and stores the new one here. A cancelled source stays in the field until
    /// the next typing replaces it.
    /// </summary>
    private CancellationTokenSource? _suggestingFrom;
    private CancellationTokenSource? _suggestingTo;
    /// <summary>
    /// The wait before a read starts. A keystroke within these 60 ms cancels the wait, so a fast
    /// burst of typing reads places only once, for its last text.
    /// </summary>
    internal static readonly TimeSpan SuggestPause = TimeSpan.FromMilliseconds(60);
    /// <summary>How many places the drop-down offers at most.</summary>
    public const int MostSuggestions = 8;

    private bool _searched;

    /// <summary>What the filter reads about its regions: how many airports
    /// each holds, and which there are.</summary>
    [ObservableProperty] private string _regionsHint;
    private IReadOnlyList<string> _lastRegions = [];

    /// <summary>Day (only trips of the jet's current day) or Later.</summary>
    public const string WhenDay = "Day";
    /// <summary>Later (past the current day but still in a few days).</summary>
    public const string WhenLater = "Later";

    /// <summary>What each when filter reads as.</summary>
    [ObservableProperty] private string _nowLabel;
    [ObservableProperty] private string _dayLabel;
    [ObservableProperty] private string _soonLabel;
    [ObservableProperty] private string _laterLabel;
    [ObservableProperty] private string _anyLabel;

    [ObservableProperty] private bool _onlyEvents;

    // What the filter chips read as.
    [ObservableProperty] private string _eligibleLabel;
    [ObservableProperty] private string _eventsLabel;
    [ObservableProperty] private string _premiumLabel;
    [ObservableProperty] private string _fuelStopsLabel;
    [ObservableProperty] private string _quickStopsLabel;

    /// <summary>What the type chips toggle reads as.</summary>
    [ObservableProperty] private string _typeLabel;
    private IReadOnlySet<TripType> _typesOn = new HashSet<TripType>();
    private static readonly string[] SortKeys = ["Soonest", "Price", "PerHour", "Nearest"];

    /// <summary>Whether the filter bar is open - which its tap does.</summary>
    [ObservableProperty] private bool _barOpen;

    /// <summary>The filter bar's button, with how many filters are on.</summary>
    [ObservableProperty] private string _filtersLabel;

    /// <summary>More filters' button, with how many of them are on.</summary>
    [ObservableProperty] private string _moreLabel;

    /// <summary>Whether any filter lies outside the filter bar - what shows Reset.</summary>
    [ObservableProperty] private bool _hasFilters;

    /// <summary>Whether More filters is open - which its tap does.</summary>
    [ObservableProperty] private bool _moreOpen;

    /// <summary>Whether the type chips are open.</summary>
    [ObservableProperty] private bool _typeOpen;
    private bool _resetting;

    private readonly Dictionary<string, (double Row, double Bottom)> _bookedAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _bookedNames = new(StringComparer.OrdinalIgnoreCase);
    private int _bookedSeq;
    private (string Key, string Ground, EarthGround Frame, EarthView? View)? _bookedFramed;
    private const double TimelineChrome = 330;
    private const double BoardTop = 125;
    private const double ListRight = 760;
    private const double PageLeft = 110;
    private const double NarrowBoard = 1100;
    private readonly ICharterBoardService _board;
    private readonly ICabinService _cabin;
    private readonly CabinOptions _cabinOptions;
    private Guid? _jetId;
    private readonly Dictionary<(Guid, Guid?), IReadOnlyList<RequestMark>> _requestMarks = [];
    private readonly ITripService _trips;
    private readonly Navigator _navigator;
    private readonly IFlightLogStore _logs;
    private readonly CharterOptions _options;
    private readonly EconomyOptions _economy;
    private readonly ILogger<CharterBoardPageViewModel> _logger;

    private readonly IPilotService _pilot;
    private readonly ToastService _toasts;
    private readonly IReputationService _reputation;
    private readonly ReputationOptions _repOptions;
    private IReadOnlyList<(Trip Job, CharterFit? Fit)> _all = [];
    private readonly ITripDossierService _dossier;
    private IReadOnlyDictionary<Guid, TripMotive> _motives = new Dictionary<Guid, TripMotive>();
    private IReadOnlyDictionary<string, AircraftRatingInfo>? _infos;
    private Dictionary<Guid, string> _clashes = [];
    private Dictionary<Guid, LuggageVerdict> _bags = [];
    private Dictionary<Guid, IReadOnlyList<LegTimesRow>> _legs = [];
    private Dictionary<Guid, string> _bookBlockers = [];
    private AircraftType? _jetType;
    private Dictionary<Guid, ClientRelation> _relations = [];
    private List<Trip> _shown = [];
    private readonly IAircraftPricingService _aircraftPricing;
    private RowPricing? _pricing;
    private readonly VatsimFeed _vatsim;
    private readonly SimConnectManager _sim;
    private readonly DispatcherTimer _overlayTimer;
    private readonly VatsimOptions _vatsimOptions;
    private double _jetCruiseKtas;
    private IReadOnlyList<Region> _regions;
    private Task<IReadOnlyList<Region>>? _regionsRead;
    /// <summary>The region filter: Anywhere, or the world's airports cut down
    /// to one region of its hierarchy - a country, an island group with its
    /// own name, a state or province, a state's country, or a region those
    /// divisions make up (the Northeast, New England) - with each value's
    /// count.</summary>
    [ObservableProperty] private BoardRegionChoice _view;

    private string? _where;
    private IReadOnlyList<BoardFigure> _footFreelance = [];
    private IReadOnlyList<BoardFigure> _footOwn = [];

    /// <summary>What shows when the list has nothing in it.</summary>
    [ObservableProperty] private string? _problem;
    [ObservableProperty] private bool _onlyEligible;
    [ObservableProperty] private bool _onlyPremium;
    [ObservableProperty] private bool _onlyFuelStops;
    [ObservableProperty] private bool _onlyQuickStops;

    /// <summary>
    /// ListView passes whether this equals "Past" into the search view, so the mode changes which
    /// list a From/To search shows.
    /// </summary>
    [ObservableProperty] private string _mode = "Own";

    /// <summary>Whether a job on the list belongs to the pilot's own aircraft -
    /// what the page's one caption group reads off.</summary>
    [ObservableProperty] private bool _hasOwnAircraft;

    [ObservableProperty] private bool _isCareer;
    /// <summary>The booked view - the one list not read from the trips.</summary>
    public const string BookedView = "Booked";

    private bool _eventOpening;
    private static readonly HashSet<string> PlayerFilters =
        ["Any", "Available", "Eligible", "Premium", "FuelStops", "QuickStops", "Soon"];
    private CharterBoardPageViewModel.EventSearch? _eventSearch;
    private HashSet<string> _eventNames = [];
    private const string EventPrefix = "event:";
    private const string RegionPrefix = "region:";
    private const string AddRegionPrefix = "region+:";
    private string? _openRegion;
    private bool _openRegionAdded;
    private string? _lastMode;
    private static readonly BoardRegionChoice AnywhereChoice =
        new("@past-anywhere", "Anywhere");

    /// <summary>The jobs whose type reads as typed, or Any.</summary>
    [ObservableProperty] private string _typeFilter = "All";

    /// <summary>The jobs that start at the airport chosen.</summary>
    [ObservableProperty] private string _originFilter = "Anywhere";
    /// <summary>
    /// Changing the sort also raises SortTitle, so a title derived from it refreshes with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SortTitle))] private string _sortBy = "Soonest";
    [ObservableProperty] private string? _searchText = "";

    private IReadOnlyDictionary<Guid, double?> _away = new Dictionary<Guid, double?>();

    /// <summary>Which aircraft the jobs are priced for - Any aircraft, the
    /// pilot's, or one type in the fleet.</summary>
    [ObservableProperty] private string _aircraftFilter = AnyAircraft;

    /// <summary>The Aircraft pile's two fixed ways - any type, then the types
    /// the simulator flies.</summary>
    public const string AnyAircraft = "Any aircraft";
    public const string NativeAircraft = "Native in MSFS 2024";
    private IReadOnlyDictionary<string, AircraftType>? _types;

    /// <summary>What the set-aside is worth.</summary>
    [ObservableProperty] private IReadOnlyList<BoardFigure> _footer = [];

    /// <summary>The job whose route is shown, or null for the shortlist's face.</summary>
    [ObservableProperty] private Guid? _selectedJobId;

    [ObservableProperty] private bool _showAllRoutes;
    [ObservableProperty] private string? _overlayStatus;
    private Guid? _hovered;

    /// <summary>The airport to look for, taken as typed.</summary>
    [ObservableProperty] private string? _airportFilter;

    private IReadOnlyList<MapArea> _regionAreas = [];
    private readonly IAirportService _airports;

    private int _overlaySeq;
    private IReadOnlyDictionary<string, (double Lat, double Lon)> _positions = new Dictionary<string, (double Lat, double Lon)>();
    private IReadOnlyDictionary<string, string> _names = new Dictionary<string, string>();
    private (string Icao, double Lat, double Lon)? _jetAt;
    private string? _pilotAt;

    [ObservableProperty] private CharterRow _selectedJob;
    private bool _visiting;
    private readonly ITimeTalksService _talks;
    private readonly IPlannerService _planner;
    private readonly TimeTalkOptions _talkOptions;
    private int _load;
    private CancellationTokenSource _loadCancel;

    private bool _holdMap;
    private IReadOnlyDictionary<string, double>? _factors;
    public const string WhenSoon = "Soon";
    public const string WhenAny = "Any";

    /// <summary>When the jobs are - Soon, Any, Day (the day the jet sits in)
    /// or Later.</summary>
    [ObservableProperty] private string _whenFilter = WhenSoon;

    /// <summary>Which view the board takes when it is too narrow for both.</summary>
    [ObservableProperty] private string _narrowView;
    private const int EarthJobs = 40;
    [ObservableProperty] private IReadOnlyList<string> _pickedTowns = [];
    [ObservableProperty] private IReadOnlyList<string> _pickedCodes = [];
    private (List<EarthPin> Pins, List<EarthArea> Areas) _earthLayer = ([], []);
    private IReadOnlyList<MapRegionPick> _earthPicks = [];

    private (string Icao, GeoPoint At)? _found;
    private (string Icao, GeoPoint At)? _keptAt;

    /// <summary>The size rule within the filter bar: Any size, or a band drawn
    /// by Minimum and Maximum.</summary>
    public const string AnySize = "Any size";
    [ObservableProperty] private string _minSize = AnySize;
    [ObservableProperty] private string _maxSize = AnySize;
    public const string WhenNow = "Now";
    public const string WhenWaits = "Waits";
    public const string AnyDay = "Any day";
    /// <summary>The days the board offers - Now, then the nearest days ahead,
    /// then Waits.</summary>
    [ObservableProperty] private IReadOnlyList<string> _dayChoices;
    private DateTime _daysFor;

    /// <summary>When the jobs are open to start, earliest to latest.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReadyDates))] private string _readyFrom = AnyDay;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReadyDates))] private string _readyTo = AnyDay;
    private const string SeveralView = "@several";
    private BoardRegionChoice? _several;
    private bool _choosingRegions;
    internal const string OperatorPick = "operator:";
    private IFleetService? _fleetService;
    private ICrewService? _crewService;
    private ICrewFlightService? _crewFlights;
    private IHomeBaseService _homeBases;
    [ObservableProperty] private string? _rhythmLine;
    private (string Region, DateTime ReadAt, string Line)? _rhythm;
    private static readonly TimeSpan RhythmKeep = TimeSpan.FromMinutes(2);
    private IReadOnlyList<MapRegionPick>? _regionPicks;
    [ObservableProperty] private string? _findText = "";
    [ObservableProperty] private string? _foundText;
    /// <summary>The one region Find has lit on the map and in the chips.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFoundRegion))]
    private BoardRegionChoice? _foundRegion;
    internal const int FoundMax = 6;

    /// <summary>Closes the named side's place suggestions.</summary>
    [RelayCommand]
    private void CloseSuggestions(string side)
    {
        // A typed query still being read is cancelled.
        CancelSuggesting(side == CharterBoardPageViewModel.ToSide ? CharterBoardPageViewModel.ToSide : CharterBoardPageViewModel.FromSide);
        // CancelSuggesting was given the same side, normalised so that anything other than To
        // means From, so the box cleared here matches the read that was cancelled.
        var s = side == CharterBoardPageViewModel.ToSide ? ToSuggestions : FromSuggestions;
        s.Clear();
        // Every change to either box is followed by SuggestionsChanged, here and in SuggestSoon
        // and SuggestAsync, so the page never keeps a stale state for an emptied or refilled box.
        SuggestionsChanged();
    }

    /// <summary>The chips the From box shows: the chosen regions, then the
    /// places typed in.</summary>
    public ObservableCollection<PlaceChip> FromChips { get; } = [];

    /// <summary>The chips on the To side, only places.</summary>
    public ObservableCollection<PlaceChip> ToChips { get; } = [];

    /// <summary>The places the typing may mean on the From side.</summary>
    public ObservableCollection<PlaceSuggestion> FromSuggestions { get; } = [];

    /// <summary>The same, for the To side.</summary>
    public ObservableCollection<PlaceSuggestion> ToSuggestions { get; } = [];

    /// <summary>
    /// A side counts as Anywhere only while none of its chips is accepted, so a chip that has not
    /// been accepted leaves the side open.
    /// </summary>
    public bool FromAnywhere => !FromChips.Any(c => c.Accepted);
    public bool ToAnywhere => !ToChips.Any(c => c.Accepted);
    public bool HasFromSuggestions => FromSuggestions.Count > 0;
    /// <summary>
    /// True while the box holds text that still cleans to something, meaning a query has been typed
    /// but not yet turned into a chip. SuggestSoon raises the matching change on every typing.
    /// </summary>
    public bool FromPending => PlaceSearch.Clean(FromText).Length > 0;
    public bool ToPending => PlaceSearch.Clean(ToText).Length > 0;

    public bool HasToSuggestions => ToSuggestions.Count > 0;

    /// <summary>Rebuilds the From box's chips from the chosen regions and the
    /// typed places.</summary>
    private void FromChipsChanged()
    {
        // The chips are rebuilt from scratch each time rather than patched, which keeps the order
        // fixed: every region chip comes before every typed place.
        FromChips.Clear();
        foreach (var b in ChosenRegions)
        {
            // Each region chip carries the board service's region token for its id, so FromTokens
            // sends regions and places to the query in one list.
            FromChips.Add(new PlaceChip(CharterBoardPageViewModel.FromSide, "region",
                CharterBoardService.RegionToken(b.Id), b.Name, true, b));
        }
        foreach (var c in _fromPlaces)
        {
            FromChips.Add(c);
        }
        // Only FromAnywhere is raised here. FromTokens, IsSearching and ListView are computed each
        // time they are read, so they need no notification of their own.
        OnPropertyChanged(nameof(FromAnywhere));
    }

    // The two place tokens as the whole query reads them, capped at twenty.
    internal IReadOnlyList<string> FromTokens => [.. FromChips.Where(c => c.Accepted).Select(c => c.Token).Take(20)];
    /// <summary>
    /// Accepted chips are taken in chip order and then capped. For example, with 3 regions and 22
    /// accepted places on From, the tokens are the 3 region tokens followed by the first 17 places.
    /// </summary>
    internal IReadOnlyList<string> ToTokens => [.. ToChips.Where(c => c.Accepted).Select(c => c.Token).Take(20)];

    /// <summary>Whether the From or To box holds a place.</summary>
    public bool IsSearching => _fromPlaces.Any(c => c.Accepted) || ToChips.Any(c => c.Accepted);

    /// <summary>Whether the board's own filters apply - a search sets them
    /// aside until it is cleared.</summary>
    public bool WhereApplies => !IsSearching;
    /// <summary>
    /// Shown only while a search is active. A null tip means there is nothing to show.
    /// </summary>
    public string? WhereTip => IsSearching
        ? "A search covers the whole world: clear From and To for this"
        : null;

    /// <summary>
    /// The order of precedence matters. IsSearching looks only at typed From places and at To
    /// chips, so region chips alone never start a search. For example, one region with no places
    /// gives RegionsView of that region's id. Adding an accepted To place switches to FindView,
    /// whose From tokens still include the region token. With neither regions nor places, the
    /// single region filter's View.Id is used.
    /// </summary>
    private string ListView => IsSearching
        ? CharterBoardService.FindView(FromTokens, ToTokens, Mode == "Past")
        : ChosenRegions.Count > 0
            ? CharterBoardService.RegionsView(ChosenRegions.Select(r => r.Id))
            : View.Id;

    /// <summary>
    /// Cancelling only signals the source. The awaiting SuggestAsync then ends through the
    /// OperationCanceledException it swallows, or stops at its cancellation check, leaving the box
    /// as it was.
    /// </summary>
    private void CancelSuggesting(string side)
    {
        if (side == FromSide) { _suggestingFrom?.Cancel(); }
        else { _suggestingTo?.Cancel(); }
    }

    /// <summary>
    /// The tokens already accepted on that side, compared by exact characters. Suggestions receives
    /// these so it can leave out places the box already holds.
    /// </summary>
    private IReadOnlySet<string> PickedOn(string side)
        => (side == FromSide ? FromChips : ToChips).Where(p => p.Accepted).Select(p => p.Token).ToHashSet(StringComparer.Ordinal);

    /// <summary>Offers the places that <paramref name="side"/>'s typing may
    /// mean, after a short pause; a newer typing cancels the older one.</summary>
    private void SuggestSoon(string side, string typed)
    {
        // Cancelling comes first, so an older read that is still waiting cannot fill the box after
        // this newer typing.
        CancelSuggesting(side);
        OnPropertyChanged(side == FromSide ? nameof(FromPending) : nameof(ToPending));
        var box = side == FromSide ? FromSuggestions : ToSuggestions;
        // Fewer than two cleaned characters reads nothing and empties the box. For example, "a"
        // clears the suggestions, while "ab" starts a read after the pause.
        if (PlaceSearch.Clean(typed).Length < 2) { box.Clear(); SuggestionsChanged(); return; }
        // A fresh source for every typing. Storing it per side is what lets the next keystroke on
        // that side cancel this read without touching the other side.
        var cts = new CancellationTokenSource();
        if (side == FromSide) { _suggestingFrom = cts; } else { _suggestingTo = cts; }
        // Started without awaiting. SuggestAsync catches its own exceptions, so nothing escapes
        // into the setter that called it.
        _ = SuggestAsync(side, typed, cts.Token);
    }

    private async Task SuggestAsync(string side, string typed, CancellationToken ct)
    {
        try
        {
            // A cancellation during the pause throws OperationCanceledException, which is caught
            // below. This is the usual way a superseded typing ends.
            await Task.Delay(SuggestPause, ct);
            // The query is cleaned again after the pause, so the cache key and the query sent to
            // Suggestions both use the cleaned text, not the raw typing.
            var q = PlaceSearch.Clean(typed);
            // The cache is keyed by the cleaned query and entries are never removed, so different
            // typings that clean to the same text share one read for the life of the view model.
            if (!_placesRead.TryGetValue(q, out var read))
            {
                // Without a home-base service, an empty result is cached and only region names can
                // be offered. The entry is stored only after the read returns, so a read that
                // throws leaves nothing in the cache.
                _placesRead[q] = read = _homeBases is null
                    ? Array.Empty<PlaceMatch>()
                    : await _homeBases.PlacesAsync(q, MostSuggestions, ct);
            }
            // This is needed even after a successful read. A cache hit returns without awaiting,
            // and a read can finish just as a newer typing cancels it. Either way, the newer
            // typing owns the box.
            if (ct.IsCancellationRequested) { return; }
            // Filtered against the places the box already holds.
            var box = side == FromSide ? FromSuggestions : ToSuggestions;
            box.Clear();
            // The suggestions combine the cleaned query, the region list, the places read and the
            // tokens already chosen on this side.
            foreach (var suggestion in Suggestions(side, q, RegionList, read, PickedOn(side)))
            {
                box.Add(suggestion);
            }
            SuggestionsChanged();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The raw typing is logged, so the entry shows what the user entered rather than the
            // cleaned query.
            _logger.LogWarning(ex, "Reading the places for {Typed} failed", typed);
            // When the failure came with a cancellation, a newer typing owns the box, so it is
            // left alone.
            if (ct.IsCancellationRequested) { return; }
            var box = side == FromSide ? FromSuggestions : ToSuggestions;
            // The box is refilled with no places read, so region names matching the typing can
            // still be offered.
            box.Clear();
            // A failed read still offers the region names.
            foreach (var suggestion in Suggestions(side, PlaceSearch.Clean(typed), RegionList, [], PickedOn(side)))
            {
                // These are the same suggestions a successful read would give, minus the places.
                // An empty result still raises SuggestionsChanged, so the drop-down closes.
                box.Add(suggestion);
            }
            SuggestionsChanged();
        }
    }
}
