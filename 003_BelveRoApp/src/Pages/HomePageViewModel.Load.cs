/*
 * Fills the home screen by starting many reads at once and awaiting them in an order that lets
 * later steps use earlier results. OnNavigatedToAsync runs LoadAsync, then reads only the feed tab
 * on screen. OpenView either switches that tab or stores a wanted flight in _wantedFlight for
 * LoadPastFlightsAsync to pick up. The fields are shared between loads: the map load fills _fleet
 * and the milestone facts reuse it, the trip totals set _settled, which gates the first-report
 * mark, and _worldRegions resolves taps on the map. Every tap, whether on a row, a guide step or
 * the map, ends in navigator.To with a page type and an optional view name.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>
/// The first screen: the ledger's cash and what settled recently, the news,
/// the past flights' reports, the first-day guide and the world map.
/// </summary>
public sealed partial class HomePageViewModel : PageViewModel
{
    private async Task LoadNewsAsync()
    {
        // When news is null the method returns at once, so News and NewsNote keep whatever they
        // held.
        if (news is null) return;

        try
        {
            // Region names are read only while the dictionary is empty, so later loads reuse them;
            // an empty result is read again next time.
            if (_regionNames.Count == 0)
                _regionNames = (await board.RegionsAsync()).ToDictionary(r => r.Id, r => r.Name);

            IReadOnlyList<NewsLine> stories =
                await news.FeedAsync(NewsFilter.NearYou, null, NewsShown);

            // One instant is taken for all rows, so every story's age is measured from the same
            // moment.
            DateTime at = AppClock.UtcNow;
            // Clearing happens only after the feed read has succeeded, so a failed read leaves the
            // earlier rows on screen beside the error note.
            News.Clear();
            foreach (NewsLine line in stories)
                News.Add(NewsRow.Of(line, _regionNames, at));

            NewsNote = News.Count == 0
                ? "Nothing near you yet: news at your base, your FBOs, your aircraft and your trips shows here, with the world's."
                : "";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The news couldn't be read for Home");
            NewsNote = "The news couldn't be read: " + ex.Message;
        }
    }

    /// <summary>Opens the full news page.</summary>
    [RelayCommand]
    private void OpenNews() => navigator.To(typeof(NewsPageViewModel), null);

    /// <summary>
    /// Opens the debrief in the panel below the list, already read there: the
    /// detail opens without going through the server's read.
    /// </summary>
    [RelayCommand]
    private void ShowPastFlight(FlightDebriefView flight)
    {
        PastFlight = flight;
    }

    /// <summary>
    /// Reads recent settled trips and their debriefs into the Flights tab,
    /// with the asked-for or already shown one in the panel, else the first.
    /// </summary>
    private async Task LoadPastFlightsAsync()
    {
        FlightDebrief? older = null;

        try
        {
            // The debriefs are copied into a List so that a wanted older debrief can be inserted
            // ahead of them.
            List<FlightDebrief> debriefs = (await logs.DebriefsAsync(20, default, true)).ToList();
            // A flight asked for through OpenView wins; otherwise the one already in the panel
            // stays chosen across reloads.
            Guid? chosen = _wantedFlight ?? PastFlight?.FlightLogId;
            if (_wantedFlight is { } wanted && debriefs.All(x => x.FlightLogId != wanted))
                older = await logs.DebriefAsync(wanted);
            if (older is not null)
                debriefs.Insert(0, older);
            // The wish is cleared after use, so later reloads fall back to the panel's flight. If
            // a read throws before this line, the wish stays for the next load.
            _wantedFlight = null;

            PastFlights.Clear();
            // Each row gets a share control only when both shares and toasts are set; comfort comes from
            // reputation, or a new default when reputation is null.
            foreach (FlightDebrief debrief in debriefs)
                PastFlights.Add(FlightDebriefView.Of(debrief, reputation?.Comfort ?? new(),
                    shares is null || toasts is null ? null
                        : new FlightShareControl(shares, toasts, logger, debrief.FlightLogId)));

            // When the chosen id is not in the list, the first row is shown; when the list is
            // empty, PastFlight becomes null.
            PastFlight = PastFlights.FirstOrDefault(x => x.FlightLogId == chosen) ?? PastFlights.FirstOrDefault();
            PastFlightsNote = PastFlights.Count == 0
                ? "No flights yet. Each flight's report is kept here once it's completed." : "";
            // This call has to follow the PastFlight assignment, because ReportSeen returns early
            // while PastFlight is null.
            ReportSeen();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Past flights couldn't be read");
            PastFlightsNote = "The past flights couldn't be read: " + ex.Message;
        }
    }

    /// <summary>The next things to do, each opening its page.</summary>
    public ObservableCollection<NextRow> NextUp { get; } = [];

    /// <summary>The fleet's next steps, shown in their own section.</summary>
    public ObservableCollection<NextRow> FleetNext { get; } = [];

    /// <summary>Whether <see cref="FleetNext"/> has anything in it, for the view's section.</summary>
    public bool HasFleetNext => FleetNext.Count > 0;

    /// <summary>The recent activity, each row opening the page it concerns.</summary>
    public ObservableCollection<ActivityRow> Activity { get; } = [];

    /// <summary>The first-day guide's steps, each opening the page that covers it.</summary>
    public ObservableCollection<FirstDayStep> Guide { get; } = [];

    /// <summary>Opens a step's page, or the feed tab it names on Home.</summary>
    [RelayCommand]
    private void OpenGuide(FirstDayStep? step)
    {
        if (step is null) return;
        // A step that points at Home switches a feed tab here rather than navigating to this same
        // page, falling back to Activity when the step names no view.
        if (step.Page == typeof(HomePageViewModel))
        {
            OpenView(step.View ?? "Activity");
            return;
        }

        navigator.To(step.Page, step.View);
    }

    /// <summary>Hides the first-day guide for good.</summary>
    [RelayCommand]
    private void HideFirstDay()
    {
        AccountSettings settings = AccountSettings.Load();
        // The flag is saved before the guide reloads, so that reload reads the hidden setting; the
        // task is discarded, not awaited.
        settings.FirstDayHidden = true;
        settings.Save();
        _ = LoadGuideAsync();
    }

    /// <summary>
    /// Marks the first report read once a debrief is on screen after a trip
    /// has settled, so the guide's welcome gives way.
    /// </summary>
    private void ReportSeen()
    {
        // Nothing is marked until at least one trip has settled, as counted by LoadAsync, and a
        // debrief is in the panel.
        if (_settled == 0 || PastFlight is null) return;

        AccountSettings settings = AccountSettings.Load();
        // Only the first reading is stamped; later calls return here and keep the original time.
        if (settings.FirstReportReadUtc.HasValue) return;
        settings.FirstReportReadUtc = AppClock.UtcNow;
        settings.Save();
        // The guide is reloaded only while it is showing its first-day form.
        if (GuideIsFirstDay) _ = LoadGuideAsync();
    }

    /// <summary>
    /// The facts the first-day milestone is read from, gathered in one place so
    /// each is read once. A step that could not be read counts as not done.
    /// </summary>
    private async Task<MilestoneFacts> MilestoneFactsAsync()
    {
        // The three reads are started before any await so they run together. Each one is null when
        // its source is null, and the checks below then count it as not done.
        Task<IReadOnlyList<ClientSummary>>? known = clients is null ? null : TryReadAsync(() => clients.KnownAsync());
        Task<IReadOnlyList<CrewView>>? hired = crew is null ? null : TryReadAsync(() => crew.HiredAsync());
        Task<IReadOnlyList<OwnedFboView>>? fbos = facilities is null ? null : TryReadAsync(() => facilities.OwnedAsync());
        // An unreadable fleet counts as empty, the same as every other count this can't read.
        IReadOnlyList<FleetAircraft> aircraft = _fleet.Count > 0 ? _fleet : await TryReadAsync(() => fleet.FleetAsync()) ?? [];
        // Aircraft still awaiting delivery are left out of the vehicle test and the fleet count.
        IReadOnlyList<FleetAircraft> delivered = aircraft.Where(f => f.Aircraft.DeliveryDueUtc is null).ToList();

        int settled = _settled;
        // A client counts when its card was collected, or when its loyalty reaches LoyalAt and
        // LoyalAt is above zero. The == true turns a null list into false.
        bool hasRelationships = known is not null && (await known)?.Any(c =>
            c.CardCollectedUtc.HasValue
            || reputation is { LoyalAt: > 0 } loyal && c.Loyalty >= loyal.LoyalAt) == true;
        bool hasVehicle = delivered.Any(f => f.Aircraft.Tenure == AircraftTenure.Owned);
        // A null list gives a null comparison, which the && treats as false.
        bool hasCrew = hired is not null && (await hired)?.Count > 0;
        int fleetCount = delivered.Count;
        bool hasContract = _hasContract;
        bool hasBase = fbos is not null && (await fbos)?.Count > 0;

        return new(settled, hasRelationships, hasVehicle, hasCrew, fleetCount, hasContract, hasBase);
    }

    public override async Task OnNavigatedToAsync()
    {
        FollowTheFlight();
        try
        {
            await LoadAsync();
            if (FeedTab == "Flights")
                await LoadPastFlightsAsync();
            else if (FeedTab == "News")
                await LoadNewsAsync();
            // Problem is cleared only when every load succeeds. The feed loaders catch their own
            // errors and set their own notes, not Problem.
            Problem = "";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading the home page failed");
            Problem = "Couldn't load everything: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenPage(Type page) => navigator.To(page, null);

    [RelayCommand]
    private void OpenNext(NextRow row) => navigator.To(row.Page, row.View);

    [RelayCommand]
    private void OpenActivity(ActivityRow row) => navigator.To(row.Page, row.View);

    /// <summary>Shows a feed tab, or a past flight ("Flight:" and its id) in the Flights tab.</summary>
    public override void OpenView(string view)
    {
        // The view must start with "Flight:" followed by a Guid. Text that fails to parse falls
        // through to the tab check below, where it is ignored.
        if (view.StartsWith("Flight:", StringComparison.Ordinal) && Guid.TryParse(view["Flight:".Length..], out Guid flight))
        {
            _wantedFlight = flight;
            // When Flights is already the tab, the list is reloaded straight away to show the
            // wanted flight. Otherwise only the tab changes here, and _wantedFlight waits for the
            // next LoadPastFlightsAsync.
            if (FeedTab == "Flights")
            {
                _ = LoadPastFlightsAsync();
                return;
            }

            FeedTab = "Flights";
            return;
        }

        // Names other than these three tabs leave FeedTab unchanged.
        if (view is "Activity" or "Flights" or "News")
            FeedTab = view;
    }

    /// <summary>
    /// Any name not listed, the empty string included, opens the Fleet page. Only "Flight" passes a
    /// view along.
    /// </summary>
    [RelayCommand]
    private void Open(string page) =>
        navigator.To(page switch
        {
            "Board" => typeof(CharterBoardPageViewModel),
            "Trip" or "Flight" => typeof(TripPageViewModel),
            "Fuel" => typeof(FuelPageViewModel),
            "Ledger" => typeof(LedgerPageViewModel),
            "Tenders" => typeof(TendersPageViewModel),
            "FleetTrips" => typeof(FleetTripsPageViewModel),
            _ => typeof(FleetPageViewModel),
        }, page == "Flight" ? "Flight" : null);

    /// <summary>Whether a failure means the server is out of reach or doesn't know the call.</summary>
    internal static bool OlderOrAway(Exception ex) =>
        ex is ServerUnreachableException || ex is CharterApiException { Code: "NOT_A_CALL" };

    private async Task LoadAsync()
    {
        DateTime now = AppClock.UtcNow;
        Task<decimal> balance = ledger.BalanceAsync();
        // The window starts at midnight UTC thirty days before today, so it does not depend on the
        // current time of day.
        Task<IReadOnlyList<LedgerEntry>> entries = ledger.EntriesSinceAsync(now.Date.AddDays(-30));
        Task<TripTotals> settled = ledger.TripTotalsAsync(now.Date.AddDays(-30));
        Task nextUp = LoadNextUpAsync(now);
        // Balance, entries, totals, next steps, activity and the map are all started before the
        // first await so they overlap.
        Task lists = Task.WhenAll(nextUp, LoadActivityAsync(now), LoadWorldAsync());
        Observe([lists, balance, entries, settled]);

        Cash = (await balance).ToString("C0", Formats.Usd);
        ShowCashTrend(await entries, now);
        TripTotals? totals = await settled;
        await nextUp;
        // A failed totals read leaves _settled at its previous value.
        if (totals is not null)
            _settled = totals.Settled;

        // The desk needs both the entries and the totals, so it starts only after both have been
        // awaited.
        Task desk = LoadDeskAsync(await entries, totals, now);
        Task guide = LoadGuideAsync();
        Task week = LoadWeekAsync();
        Observe([guide, week]);
        await desk;

        // For example, Settled 1 and Net 1250 give "1 trip settled, net +$1,250." A net of -300
        // shows as "-$300" and a net of zero as "$0".
        TripsSummary = totals is null
            ? "Trips settled: — (" + _totalsUnknown + ")."
            : totals.Settled == 0
                ? "No trips settled yet."
                : $"{totals.Settled} trip{(totals.Settled == 1 ? "" : "s")} settled, net {totals.Net.ToString("+$#,0;-$#,0;$0", Formats.Usd)}.";

        // The lists are awaited last, so a failure in them still reaches the catch in
        // OnNavigatedToAsync.
        await Task.WhenAll(guide, week, lists);
    }

    /// <summary>Opens what a pick on the world map names: a pin's page, or the board filtered to a region.</summary>
    [RelayCommand]
    private void PickOnWorld(string? id)
    {
        if (id is null) return;

        // "region+:" followed by an id adds that region to the board's filter; a bare region id
        // opens the board filtered to it alone.
        if (id.StartsWith("region+:", StringComparison.Ordinal))
        {
            navigator.To<CharterBoardPageViewModel>(CharterBoardPageViewModel.AddRegionView(id["region+:".Length..]));
            return;
        }

        // Pin ids are tried first; the region lookup runs only when MapPicks.Open has not handled
        // the id.
        if (MapPicks.Open(navigator, id))
            return;

        // The world map's region styles read this scene's own list.
        if (_worldRegions is not null && _worldRegions.Any(r => r.Id == id))
            navigator.To<CharterBoardPageViewModel>(CharterBoardPageViewModel.RegionView(id));
    }

    /// <summary>
    /// A tap on the home earth: a pin opens at once; an empty spot opens the
    /// board for the region at the tap, or adds that region to it.
    /// </summary>
    public override bool EarthClicked(GlassFrame.EarthClick click)
    {
        // A pin tap is handled before any region lookup, and the method returns true on every
        // path.
        if (click.PinId is { } id)
        {
            PickOnWorld(id);
            return true;
        }

        // The search radius is charterOptions's NearbyOriginMaxNm, or 150 when charterOptions is null. Holding Add turns
        // the tap into an addition to the board's filter.
        if (_worldRegions is not null &&
            CharterBoardPageViewModel.RegionAt(_worldRegions, click.At.Lat, click.At.Lon,
                charterOptions?.NearbyOriginMaxNm ?? 150) is { } near)
        {
            PickOnWorld(click.Add ? "region+:" + near.Id : near.Id);
        }

        return true;
    }

    /// <summary>
    /// Draws the home earth: the fleet's aircraft, the active and booked trips'
    /// routes and the FBOs, centred on the first aircraft with a known place.
    /// </summary>
    private async Task LoadWorldAsync()
    {
        try
        {
            Task<IReadOnlyList<MapRegionPick>> regions = WorldRegionsAsync();
            Task<IReadOnlyList<FleetAircraft>> fleetRead = fleet.FleetAsync();
            Task<Trip?> activeRead = trips.GetActiveTripAsync();
            Task<IReadOnlyList<TenderView>> tendersRead = tenders.ListAsync();
            Task<IReadOnlyList<FboArrivalStats>> fbosRead = FboArrivalsAsync();
            // The four reads start together. The regions are awaited first, before any of them.
            Observe([fleetRead, activeRead, tendersRead, fbosRead]);

            await regions;

            _fleet = await fleetRead;
            IReadOnlyList<FleetAircraft> owned = _fleet.Where(f => f.Aircraft.DeliveryDueUtc is null)
                .OrderByDescending(f => f.IsActive).ToList();
            Trip? active = await activeRead;
            IReadOnlyList<TenderView> tendered = await tendersRead;
            // Only confirmed tenders are drawn as booked routes.
            List<Trip> booked = tendered.Select(v => v.Tender).Where(t => t.Status == TripStatus.Booked).ToList();

            // Wrapping the active trip in an array and filtering with OfType drops it when it is
            // null. Each trip adds every leg's origin plus its destination.
            IEnumerable<string> routes = new[] { active }.OfType<Trip>().Concat(booked)
                .SelectMany(t => Itinerary.Of(t).Select(l => l.FromIcao).Append(t.DestinationIcao));

            IReadOnlyList<FboArrivalStats> owned_fbos = await fbosRead;
            IReadOnlyDictionary<string, string> fbos = MapScenes.FboLines(owned_fbos);

            // Distinct makes each ICAO code appear only once in the position request.
            IReadOnlyDictionary<string, (double Lat, double Lon)> positions = await board.PositionsAsync(
                owned.Select(f => f.Aircraft.LocationIcao).Concat(routes).Concat(fbos.Keys).Distinct());

            MapScene scene = MapScenes.World(
                owned.Select(f => (f.Aircraft.Registration, f.Aircraft.Type?.DisplayName ?? "", f.Aircraft.LocationIcao)),
                active, booked,
                positions, fbos);

            // When no aircraft has a known position, the scene keeps its default centre.
            string? centered = owned.Select(f => f.Aircraft.LocationIcao).FirstOrDefault(positions.ContainsKey);
            if (centered is not null) scene = scene with { CenterLon = positions[centered].Lon };

            // A failure anywhere above is only logged, so the earlier _worldScene stays on screen.
            _worldScene = scene;
            ComposeEarth();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The home page's world map could not be drawn");
        }
    }

    private async Task<IReadOnlyList<FboArrivalStats>> FboArrivalsAsync()
    {
        // With no facilities, or on a failed read, the map is drawn without FBO arrival figures.
        if (facilities is null) return [];
        try { return await facilities.ArrivalsAsync(); }
        catch (Exception ex) { logger.LogDebug(ex, "The FBOs' arrivals couldn't be read for the world map"); return []; }
    }

    /// <summary>The live feed's other players, for the world map; nothing on a failed read.</summary>
    private async Task<IReadOnlyList<PlayerFlight>> OtherPlayersAsync()
    {
        // A failed read gives an empty list, so the map is drawn without other players' flights.
        try { return await board.PlayerFlightsAsync(); }
        catch (Exception ex) { logger.LogDebug(ex, "The other players' flights couldn't be read for the world map"); return []; }
    }
}
