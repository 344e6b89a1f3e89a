/*
 * Keeps the trip page in step with the current trip and the services behind it. The trip, its
 * confirmation and the leg awaiting a fuel stop are held in `_trip`, `_confirmation` and
 * `_fuelStopLegId`, and the commands read them back later. Each loader asks a service, then
 * rewrites the bindable properties and collections the page shows. Changes on the flight page
 * refresh the tracking banner and the plan option, and a one-minute timer reloads the whole page.
 * Picking a fuel stop or sending the sheet ends with a reload or a redisplay, so the screen
 * follows what the service reports.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows.Threading;

using BelveRo.Contracts;
using BelveRo.Core;
using BelveRo.Core.Economy;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Efb;
using BelveRo.Data.Views;
using System.Windows;
using BelveRo.Core.Cabin;


namespace BelveRo.App.Pages;

/// <summary>
/// The trip in progress, its dispatch and its flight; or a flight without one.
/// </summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    private async Task LoadAssistantAsync()
    {
        // The pattern needs both a trip and a client id on it; a trip without a client, or no trip
        // at all, clears the card and stops here.
        if (_trip is not { ClientId: { } clientId } trip) { Assistant = null; return; }
        // The card already shown is reused only when it belongs to the same client and the same
        // trip, so reloading that trip keeps the same card object. Switching trips, even for the
        // same client, builds a fresh one.
        var card = Assistant is { } current && current.ClientId == clientId && current.TripId == trip.Id
            ? current
            : new AssistantCardViewModel(_trips, clientId, trip.Id, _logger);
        await card.LoadAsync();
        // A card that loaded but has nothing to show is dropped, so the page hides the assistant
        // rather than showing an empty card.
        Assistant = card.HasCard ? card : null;
    }

    private async Task LoadConfirmationAsync()
    {
        BelveRo.Core.Clients.ConfirmationView? view = null;
        // A failure to read is only logged at debug level and leaves `view` null, which the page
        // treats as the trip having no confirmation.
        try { view = await _trips.ConfirmationAsync(); }
        catch (Exception e) { _logger.LogDebug(e, "Reading the trip's confirmation failed"); }
        ShowConfirmation(view);
    }

    internal void ShowConfirmation(BelveRo.Core.Clients.ConfirmationView? v)
    {
        // Every call replaces the stored confirmation, including with null, and `ConfirmTripAsync`
        // reads that stored value before it sends.
        _confirmation = v;
        HasConfirmation = v is not null;
        // On null only `HasConfirmation` changes; the button state and texts keep their last
        // values. `ConfirmTripAsync` checks `_confirmation` first, so those leftover values cannot
        // send anything.
        if (v is null) return;
        // The button is enabled only for the exact state string "open"; any other state, or a
        // different case, leaves it disabled.
        CanConfirm = v.State == "open";
        ConfirmLabel = ConfirmationText.Button(v);
        ConfirmText = ConfirmationText.Line(v);
    }

    [RelayCommand]
    private async Task ConfirmTripAsync()
    {
        // Needs both a stored confirmation and an enabled button; otherwise the command does
        // nothing.
        if (_confirmation is not { } confirmation || !CanConfirm) return;
        try
        {
            // The reply carries a message for the user and the confirmation as it now stands.
            // Redisplaying that view lets the button and texts follow whatever state the service
            // reports after sending.
            var r = await _trips.SendConfirmationAsync(confirmation.TripId);
            Message = r.Message;
            ShowConfirmation(r.View);
        }
        catch (Exception e) { _logger.LogError(e, "Confirming the trip failed"); Message = "Couldn't send the trip sheet: " + e.Message; }
    }

    [RelayCommand]
    private void GiveToCrew()
    {
        // Hands the trip to the fleet trips page with the parameter `Crew:` followed by the trip
        // id; with no trip the command does nothing.
        if (_trip is not null) _navigator.To<FleetTripsPageViewModel>($"Crew:{_trip.Id}");
    }

    private void UpdateCanGiveToCrew()
    {
        var trip = _trip;
        // A trip can go to a crew only while nothing has started. That means no block-out on the
        // trip or on any leg, no completed leg, no flight being tracked or flown remotely, and no
        // freelance trip. For example, a two-leg trip whose first leg shows Completed fails the
        // check even if no block-out time was recorded.
        CanGiveToCrew = trip is not null && trip.FirstBlockOutUtc is null
            && trip.Legs.All(l => l.BlockOutUtc is null && l.Status != LegStatus.Flown)
            && !_flight.IsTracking && !_flight.IsRemote
            && !trip.IsFreelance;
    }

    public override bool QuietWhenReadOnly => true;

    public ObservableCollection<ReadinessRow> ReadinessRows { get; } = new();


    /// <summary>
    /// Setting the block also raises a change for `ShowFirstOfficerWays`, so the first officer
    /// options reappear or hide with it.
    /// </summary>
    /// <summary>
    /// Ticks once a minute; the handler set in the constructor reloads the page through
    /// `LoadAsync(true)`.
    /// </summary>
    private readonly DispatcherTimer _noShowTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    public ObservableCollection<LegRow> Legs { get; } = new();
    public ObservableCollection<TripHistoryRow> History { get; } = new();
    public ObservableCollection<EmptyLegRow> EmptyLegs { get; } = new();
    public ObservableCollection<FuelStopRow> FuelStops { get; } = new();
    public ObservableCollection<ServiceLegView> ServiceLegs { get; } = new();
    public ObservableCollection<Fact> ClientFacts { get; } = new();
    /// <summary>
    /// Setting the text also raises a change for `ShowTrackingBanner`.
    /// </summary>
    public ObservableCollection<WeightBar> PlanWeights { get; } = new();
    public ObservableCollection<PlanRow> PlanLoad { get; } = new();
    public ObservableCollection<FuelLine> PlanFuel { get; } = new();
    public ObservableCollection<PlanRow> PlanNavlog { get; } = new();
    public ObservableCollection<ScheduleRow> ScheduleRows { get; } = new();
    public ObservableCollection<Chip> ScheduleChips { get; } = new();
    public ObservableCollection<ScheduleNote> ScheduleNotes { get; } = new();

    /// <summary>
    /// The step drives which links and banner show; each change raises change notices for all four
    /// dependent flags.
    /// </summary>
    private DateTime _weatherAt = DateTime.UnixEpoch;

    public ObservableCollection<Stat> TripStats { get; } = new();
    public ObservableCollection<DossierLine> DossierWhy { get; } = new();
    public ObservableCollection<DossierLine> DossierBooking { get; } = new();
    public ObservableCollection<TimeStop> TimeStops { get; } = new();
    public ObservableCollection<ManifestRow> Manifest { get; } = new();
    private IReadOnlyList<string> _manifestNames = [];

    public ObservableCollection<Stat> DispatchTiles { get; } = new();
    public ObservableCollection<WeatherCard> WeatherCards { get; } = new();

    public ObservableCollection<ActualStop> ActualStops { get; } = new();

    private IReadOnlyList<PlannedStop> _plannedStops = [];

    public ObservableCollection<HappeningChoiceRow> HappeningChoices { get; } = new();

    public ObservableCollection<LateRow> LateRows { get; } = new();
    public ObservableCollection<LateRemedyRow> LateRemedies { get; } = new();
    public ObservableCollection<LateRow> LateSent { get; } = new();

    /// <summary>
    /// Setting the relief block raises a change for `ShowReliefWays`, like the first officer block
    /// does for its options.
    /// </summary>
    private IReadOnlyList<ReliefSeatView> _reliefSeats = [];
    private IReadOnlyList<string> _reliefLines = [];
    public ObservableCollection<RiderChoice> RiderChoices { get; } = new();
    private IReadOnlyList<string> _riderNames = [];
    public ObservableCollection<StandRowView> StandRows { get; } = new();

    private IReadOnlyList<Core.Airports.StandRow> _standList = [];
    private IReadOnlyList<Core.Airports.StandRow> _standAll = [];
    /// <summary>
    /// Field initialisers run during construction, so this captures the dispatcher of the thread
    /// that builds the view model.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _standUi = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private IReadOnlyDictionary<string, (double, double)> _legPoints = new Dictionary<string, (double, double)>();

    /// <summary>
    /// The services after `cabinOptions` are optional and may be null; each is stored as given.
    /// </summary>
    public TripPageViewModel(ITripService trips, SimBriefClient simBrief, Navigator navigator, EconomyOptions economy, ILogger<TripPageViewModel> logger, IEmptyLegService emptyLegs, WeatherOptions weatherOptions, ICharterBoardService board,
        FlightPageViewModel flight, ToastService toasts, ITripDossierService dossier, IFuelService fuel, ICabinService cabin, CabinOptions cabinOptions,
        IContractService? contracts = null, ClientMessageLog? clientMessages = null, IAirportService? airportService = null, ClientCancelOptions? cancels = null, BelveRo.App.Ramp.StandService? stands = null, BelveRo.App.Ramp.StandMarshaller? marshaller = null, ICrewService? crewService = null)
    {
        _crewService = crewService;
        _cancels = cancels;
        _stands = stands;
        _marshaller = marshaller;
        _airportService = airportService;
        _contracts = contracts;
        _clientMessages = clientMessages;
        _cabin = cabin;
        _cabinOptions = cabinOptions;
        _fuel = fuel;
        _dossier = dossier;
        _flight = flight;
        _toasts = toasts;
        // Five flight page properties refresh the tracking display. Three of them, tracking,
        // awaiting completion and remote, also recompute the plan option for the trip's next leg,
        // passing null when there is no trip.
        _flight.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(FlightPageViewModel.IsTracking) or nameof(FlightPageViewModel.PhaseText) or nameof(FlightPageViewModel.AwaitingCompletion) or nameof(FlightPageViewModel.IsRemote) or nameof(FlightPageViewModel.RemoteParked)) UpdateTracking(); if (e.PropertyName is nameof(FlightPageViewModel.IsTracking) or nameof(FlightPageViewModel.AwaitingCompletion) or nameof(FlightPageViewModel.IsRemote)) UpdatePlanOption(_trip is null ? null : BelveRo.Core.Trips.TripRules.NextLeg(_trip)); };
        _board = board;
        _weatherOptions = weatherOptions;
        _emptyLegs = emptyLegs;
        _trips = trips;
        _simBrief = simBrief;
        _navigator = navigator;
        _economy = economy;
        _logger = logger;
        // Every tick reloads the page, whatever step it is on; the handler is an async lambda on
        // the timer's tick event.
        _noShowTimer.Tick += async (_, _) => await LoadAsync(true);
        // With no trip, the page shows this empty state, and its button opens the Charter board.
        EmptyView = new EmptyState("IconMapMarkerPath",
            "No trip in progress: accept a job on the Charter board, or start a booking from the Charter board, Booked.", "Open the Charter board",
            new RelayCommand(() => _navigator.To<CharterBoardPageViewModel>()));
        // These three calls come after every field above has been assigned.
        WatchTheFlight();
        WatchTheStand();
        WatchTheMarshaller();
    }

    public override string Title => "Trip";
    public override string Section => "Operations";
    public override string Icon => "IconMapMarkerPath";
    public override string Subtitle => "The trip in progress, its dispatch and its flight; or a flight without one";
    public FlightPageViewModel Flight => _flight;
    public override string Placeholder => "";

    /// <summary>
    /// Built on first use and kept afterwards. Its callback reloads the whole page once a stop has
    /// been picked from it.
    /// </summary>
    public FuelStopPicker StopPicker => _stopPicker ??= new FuelStopPicker(_trips, _logger, () => LoadAsync());

    /// <summary>
    /// The fuel stops the next leg may need: the airports along the way with the runway and the fuel for it.
    /// </summary>
    private async Task LoadFuelStopsAsync()
    {
        // The picker is given the trip id, or null with no trip. A failure there is logged and
        // does not stop the fuel-stop offer below from loading.
        try { await StopPicker.LoadAsync(_trip?.Id); }
        catch (Exception e) { _logger.LogError(e, "Reading the trip's planned fuel stops failed"); }

        // Unlike the picker load, this call has no catch here, so a failure goes up to the caller
        // before the list is cleared.
        var choice = await _trips.FuelStopChoiceAsync();
        FuelStops.Clear();
        // A null choice means no leg needs fuel. The list stays empty, the text is blanked and the
        // stored leg id becomes null.
        NeedsFuelStop = choice is not null;
        // `ChooseFuelStopAsync` reads this id later, so a pick always applies to the leg this
        // offer was built for.
        _fuelStopLegId = choice?.Leg.Id;
        if (choice is null) { FuelStopText = ""; return; }

        var leg = choice.Leg;
        // The text starts with the leg and the reason, for example "Leg 2, KTEB → KASE: " followed
        // by the reason. With zero offers it then says no airport along the way fits; otherwise it
        // explains that the leg will end at the chosen stop.
        FuelStopText = $"Leg {leg.Sequence}, {leg.FromIcao} → {leg.ToIcao}: {choice.Reason}. " + (choice.Offers.Count == 0 ? "No airport along the way has the runway and the fuel for it." :
            "Choose where to refuel: the leg then ends there, and a new one flies on. Whether you make the deadline is up to you.");
        // One row per offer, with distances and runway length formatted with thousands separators
        // and no decimals. For example, 1234.6 nm shows as "1,235" under a culture that uses
        // commas.
        foreach (var o in choice.Offers)
            FuelStops.Add(new FuelStopRow(o.Icao, o.Name, $"{o.FromDepartureNm:N0} nm from {leg.FromIcao}  ·  {o.ToDestinationNm:N0} nm to {leg.ToIcao}  ·  runway {o.RunwayFt:N0} ft"));
    }

    /// <summary>
    /// A fuel stop picked: the leg ends there, then the trip is reloaded.
    /// </summary>
    [RelayCommand]
    private async Task ChooseFuelStopAsync(string icao)
    {
        // No leg is waiting for a stop, for example when the page reloaded and the need went away,
        // so the pick is ignored.
        if (_fuelStopLegId is not { } legId) return;
        try
        {
            // Uses the leg id remembered at load time, not the current trip, so the stop is added
            // to the leg that was offered.
            var r = await _trips.AddFuelStopAsync(legId, icao);
            // Any lines the service returns are joined with spaces into the message. An empty
            // reply falls back to a fixed confirmation naming the airport.
            Message = r.Count > 0 ? string.Join(" ", r) : "Fuel stop at " + icao + ": the leg now ends there, and a new one flies on.";
        }
        catch (Exception e) { _logger.LogError(e, "Adding the fuel stop failed"); Message = "Couldn't add the fuel stop: " + e.Message; }
        // Reloads even after a failure, so the legs, fuel stops and messages show what the service
        // now holds.
        await LoadAsync();
    }
}
