/*
 * Holds the main window's state and wires the app's services to it on the WPF UI thread: sign-in,
 * page navigation, sidebar figures, timers and the map under the pages. Opening starts in
 * InitializeAsync, which races a kept sign-in against ResumeBudget and then goes to
 * OpenSharedAsync, or to the read-only OpenSharedOfflineAsync, both ending in ShowGame. ShowGame
 * sets HasGame, lands on Home, and starts the shared-world refresh, the update checks and the
 * flight take-up. Every page change passes through OnCurrentPageChanged, which re-aims the map
 * through FollowPage and loads the page with LoadPageAsync. Unasked reloads go through
 * ReloadUnaskedAsync, which holds them back while the player types or the app is quiet. Flags such
 * as _quiet, _reloadWaiting and _layersRead keep the one-second clock, the minute timers and
 * overlapping async reads from stepping on each other.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using BelveRo.App.Themes;
using BelveRo.Core.Charters;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Core.Maps;
using BelveRo.Core.Trips;
using BelveRo.Sim;
using BelveRo.Sim.Tracking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App.Controls;
using BelveRo.App.Dialogs;
using BelveRo.App.Pages;
using BelveRo.Contracts;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Shell;

public sealed partial class ShellViewModel : ObservableObject, IDisposable {

    private readonly ILogger<ShellViewModel> _logger;
    private readonly HomePageViewModel _homePage;
    private readonly SimConnectManager _sim;
    private readonly IActivityService _activity;
    private readonly FlightPageViewModel _flight;
    private readonly SharedWorld _shared;
    private readonly AgentSetup _agentSetup;
    private readonly SimClientService _simClient;
    private readonly Updates _updates;
    private readonly GameSettings _settings;
    /// <summary>
    /// Read live by PageReload, so the reload spacing follows the current RefreshMinutes rather
    /// than a value captured at construction.
    /// </summary>
    private readonly CharterOptions _charters;

    /// <summary>The spacing of unasked page reloads, from the charter options: a minute at least.</summary>
    private TimeSpan PageReload => TimeSpan.FromMinutes(Math.Max(1, _charters.RefreshMinutes));

    /// <summary>The shell notices a changed look without waiting for a page to read the company again.</summary>
    public bool HasCompanyLook => CompanyLook is not null;

    /// <summary>The company's look, from its public page: rebuilt office, repaint, new name or emblem.</summary>
    private async Task ReadLookAsync() {
        // Without a company service there is no look to read, and the badge keeps showing the
        // company code.
        if (_companies is null) return;
        // CompanyLook isn't set here: the constructor listens to CompanyLookFeed.Changed and sets
        // the property on the dispatcher, so any thread may feed it.
        try { CompanyLookFeed.Set(await _companies.GetLookAsync()); }
        catch (Exception exception) {
            // The badge still shows the code; the gap stays in the log.
            _logger.LogInformation(exception, "The company's look couldn't be read; the badge shows its code");
        }
    }

    // --- Login, Pages drawer and new game ---

    private readonly ITripService _tripService;
    /// <summary>
    /// The Trip page, kept apart from the drawer list so OpenTrip can reach it directly.
    /// </summary>
    private readonly PageViewModel _tripPage;
    /// <summary>
    /// Guards RefreshCompanyAsync against overlapping runs; it is cleared in that method's finally,
    /// so a failed read never blocks later refreshes.
    /// </summary>
    private bool _refreshingCompany;

    /// <summary>
    /// Setting CurrentPage is enough: OnCurrentPageChanged loads the page and moves the map.
    /// </summary>
    [RelayCommand]
    private void OpenTrip() => CurrentPage = _tripPage;

    /// <summary>A career's active trip, for the band above the drawer: its client, route and legs. No active trip
    /// keeps the band empty.</summary>
    private async Task RefreshActiveTripAsync() {
        try {
            // A null trip means no active trip; HasActiveTrip drops before the early return, so
            // the band hides while its old texts stay behind it.
            var trip = await _tripService.GetActiveTripAsync();
            HasActiveTrip = trip is not null;
            if (trip is null) return;
            // Progress counts only occupied legs. Four legs, three occupied and one flown, reads
            // "1/3 legs"; Max(1, …) turns an empty count into "0/1" and avoids showing a zero
            // denominator.
            var legs = trip.Legs.Where(l => l.IsOccupied).ToList();
            ActiveTripTitle = trip.IsFerry ? "Positioning flight" : trip.ClientName;
            ActiveTripRoute = Itinerary.Route(trip, " → ");
            ActiveTripProgress = $"{legs.Count(l => l.Status == LegStatus.Flown)}/{Math.Max(1, legs.Count)} legs";
            ActiveTripLine = trip.IsFerry ? "Positioning flight"
                : $"{trip.ClientName} · {Tones.JobType(trip.Type).Text.ToLowerInvariant()}";
            // The leg marks use every leg, occupied or not, in Sequence order, not the filtered
            // list used for progress.
            var legsInOrder = trip.Legs.OrderBy(l => l.Sequence).ToList();
            // The current leg is the first one neither flown nor skipped; -1 means every leg is
            // done.
            var at = legsInOrder.FindIndex(l => l.Status is not (LegStatus.Flown or LegStatus.Voided));
            // Marks run through the current leg inclusive. With four legs and the first two flown,
            // at is 2, current is 3, and the marks are true, true, true, false; with all done
            // every mark is true.
            var current = at < 0 ? legsInOrder.Count : at + 1;
            var marks = new List<bool>();
            marks.AddRange(legsInOrder.Select((_, i) => i < current));
            ActiveTripLegs = marks;
            // Only the current leg is asked for its in-flight state; with none current there is
            // nothing to ask, and LegText says all legs are flown.
            ActiveTripLegText = LegText(legsInOrder, at,
                at < 0 ? null : _flight.InFlight(legsInOrder[at]));
        } catch (Exception exception) {
            // Any failure leaves the band showing its last values; the error goes only to the log.
            _logger.LogWarning(exception, "Active trip for the sidebar failed");
        }
    }

    /// <summary>
    /// With at = 1 over four legs, no flight and a Dispatched leg, this gives "Leg 2 of 4 ·
    /// dispatched". A flight's label, lowercased, wins over the status, and any other status reads
    /// "to plan".
    /// </summary>
    internal static string LegText(IReadOnlyList<TripLeg> legs, int at, LegInFlight? flying)
        => at < 0 ? "All legs flown"
            : $"Leg {at + 1} of {legs.Count} · {flying?.Label.ToLowerInvariant() ?? (legs[at].Status == LegStatus.Dispatched ? "dispatched" : "to plan")}";

    /// <summary>Activity since this player last looked at it: the drawer's Activity entry counts, "12 new".</summary>
    private async Task CountNewActivityAsync() {
        try {
            // The last-seen time is loaded from the account settings on each count, so a visit to
            // the activity page that moved it is picked up here.
            var new_ = await _activity.CountSinceAsync(AccountSettings.Load().LastSeenActivityUtc);
            // Zero gives an empty text, so the drawer entry shows no badge rather than "0 new".
            NewActivityText = new_ > 0 ? $"{new_} new" : "";
        } catch (ServerUnreachableException) { }
        catch (Exception exception) {
            // An unreachable server is swallowed above without a log, because the read-only line
            // already says so; other failures are logged, and the previous count stays.
            _logger.LogWarning(exception, "The new activity's count failed");
        }
    }

    /// <summary>Reads the company's cash and reputation for the sidebar and refreshes the active trip.</summary>
    private async Task RefreshCompanyAsync() {
        // A call made while one is running returns at once instead of queueing. The clock's tick
        // and every page load both call this method.
        if (_refreshingCompany) return;
        _refreshingCompany = true;
        // Both reads start before anything is awaited, so the trip band and the cash load side by
        // side.
        var reading = RefreshActiveTripAsync();
        var companyRead = _shared.CompanyAsync(); // alongside the trips read: cash never waits for its job
        // RefreshActiveTripAsync catches its own errors, so a fault reaching WhenAll comes from
        // the company read.
        try { await Task.WhenAll([reading, companyRead]); }
        catch (Exception exception) {
            _logger.LogWarning(exception, "Company cash for the sidebar failed");
        }
        // The company's figures are used only from a read that finished without a fault and
        // returned a body; otherwise the sidebar keeps its previous figures.
        try {
            if (!companyRead.IsCompletedSuccessfully || companyRead.Result is not { } response) return;
            var name = response.Name;
            var home = response.HomeBaseIcao;
            var code = response.AirlineCode ?? "";
            CompanyName = name;
            CompanyBase = home;
            CompanyCode = code;
            // "C0" rounds the cash to whole units in the Formats.Usd culture; the negative flag
            // lets the view colour an overdrawn company.
            CompanyCash = response.Cash.ToString("C0", Formats.Usd);
            CompanyCashNegative = response.Cash < 0m;
            // The reputation comes from the shared-world response when it carries one; otherwise a
            // second read goes through ICompanyService. With neither, the old reputation text
            // stays.
            if (response.AverageReputation is { } reputation)
                CompanyReputation = reputation.ToString("0", Formats.Usd);
            else if (_companies is not null && await _companies.GetAsync() is { } company)
                CompanyReputation = company.AverageReputation.ToString("0", Formats.Usd);
        } catch (Exception exception) {
            // The finally below always releases the guard, even after this failure.
            _logger.LogWarning(exception, "The company's reputation for the sidebar failed");
        } finally { _refreshingCompany = false; }
    }

    /// <summary>The application's notices: bottom corner, stacked, transient.</summary>
    public ToastService Toasts { get; }

    /// <summary>
    /// Wires every service event to the shell, builds the drawer and its shortcuts, and starts the
    /// clock. Nothing is read from the server here; that waits for InitializeAsync. Optional
    /// services left null switch their features off: no quick search, no map places, no news
    /// catch-up, no layers.
    /// </summary>
    public ShellViewModel(
        ILogger<ShellViewModel> logger,
        LoginViewModel loginScreen,
        NewGameViewModel newGameScreen,
        HomePageViewModel home,
        CharterBoardPageViewModel charterBoard,
        TendersPageViewModel tenders,
        EventsPageViewModel events,
        NewsPageViewModel newsPage,
        TripPageViewModel trip,
        FleetTripsPageViewModel fleetTrips,
        FlightPageViewModel flight,
        FuelPageViewModel fuel,
        AirportPageViewModel airport,
        LedgerPageViewModel ledger,
        FinancePageViewModel finance,
        FleetPageViewModel fleet,
        MarketPageViewModel market,
        MaintenancePageViewModel maintenance,
        CrewPageViewModel crew,
        FacilitiesPageViewModel facilities,
        ReputationPageViewModel reputation,
        RankingsPageViewModel rankings,
        OperatorPageViewModel operators,
        ClientsPageViewModel clients,
        ReportsPageViewModel reports,
        AnalyticsPageViewModel analytics,
        PilotPageViewModel pilot,
        SettingsPageViewModel settings,
        SimConnectManager sim,
        Navigator navigator,
        ToastService toasts,
        IActivityService activity,
        ITripService trips,
        SharedWorld shared,
        Updates updates,
        GameSettings gameSettings,
        CharterOptions charters,
        AppLinks links,
        QuickSearchViewModel? search = null,
        ICompanyService? companies = null,
        IAirportStore? airportStore = null,
        SimModelsPageViewModel? simModels = null,
        INewsService? news = null,
        EarthLayersFeed? layersFeed = null,
        MapLayerOptions? mapLayers = null,
        CityPageViewModel? city = null,
        SimClientService? simClient = null,
        AgentSetup? agentSetup = null) {
        _agentSetup = agentSetup!;
        _news = news;
        _airportStore = airportStore;
        // The look can change from any thread. Current is null during shutdown, and then the
        // change is simply dropped.
        CompanyLookFeed.Changed += look => System.Windows.Application.Current?.Dispatcher
            .BeginInvoke((Action)(() => CompanyLook = look));
        _earthNavigator = navigator;
        _layersFeed = layersFeed;
        _mapLayers = mapLayers;
        // The same links instance is published statically through AppLinks.Current and kept for
        // this class.
        AppLinks.Current = _links = links;
        _companies = companies;
        _shared = shared;
        _simClient = simClient!;
        _updates = updates;
        _settings = gameSettings;
        _charters = charters;
        // A delegate rather than a value, so ClientText reads the option each time it asks.
        ClientText.LeisureInterestsOn = () => charters.Clients.LeisureInterests.Enabled;
        _shared.ReachableChanged += changed => System.Windows.Application.Current?.Dispatcher.BeginInvoke(async () => {
            // The handler rereads Reachable on the UI thread instead of trusting the event's
            // argument, so a burst of changes settles on the latest state. The equality check
            // makes a repeat a no-op.
            var reachable = _shared.Reachable;
            if (reachable == ServerReachable) return;
            ServerReachable = reachable;
            // After a read-only open, the kept sign-in is taken up before anything is read again.
            if (reachable) await _shared.SignInAgainAsync();
            // A reload needs an open game; on the login or new-career screens there is no page to
            // refresh.
            if (reachable && HasGame) {
                // Reachable again: the server's truth over whatever the last offline second showed.
                if (CurrentPage is { } page) _ = ReloadUnaskedAsync(page);
            }
            // A shared career reads the server's settings again once it answers, laying them over
            // the ones in use.
            if (reachable && IsSharedCareer) _ = ReadSettingsAgainAsync();
        });
        // OnSignInExpired speaks only once, however many expiries arrive.
        _shared.Expired += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(OnSignInExpired);
        // Every write to the shared world marks the links stale, so their next ReadyAsync in
        // LoadPageAsync sees the new state.
        _shared.Wrote += links.Stale;
        _shared.CompanyChanged += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => {
            // While a flight is tracked, the change is ignored rather than restarting and cutting
            // the recording short.
            if (flight.IsTracking) return;
            AppDialog.Info(
                "This account's company changed on another PC. It was closed, or a new one made. The shared world answers again. Charter Inc starts again to open it.",
                warning: true);
            App.Restart();
        });
        _tripService = trips;
        _tripPage = trip;
        _flight = flight;
        LoginScreen = loginScreen;
        // A sign-in from the login screen follows the same path as a kept sign-in at launch.
        LoginScreen.SignedIn += async (_, _) => await OpenSharedAsync();
        Toasts = toasts;
        _activity = activity;
        _logger = logger;
        _sim = sim;
        // Connection changes arrive off the UI thread: the texts are set on the UI thread.
        _sim.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(UpdateSimConnectText);
        // Called once directly so the status text is right before the first connection change
        // arrives.
        UpdateSimConnectText();
        // One second, so the status-bar clock reads as a clock.
        _clock = new() { Interval = TimeSpan.FromSeconds(1) };
        // Runs on the UI thread once a second, or once a minute while quiet (see
        // OnPresenceChanged).
        _clock.Tick += async (_, _) => {
            var now = AppClock.UtcNow;
            // The one-line clock and the two-line clock are both refreshed on each tick.
            UtcClock = now.ToString("dd MMM  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            (UtcTime, UtcDate) = Clock(AppClock.UtcNow);
            // The company is refreshed every 30 ticks while live (30 seconds) and every 5 ticks
            // while quiet, when a tick is a minute (5 minutes).
            if (HasGame && ++_ticks % (_quiet ? 5 : 30) == 0) await RefreshCompanyAsync();
            // A reload held back while the player typed runs on the next tick that finds the way clear.
            if (_reloadWaiting && HasGame && !Typing && CurrentPage is { } unasked) await ReloadUnaskedAsync(unasked);
        };
        // The clock runs from construction, before any sign-in; only the refreshes inside it wait
        // for HasGame.
        _clock.Start();
        // The app goes quiet (in the background) or comes back: the clock and the reloads follow.
        AppPresence.Changed += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => OnPresenceChanged(AppPresence.Level));
        NewGameScreen = newGameScreen;
        // Created from the new-career screen: the company's header, then Home.
        NewGameScreen.Created += async (_, _) => {
            // The header takes the new company's values as entered on the screen: name trimmed,
            // code trimmed and uppercased. The company itself is read back (and kept for a
            // read-only open) to be entered by its id, as the opening enters the one it reads.
            var name = NewGameScreen.CompanyName.Trim();
            var airport = NewGameScreen.HomeBase;
            var code = NewGameScreen.CompanyCode.Trim().ToUpperInvariant();
            CompanyName = name;
            CompanyBase = airport;
            CompanyCode = code;
            try { _shared.Enter((await _shared.CompanyAsync())?.Id); }
            catch (Exception exception) { _logger.LogWarning(exception, "The new company couldn't be read back to be entered"); }
            ShowGame("New game created");
        };
        // The drawer's order, one row apiece.
        Pages = new ObservableCollection<PageViewModel>([
            home, charterBoard, tenders, events, newsPage, trip, fleetTrips, fuel, airport, fleet, maintenance, market,
            .. simModels is null ? Array.Empty<PageViewModel>() : [simModels],
            analytics, finance, ledger, reports, crew, facilities, reputation, rankings, operators, clients,
            pilot, settings]);
        _homePage = home;
        // Off-rail pages can be reached by navigation only; the drawer, groups and shortcuts never
        // list them.
        OffRail = city is null ? [] : [city];
        Search = search;
        // Search gets a snapshot of the drawer's pages; a page added later wouldn't be searchable.
        if (search is not null) search.Pages = Pages.Select(p => (p.Title, p.GetType(), p.Section)).ToList();
        // Grouping by Section reorders the view, so "grouped order" below can differ from the
        // order Pages was built in.
        var view = new CollectionViewSource { Source = Pages }.View;
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PageViewModel.Section)));
        PagesView = view;
        // The first ten carry Ctrl+1-9 and Ctrl+0, in the drawer's grouped order.
        var ordered = view.Cast<PageViewModel>().ToList();
        // Shortcuts follow the grouped order. n runs 0 to 9, giving Ctrl+1 through Ctrl+9; for n =
        // 9, (9 + 1) % 10 is 0, giving Ctrl+0.
        for (var n = 0; n < Math.Min(10, ordered.Count); n++)
            ordered[n].Shortcut = $"Ctrl+{(n + 1) % 10}";
        // Settings gets "Ctrl+," only when it isn't already among the first ten numbered pages.
        settings.Shortcut ??= "Ctrl+,";

        // Pages ask to navigate through the Navigator by type, with an optional view inside the
        // page.
        navigator.Requested += (pageType, view) => {
            // The flight lives in the Trip page's Flight step: bring the Trip page up and onto its Flight step.
            if (pageType == typeof(FlightPageViewModel)) {
                pageType = typeof(TripPageViewModel);
                view = nameof(TripPageViewModel.Flight);
            }
            // Drawer pages are searched first, then off-rail ones; an unknown type is ignored.
            var page = Pages.FirstOrDefault(p => p.GetType() == pageType)
                ?? OffRail.FirstOrDefault(p => p.GetType() == pageType);
            if (page is null) return;
            if (view is not null) page.OpenView(view);
            // Opening the view before setting CurrentPage lets the load see it. When the page is
            // already current, setting CurrentPage raises no change, so the load is started here
            // instead.
            if (view is not null && CurrentPage == page) LoadPageAsync(page);
            CurrentPage = page;
        };
    }

    /// <summary>The drawer's pages, in order, with their sections.</summary>
    public ObservableCollection<PageViewModel> Pages { get; }

    /// <summary>Pages outside the drawer (the City page): navigation reaches them, the drawer doesn't list them.</summary>
    public IReadOnlyList<PageViewModel> OffRail { get; }

    /// <summary>
    /// Nothing happens before a game is open or when the sim-models page wasn't registered.
    /// </summary>
    [RelayCommand]
    private void OpenSimModels() {
        if (!HasGame || Pages.OfType<SimModelsPageViewModel>().FirstOrDefault() is not { } page) return;
        page.OpenView("Scan");
        CurrentPage = page;
    }

    /// <summary>The drawer's pages, grouped by section.</summary>
    public ICollectionView PagesView { get; private set; }

    /// <summary>Shown when the signed-in account has no company yet.</summary>
    public NewGameViewModel NewGameScreen { get; }
    public LoginViewModel LoginScreen { get; }

    /// <summary>
    /// The index is a string from the key binding and points into the grouped view's order;
    /// anything unparsable or out of range is ignored.
    /// </summary>
    [RelayCommand]
    private void GoToIndex(string index) {
        if (!HasGame || !int.TryParse(index, out var i)) return;
        var pages = PagesView.Cast<PageViewModel>().ToList();
        if (i >= 0 && i < pages.Count) CurrentPage = pages[i];
    }

    /// <summary>
    /// A reload the player asks for goes straight to LoadPageAsync, past the typing and quiet hold
    /// that unasked reloads respect.
    /// </summary>
    [RelayCommand]
    private void ReloadPage() {
        if (CurrentPage is { } page) LoadPageAsync(page);
    }

    public QuickSearchViewModel? Search { get; }

    /// <summary>
    /// Search stays closed until a game is open; without a search model the command does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenSearch() {
        if (HasGame) Search?.Open();
    }

    [RelayCommand]
    private void GoToSettings() {
        // Falling back to CurrentPage leaves navigation unchanged when no Settings page exists.
        if (HasGame) CurrentPage = Pages.FirstOrDefault(p => p is SettingsPageViewModel) ?? CurrentPage;
    }

    /// <summary>
    /// Everything from the first '+' of the version string on is dropped, and the rest is shown
    /// after a "v".
    /// </summary>
    public string VersionText => "v" + AppPaths.Version.Split('+')[0];

    public bool CanSwitchTheme => true;

    /// <summary>
    /// Only two looks are handled: anything but "Midnight" counts as the light one.
    /// </summary>
    public string ThemeIcon => ThemeLook.Current == "Midnight" ? "IconSun" : "IconMoon";

    public string ThemeTip => ThemeLook.Current == "Midnight" ? "Light mode (Soft)" : "Dark mode (Midnight)";

    [RelayCommand]
    private void ToggleTheme() => SwitchLook(ThemeLook.Current == "Midnight" ? "Soft" : "Midnight");

    /// <summary>Applies a look, keeps it in the player's settings and redraws the content under it.</summary>
    public void SwitchLook(string look) {
        // Applied before it is saved, so the saved name is whatever ThemeLook ended up on, not
        // necessarily the argument.
        ThemeLook.Apply(look);
        var settings = PlayerSettings.Load();
        settings.Theme = ThemeLook.Current;
        settings.Save();
        // Clearing Content and setting it back makes the window rebuild the page's visuals under
        // the new look's resources.
        var content = Content;
        Content = null;
        Content = content;
        OnPropertyChanged(nameof(ThemeIcon));
        OnPropertyChanged(nameof(ThemeTip));
    }

    /// <summary>
    /// These four pass through the sim, flight and clock state as read-only internals.
    /// </summary>
    internal bool FastSampling => _sim.FastSampling;
    internal bool Airborne => _sim.Airborne;
    internal bool Cruising => _flight.CruisingNow;
    internal TimeSpan ClockEvery => _clock.Interval;

    /// <summary>Quiet: the clock slows to a minute, the shared refresh stops and the page is told it's hidden. Back:
    /// all resumes, and the page reloads when one waited or it has been away longer than its spacing.</summary>
    internal void OnPresenceChanged(PresenceLevel level) {
        // Only a real change between quiet and not quiet does anything; a repeated level returns
        // at once.
        var quiet = level == PresenceLevel.Quiet;
        if (quiet == _quiet) return;
        _quiet = quiet;
        // The clock slows to a minute while quiet, which is why the company refresh counts 5 ticks
        // there.
        _clock.Interval = quiet ? TimeSpan.FromMinutes(1) : TimeSpan.FromSeconds(1);
        if (quiet) {
            // The quiet start is stamped so the return can measure how long the page was away.
            _quietSinceUtc = AppClock.UtcNow;
            // _sharedRefresh is null until a game opens, so this stops or starts nothing on the
            // login screen.
            _sharedRefresh?.Stop();
            CurrentPage?.OnHidden();
            return;
        }
        _sharedRefresh?.Start();
        var away = AppClock.UtcNow - _quietSinceUtc;
        CurrentPage?.OnShown(away);
        // With RefreshMinutes 5, a fleet page away 7 minutes reloads, but one away 3 minutes
        // doesn't, unless a reload was already waiting. The charter board and tenders reload after
        // a single minute away.
        if (HasGame && CurrentPage is { } page && (_reloadWaiting || _sharedRefresh is not null && away >= ReloadEvery(page)))
            ReloadUnaskedAsync(page);
    }

    /// <summary>
    /// PageReload is already at least a minute; the rounding gives whole minutes, so 2.6 minutes
    /// becomes 3.
    /// </summary>
    private TimeSpan ReloadEvery(PageViewModel page)
        => page is CharterBoardPageViewModel or TendersPageViewModel
            ? TimeSpan.FromMinutes(1)
            : TimeSpan.FromMinutes(Math.Max(1, (int)Math.Round(PageReload.TotalMinutes)));

    /// <summary>
    /// Both parts use the invariant culture, so month names don't follow the player's locale.
    /// </summary>
    private static (string Time, string Date) Clock(DateTime utc)
        => (utc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            "UTC · " + utc.ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The status bar's UTC clock, updated every second on the UI thread.</summary>
    [ObservableProperty] private string _utcClock = AppClock.UtcNow.ToString("dd MMM  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>The status bar's UTC clock, two lines the way the page cards show theirs: the time, then the date.</summary>
    [ObservableProperty] private string _utcTime = Clock(AppClock.UtcNow).Time;
    /// <summary>
    /// Computed from a second clock read at construction, which is harmless because the first tick
    /// replaces it within a second.
    /// </summary>
    [ObservableProperty] private string _utcDate = Clock(AppClock.UtcNow).Date;
    [ObservableProperty] private string _companyCode = "";
    /// <summary>
    /// The lamp texts and the read-only line depend on both flags, so either one re-raises all of
    /// them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServerText), nameof(ServerTip), nameof(ReadOnlyText), nameof(QuietActions))] private bool _isSharedCareer;
    /// <summary>
    /// Starts true, so the lamp shows the shared world until something reports otherwise.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServerText), nameof(ServerTip), nameof(ReadOnlyText), nameof(QuietActions))] private bool _serverReachable = true;

    /// <summary>
    /// Created once by StartSharedWorld; OnPresenceChanged treats null as "no game open yet".
    /// </summary>
    private DispatcherTimer? _sharedRefresh;
    /// <summary>
    /// Minutes since the shared refresh started, counted by its tick to find the pages due at the
    /// spacing.
    /// </summary>
    private int _sharedMinutes;
    /// <summary>
    /// The newest company news already shown; the catch-up after a reconnect toasts only lines
    /// after it.
    /// </summary>
    private DateTime _newsHeardUtc;
    /// <summary>
    /// Set on the first expiry, so later expiries neither toast again nor restart twice.
    /// </summary>
    private bool _expiredSaid;

    /// <summary>The line under the page title while the career is on the shared world and its server doesn't answer:
    /// since when, and how old the oldest shown read is. Nothing when it answers.</summary>
    public string ReadOnlyText {
        get {
            // The line is empty unless a shared career's server is down.
            if (!IsSharedCareer || ServerReachable) return "";
            var since = _shared.DownSinceUtc is { } down ? $" since {down:HH:mm} UTC" : "";
            // The "as of" part appears when the oldest shown read is more than ten minutes older
            // than the outage, or when the outage time is unknown. Down since 14:00 with the
            // oldest read at 13:55 adds nothing; with it at 13:40 it adds the time.
            var behind = _shared.OldestShownUtc is { } oldest
                         && (_shared.DownSinceUtc is not { } downAt || oldest < downAt.AddMinutes(-10))
                ? $", some as of {oldest:MMM d, HH:mm} UTC"
                : "";
            return $"Read-only: {_shared.ServerName} hasn't answered{since}. The pages show what they last read{behind}; " +
                   "nothing can be changed until it answers, and Charter Inc keeps trying. A flight in progress keeps recording.";
        }
    }

    /// <summary>The status bar's shared-world lamp: the server reachable or not.</summary>
    public string ServerText => ServerReachable ? "Shared world" : "Server unreachable";
    /// <summary>The status bar's shared-world lamp, hovered: whether the server answers, with its instance's name.</summary>
    public string ServerTip => ServerReachable
        ? $"Your company is on the shared world's server, {_shared.ServerName}."
        : $"{_shared.ServerName} doesn't answer: the pages show what they last read, and a flight keeps recording. Charter Inc keeps trying.";

    private void UpdateSimConnectText() {
        // The checks run in order of precedence: a missing native DLL first, then no connection,
        // then menus, then a flight. SimLight carries a short state name for the view.
        if (!SimConnectInfo.NativeDllPresent) {
            SimConnectText = "SimConnect.dll missing";
            SimLight = "Missing";
        } else if (_sim.State != SimConnectionState.Connected) {
            SimConnectText = "Waiting for MSFS 2024"; SimLight = "Waiting";
        } else if (!_sim.SimRunning) {
            SimConnectText = "MSFS 2024 · in menus"; SimLight = "Menus";
        } else {
            SimConnectText = "MSFS 2024 · in a flight"; SimLight = "Flying";
        }
    }

    public string LogDirectory => AppPaths.LogDirectory;

    /// <summary>
    /// HasGame gates the drawer commands, search, shortcuts and unasked reloads; it is only ever
    /// set to true, in ShowGame.
    /// </summary>
    [ObservableProperty] private bool _hasGame;
    /// <summary>
    /// What the window shows: the login screen, the new-career screen, or the current page.
    /// </summary>
    [ObservableProperty] private object? _content;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(QuietActions))]
    private PageViewModel? _currentPage;
    [ObservableProperty] private bool _hasActiveTrip;
    [ObservableProperty] private string _activeTripTitle = "";
    [ObservableProperty] private string _activeTripRoute = "";
    [ObservableProperty] private string _activeTripProgress = "";
    [ObservableProperty] private string _activeTripLine = "";
    [ObservableProperty] private IReadOnlyList<bool> _activeTripLegs = [];
    [ObservableProperty] private string _activeTripLegText = "";
    /// <summary>The company's look, from its public page: rebuilt office, repaint, new name or emblem.</summary>
    [ObservableProperty] private CompanyLook? _companyLook;
    [ObservableProperty] private string _companyBase = "";
    [ObservableProperty] private string _companyCash = "";
    [ObservableProperty] private bool _companyCashNegative;
    [ObservableProperty] private string _companyReputation = "";
    [ObservableProperty] private string _busyText = "";
    [ObservableProperty] private string _newActivityText = "";
    [ObservableProperty] private string _companyName = "";
    [ObservableProperty] private string _signedInEmail = "";
    [ObservableProperty] private string _simConnectText = "";
    [ObservableProperty] private string _simLight = "Waiting";

    /// <summary>
    /// HasCompanyLook is computed, so it is re-raised whenever the look changes.
    /// </summary>
    partial void OnCompanyLookChanged(CompanyLook? value) => OnPropertyChanged(nameof(HasCompanyLook));

    /// <summary>
    /// A new base starts a read of the base's marker; BaseEarthAsync ignores a base it already
    /// read.
    /// </summary>
    partial void OnCompanyBaseChanged(string value) => BaseEarthAsync();

    partial void OnCurrentPageChanged(PageViewModel? oldValue, PageViewModel? newValue) {
        // The old page hears it was left only when the page actually changes.
        if (oldValue is not null && oldValue != newValue) oldValue.OnNavigatedFrom();
        Content = newValue;
        // The map follows the page before the page's load begins.
        FollowPage(newValue);
        if (newValue is null) return;
        _logger.LogDebug("Navigated to {Page}", newValue.Title);
        // StallWatch gets the title of the page now showing.
        StallWatch.Page = newValue.Title;
        // Started without awaiting; LoadPageAsync catches its own errors and shows them on the
        // page.
        LoadPageAsync(newValue);
    }

    // --- Presence and pacing ---

    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Clock ticks since start; the company refresh is due at multiples of 30 or 5.
    /// </summary>
    private int _ticks;
    private bool _quiet;
    private DateTime _quietSinceUtc;
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// A version the player answered "Later" to; it isn't offered again this session.
    /// </summary>
    private string? _updateDeclined;
    /// <summary>
    /// True from the start of a download until it fails or is cancelled; a success ends in
    /// shutdown.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// A release found during an unpaused flight, kept so the 15-second rechecks don't ask the
    /// server again.
    /// </summary>
    private ReleaseManifest? _waitingRelease;
    private CancellationTokenSource? _updateCancel;
    [ObservableProperty] private bool _canCancelUpdate;
    /// <summary>
    /// Set when an unasked reload was held back; the next clear tick or the return from quiet runs
    /// it.
    /// </summary>
    private bool _reloadWaiting;
    /// <summary>
    /// Pages with a load in progress; a second request for the same page goes to _reloadAfter
    /// instead.
    /// </summary>
    private readonly HashSet<PageViewModel> _loading = [];
    private readonly HashSet<PageViewModel> _reloadAfter = [];
    // --- The schematic earth: the ground's view and its loader ---

    private readonly AppLinks _links;
    /// <summary>
    /// Counts the layer reads actually sent to the feed.
    /// </summary>
    internal int LayerReads { get; private set; }
    private ICompanyService? _companies;
    private readonly INewsService? _news;
    // --- The earth's drill-down: airports, companies and the map's picks ---

    private Navigator? _earthNavigator;
    private IAirportStore? _airportStore;
    private PageViewModel? _earthSource;
    private EarthView? _baseEarth;              // the company's base, marked: beside a trip's places on every page
    /// <summary>
    /// The ICAO the base marker was read for, so the same base isn't read again; cleared after a
    /// failure so it's retried.
    /// </summary>
    private string _baseEarthFor = "";
    /// <summary>
    /// Built once from Pages on first use of Groups.
    /// </summary>
    private IReadOnlyList<NavGroup>? _groups;
    /// <summary>The earth's view under the page: the page's own, else its place's, else the company's base, with the
    /// layers' marks over it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EarthBackText))]
    private EarthView? _ground;
    /// <summary>True while a pan or a zoom changed the view by hand: the back link shows then.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EarthBackText))]
    private bool _earthTurnedByHand;
    /// <summary>The full-window earth panel is open.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BackToPageCommand))]
    private bool _lookingAtEarth;

    /// <summary>
    /// Views for each place, so a page returning to a place doesn't read the airport again; cleared
    /// past 200 entries.
    /// </summary>
    private readonly Dictionary<EarthPlace, EarthView> _places = [];
    /// <summary>
    /// The vertical placement passed to EarthView.Around for every place view, the base included.
    /// </summary>
    private const double PlaceAtY = 0.27;

    private readonly EarthLayersFeed? _layersFeed;
    private readonly MapLayerOptions? _mapLayers;
    /// <summary>
    /// The open page's ticked layers as flags, loaded per page from the player's settings.
    /// </summary>
    private EarthLayer _layers;
    /// <summary>
    /// The marks last read for those layers; EarthFor lays them over whatever view the ground
    /// shows.
    /// </summary>
    private EarthLayersFeed.Marks _layerMarks = EarthLayersFeed.Marks.None;
    private DispatcherTimer? _layersTimer;
    /// <summary>
    /// Each layer read takes the next number; a read that comes back after a newer one started is
    /// thrown away.
    /// </summary>
    private int _layersRead;
    /// <summary>
    /// The dispatcher the layers timer runs on, kept so the presence handler can marshal LayersBack
    /// to it.
    /// </summary>
    private Dispatcher? _layersUi;
    private readonly EarthLayersMerge _merge = new();

    private readonly TabletAppOffer _tabletOffer = new();
    private bool _tabletChecked;
    /// <summary>
    /// True while the install question is on screen, so the wait timer doesn't open a second one.
    /// </summary>
    private bool _tabletAsking;
    private DispatcherTimer? _tabletWait;
    /// <summary>
    /// Set once the sim is seen running; from then on, calm also needs no flight file left behind.
    /// </summary>
    private bool _tabletSimSeen;

    /// <summary>
    /// A section not in this table gets the Home icon.
    /// </summary>
    private static readonly Dictionary<string, string> GroupIcons = new() {
        ["Operations"] = "IconHome",
        ["Aircraft"] = "IconAirplane",
        ["Money"] = "IconChartLine",
        ["Company"] = "IconAccountGroup",
        ["You"] = "IconAccountTie",
    };

    /// <summary>
    /// Sections keep their first appearance order in Pages; each group holds its pages in drawer
    /// order.
    /// </summary>
    public IReadOnlyList<NavGroup> Groups => _groups ??= [
        ..Pages.GroupBy(p => p.Section).Select(g => new NavGroup(g.Key,
            GroupIcons.GetValueOrDefault(g.Key, "IconHome"),
            [.. g])),
    ];
    /// <summary>
    /// The group holding the current page, or null off the drawer, for example on the City page.
    /// </summary>
    public NavGroup? CurrentGroup => CurrentPage is { } page ? Groups.FirstOrDefault(g => g.Pages.Contains(page)) : null;

    // --- Opening: the sign-in at launch and the shared world's company ---

    public static readonly TimeSpan ResumeBudget = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long a hand-over may stay open after the agent released the flight while an update
    /// resume waits.
    /// </summary>
    private static readonly TimeSpan HandOverMarkWait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long the opening waits for the sim to report a flight when the agent is flying for this
    /// account.
    /// </summary>
    private static readonly TimeSpan SimFlightWait = TimeSpan.FromSeconds(15);

    /// <summary>The shared-world sign-in ended: said once; a tracked flight keeps recording, else the app restarts.</summary>
    private void OnSignInExpired() {
        // Runs on the UI thread; the flag makes later expiries silent.
        if (_expiredSaid) return;
        _expiredSaid = true;
        // A tracked flight only gets a notice, so the recording isn't cut off by a restart.
        if (_flight.IsTracking) {
            Toasts.Show("Your shared-world sign-in ended",
                "The flight keeps recording on this PC. Once it's parked, sign out and in again, then resume it.");
            return;
        }
        AppDialog.Info("Your shared-world sign-in ended. The password was changed, or it's been too long. Sign in again.", warning: true);
        App.Restart();
    }

    /// <summary>The opening the usual way: the kept sign-in first, its own screen, a budget, and an offline open at the end.</summary>
    public Task InitializeAsync() => InitializeAsync(_shared.ResumeAsync);

    /// <summary>The opening, with the sign-in it begins as a parameter.</summary>
    internal async Task InitializeAsync(Func<CancellationToken, Task<bool>> resumeSignIn) {
        // The login screen first; a kept sign-in picks up behind it within its budget.
        LoginScreen.Load();
        // The last email is shown while the kept sign-in is tried, so the screen doesn't look
        // empty during the wait.
        LoginScreen.Resuming(_shared.LastEmail);
        Content = LoginScreen;
        // The player may stop the kept sign-in: then the login screen stays.
        var resume = new CancellationTokenSource(ResumeBudget);
        var cancelled = false;
        // The flag tells a stop press apart from the budget running out, which both cancel the
        // same token.
        void onCancelled(object? sender, EventArgs e) { cancelled = true; resume.Cancel(); }
        try {
            LoginScreen.ResumeCancelled += onCancelled;
            bool signedIn;
            try {
                // True means a kept sign-in came through; false means there was none to resume.
                signedIn = await resumeSignIn(resume.Token);
                // A press that lost the race with an answer: that stands; the player already moved to the login screen.
                if (signedIn && cancelled) {
                    _logger.LogInformation("The sign-in at launch was stopped: the login screen, though the kept sign-in came through");
                    return;
                }
                if (signedIn) {
                    LoginScreen.Resumed();
                    await OpenSharedAsync();
                    return;
                }
            } catch (Exception) when (cancelled) {
                _logger.LogInformation("The sign-in at launch was stopped: the login screen");
                return;
            } catch (Exception ex) {
                LoginScreen.Resumed();
                // The budget's own timer cancelled the token, since a press would have taken the
                // branch above.
                var outOfTime = resume.IsCancellationRequested; // the budget ran out, not the player's press
                _logger.LogWarning(ex, "Signing in to the shared world again failed{Late}",
                    outOfTime ? $" (no answer within {ResumeBudget.TotalSeconds:N0} s)" : "");
                // The offline open is tried only when the server couldn't answer: out of time, or
                // unreachable. A refused sign-in goes to the login screen with its reason.
                var offline = outOfTime || SharedWorld.CantReach(ex) ? _shared.OfflineAccount() : null;
                if (offline is not null && await OpenSharedOfflineAsync(offline)) return;
                LoginScreen.Load();
                LoginScreen.Problem = outOfTime
                    ? "The shared world (" + _shared.ServerName + ") didn't answer in time: sign in, or try again in a moment."
                    : _shared.Problem(ex);
                Content = LoginScreen;
                return;
            } finally {
                // Removed in every case, so a stop press after the opening can't touch the token.
                LoginScreen.ResumeCancelled -= onCancelled;
            }
            // No kept sign-in to resume: the login screen, without a problem line.
            LoginScreen.Resumed();
            _logger.LogInformation("No account signed in; showing the login screen");
            LoginScreen.Load();
            Content = LoginScreen;
        } finally { resume.Dispose(); }
    }

    /// <summary>
    /// Run when the server answers again. The overlay keeps the settings named in the returned list
    /// as they were, and those names are logged.
    /// </summary>
    private async Task ReadSettingsAgainAsync() {
        try {
            var body = await _shared.SettingsAsync();
            if (body is not { } settings) return;
            var kept = _settings.Apply(settings, overlay: true);
            _logger.LogInformation("The game's settings read again from {Server} now it answers{Kept}",
                _shared.ServerName,
                kept.Count > 0 ? " (" + string.Join(", ", kept) + " kept as they were)" : "");
        } catch (Exception exception) {
            _logger.LogWarning(exception, "The game's settings couldn't be read again: the last ones stay");
        }
    }

    /// <summary>
    /// Order matters: the company and the settings are read before Enter, so a throw from either
    /// leaves the shell out of the game and on the login screen.
    /// </summary>
    private async Task OpenSharedAsync() {
        var email = _shared.Email ?? "";
        try {
            var company = await _shared.CompanyAsync();   // throws if the server can't be reached
            var settings = await _shared.SettingsAsync()
                ?? throw new InvalidOperationException("The server sent no settings.");
            // A full apply, not an overlay: the server's settings replace whatever was in use.
            _settings.Apply(settings, overlay: false);
            _logger.LogInformation("The game's settings read from {Server}: fuel ${FuelPrice}/gal, sampling every {Interval} ms",
                _shared.ServerName, _settings.Get<BelveRo.Core.Economy.EconomyOptions>().Fuel.PricePerUsGallon,
                _settings.Get<BelveRo.Core.Tracking.TrackingOptions>().SampleIntervalMs);
            _shared.Enter(company?.Id);
            IsSharedCareer = true;
            // The account folder is set and created before anything can write to it for this
            // account.
            AppPaths.Game.AccountDirectory = SharedWorld.FolderOf(email);
            Directory.CreateDirectory(AppPaths.AccountDirectory);
            SignedInEmail = email;
            if (company is null) {
                _logger.LogInformation("{Account} has no company in the shared world yet; showing the new-career screen", SharedWorld.LogName(email));
                // When reachable, reads another account left behind are forgotten before the
                // new-career screen.
                if (_shared.Reachable) _shared.ForgetReads(); // nothing of another account's in the drawer
                Content = NewGameScreen;
                await NewGameScreen.LoadAsync();
                return;
            }
            // Setting CompanyBase also starts the base marker's read through OnCompanyBaseChanged.
            CompanyName = company.Name;
            CompanyBase = company.HomeBaseIcao;
            CompanyCode = company.AirlineCode ?? "";
            ShowGame("Signed in to the shared world as " + SharedWorld.LogName(email) + ": " + company.Name);
        } catch (Exception exception) {
            _logger.LogError(exception, "Opening {Account}'s shared-world company failed", SharedWorld.LogName(email));
            LoginScreen.Load();
            LoginScreen.Problem = "Couldn't open the company: " + _shared.Problem(exception);
            Content = LoginScreen;
        }
    }

    /// <summary>
    /// Returns true only when a company was opened read-only; false tells InitializeAsync to show
    /// the login screen.
    /// </summary>
    private async Task<bool> OpenSharedOfflineAsync(string email) {
        try {
            // Entering offline first makes the reads below come from what this account last read.
            _shared.EnterOffline(email);
            var company = await _shared.CompanyAsync(); // works offline too: the last one the account read
            // No kept company or no kept settings means there's nothing to open; LeaveOffline
            // undoes the offline entry and returns false.
            if (company is null) return LeaveOffline();
            var settings = await _shared.SettingsAsync();
            if (settings is null) return LeaveOffline();
            _settings.Apply(settings.Value, overlay: false);
            IsSharedCareer = true;
            // Taken from the shared world rather than set to false, so the lamp matches its state.
            ServerReachable = _shared.Reachable;
            AppPaths.Game.AccountDirectory = SharedWorld.FolderOf(email);
            Directory.CreateDirectory(AppPaths.AccountDirectory);
            SignedInEmail = email;
            CompanyName = company.Name;
            CompanyBase = company.HomeBaseIcao;
            CompanyCode = company.AirlineCode ?? "";
            ShowGame($"Opened {SharedWorld.LogName(email)}'s shared-world company read-only: {_shared.ServerName} can't be reached");
            return true;
        } catch (Exception exception) {
            _logger.LogError(exception, "Opening {Account}'s shared-world company read-only failed", SharedWorld.LogName(email));
            return LeaveOffline();
        }
    }

    /// <summary>The offline entry is left again: the login screen follows.</summary>
    private bool LeaveOffline() {
        // Returns false so callers can end a failed offline open in one statement.
        _shared.LeaveOffline();
        return false;
    }

    /// <summary>Confirms, closes the company on the shared world, clears this PC's record of it and restarts at the
    /// new-career screen. A tracked flight blocks it.</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CloseCompanyAsync() {
        // Blocked while tracking, so the recording is never orphaned by the restart.
        if (_flight.IsTracking) {
            AppDialog.Info("A flight is being tracked. Stop or finish it on the Trip page's Flight step, then close the company.",
                warning: false);
            return;
        }
        if (!AppDialog.Confirm($"Close {CompanyName} for good?\n\n" +
                               "Its aircraft, money, debts, clients and history are set aside. This account starts a new career at the new-career screen. This can't be undone in the game.",
                confirm: "Close the company", keep: "Keep it")) return;
        try {
            // Local state is cleared only after the server confirms the close; a failure leaves
            // everything as it was.
            await _shared.Api.CloseCompanyAsync();
        } catch (Exception exception) {
            _logger.LogError(exception, "Closing {Company} failed", CompanyName);
            AppDialog.Info("Couldn't close the company: " + _shared.Problem(exception), warning: false);
            return;
        }
        // The active flight file goes first, so the next company doesn't find a flight of the
        // closed one.
        ActiveFlightFile.Clear();
        _shared.ForgetReads(); // the closed company's reads don't greet the next one
        // Failing to clear the first-day state is logged, not shown, since the close already
        // happened on the server.
        try {
            // The company's first-day state goes with it.
            AccountSettings.ForgetCompany();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            _logger.LogWarning(exception, "The closed company's first-day state couldn't be cleared");
        }
        _logger.LogInformation("Closed {Company}; restarting at the new-career screen", CompanyName);
        // Restarts in every successful case; the restart opens at the new-career screen.
        App.Restart(); // the new-career screen, fresh, for the new company
    }

    /// <summary>Signs out of this PC: the shared world keeps running; the kept sign-in goes.</summary>
    [RelayCommand]
    private async Task SignOutAsync() {
        // Same tracking rule as closing the company.
        if (_flight.IsTracking) {
            AppDialog.Info("A flight is being tracked. Stop or finish it on the Trip page's Flight step, then sign out.", warning: false);
            return;
        }
        if (!AppDialog.Confirm($"Sign out of {SignedInEmail}? Charter Inc restarts at the login screen.",
                confirm: "Sign out", keep: "Stay")) return;
        // The desktop-readiness mark goes first, then the agent is told, and the shared sign-in
        // goes last, before the restart.
        DesktopReadiness.Clear();
        if (_agentSetup is not null) await _agentSetup.SignOutAsync();
        _shared.SignOut();
        _logger.LogInformation("Signed out of {Account}; restarting at the login screen", SharedWorld.LogName(SignedInEmail));
        App.Restart();
    }

    /// <summary>
    /// Called from every route into the game: shared, offline and newly created.
    /// </summary>
    private void ShowGame(string reason) {
        _logger.LogInformation("{Reason}", reason);
        // HasGame is set before the page, so the commands and reload checks that test it pass once
        // Home loads.
        HasGame = true;
        ReadLookAsync();
        StartUpdateChecks();
        // Home becomes current, which loads it and moves the map.
        CurrentPage = _homePage;
        // StartSharedWorld and StartUpdateChecks return at once if they already ran.
        StartSharedWorld();
        // In the game: take up a flight left recording by an update, or one the sim agent hands over.
        TakeUpFlightAsync();
        if (_agentSetup is not null) _agentSetup.SignedInAsync();
    }

    /// <summary>Takes up a flight at the opening: one an update left recording, or one the sim agent is flying for this
    /// account, waiting a while for the sim's flight and for the agent to hand it over.</summary>
    private async Task TakeUpFlightAsync() {
        try {
            var account = AppPaths.AccountDirectory;
            // Whether the sim agent is flying for this account right now, read from the shared
            // data folder.
            var agentFlight = AgentNames.AgentFlyingFor(AppPaths.DataDirectory, account);
            if (agentFlight) {
                // The agent flies for this account: give the sim a moment to report its flight.
                var connecting = Stopwatch.StartNew();
                // Polls every 250 ms until the sim reports a flight or 15 seconds pass.
                while (_sim.FlightSinceUtc is null && connecting.Elapsed < SimFlightWait)
                    await Task.Delay(250);
                // The player may have signed out during the wait; then nothing is taken up.
                if (!SignedInTo(account)) return;
            }
            // This app is ready for the account: the agent may hand over now.
            DesktopReadiness.Signal(AppPaths.DataDirectory, account);
            // A flight an update left takes precedence; without an agent flight there's nothing
            // more to wait for.
            if (await TakeUpFlightAfterUpdateAsync() || !agentFlight) return;
            // A hand-over still open: wait while the agent holds the flight, and take it up once it's released.
            var free = Stopwatch.StartNew();
            try {
                // Loops every 500 ms until a flight is tracked or the player leaves this account.
                while (!_flight.IsTracking && SignedInTo(account)) {
                    await Task.Delay(500);
                    var held = AgentNames.AgentFlyingFor(AppPaths.DataDirectory, account);
                    // While the agent holds the flight the release stopwatch restarts; once
                    // released with an update resume waiting, that flight is taken up and the loop
                    // ends.
                    if (held) free.Restart(); else if (UpdateResume.Waiting && await TakeUpFlightAfterUpdateAsync(true)) return;
                    _flight.RefreshUnfinished();
                    // Released with nothing waiting, or waiting too long: stop here.
                    if (!held && (!UpdateResume.Waiting || free.Elapsed > HandOverMarkWait)) return;
                }
            } finally {
                // The unfinished flight list is refreshed on every way out, so the Trip page shows
                // what's left.
                _flight.RefreshUnfinished();
            }
        } catch (Exception exception) {
            // Never an unobserved task fault: Resume on the Trip page takes the flight up whenever it's still unfinished.
            _logger.LogWarning(exception, "The flight couldn't be taken up as the game showed; Resume on the Trip page does it");
        }
    }

    /// <summary>This app is still in this account's game: a player who signed out meanwhile gets no flight taken up.</summary>
    private bool SignedInTo(string account) => HasGame && AppPaths.Game.IsSignedIn && AppPaths.AccountDirectory == account;

    /// <summary>The notice for a flight taken up, by how it was taken up and whether the sim agent handed it over.
    /// Nothing when no flight was taken up.</summary>
    internal static (string Title, string First)? ResumedToast(FlightPageViewModel.ResumeKind? kind, bool fromAgent)
        => kind switch {
            null => null,
            FlightPageViewModel.ResumeKind.Joined => ("The flight goes on here", "The sim agent handed it over."),
            _ when fromAgent => ("The flight is taken up here",
                kind switch {
                    FlightPageViewModel.ResumeKind.Parked => "Complete it on the Trip page.",
                    FlightPageViewModel.ResumeKind.TabletRecord or FlightPageViewModel.ResumeKind.Fresh => "It tracks from here.",
                    _ => "Restore the aircraft on the Trip page.",
                }),
            _ => ("Charter Inc " + Updates.Current + " takes the flight up", "Unpause the sim when you're ready."),
        };

    /// <summary>
    /// afterAgent marks a take-up reached after the agent released the flight; otherwise a waiting
    /// agent hand-over counts as from the agent.
    /// </summary>
    private async Task<bool> TakeUpFlightAfterUpdateAsync(bool afterAgent = false) {
        try {
            var fromAgent = afterAgent || AgentHandOver.Waiting;
            // Null means no flight waits for this account; otherwise the task yields how the
            // flight was taken up.
            var taken = _flight.ResumeAfterUpdate(); // a flight waiting for this account: join it, else resume it
            if (taken is null) return false;
            // The Trip page opens on its Flight step before the resume finishes, so the player
            // sees it happen.
            if (Pages.OfType<TripPageViewModel>().FirstOrDefault() is { } trip) {
                trip.OpenView(nameof(TripPageViewModel.Flight));
                CurrentPage = trip; // to the trip page's Flight step
            }
            // ResumedToast picks the notice; a null kind means no flight was taken up and no toast
            // is shown.
            if (ResumedToast(await taken, fromAgent) is { } say) Toasts.Show(say.Title, say.First);
            return true;
        } catch (Exception exception) {
            _logger.LogWarning(exception, "The flight couldn't be taken up after the update; Resume on the Trip page does it");
            return false;
        }
    }

    // --- Shared world: the page's reloads on a timer, the company's news, and the catch-up after a reconnect ---

    private void StartSharedWorld() {
        // Runs once per session; ShowGame may call it again.
        if (_sharedRefresh is not null) return;
        // The spacing in whole minutes, at least one: 2.6 minutes becomes 3.
        var every = Math.Max(1, (int)Math.Round(PageReload.TotalMinutes));
        _sharedRefresh = new() { Interval = TimeSpan.FromMinutes(1) };
        _sharedRefresh.Tick += async (_, _) => {
            // With a spacing of 5, the page reloads on minutes 5, 10, 15 and so on; the charter
            // board and tenders reload on every minute.
            var due = ++_sharedMinutes % every == 0;  // the board and tenders every minute, the rest at the spacing
            if (CurrentPage is { } visible && (due || visible is CharterBoardPageViewModel or TendersPageViewModel))
                await ReloadUnaskedAsync(visible);
        };
        _sharedRefresh.Start();
        // The sim client may be absent; then only the pages and news run.
        _simClient?.Start();
        // The company's news: the catch-up floor first, then the live feed; a reconnect catches up on the gap.
        StartNewsCatchUpAsync();
        // Each live line raises the floor, is toasted, marks the links stale and reloads the page;
        // the second callback runs the catch-up after a reconnect.
        _shared.ListenForNews(news => System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () => {
            try {
                // Only moves forward, so an out-of-order line can't pull the floor back.
                if (news.AtUtc > _newsHeardUtc) _newsHeardUtc = news.AtUtc;
                Toasts.Show(news.Line);
                _links.Stale();
                if (CurrentPage is { } page) await ReloadUnaskedAsync(page);
            } catch (Exception exception) {
                _logger.LogError(exception, "Reloading the page after the company's news failed");
            }
        }), () => System.Windows.Application.Current?.Dispatcher.InvokeAsync(CatchUpNewsAsync));
    }

    /// <summary>The newest company line at the career's opening sets the catch-up's floor, so lines from a previous
    /// session aren't toasted as new.</summary>
    internal async Task StartNewsCatchUpAsync() {
        // The floor starts at now, so a failed read still won't toast old lines.
        _newsHeardUtc = AppClock.UtcNow;
        if (_news is not { } news) return;
        var started = _newsHeardUtc;
        try {
            var newest = (await news.FeedAsync(NewsFilter.Yours, null, 20))
                .Where(l => l.Kind == "company.line").Max(l => (DateTime?)l.AtUtc);
            // Skipped if a live line moved the floor during the read. No company lines at all sets
            // the floor to the minimum, so every later line is new.
            if (_newsHeardUtc == started) _newsHeardUtc = newest ?? DateTime.MinValue;
        } catch (Exception exception) {
            _logger.LogDebug(exception, "The company's newest line couldn't be read: a reconnect catches up from this PC's clock");
        }
    }

    /// <summary>The hub's reconnect: the gap's lines, toasted where the player is, the page reloaded behind them.</summary>
    internal async Task CatchUpNewsAsync() {
        try {
            if (_news is not null) {
                // Only the latest 20 company lines are read; any older part of a long gap is not
                // seen.
                var missed = (await _news.FeedAsync(NewsFilter.Yours, null, 20))
                    .Where(l => l.Kind == "company.line" && l.AtUtc > _newsHeardUtc).OrderBy(l => l.AtUtc).ToList();
                // At most the three newest missed lines are toasted, oldest first.
                foreach (var line in missed.TakeLast(3)) Toasts.Show(line.Headline);
                // The gap's last three are toasted; every line of it counts as heard.
                if (missed.Count > 0) _newsHeardUtc = missed[^1].AtUtc;
            }
            // The page reloads even when nothing was missed, since other data may have changed
            // during the gap.
            if (HasGame && CurrentPage is { } page) await ReloadUnaskedAsync(page);
        } catch (Exception exception) {
            _logger.LogWarning(exception, "Reading the company's news missed while the hub was down failed");
        }
    }

    /// <summary>The tablet app's offer, then the update checks: at once, and every six hours after.</summary>
    private void StartUpdateChecks() {
        // The tablet app's offer is independent of the app-update switch.
        CheckTabletApp();
        // Update checks need the app-update switch and run once; the tablet offer above runs
        // either way.
        if (!Updates.Enabled || _updateTimer is not null) return;
        _updateTimer = new() { Interval = TimeSpan.FromHours(6) };
        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
        _updateTimer.Start();
        // The first check runs at once; later ones follow the timer, at six hours or at 15 seconds
        // while a flight waits.
        _ = CheckForUpdateAsync();
    }

    /// <summary>Asks whether a newer release exists and offers it. During a flight it waits for the sim to be paused,
    /// checking again every 15 seconds until then.</summary>
    private async Task CheckForUpdateAsync() {
        // Skipped while installing, with nothing newer, or for the version declined this session.
        // A waiting release is reused instead of asking the server again.
        if (_updating || (_waitingRelease ?? await _updates.NewerAsync()) is not { } release || release.Version == _updateDeclined) return;

        bool atGround;
        // During an unpaused tracked flight the update is only announced, once per version, and
        // rechecked every 15 seconds.
        if (_flight.IsTracking) {
            if (!_sim.Paused) {
                // Said once per version; the check comes back every 15 s until the sim is paused.
                if (_waitingRelease?.Version != release.Version)
                    Toasts.Show($"Charter Inc {release.Version} is ready", "Pause the sim to update: the flight carries on after, on the new version.");
                _waitingRelease = release;
                _updateTimer!.Interval = TimeSpan.FromSeconds(15);
                return;
            }
            // atGround marks the paused-during-a-flight case, which changes the question and the
            // log line.
            atGround = true;
        } else atGround = false;

        // Leaving the waiting state restores the six-hour spacing.
        _waitingRelease = null;
        _updateTimer!.Interval = TimeSpan.FromHours(6);
        // Size in binary megabytes: 52,428,800 bytes show as "(50 MB)"; an unknown size of zero
        // shows nothing.
        var size = release.Bytes > 0 ? $" ({release.Bytes / 1048576.0:N0} MB)" : "";
        if (!AppDialog.Confirm(atGround
                ? $"Charter Inc {release.Version} is available; this is {Updates.Current}.\n\nThe sim is paused: update now? It downloads{size}, then Charter Inc closes and starts again on the new version. Charter Inc takes this flight up where it is. Keep the sim paused until it's back."
                : $"Charter Inc {release.Version} is available; this is {Updates.Current}.\n\nUpdate now? It downloads{size}, then Charter Inc closes and starts again on the new version.",
            confirm: "Update now", keep: "Later")) { _updateDeclined = release.Version; return; }
        // Null when the install folder can't be written to; the player is sent to a manual
        // download and no state changes.
        var folder = Updates.WritableInstallFolder();
        if (folder is null) {
            AppDialog.Info("Charter Inc can't update itself here. It can't write to the folder it runs from. Download the new version from downloads.example and unzip it over this one.", warning: true);
            return;
        }

        // _updating blocks a second check from starting a second download.
        _updating = true;
        using var cancel = new CancellationTokenSource();
        _updateCancel = cancel;
        CanCancelUpdate = true;
        try {
            BusyText = "Downloading the update…";
            // Progress arrives as a share from 0 to 1, shown as a percentage; updates after a
            // cancel are ignored so the cleared text stays cleared.
            await _updates.InstallAsync(release, folder, new Progress<double>(share => {
                if (!cancel.IsCancellationRequested) BusyText = $"Downloading the update… {share:P0}";
            }), cancel.Token);
            CanCancelUpdate = false;
            // The flight takes itself up after the update: its recording file is marked for the new copy.
            if (_flight.IsTracking) {
                var active = ActiveFlightFile.Load();
                if (active is not null) UpdateResume.Mark(active.RecordingFile);
            }
            _logger.LogInformation("Closing to update to {Version}{During}", release.Version, atGround ? " during a flight, the sim paused" : "");
            // The process ends here on success, so the finally's resets only matter on failure.
            System.Windows.Application.Current.Shutdown(); // the updater starts the new copy once these files are free
        } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
            // Only a cancel from this download's own token lands here; other cancellations count
            // as failures.
            _logger.LogInformation("The update to {Version} was cancelled while it downloaded", release.Version);
            BusyText = "";
            _updating = false;
            // The agent was put away for the install: the same release offered again would otherwise never bring it back.
            _agentSetup?.BringBack();
        } catch (Exception exception) {
            _logger.LogError(exception, "Updating to {Version} failed", release.Version);
            BusyText = "";
            _updating = false; // offered again next check, and at the next launch
            _agentSetup?.BringBack();
            AppDialog.Info("The update couldn't be installed: " + exception.Message, warning: true);
        } finally {
            // The cancel button goes away on every way out.
            _updateCancel = null;
            CanCancelUpdate = false;
        }
    }

    /// <summary>Stops the downloading update above.</summary>
    [RelayCommand]
    private void CancelUpdate() => _updateCancel?.Cancel();

    /// <summary>True while the player types in a text box: unasked reloads wait then.</summary>
    private static bool Typing => Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox;

    /// <summary>A reload nobody asked for: held back while the player types or the app is quiet, run later.</summary>
    private async Task ReloadUnaskedAsync(PageViewModel page) {
        // Held back while a text box has focus or the app is quiet, so the player's typing isn't
        // replaced by a reload.
        if (Typing || _quiet) {
            _reloadWaiting = true;
            return;
        }
        // Clearing the flag before loading means a reload held back during this load sets it
        // again.
        _reloadWaiting = false;
        await LoadPageAsync(page);
    }

    /// <summary>
    /// "Timeout" becomes "Timeout."; an empty or all-space message becomes "something went wrong.".
    /// </summary>
    private static string Sentence(string message) {
        var text = message.Trim();
        if (text.Length == 0) return "something went wrong.";
        return text.EndsWith('.') ? text : text + ".";
    }

    /// <summary>The page's actions go quiet while the shared world is read-only, for the pages that ask for it.</summary>
    public bool QuietActions => IsSharedCareer && !ServerReachable && CurrentPage is { QuietWhenReadOnly: true };

    /// <summary>Loads a page, once at a time: a load asked for while one runs runs again right after it.</summary>
    private async Task LoadPageAsync(PageViewModel page) {
        // A request while the page is already loading is recorded and served by the loop below,
        // not dropped.
        if (!_loading.Add(page)) {
            _reloadAfter.Add(page);
            return;
        }
        page.IsLoading = true;
        // The sidebar refresh starts alongside the page; RefreshCompanyAsync returns at once if
        // one is already running.
        var company = RefreshCompanyAsync();
        try {
            // The links are made ready before the page reads through them.
            await _links.ReadyAsync();
            // The flag is cleared before each load, so a request arriving during a load makes the
            // loop run once more.
            do {
                _reloadAfter.Remove(page);
                await page.OnNavigatedToAsync();
            } while (_reloadAfter.Contains(page));
            page.LoadError = "";
            await CountNewActivityAsync();
            // Awaited after the page, so the sidebar never holds up the page's own content.
            await company;
            // Re-raised so the read-only line's ages follow the reads just made.
            if (IsSharedCareer && !ServerReachable) OnPropertyChanged(nameof(ReadOnlyText));
        } catch (ServerUnreachableException) {
            page.LoadError = "";
            OnPropertyChanged(nameof(ReadOnlyText));
        } catch (Exception exception) {
            _logger.LogError(exception, "Loading page {Page} failed", page.Title);
            // Sentence makes sure the message ends in a full stop before the pointer to the logs.
            page.LoadError = $"Couldn't read the {page.Title} page: {Sentence(exception.Message)} The logs folder has the details.";
        } finally {
            // Always released, so a failed load never blocks the page's next load.
            _loading.Remove(page);
            page.IsLoading = false;
        }
    }

    /// <summary>
    /// A group reopens at the page last visited in it, which FollowPage records.
    /// </summary>
    [RelayCommand]
    private void OpenGroup(NavGroup group) {
        if (HasGame && group is not null) CurrentPage = group.Last;
    }

    /// <summary>
    /// Clicks on the map under the page; pins identify what was clicked.
    /// </summary>
    [RelayCommand]
    private void EarthClick(GlassFrame.EarthClick click) {
        // The page handles the click first. The shell acts only when the page returns false, not
        // on null, and only for a click on a pin.
        if (click is null || CurrentPage?.EarthClicked(click) is not false || click.PinId is not { } pin) return;
        switch (pin) {
            // An "airport:" pin carries the ICAO after its prefix, handed to the Airport page as
            // the view to open.
            case var id when id.StartsWith("airport:", StringComparison.Ordinal):
                _earthNavigator?.To(typeof(AirportPageViewModel), id["airport:".Length..]);
                break;
            // A company pin opens its public profile when MapScenes gives it a link; failing to
            // open it is logged.
            case var id when id.StartsWith("company:", StringComparison.Ordinal):
                if (MapScenes.LinkUrl(id) is { } url)
                    try { _links.OpenUrl(url); } catch (Exception exception) {
                        _logger.LogWarning(exception, "The company's public profile couldn't be opened");
                    }
                break;
            default:
                // Any other pin goes to MapPicks with the navigator, if there is one.
                if (_earthNavigator is not null) MapPicks.Open(_earthNavigator, pin);
                break;
        }
    }

    /// <summary>The back link's words: follow the aircraft when the view follows one, else back to the page's view.</summary>
    public string EarthBackText => Ground?.Follow is not null ? "Follow my aircraft" : "Back to the page's view";

    /// <summary>Clears the hand-turned view: the page's own view again.</summary>
    [RelayCommand]
    private void BackToEarthView() => EarthTurnedByHand = false;

    /// <summary>Shortcut icon next to the Settings entry: on opens the panel, off or Escape closes it again.</summary>
    [RelayCommand]
    private void LookAtEarth() => LookingAtEarth = !LookingAtEarth && HasGame;

    /// <summary>Closes the panel and brings the page back (the shortcut icon's "off" state again), the way Escape does.</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void BackToPage() {
        // The layers panel first, when it's open: then the earth, then the page.
        if (LayersOpen) { LayersOpen = false; return; }
        // Escape closes the layers panel first, then the earth panel.
        LookingAtEarth = false;
    }
    /// <summary>
    /// Drives BackToPageCommand's CanExecute; both properties notify the command when they change.
    /// </summary>
    private bool CanGoBack => LayersOpen || LookingAtEarth;

    /// <summary>Follows the current page: closes the earth, opens the page's group, and moves the ground to the page's view.</summary>
    private void FollowPage(PageViewModel? page) {
        // A page change always closes the full-window earth.
        LookingAtEarth = false;
        // Only the current page's group stays open, and that page becomes the group's remembered
        // page.
        foreach (var group in Groups) { group.IsOpen = page is not null && group.Pages.Contains(page); if (group.IsOpen) group.Last = page!; }
        OnPropertyChanged(nameof(CurrentGroup));
        // The page's earth changes are followed while it's the current one.
        if (_earthSource is not null) _earthSource.PropertyChanged -= OnPageEarth;
        _earthSource = page;
        if (page is not null) page.PropertyChanged += OnPageEarth;
        // The page's layers are loaded before the ground is set; LayersFor clears the old marks,
        // so the first ground has none.
        LayersFor(page);
        Ground = EarthFor(page);
        // Both reads are fire-and-forget; each sets Ground again when it lands.
        BaseEarthAsync();
        PlaceAsync(page);
    }

    private void OnPageEarth(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Events from a page that is no longer current are ignored.
        if ((e.PropertyName is not (nameof(PageViewModel.Earth) or nameof(PageViewModel.EarthPlace))) || sender != CurrentPage)
            return;
        Ground = EarthFor(CurrentPage);
        // Only a new place needs a read; a change of the page's own earth is applied at once.
        if (e.PropertyName == nameof(PageViewModel.EarthPlace)) PlaceAsync(CurrentPage);
    }

    /// <summary>The ground's view: a page's own earth, else its place's view, else the company's base.</summary>
    private EarthView? EarthFor(PageViewModel? page)
        => WithLayers((page?.Earth ?? (page?.EarthPlace is { } place && _places.TryGetValue(place, out var view) ? view : _baseEarth)));

    private async Task PlaceAsync(PageViewModel? page) {
        // Skipped without an airport store, without a place, with an ICAO under three characters,
        // or for a place already cached.
        if (_airportStore is null || page?.EarthPlace is not { Icao.Length: >= 3 } place || _places.ContainsKey(place)) return;
        try {
            if (await _airportStore.FindAsync(place.Icao) is not { } airport) return;
            // The cache is emptied whole once it passes 200 places.
            if (_places.Count > 200) _places.Clear(); // a long session: fresh reads are cheap
            var at = new GeoPoint(airport.Latitude, airport.Longitude);
            // A marked place gets a pin and a label, named by the airport's shortened name or its
            // ICAO.
            _places[place] = place.Marked
                // A marked place gets its pin and label; a plain one only the view around it.
                ? PlaceView(at, place.Icao, airport.Name.Length > 0 ? Short(airport.Name) : place.Icao, place.Line)
                : EarthView.Around(at, 0.8, PlaceAtY, 1, 0);
            // Applied only if the page is still current, has no earth of its own and still points
            // at this place; otherwise the view just waits in the cache.
            if (CurrentPage == page && page.Earth is null && Equals(page.EarthPlace, place)) Ground = EarthFor(page);
        } catch (Exception exception) {
            _logger.LogDebug(exception, "{Icao}'s coordinates for the earth weren't read", place.Icao);
        }
    }

    /// <summary>
    /// The same framing as a plain place, plus one main pin and one label at the airport's point.
    /// </summary>
    internal static EarthView PlaceView(GeoPoint at, string icao, string name, string? line)
        => EarthView.Around(at, 0.8, PlaceAtY, 1, 0).With(null,
            [new(at, EarthPinKind.Main)],
            [new(at, icao, name, line)]);

    private async Task BaseEarthAsync() {
        // The company's base as a marker: beside the trip's places on every page.
        if (_airportStore is null || CompanyBase is not { Length: >= 3 } icao || icao == _baseEarthFor) return;
        // Recorded before the await, so another call for the same base during the read returns at
        // once.
        _baseEarthFor = icao;
        try {
            if (await _airportStore.FindAsync(icao) is not { } airport) return;
            _baseEarth = PlaceView(new(airport.Latitude, airport.Longitude), icao,
                airport.Name.Length > 0 ? Short(airport.Name) : icao, "Your base");
            Ground = EarthFor(CurrentPage); // a trip's own marker keeps its place on its page
        } catch (Exception exception) {
            // The failed base is forgotten, so the next call for it reads again.
            _baseEarthFor = ""; // retried on the next one
            _logger.LogDebug(exception, "The base's coordinates for the earth weren't read");
        }
    }

    /// <summary>
    /// The first suffix that matches wins, ignoring case, and only one is removed: "Northfield
    /// International Airport" becomes "Northfield", not "Northfield International".
    /// </summary>
    internal static string Short(string name) {
        foreach (var end in new[] { " International Airport", " Regional Airport", " Municipal Airport", " Airport", " Airfield", " Field" })
            if (name.EndsWith(end, StringComparison.OrdinalIgnoreCase)) return name[..^end.Length];
        return name;
    }

    // --- Layers: the ground's marker choice and its read ---

    /// <summary>What the controls and the menu rows bind to, built from the catalogue the first time the panel is seen.</summary>
    public IReadOnlyList<LayerRow> WorldLayers => _worldLayers ??= Rows("The world");
    /// <summary>
    /// Like WorldLayers, built on first use and reused afterwards.
    /// </summary>
    public IReadOnlyList<LayerRow> CompanyLayers => _companyLayers ??= Rows("Your company");
    /// <summary>
    /// The ground detail rows, built once with the map's current settings.
    /// </summary>
    public IReadOnlyList<LayerRow> GroundLayers => _groundLayers ??= GroundRows();

    /// <summary>The open page's layers, for the tests.</summary>
    internal EarthLayer PageLayers => _layers;

    /// <summary>
    /// Built lazily by the properties above; LayersFor sets their state per page.
    /// </summary>
    private LayerRow[]? _worldLayers, _companyLayers;
    private IReadOnlyList<LayerRow>? _groundLayers;

    /// <summary>
    /// Each catalogue entry of the group becomes a row whose toggle calls OnLayerRow with the row.
    /// </summary>
    private LayerRow[] Rows(string group)
        => [.. EarthLayerChoices.All.Where(l => l.Group == group)
            .Select(l => new LayerRow(l.Name, l.Shows, OnLayerRow, l.Layer))];

    /// <summary>The ground's four detail toggles, kept by the map itself rather than per page.</summary>
    private static LayerRow[] GroundRows() {
        // Each row passes its state in one of KeepDetail's four places and null in the others, so
        // toggling one leaves the other three alone.
        LayerRow[] rows = [
            new("Borders", "Countries' and states' lines", r => { GlassFrame.KeepDetail(r.IsOn, null, null, null); }, EarthLayer.None),
            new("Cities", "Major cities' names", r => { GlassFrame.KeepDetail(null, r.IsOn, null, null); }, EarthLayer.None),
            new("Built-up areas", "Towns and cities by day", r => { GlassFrame.KeepDetail(null, null, r.IsOn, null); }, EarthLayer.None),
            new("Roads at night", "The main roads' lights", r => { GlassFrame.KeepDetail(null, null, null, r.IsOn); }, EarthLayer.None),
        ];
        // The new rows start from the map's current detail settings.
        SetGround(rows);
        return rows;
    }

    /// <summary>
    /// The index order must match GroundRows: borders, cities, built-up areas, roads.
    /// </summary>
    private static void SetGround(IReadOnlyList<LayerRow> rows) {
        rows[0].Set(GlassFrame.ShowBorders);
        rows[1].Set(GlassFrame.ShowCities);
        rows[2].Set(GlassFrame.ShowUrban);
        rows[3].Set(GlassFrame.ShowRoads);
    }

    /// <summary>
    /// Detail changed elsewhere is copied back onto the rows while the panel is open.
    /// </summary>
    private void OnGroundDetail(object? sender, EventArgs e) => SetGround(GroundLayers);

    /// <summary>The Layers entry: opens or shuts the layers panel.</summary>
    [RelayCommand]
    private void ToggleLayers() => LayersOpen = !LayersOpen && HasGame;
    /// <summary>
    /// Opening or closing it also changes whether BackToPage can run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BackToPageCommand))] private bool _layersOpen;

    /// <summary>
    /// Listens to outside detail changes only while the panel is open, after syncing the rows once.
    /// </summary>
    partial void OnLayersOpenChanged(bool value) {
        if (value) {
            SetGround(GroundLayers);
            GlassFrame.EarthDetailChanged += OnGroundDetail;
            return;
        }
        GlassFrame.EarthDetailChanged -= OnGroundDetail;
    }

    /// <summary>
    /// Layers are kept per page title; no page uses the empty key.
    /// </summary>
    private static string LayersKey(PageViewModel? page) => page?.Title ?? "";

    /// <summary>The page's kept layers, set on the rows; a layer switched off for everyone shows why it isn't drawing.
    /// The page gets only the layers on offer.</summary>
    private void LayersFor(PageViewModel? page)
    {
        // The ticked layers come from the player's settings for this page's key.
        _layers = EarthLayerChoices.For(PlayerSettings.Load(), LayersKey(page));
        // ~EarthLayer.None sets every flag, so allowed is everything the map-layer options offer.
        var allowed = EarthLayerChoices.Allowed(~EarthLayer.None, _mapLayers);
        foreach (var row in WorldLayers.Concat(CompanyLayers))
        {
            // Every world and company row is set to the page's ticks, including rows not on offer.
            row.Set(_layers.HasFlag(row.Layer));
            row.IsAvailable = allowed.HasFlag(row.Layer); // what isn't on offer simply isn't there
            row.Note = row.IsAvailable ? "" : "Off for everyone for now"; // a tick set earlier says why it isn't drawing
        }
        // The marks are cleared so the new page never shows the old page's markers while its read
        // runs.
        _layerMarks = EarthLayersFeed.Marks.None; // the new view's markers wait until the read lands
        // The page is told only the layers that are both ticked and on offer.
        if (page is not null) page.LayersShown = EarthLayerChoices.Allowed(_layers, _mapLayers);
        ReadLayersAsync();
        // The minute timer is started on the first page and left running afterwards.
        StartLayersTimer();
    }

    /// <summary>A layer row's toggle: kept for the page, shown on it, and read again.</summary>
    private void OnLayerRow(LayerRow row)
    {
        // Adds or removes the row's flag from the page's set.
        _layers = row.IsOn ? _layers | row.Layer : _layers & ~row.Layer;
        // The note of a row switched on is refreshed by the read below.
        if (!row.IsOn) row.Note = ""; // the row's note follows once the read passes again
        if (CurrentPage is { } page) page.LayersShown = EarthLayerChoices.Allowed(_layers, _mapLayers);
        // Kept under the current page's title; a failed save is logged and the layer still shows
        // this session.
        try { EarthLayerChoices.Keep(LayersKey(CurrentPage), _layers); }
        catch (Exception exception) { _logger.LogWarning(exception, "The page's map layers couldn't be kept in the settings"); }
        ReadLayersAsync();
    }

    /// <summary>Reads the marks for the ticked layers; each pass stamps a number of its own, so a pass overtaken by a
    /// later one lands nothing.</summary>
    private async Task ReadLayersAsync()
    {
        // This read's number is taken before anything is awaited, so any later read supersedes it.
        var read = ++_layersRead;
        // No feed or no ticked layer: only marks left from before are cleared, and the ground
        // redrawn without them.
        if (_layersFeed is null || _layers == EarthLayer.None)
        {
            // No layer ticked: the old marks go.
            if (!_layerMarks.IsEmpty) { _layerMarks = EarthLayersFeed.Marks.None; Ground = EarthFor(CurrentPage); }
            return;
        }
        try
        {
            ++LayerReads; // counted where it's asked
            var marks = await _layersFeed.ReadAsync(EarthLayerChoices.Allowed(_layers, _mapLayers));
            // A newer read has started since this one; its result wins, so this one is discarded.
            if (read != _layersRead) return; // a later pass owns the panel's rows and the ground
            _layerMarks = marks;
            // The rows' notes, from the same pass.
            foreach (var row in WorldLayers.Concat(CompanyLayers).Where(r => r.IsAvailable))
                row.Note = row.IsOn ? marks.Notes.GetValueOrDefault(row.Layer, "") : "";
            // The ground is rebuilt so the new marks show over the current view.
            Ground = EarthFor(CurrentPage);
        }
        catch (Exception exception) { _logger.LogWarning(exception, "The earth's layers couldn't be read"); }
    }

    /// <summary>The layers are read again every minute, started with the first read; a tick while the app isn't live is
    /// made up when it comes back.</summary>
    private void StartLayersTimer()
    {
        // Created once; later calls from page changes do nothing.
        if (_layersTimer is not null) return;
        // Captured on the thread that starts the timer; the timer and LayersBack run on this
        // dispatcher.
        _layersUi = Dispatcher.CurrentDispatcher;
        // Background priority every 60 seconds; this DispatcherTimer constructor starts the timer
        // right away.
        _layersTimer = new(TimeSpan.FromSeconds(60), DispatcherPriority.Background, (_, _) => LayersTick(), _layersUi);
        // Presence changes may come from any thread; OnPresence marshals them to the captured
        // dispatcher.
        AppPresence.Changed += OnPresence;
    }

    /// <summary>
    /// Before the timer exists, _layersUi is null and the event is ignored.
    /// </summary>
    private void OnPresence(object? sender, EventArgs e) => _layersUi?.BeginInvoke(LayersBack);

    /// <summary>Only the session teardown: the timer lives on the UI dispatcher, so the stop is marshalled there
    /// (from the UI thread itself there's nothing to marshal).</summary>
    public void Dispose()
    {
        // Stops the layers timer on its own dispatcher, directly when already there.
        if (_layersTimer is { } timer)
        {
            if (timer.Dispatcher.CheckAccess()) timer.Stop();
            else timer.Dispatcher.BeginInvoke(timer.Stop);
        }
        // Both static events are unhooked, so a disposed shell isn't kept alive by them.
        AppPresence.Changed -= OnPresence;
        GlassFrame.EarthDetailChanged -= OnGroundDetail;
    }

    private void LayersTick()
    { // Not live: the read waits for the app's return.
        // A tick while not live only records that a read is owed.
        if (AppPresence.Level != PresenceLevel.Normal) { _layersBehind = true; return; }
        // With nothing ticked there is nothing to read.
        if (_layers != EarthLayer.None) ReadLayersAsync();
    }

    /// <summary>Whether a minute's read was skipped while the app wasn't live.</summary>
    private bool _layersBehind;

    /// <summary>The minute's tick, for the tests.</summary>
    internal void LayersTickForTest() => LayersTick();

    /// <summary>The return's read, for the tests.</summary>
    internal void LayersBackForTest() => LayersBack();

    /// <summary>
    /// Makes up an owed read once the app is live again; with nothing owed it does nothing.
    /// </summary>
    private void LayersBack()
    {
        // A presence change that isn't a return to live leaves the debt in place.
        if (!_layersBehind || AppPresence.Level != PresenceLevel.Normal) return;
        _layersBehind = false;
        ReadLayersAsync();
    }

    /// <summary>The layers' marks over a view.</summary>
    private EarthView? WithLayers(EarthView? view) => _merge.Over(view, _layerMarks);

    // --- The tablet app in the sim: offered once the sim is closed and nothing else is going on ---

    private void CheckTabletApp() {
        // Runs once per session; at ApplicationIdle priority the check waits until the UI has
        // nothing else to do.
        if (_tabletChecked) return;
        _tabletChecked = true;
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, AskTabletApp);
    }

    private void AskTabletApp() {
        // Skipped while the install question is already on screen.
        if (_tabletAsking) return;
        EfbInstall.State state;
        EfbInstall.Need need;
        try {
            state = EfbInstall.Read();
            // The decision includes whether Later was answered on this app version, read from the
            // player's settings.
            need = EfbInstall.Decide(state, EfbInstall.LaterHere(PlayerSettings.Load().EfbLaterAt, Updates.Current));
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception) {
            _logger.LogWarning(exception, "The tablet app's state couldn't be read");
            StopTabletWait();
            return;
        }
        // A running sim is remembered, so TabletCalm also needs no flight file afterwards.
        if (need == EfbInstall.Need.SimRunning) _tabletSimSeen = true;
        // The offer's state machine picks the step from the need, the bundled version and whether
        // anything would be interrupted.
        switch (_tabletOffer.Next(need, state.Bundled, TabletCalm())) {
            case TabletAppOffer.Step.Done:
                StopTabletWait();
                if (need == EfbInstall.Need.NoSim)
                    _logger.LogInformation("The tablet app {Version} isn't offered: MSFS 2024's Community folder wasn't found", state.Bundled);
                break;
            case TabletAppOffer.Step.Wait:
                WaitForTabletMoment();
                break;
            case TabletAppOffer.Step.SayAndWait: {
                // Fresh means nothing installed and no unreadable copy; broken means an unreadable
                // copy or an installed version string that doesn't parse.
                var fresh = state.Installed is null && !state.UnreadableCopy;
                var broken = state.UnreadableCopy || state.Installed is not null && !ReleaseVersion.IsVersion(state.Installed);
                _logger.LogInformation("The tablet app {Version} (the sim has {Installed}) waits for MSFS 2024 to close",
                    state.Bundled, state.Installed ?? "none");
                // The notice names the coming action: putting the app in, repairing the copy, or
                // updating from the installed version.
                Toasts.Show(fresh ? "Charter Inc's tablet app can go in MSFS 2024" : "The tablet app " + state.Bundled + " is ready",
                    "The sim reads its Community folder only as it starts: close it, and Charter Inc asks to "
                    + (fresh ? "put the app in." : broken ? "repair the sim's copy." : "update it (the sim has " + state.Installed + ")."));
                // The wait timer asks again once the sim is closed and things are calm.
                WaitForTabletMoment();
                break;
            }
            case TabletAppOffer.Step.Ask:
                StopTabletWait();
                // The install runs only on a yes; Later is recorded inside AskToInstall.
                if (AskToInstall(state, need)) InstallTabletApp(state);
                break;
            case TabletAppOffer.Step.Copy:
                StopTabletWait();
                // The Copy step installs without asking.
                InstallTabletApp(state);
                break;
        }
    }

    /// <summary>Nothing going on that the offer would interrupt: no flight, no open question, no flight file left.</summary>
    private bool TabletCalm() {
        // A tracked flight, one awaiting completion, or an open confirmation dialog all count as
        // busy.
        if (_flight.IsTracking || _flight.AwaitingCompletion || QuestionOpen()) return false;
        // Before the sim was seen running no flight file needs checking.
        if (!_tabletSimSeen) return true;
        try {
            return ActiveFlightFile.Load() is null;
        } catch (Exception exception) when (exception is UnauthorizedAccessException or IOException) {
            // An unreadable flight file counts as busy, so the offer waits.
            return false;
        }
    }

    /// <summary>
    /// Any open ConfirmDialog window counts as a question already asked.
    /// </summary>
    private static bool QuestionOpen()
        => System.Windows.Application.Current is { } app && app.Windows.OfType<ConfirmDialog>().Any();

    /// <summary>
    /// Polls every 10 seconds; a second call while waiting does nothing.
    /// </summary>
    private void WaitForTabletMoment() {
        if (_tabletWait is not null) return;
        _tabletWait = new() { Interval = TimeSpan.FromSeconds(10) };
        _tabletWait.Tick += (_, _) => {
            if (AppPresence.SimRunning) _tabletSimSeen = true;
            // Asks again only with the sim closed, no flight active, no question open and
            // everything calm.
            if (AppPresence.SimRunning || AppPresence.FlightActive || _tabletAsking || !TabletCalm()) return;
            AskTabletApp();
        };
        _tabletWait.Start();
    }

    /// <summary>
    /// Dropped after stopping, so a later wait starts a fresh timer.
    /// </summary>
    private void StopTabletWait() {
        _tabletWait?.Stop();
        _tabletWait = null;
    }

    /// <summary>
    /// Returns true on yes; on Later the current app version is kept in the settings, so the
    /// question comes back only on another version.
    /// </summary>
    private bool AskToInstall(EfbInstall.State state, EfbInstall.Need need) {
        const string later = "\n\nLater asks again at Charter Inc's next update. Settings, Connections, \"Put it in the sim\", puts it in any time.";
        var (question, confirm) = need switch {
            EfbInstall.Need.Update => ($"Update the tablet app in MSFS 2024 to {state.Bundled}?\n\nThis Charter Inc carries the tablet app {state.Bundled}; the sim has {state.Installed}. It replaces the sim's copy in its Community folder. The EFB shows the new one the next time the sim starts.",
                "Update the tablet app"),
            EfbInstall.Need.Repair => ("Repair the tablet app in MSFS 2024?\n\nThe sim's copy of the tablet app can't be read: an install stopped half way, or its files were changed. This Charter Inc puts " + state.Bundled + " in its place in the Community folder. The EFB shows it the next time the sim starts.",
                "Repair"),
            _ => ("Put Charter Inc's tablet app in MSFS 2024?\n\nIt shows the weather cards, the cabin's comfort and the flight's state on the sim's tablet (the EFB). It goes in the sim's Community folder, and the EFB shows it the next time the sim starts.",
                "Install"),
        };
        bool yes;
        // The flag covers the dialog's whole lifetime, and the finally clears it even if the
        // dialog throws.
        _tabletAsking = true;
        try {
            yes = AppDialog.Confirm(question + later, confirm: confirm, keep: "Later");
        } finally {
            _tabletAsking = false;
        }
        if (yes) return true;
        // A failed save of Later is logged; the offer then comes back at the next launch.
        var settings = PlayerSettings.Load();
        settings.EfbLaterAt = Updates.Current;
        try {
            settings.Save();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            _logger.LogWarning(exception, "The tablet app's Later couldn't be kept: it's asked again at the next launch");
        }
        _logger.LogInformation("The tablet app {Version} waits: Later, asked again after Charter Inc {Current}", state.Bundled, Updates.Current);
        return false;
    }

    /// <summary>
    /// Installs the bundled copy; on success the offer is marked done and the player is told.
    /// </summary>
    private void InstallTabletApp(EfbInstall.State state) {
        string folder;
        try {
            folder = EfbInstall.Install();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) {
            // When the offer finds the sim started again, the copy waits for the sim to close
            // instead of reporting an error.
            if (_tabletOffer.CopyFailed(state.Bundled, SimStartedAgain())) {
                _logger.LogInformation("The tablet app {Version} waits: MSFS 2024 started again before it went in", state.Bundled);
                Toasts.Show("The tablet app " + state.Bundled + " goes in when MSFS 2024 closes",
                    "The sim started again: it reads its Community folder only as it starts.");
                WaitForTabletMoment();
                return;
            }
            _logger.LogWarning(exception, "The tablet app {Version} couldn't be put in the sim", state.Bundled);
            AppDialog.Info("The tablet app couldn't be put in MSFS 2024: " + exception.Message
                + "\n\nCharter Inc asks again at its next launch, and Settings, Connections, \"Put it in the sim\", tries any time.", warning: true);
            return;
        }
        // The offer records the copy, so it won't offer the same version again.
        _tabletOffer.Copied();
        _logger.LogInformation("The tablet app {Version} is in the sim (it had {Installed}): {Folder}",
            state.Bundled, state.Installed ?? "none", folder);
        Toasts.Show("The tablet app " + state.Bundled + " is in MSFS 2024", "The EFB shows it the next time the sim starts.");
    }

    /// <summary>
    /// A failure to read the sim's state counts as not running.
    /// </summary>
    private static bool SimStartedAgain() {
        try {
            return EfbInstall.SimRunning();
        } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) {
            return false;
        }
    }
}
