/*
 * Drives the flight page from the simulator connection. The constructor subscribes to the
 * connection's state and sample events, and state changes reach UpdateConnection through OnUi. A
 * revenue flight with a booked checkride gets a pattern grader that first replays the flight's
 * recording and is then fed live samples; ShowCheckride turns the grader's latest view into a
 * card. Comfort is worked out per sample and published separately by ShowComfort. The map draws
 * the leg's own plan, or else the last SimBrief plan saved to disk, and InFlight reuses the map's
 * leg and airport positions to place a leg along its route. Fuel for a fetched plan is offered
 * only before tracking starts, and each offer allows one order.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.App.Controls;
using BelveRo.App.Efb;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;
using BelveRo.Core.Dispatch;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Pages;

/// <summary>
/// The Flight page: the flight-tracking controls, the map of the leg and
/// the offer to fuel to the flight's plan.
/// </summary>
public sealed partial class FlightPageViewModel : ObservableObject
{
    internal event Action<SimSample, FlightTracker, ActiveFlight>? Tracked;

    public FlightPageViewModel(SimConnectManager sim, IFlightLogStore logs, IAirportStore airports,
        ITripService trips, FuelGate fuelGate, IPilotService pilot, IOptions<TrackingOptions> tracking,
        IOptions<EconomyOptions> economy, ILogger<FlightPageViewModel> logger, ICharterBoardService board,
        SimBriefClient simBrief, ReputationOptions reputation, SharedWorld shared, IFuelService fuel,
        ITripDossierService dossier, CharterOptions charters, RatingOptions ratings,
        IFlightShareService shares, ToastService toasts, InflightOptions inflight,
        ICabinService cabinService, ModelOptions models)
    {
        _models = models;
        (_dossier, _charters, _ratings) = (dossier, charters, ratings);
        (_shares, _toasts) = (shares, toasts);
        (_inflight, _cabinService) = (inflight, cabinService);
        // The cabin controller is built here from the inflight options rather than injected.
        _cabin = new CabinController(inflight);
        _fuel = fuel;
        _fuelOptions = economy.Value.Fuel;
        _shared = shared;
        _checks = economy.Value.FlightChecks;
        _comfort = reputation.Comfort;
        _reputation = reputation;
        _quality = reputation.FlightQuality;
        _simBrief = simBrief;
        _board = board;
        _sim = sim;
        _logs = logs;
        _airports = airports;
        _trips = trips;
        _fuelGate = fuelGate;
        _pilot = pilot;
        _tracking = tracking.Value;
        _validation = economy.Value.Validation;
        _logger = logger;

        _sim.StateChanged += (_, _) => OnUi(UpdateConnection);
        _sim.SampleReceived += (_, s) => OnSample(s);
        // Runs once so the connection text is set before any state change arrives.
        UpdateConnection();
    }

    private async Task ResumePatternAsync(ActiveFlight flight, SimSample last)
    {
        // Cleared first, so a flight that returns early below leaves no grader from an earlier
        // flight.
        _pattern = null;
        if (flight.Purpose != FlightPurpose.Company) return;
        var ride = await _pilot.BookedCheckrideAsync();
        if (ride == null) return;
        var pattern = await PlanCheckrideAsync(ride, last);
        if (pattern == null) return;

        // Replay what was already flown, from the flight's recording.
        var recording = Path.Combine(AppPaths.RecordingsDirectory, flight.RecordingFile);
        // Without a recording, grading starts from the next live sample.
        if (File.Exists(recording))
        {
            // FileShare.ReadWrite lets the file be opened while another handle may still be
            // writing it.
            using var reader = new StreamReader(new FileStream(recording, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite));
            // Samples processed before the bad entry stay in the pattern; reading stops there.
            try { foreach (var sample in SampleJson.Read(reader)) pattern.Process(sample); }
            catch (FormatException) { /* a torn recording: keep what was read */ }
        }

        // Assigned only after the replay, so FeedPattern ignores live samples while _pattern is
        // still null; samples arriving during the replay are not graded.
        _pattern = pattern; _patternView = pattern.View;
    }

    private void FeedPattern(SimSample sample)
    {
        // With no checkride pattern, samples pass through ungraded.
        if (_pattern == null) return;
        _pattern.Process(sample);
        _patternView = _pattern.View;
    }

    private void ShowCheckride()
    {
        var view = _patternView;
        // The signature joins the instruction, each goal's state, note and check count, and the
        // runway ident, for example "Turn base|Done:on speed:2|27". The card is rebuilt only when
        // this string changes. A null view gives a null signature, so repeated null views clear
        // the card only once.
        var sig = view == null ? null
            : $"{view.Instruction}|{string.Join(",", view.Goals.Select(g => $"{g.State}:{g.Note}:{g.Checks}"))}|{view.Plan.Runway.Ident}";
        if (sig == _checkrideShown) return;
        _checkrideShown = sig;
        Checkride = view == null ? null : CardOf(view);
    }

    internal static CheckrideCardView CardOf(PatternView view) => CheckrideCards.Of(view);

    /// <summary>
    /// Live comfort gives way once a debrief exists.
    /// </summary>
    public bool HasComfortNow => ComfortCard != null && Debrief == null;

    /// <summary>
    /// False both for no card and for a card with an empty Rows list.
    /// </summary>
    public bool HasComfortGauges => ComfortCard is { Rows: { Count: > 0 } };

    /// <summary>
    /// Only stores the reading; ShowComfort later turns it into the card, so the work per sample
    /// stays separate from the UI update.
    /// </summary>
    private void FeedComfort(FlightTracker tracker, SimSample sample) =>
        _comfortNow = LiveComfort.Of(tracker.Result, sample, _tracking, _reputation);

    private void ShowComfort()
    {
        var now = _comfortNow;
        ComfortCard = now == null ? null : CardOf(now, _comfort);
    }

    internal static ComfortCardView? CardOf(ComfortNow now, ComfortOptions c) =>
        ComfortCards.Of(now, c);


    /// <summary>
    /// The fetch writes here and LatestOfp reads from here, so the map sees what the last fetch
    /// saved.
    /// </summary>
    internal static string LatestOfpPath => Path.Combine(
        AppPaths.AccountDirectory, "simbrief", "latest-ofp.json");

    private volatile bool _mirrorCockpit = true;
    private volatile CabinLeg _cabinLeg = CabinLeg.Empty;
    private volatile string _cabinNotice = "";
    private string _signSource = "Charter Inc";
    public LiveRows<InflightRow> CabinRowsShown { get; } = new();
    [ObservableProperty] private IReadOnlyList<ActionStatus> _cabinActions = [];

    public LiveRows<ComfortRow> ComfortRowsShown { get; } = new();
    [ObservableProperty] private IReadOnlyList<string> _comfortReasonsShown = [];

    /// <summary>What the map's plan is, or why it couldn't be fetched.</summary>
    [ObservableProperty] private string _planText = "";

    /// <summary>The offer to fuel to the plan, or what became of the order.</summary>
    [ObservableProperty] private string _planFuelText = "";

    /// <summary>
    /// Keyed by ICAO. It starts empty, so InFlight's lookups miss and give no progress until
    /// positions load.
    /// </summary>
    private IReadOnlyDictionary<string, (double Lat, double Lon)> _mapAirports = new Dictionary<string, (double, double)>();

    public ObservableCollection<FlightRow> RecentFlights { get; } = new();

    /// <summary>
    /// True so the first scene fits the view. LoadMapAsync sets it again when the drawn route
    /// changes, and ShowMap clears it after one scene.
    /// </summary>
    private bool _mapFit = true;
    private bool _heldSim = true;

    [ObservableProperty] private string _connectionText = "";
    [ObservableProperty] private string _aircraftText = "";
    [ObservableProperty] private string _phaseText = "Not tracking";
    [ObservableProperty] private string _outcomeText = "";
    [ObservableProperty] private string _warningText = "";
    [ObservableProperty] private string _sessionText = "";
    [ObservableProperty] private IReadOnlyList<Stat> _instruments = [];
    public LiveRows<Stat> InstrumentsShown { get; } = new();
    [ObservableProperty] private string _fuelStartText = "";
    [ObservableProperty] private string _savedText = "";
    [ObservableProperty] private string _checkrideText = "";
    [ObservableProperty] private string _unfinishedText = "";
    [ObservableProperty] private string _restoreText = "";

    /// <summary>Whether a tracked flight can ask the tablet to reconnect:
    /// the link is on and the tablet can be reached again.</summary>
    public bool ShowsTabletReconnect => IsTracking && EfbBridge.CanReconnect
        && !PlayerSettings.Load().EfbLinkOff;

    [RelayCommand]
    private void ReconnectTablet() => EfbBridge.AskReconnect();

    /// <summary>The setting changed under the flight: the reconnect offer
    /// follows it.</summary>
    internal void TabletLinkSwitched()
    {
        // The property has no backing field; raising the change makes bindings read it again,
        // which reloads the player settings.
        OnPropertyChanged(nameof(ShowsTabletReconnect));
    }

    /// <summary>Fetch the latest SimBrief plan, show it on the map and
    /// offer its fuel.</summary>
    [RelayCommand]
    private async Task LoadSimBriefPlanAsync()
    {
        try
        {
            // The order matters: the fetch saves the plan to disk, ShowTripLegAsync then re-reads
            // the active trip and redraws the map, and that falls back to the saved plan only when
            // the leg has no plan of its own. Any failure ends with its message shown as the plan
            // text.
            PlanText = "Fetching your latest SimBrief plan…";
            var ofp = await _simBrief.FetchLatestAsync(
                AccountSettings.Load().SimBriefIdentity,
                LatestOfpPath);
            await ShowTripLegAsync();   // the map draws it off disk
            await OfferPlanFuelAsync(ofp);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SimBrief plan for the map failed");
            PlanText = ex.Message;
        }
    }

    // The plan's ramp fuel, priced the way the Fuel page prices it; offered
    // only before the flight is tracked.
    private async Task OfferPlanFuelAsync(OfpSummary ofp)
    {
        // Every call resets the offer, so a plan that doesn't qualify leaves no earlier offer or
        // button behind.
        _planForFuel = null; PlanFuelText = ""; CanFillToPlan = false;
        // There is no offer without a positive ramp fuel figure, or once a flight is being
        // tracked.
        if (ofp.PlannedRampFuelLb is not { } ramp || ramp <= 0 || IsTracking) return;
        try
        {
            // Fuel is added where the aircraft is: the plan has to depart
            // from the field the fuel is sold at.
            if (await _fuel.JetFuelAsync() is not { } jet
                || !string.Equals(ofp.OriginIcao, jet.LocationIcao, StringComparison.OrdinalIgnoreCase))
                return;
            // PlanFuel gives the amount to order, which may be null, and the text describing it.
            var (need, detail) = FuelPageViewModel.PlanFuel(jet, ramp, _fuelOptions);

            // If the pilot already ordered this amount — fueling before they
            // file — the blurb says so, and the button stays off: pressing it
            // again wouldn't stop them, it would order the same gallons twice.
            var alreadyOrdered = need is { } n
                && jet.HasOrder && Math.Abs(jet.OrderGal - n) < 1;
            // Kept so FillToPlanAsync orders against the plan that was offered.
            _planForFuel = ofp;
            PlanFuelText = alreadyOrdered ? detail + " That's on order already." : detail;
            // An order counts as the same when it is within one gallon: with 500 on order and
            // 500.4 needed, the difference is 0.4, so the button stays off. A need below 1, or no
            // need at all, also leaves it off.
            CanFillToPlan = need is >= 1 && !alreadyOrdered;
        }
        catch (Exception ex) { _logger.LogWarning(ex, "The plan's fuel couldn't be worked out"); }
    }

    [RelayCommand(CanExecute = nameof(CanFillToPlan))]
    private async Task FillToPlanAsync()
    {
        // If a newer offer has cleared the plan, nothing is ordered.
        if (_planForFuel?.PlannedRampFuelLb is not { } gallons) return;
        try
        {
            var note = await _fuel.FillToPlanAsync(_planForFuel.OriginIcao, gallons);
            PlanFuelText = note;
            CanFillToPlan = false;   // one order per offer
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ordering the plan's fuel failed");
            PlanFuelText = "Couldn't order the plan's fuel: " + ex.Message;
        }
    }

    /// <summary>
    /// The last SimBrief plan saved — what the map shows when the leg has
    /// no plan of its own.
    /// </summary>
    private SavedPlan? LatestOfp()
    {
        try
        {
            if (!File.Exists(LatestOfpPath)) return null;
            var at = File.GetLastWriteTimeUtc(LatestOfpPath);
            // The cache is keyed by the file's last write time, so an unchanged file is never
            // parsed again, and that includes a cached null.
            if (_latestOfp is { } hit && hit.At == at) return hit.Plan;

            var summary = SimBriefOfpParser.Parse(File.ReadAllText(LatestOfpPath));
            var plan = summary.Details is { } details
                ? new SavedPlan(new TripLeg
                {
                    FromIcao = summary.OriginIcao,
                    ToIcao = summary.DestinationIcao,
                    OfpAlternateIcao = summary.AlternateIcao,
                }, details, summary.GeneratedUtc)
                : null;   // a plan without details is no plan to draw
            // A file without details is cached as null too, so it isn't re-parsed until it is
            // written again.
            _latestOfp = (at, plan);
            return plan;
        }
        catch (Exception ex)
        {
            // Any read or parse failure means no fallback plan, and the map shows only the leg.
            _logger.LogWarning(ex, "The saved SimBrief plan couldn't be read");
            return null;
        }
    }

    // The landing a finished flight's panels show: nothing until the
    // touchdown is final.
    internal static (double? VerticalSpeed, double? Load, TouchdownSource? Source) TouchdownShown(FlightTrackResult r) =>
        r.TouchdownFinal
            ? (r.TouchdownVerticalSpeedFpm, r.TouchdownG, r.TouchdownSource)
            : default;

    // Only a tracked flight is known to be cruising.
    internal bool CruisingNow => IsTracking
        ? _view is { Phase: FlightPhase.Cruise, IsSuspended: false }
        : false;

    /// <summary>
    /// Drawn in place of the tracked view's route while IsRemote is set.
    /// </summary>
    private readonly List<RoutePoint> _remoteRoute = [];
    public MapScene Scene { get; private set; }
    private readonly Lock _serverCabinGate = new();

    /// <summary>Where a leg that has left stands: its phase and how far
    /// along the route it is.</summary>
    internal LegInFlight? InFlight(TripLeg leg, double? plannedBlockHours = null)
    {
        // A leg that hasn't left has no in-flight standing.
        if (!LegProgress.HasLeft(leg)) return null;
        // _view is read once so every check below sees the same view.
        var view = _view;
        // The tracked flight is this leg's unless it was shown for another one.
        var tracked = view != null && (IsTracking || AwaitingCompletion)
            && (_shown?.LegId is not { } shownLeg || shownLeg == leg.Id);
        // The phase and position come from the tracked view only when it belongs to this leg. The
        // position is the latest sample, or else the view's last known state.
        FlightPhase? phase = tracked ? view!.Phase : null;
        (double, double)? at = tracked && (_sim.LatestSample ?? view!.LastKnownState) is { } sample
            ? (sample.Latitude, sample.Longitude)
            : null;
        // A remote position is used only when the local tracking doesn't apply to this leg.
        if (!tracked && RemoteOn(leg) is { } remote)
        {
            phase = remote.Item1;
            at = remote.Item2;
        }

        double? along = null;
        // Progress along the route needs the map to be showing this same leg and both end
        // airports' positions; otherwise it stays null and LegProgress.Of works without it.
        if (at is { } here && _mapLeg?.Id == leg.Id
            && _mapAirports.TryGetValue(leg.FromIcao, out var from)
            && _mapAirports.TryGetValue(leg.ToIcao, out var to))
            along = LegProgress.Along(from, to, here);
        return LegProgress.Of(leg, phase, along, AppClock.UtcNow, plannedBlockHours);
    }

    internal static double Fpm(double fpm) => ViewText.Fpm(fpm);

    public RuleList TrackingPoints => new RuleList(
    [
        new Rule("Start", "on the stand, before you move, in the aircraft the flight is for"),
        new Rule("Parks", "brake set and engines off"
            + (_tracking.ParkedWithoutBrakeSeconds > 0
                ? ", or " + Duration(_tracking.ParkedWithoutBrakeSeconds) + " stopped with the engines off"
                : "")),
        new Rule("Complete", "the flight when it's parked: it's settled then, and its report shows"),
    ]);

    /// <summary>
    /// 60 gives "a minute", 120 gives "2 minutes", and 90 gives "90 seconds".
    /// </summary>
    private static string Duration(double seconds) =>
        seconds == 60 ? "a minute"
        : seconds % 60 == 0 ? $"{seconds / 60:0} minutes"
        : $"{seconds:0} seconds";

    private async Task LoadMapAsync(Trip? trip, TripLeg? leg)
    {
        _mapLeg = leg;
        // The leg's own plan comes first; the saved SimBrief plan is used only when it has none.
        _mapPlan = OfpDetails.FromJson(leg?.OfpDetailsJson);
        PlanText = "";
        if (_mapPlan == null && LatestOfp() is { } saved)
        {
            _mapLeg = saved.Leg;
            _mapPlan = saved.Details;
            // The leg is swapped too, so the airport positions below are fetched for the saved
            // plan's airports.
            leg = saved.Leg;
            PlanText = "Showing your latest SimBrief plan: " + saved.Leg.FromIcao + " → " + saved.Leg.ToIcao
                + (saved.Leg.OfpAlternateIcao is { } alternate ? ", alternate " + alternate : "")
                + $", {saved.Details.Navlog.Count(f => f.Type != "apt")} waypoints"
                + (saved.Generated is { } generated ? $" (generated {generated:MMM d HH:mm}Z)." : ".");
        }

        // Blank ICAOs are dropped and duplicates removed, so an alternate that is the same as the
        // destination is fetched once.
        var icaos = new[] { leg?.FromIcao ?? "", leg?.ToIcao ?? "", leg?.OfpAlternateIcao ?? "" }
            .Where(i => i.Length > 0).Distinct().ToList();
        try
        {
            _mapAirports = await _board.PositionsAsync(icaos);
        }
        catch (Exception ex)
        {
            // On failure the previous positions stay in _mapAirports.
            _logger.LogWarning(ex, "Map airports failed");
        }

        // A key such as "KBOS>KJFK>:12" changes when an end, the alternate or the navlog count
        // changes, and only then is the map refit.
        var drawn = $"{_mapLeg?.FromIcao}>{_mapLeg?.ToIcao}>{_mapLeg?.OfpAlternateIcao}:{_mapPlan?.Navlog.Count}";
        if (drawn != _mapDrawn)
        {
            _mapDrawn = drawn;
            _mapFit = true;
        }
        ShowMap(_sim.LatestSample);
    }

    internal void ShowSample(SimSample sample) => ShowMap(sample);

    private void ShowMap(SimSample? now)
    {
        // A remote flight draws the remote route; otherwise it draws the tracked view's route, or
        // no route without a view.
        IReadOnlyList<RoutePoint> route = IsRemote ? _remoteRoute : _view?.Route ?? [];
        var scene = MapScenes.Flight(_mapLeg, _mapPlan, _mapAirports, route, now, _mapFit);
        // Later scenes, one per sample, are drawn without fitting.
        _mapFit = false;
        Scene = scene;
        // Scene has a private setter rather than an observable field, so the change is raised by
        // hand.
        OnPropertyChanged(nameof(Scene));
    }

    public async Task LoadAsync(Trip? trip)
    {
        // Recent flights and lost-flight recovery come before the leg and checkride refresh, and
        // the remote check comes last.
        await LoadRecentAsync();
        await RecoverLostFlightAsync();
        // With no flight tracked or kept here, an aircraft still marked flying is a stray mark.
        if (!IsTracking && !AgentFlying() && ActiveFlightFile.Load() is null) await _trips.ClearInFlightMarksAsync();
        await RefreshAsync(trip);
        await RestoreOpenFlightAsync();
    }

    public async Task RefreshAsync(Trip? trip)
    {
        // The unfinished-flight check is skipped while a flight is being tracked.
        if (!IsTracking) CheckUnfinishedFlight();
        // Passing false uses the given trip instead of reading the active trip again.
        await ShowTripLegAsync(false, trip);
        await LoadCheckrideAsync();
    }

    private async Task<(Trip Trip, TripLeg Leg)?> ShowTripLegAsync(bool read = true, Trip? known = null)
    {
        var trip = read ? await _trips.GetActiveTripAsync() : known;
        // With no trip there is no leg, and the map then falls back to the saved plan or draws
        // nothing.
        var leg = trip == null ? null : TripRules.NextLeg(trip);
        await LoadMapAsync(trip, leg);
        // A pair is returned only when both a trip and its next leg exist.
        return trip != null && leg != null ? (trip, leg) : null;
    }

    private async Task LoadCheckrideAsync()
    {
        try
        {
            var ride = await _pilot.BookedCheckrideAsync();
            CheckrideText = ride != null ? CheckrideLine(ride) : "";
        }
        catch (Exception ex)
        {
            // Logged only at debug level; CheckrideText keeps its previous value.
            _logger.LogDebug(ex, "The booked checkride couldn't be read");
        }
    }
}
