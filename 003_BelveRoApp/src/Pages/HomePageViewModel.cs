/*
 * Holds the home page's observable state for the pilot's dashboard and, in LoadWeekAsync, fills
 * the region card. That load runs at most once every five minutes after a successful pass. It
 * starts the board's month, the news feed and the scheduled events reads together, then resolves
 * the pilot's location to the nearest region and asks for that region's forecast. Each read is
 * awaited in its own try, so a failing source leaves an empty list while the rest still show. The
 * results go through WeekNearYou into the week collections, and OpenWeek and OpenForecast navigate
 * from those rows.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Reputation;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>Home (DESKTOP_HOME.md) - "where the company stands today": the idle
/// pilot's half of the work - travel to a stranded aircraft's airport, ferry back
/// in the G280, the repair, finance, the board - shown before the other views do
/// their job. Everything reads from the meters and ledger the other views already
/// keep.</summary>
public sealed partial class HomePageViewModel(
    JetStatus status,
    ILedgerService ledger,
    IFlightLogStore logs,
    Navigator navigator,
    ILogger<HomePageViewModel> logger,
    IPilotService pilot,
    IFinanceService finance,
    ITripService trips,
    ITenderService tenders,
    IMaintenanceService maintenance,
    IActivityService activity,
    ICharterBoardService board,
    IFleetService fleet,
    FinanceOptions? financeOptions = null,
    ReputationOptions? reputation = null,
    IFlightShareService? shares = null,
    ToastService? toasts = null,
    IContractService? contracts = null,
    ICrewFlightService? crews = null,
    IFacilityService? facilities = null,
    INewsService? news = null,
    IClientService? clients = null,
    ICrewService? crew = null,
    Core.Charters.CharterOptions? charterOptions = null,
    IEventService? events = null,
    ITripDossierService? dossier = null,
    IAirportService? airportService = null,
    FlightPageViewModel? flightPage = null,
    IAcquisitionService? acquisitions = null,
    IAgreementService? agreements = null,
    IPassOnService? passOn = null) : PageViewModel
{
    /// <summary>
    /// Fixed identity strings the PageViewModel base exposes; Icon is a resource key, the same
    /// "IconHome" the next-up empty state looks up for its glyph.
    /// </summary>
    public override string Title => "Home";
    public override string Section => "Operations";
    public override string Icon => "IconHome";
    public override string Subtitle => "Where the company stands today";
    public override string Placeholder => "";
    public override bool QuietWhenReadOnly => true;


    /// <summary>Whether the guide still runs the first day; the title says which.</summary>


    /// <summary>e.g. "3 of 7 done" - how close the guide is to closing itself.</summary>

    /// <summary>The step that says what to do now, its button filled
    /// (PALETTE_ASSIGNMENTS.md); null once every step is done.</summary>

    /// <summary>The line into the green - 0..1 for the ribbon over the steps.</summary>

    /// <summary>The heads-up that there's nothing on the desk, so the panel keeps
    /// its place when the rows don't fill it.</summary>

    /// <summary>The heads-up shown when the activity card has no rows.</summary>


    /// <summary>The feed card's open tab.</summary>

    /// <summary>The pilot's past flights, each as its debrief card.</summary>
    public ObservableCollection<FlightDebriefView> PastFlights { get; } = [];


    public ObservableCollection<NewsRow> News { get; } = [];

    /// <summary>Region names by id, for the news rows.</summary>
    private IReadOnlyDictionary<string, string> _regionNames = new Dictionary<string, string>();

    /// <summary>How many news lines the card shows.</summary>
    internal const int NewsShown = 10;

    /// <summary>e.g. "3 to deal with" - the ring Attention draws in its place.</summary>
    [ObservableProperty] private string _attentionCount = "";

    /// <summary>e.g. "2 on the aircraft, 1 on your admin" - the readiness desk's
    /// card face, next to the count (DESKTOP_ACTIVITY.md).</summary>
    [ObservableProperty] private string _attentionSummary = "";

    /// <summary>e.g. "4 of 7 serviceable".</summary>
    [ObservableProperty] private string _fleetSummary = "";

    /// <summary>Shown under AirportsToday when no legs are scheduled today -
    /// a quiet line rather than a blank rows area (DESKTOP_HOME.md).</summary>
    [ObservableProperty] private string _airportsNote = "";

    [ObservableProperty] private string _net = "";
    [ObservableProperty] private string _netDetail = "";
    [ObservableProperty] private bool _netUp = true;

    /// <summary>
    /// Points are kept as a WPF PointCollection so a shape can bind to them directly; HasCashPoints
    /// is set alongside so the view can tell an empty series apart.
    /// </summary>

    /// <summary>Map keys for the airports each place stands for - the charter
    /// board's catalog speaks IATA codes, the bundled map's ids lower-case ones
    /// (a region to the whole world map, an airport to its subregion's).</summary>
    private readonly Dictionary<string, GeoPoint> _places =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The Earth and the world map the page draws; null until built.</summary>
    private EarthView? _legEarth;   // The top half's Earth - rides pitch and turn while the leg flies
    private MapScene? _worldScene;

    /// <summary>The map's disc per fill label - the bundled maps name the towns,
    /// so the fill's Airport.City is where a leg goes.</summary>
    private readonly Dictionary<string, string> _towns = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The four week collections are rebuilt by LoadWeekAsync on each pass that finds a home
    /// region; HasWeek counts exactly these four, not WeekForecastRows.
    /// </summary>
    public ObservableCollection<WeekRow> WeekEvents { get; } = [];
    public ObservableCollection<WeekRow> WeekMarket { get; } = [];
    public ObservableCollection<WeekRow> WeekOperators { get; } = [];
    public ObservableCollection<ForecastCell> WeekForecast { get; } = [];
    /// <summary>The week's detail rows under the cells (DESKTOP_FORECAST.md) -
    /// each Open jumps to the board page for that day.</summary>
    public ObservableCollection<ForecastRow> WeekForecastRows { get; } = [];

    /// <summary>
    /// The toolkit generates OpenWeekCommand from this method; a null parameter does nothing,
    /// otherwise the row carries its own target page and view.
    /// </summary>
    [RelayCommand]
    private void OpenWeek(WeekRow? row)
    {
        if (row is not null) navigator.To(row.Page, row.View);
    }

    /// <summary>Jump to that day on the board page (DESKTOP_FORECAST.md).</summary>
    [RelayCommand]
    private void OpenForecast(ForecastRow? row)
    {
        // A null row does nothing; every row goes to the same board page, only the view argument
        // differs per day.
        if (row is not null) navigator.To(typeof(CharterBoardPageViewModel), row.View);
    }

    /// <summary>
    /// All of these are written only by LoadWeekAsync, so they keep their last values when a later
    /// pass fails or returns early.
    /// </summary>
    /// <summary>The region breadcrumb's own goal - "region:&lt;id&gt;" for the
    /// home region.</summary>

    /// <summary>The scheduled events (IEventService.UpcomingAsync), kept so the
    /// region read refreshes without a network call until UpcomingKept passes.</summary>
    private (DateTime At, IReadOnlyList<EventListing> Listings)? _upcoming;

    /// <summary>The region card's read of the board and the news feed
    /// (HOME_WEEK.md): what's on the calendar near the pilot's home, the feed's
    /// operator lines, the month's demand and the forecast in the home region.
    /// Skipped when the location or that region isn't known. None of it books or
    /// writes anything.</summary>
    private async Task LoadWeekAsync()
    {
        // Throttle: a pass that reached the end less than five minutes ago is skipped. _weekRead
        // starts at DateTime's default, so the first call always runs, and failed or region-less
        // passes never stamp it, so they retry on the next call.
        if (AppClock.UtcNow - _weekRead < TimeSpan.FromMinutes(5)) return;
        try
        {
            // The scheduled events, kept between loads and refetched once
            // UpcomingKept has passed.
            Task<IReadOnlyList<EventListing>>? eventsTask = events is null ? null :
                _upcoming is { } kept && AppClock.UtcNow - kept.At < UpcomingKept
                    ? Task.FromResult(kept.Listings) : events.UpcomingAsync();
            // The region's month on the board and the feed's news lines.
            Task<IReadOnlyList<RegionBusy>> busyTask = board.BusyAsync();
            // News is optional; without it linesTask stays null and the operators list is left
            // empty below.
            Task<IReadOnlyList<NewsLine>>? linesTask = news?.FeedAsync(NewsFilter.All, null, 100);
            // The three reads are started before the location await, so they run while the pilot's
            // location and nearest region are resolved.
            Observe(busyTask, linesTask, eventsTask);
            // The region nearest the pilot's location.
            string location = await pilot.LocationAsync();
            (Region Region, double Km)? near = location?.Length > 0 ? await board.RegionNearAsync(location) : null;
            // A null or empty location gives no region and returns here without stamping _weekRead
            // or touching the card.
            if (near is not (var region, _)) return;
            // One timestamp serves the events cache, the operator lines and the throttle stamp, so
            // all three agree for this pass.
            var now = AppClock.UtcNow;
            var today = DateOnly.FromDateTime(now);
            // The same forecast the board reads (ICharterBoardService).
            Task<IReadOnlyList<RegionForecast>> forecastTask = board.ForecastAsync([region.Id]);

            // Defaults for each source: if its await throws, the card still builds from an empty
            // list or a null forecast.
            IReadOnlyList<RegionBusy> busy = [];
            IReadOnlyList<NewsLine> lines = [];
            IReadOnlyList<EventListing> upcoming = [];
            RegionForecast? forecast = null;
            // Each source has its own try, logged only at debug, so one failing service doesn't
            // blank the others.
            try { busy = await busyTask; }
            catch (Exception e) { logger.LogDebug(e, "The region's month couldn't be read"); }
            try { if (linesTask is not null) lines = await linesTask; }
            catch (Exception e) { logger.LogDebug(e, "The operators' week couldn't be read"); }
            try
            {
                if (eventsTask is not null)
                {
                    upcoming = await eventsTask;
                    // Keep the list for the next refresh.
                    if (_upcoming?.Listings != upcoming) _upcoming = (now, upcoming);
                }
            }
            catch (Exception e) { logger.LogDebug(e, "The events couldn't be read"); }
            try
            {
                var shown = await forecastTask;
                // The forecast was asked for this region alone, but the result is filtered again
                // by id; with no match forecast stays null.
                forecast = shown.FirstOrDefault(f => f.RegionId == region.Id);
            }
            catch (Exception e) { logger.LogDebug(e, "The region's forecast couldn't be read"); }

            // The events near the home region this week.
            var shownNearYou = WeekNearYou.Upcoming(upcoming, region.Airports, today);
            // Keyed by event id, so if the slots call returns two fills for one event, the later
            // overwrites the earlier.
            var fills = new Dictionary<string, EventFill>();
            // Fill slot names show on Major shows only (VIEW_EVENT.md):
            // the slots service joins only when one is on the card.
            if (events is not null && shownNearYou.Any(e => e.IsMajor))
            {
                // Only the ids of Major events on the card are sent; with none, SlotsAsync is
                // never called. A failure here leaves fills empty while the events themselves
                // still show.
                try { foreach (var fill in await events.SlotsAsync(shownNearYou.Where(e => e.IsMajor).Select(e => e.Id).ToList())) fills[fill.EventId] = fill; }
                catch (Exception e) { logger.LogDebug(e, "The events' slots couldn't be read"); }
            }
            Refill(WeekEvents, WeekNearYou.Events(shownNearYou, region.Airports, fills, today));
            // busy covers every region; FirstOrDefault gives null when the home region has no
            // entry, and that null is passed on as is.
            Refill(WeekMarket, WeekNearYou.Market(busy.FirstOrDefault(b => b.RegionId == region.Id), region.Id, region.Name));
            Refill(WeekOperators, WeekNearYou.Operators(lines, region.Id, now));
            Refill(WeekForecast, WeekNearYou.ForecastCells(forecast));
            // The same per-day detail under the cells, each row Open into the
            // board for that day (DESKTOP_FORECAST.md).
            Refill(WeekForecastRows, WeekNearYou.ForecastRows(forecast));
            HasWeekForecast = WeekForecast.Count > 0;
            WeekForecastLabel = WeekNearYou.ForecastLabel(forecast);
            // The empty lines are cleared whenever rows exist, so a stale message never sits over
            // fresh rows.
            WeekEventsEmpty = WeekEvents.Count == 0 ? $"No event in {region.Name} this week." : "";
            WeekOperatorsEmpty = WeekOperators.Count == 0 ? "No operator news here this week." : "";
            // Title("") is matched with "is var", which always succeeds, so the title is always
            // the trimmed text with two spaces appended before the region name shown beside it.
            WeekTitle = WeekNearYou.Title("") is var home ? home.TrimEnd() + "  " : "";
            WeekRegion = region.Name;
            WeekRegionGoes = "region:" + region.Id;
            // True when any of the four row sets has content; the forecast detail rows aren't
            // counted, since they come from the same forecast as the cells.
            HasWeek = WeekEvents.Count + WeekMarket.Count + WeekOperators.Count + WeekForecast.Count > 0;
            // Stamped last, only when the whole pass got this far, which is what arms the
            // five-minute throttle.
            _weekRead = now;
        }
        catch (Exception e) { logger.LogDebug(e, "This week near you couldn't be read"); }
    }
    /// <summary>
    /// When the week card was last fully read; see the throttle at the top of LoadWeekAsync.
    /// </summary>
    private DateTime _weekRead;

    // The active leg - the flown "You're at" line, the final-approach arc from
    // its centre, the landing at touchdown.
    private Trip? _activeTrip;
    private bool _hasBooking;
    private int _settled;
    private bool _shown;
    private IReadOnlyList<FleetAircraft> _fleet = [];
    private bool _hasContract;
    private Guid? _wantedFlight;
    private bool _watchingFlight;
    private bool _following;
    private bool _followAgain;
    private (DeskFlight Flight, Trip Trip, TripLeg Leg, double Km, double Min)? _lead;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread once started; it is created idle here with a
    /// one-minute interval.
    /// </summary>
    private readonly DispatcherTimer _leadMinute = new() { Interval = TimeSpan.FromMinutes(1) };
    private string _totalsUnknown = "";
    private IReadOnlyList<MapRegionPick>? _worldRegions;

    /// <summary>
    /// NextFlight and HasNextFlight are a pair; the flag lets the view switch panels without a null
    /// check.
    /// </summary>
    [ObservableProperty] private DeskFlight? _nextFlight;
    [ObservableProperty] private bool _hasNextFlight;

    [ObservableProperty] private string _hoursFlown = "";
    [ObservableProperty] private string _hoursDetail = "";
    [ObservableProperty] private string _onTime = "";
    [ObservableProperty] private string _onTimeDetail = "";
    /// <summary>Gate minutes flown this week over minutes due - the panel's
    /// card ring and On-time row read the same two numbers.</summary>
    [ObservableProperty] private double _onTimeShare;
}
