/*
 * The charter board's Booked tab: the company's bookings as rows, as a list or as the timeline of
 * aircraft and crew lanes. A load reads the bookings, the trip in hand, the fleet and the crews
 * together, then rebuilds Views, the rows and the lanes; a failed read keeps what was shown. The
 * filter keeps the bookings of one aircraft or one pilot. Picking a row is what the globe follows,
 * and the two openings report the area the list or the timeline leaves free for it. A booking is
 * started (then the trip page opens), cancelled, sent its first officer or its trip sheet, its
 * client's ask to move it answered, its jet card's call kept, moved to another of the fleet's
 * aircraft, hired out to an operator's aircraft or taken back through the services, which reload
 * the tab; the operators' pass-on offers are answered here too.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The bookings the company has taken, as a list and as a timeline.</summary>
public sealed partial class BookingsTabViewModel : ObservableObject
{
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    private readonly ITripService _trips;
    private readonly IFleetService? _fleet;
    private readonly Navigator _navigator;
    private readonly ToastService _toasts;
    private readonly EconomyOptions _economy;
    private readonly ILogger _logger;
    private readonly ICrewService? _crew;
    private readonly ICrewFlightService? _crewFlights;
    private readonly ISubcharterService? _subcharters;
    private readonly ITimeTalksService? _talks;
    private readonly TimeTalkOptions _talkOptions;
    private readonly IJetCardService? _jetCards;
    private readonly IPassOnService? _passOn;

    public BookingsTabViewModel(ITripService trips, IFleetService? fleet, Navigator navigator, ToastService toasts,
        EconomyOptions economy, ILogger logger, ICrewService? crew, ICrewFlightService? crewFlights,
        ISubcharterService? subcharters, IPlannerService? planner, ITimeTalksService? talks, TimeTalkOptions talkOptions,
        IJetCardService? jetCards, IPassOnService? passOn)
    {
        _trips = trips; _fleet = fleet; _navigator = navigator; _toasts = toasts; _economy = economy;
        _logger = logger; _crew = crew; _crewFlights = crewFlights; _subcharters = subcharters; _talks = talks;
        _talkOptions = talkOptions; _jetCards = jetCards; _passOn = passOn;
    }

    /// <summary>The booking asked about for a sub-charter: its route, price and what missing or cancelling it costs.</summary>
    [ObservableProperty] private string _subcharterTerms = "";

    /// <summary>The operators' aircraft on offer to fly it.</summary>
    [ObservableProperty] private IReadOnlyList<SubcharterOfferRow> _subcharterOffers = [];

    /// <summary>The operators' open offers to pass a flight on to the company.</summary>
    [ObservableProperty] private IReadOnlyList<PassOnOfferRow> _offers = [];

    /// <summary>Every booking as the trip service reports it, filtered to the aircraft or pilot asked for.</summary>
    [ObservableProperty] private IReadOnlyList<BookingView> _views = [];

    /// <summary>The rows of the list, one per booking in <see cref="Views"/>.</summary>
    public ObservableCollection<BookingRow> Rows { get; } = [];

    /// <summary>The timeline's aircraft and crew lanes.</summary>
    [ObservableProperty] private IReadOnlyList<TimelineLane> _lanes = [];

    /// <summary>The booking the globe follows.</summary>
    [ObservableProperty] private BookingRow? _picked;

    /// <summary>"List" or "Timeline".</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsList))] private string _view = "List";

    /// <summary>The globe's line under the bookings: what it shows and what lies out of view.</summary>
    [ObservableProperty] private string _earthLine = "";

    /// <summary>What the filter keeps, or empty when it keeps everything.</summary>
    [ObservableProperty] private string _filterLine = "";

    /// <summary>The fleet's aircraft a booking can be moved to, and the one picked.</summary>
    [ObservableProperty] private IReadOnlyList<FleetAircraft> _moveChoices = [];
    [ObservableProperty] private FleetAircraft? _moveTo;

    /// <summary>The last action's outcome or the read that failed.</summary>
    [ObservableProperty] private string _message = "";

    /// <summary>Whether the tab is the board's current one.</summary>
    public bool IsShown { get; set; }

    public bool IsList => View == "List";

    /// <summary>The area the list leaves free for the globe.</summary>
    public EarthOpening ListOpen { get; } = new();

    /// <summary>The area the timeline leaves free for the globe.</summary>
    public EarthOpening TimelineOpen { get; } = new();

    private IReadOnlyList<BookingView> _all = [];
    private IReadOnlyList<ClientMoveView> _asks = [];
    private string? _aircraft;
    private string? _pilot;

    /// <summary>Keeps only one aircraft's or one pilot's bookings; both null keeps every booking.</summary>
    public void FilterTo(string? aircraft, string? pilot)
    {
        _aircraft = aircraft;
        _pilot = pilot;
        if (aircraft is not null || pilot is not null) View = "Timeline";
        Show();
    }

    /// <summary>Reads the bookings and what the timeline lays them against.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var bookingsRead = _trips.BookingsAsync();
            var inHandRead = _trips.GetActiveTripAsync();
            var fleetRead = _fleet?.FleetAsync() ?? Task.FromResult<IReadOnlyList<FleetAircraft>>([]);
            var crewRead = _crew?.HiredAsync() ?? Task.FromResult<IReadOnlyList<CrewView>>([]);
            var crewTripsRead = _crewFlights?.TripsAsync() ?? Task.FromResult<IReadOnlyList<CrewTripView>>([]);
            var offersRead = _passOn?.OffersAsync() ?? Task.FromResult<IReadOnlyList<PassOnOfferInfo>>([]);
            var asksRead = _talks is not null && _talkOptions.ClientMoves.Enabled
                ? _talks.ClientMovesAsync() : Task.FromResult<IReadOnlyList<ClientMoveView>>([]);
            await Task.WhenAll(bookingsRead, inHandRead, fleetRead, crewRead, crewTripsRead, offersRead, asksRead);
            _all = await bookingsRead;
            _asks = await asksRead;
            MoveChoices = await fleetRead;
            Offers = [.. (await offersRead).Select(OfferRow)];
            SubcharterTerms = "";
            SubcharterOffers = [];
            Lanes = BookingsTimeline.Lanes(_all, await inHandRead, await fleetRead, await crewRead, await crewTripsRead,
                AppClock.UtcNow, _economy.Penalties);
            Show();
            Message = "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The bookings couldn't be read");
            Message = "The bookings couldn't be read: " + ex.Message;
        }
    }

    /// <summary>Rebuilds Views and the rows from the last read, through the filter.</summary>
    private void Show()
    {
        var kept = _all.Where(v =>
            (_aircraft is null || string.Equals(v.AircraftRegistration, _aircraft, StringComparison.OrdinalIgnoreCase))
            && (_pilot is null || (v.Crew ?? "").Contains(_pilot, StringComparison.OrdinalIgnoreCase))).ToList();
        FilterLine = _aircraft is not null ? $"{_aircraft}'s bookings" : _pilot is not null ? $"{_pilot}'s bookings" : "";
        var picked = Picked?.Id;
        Rows.Clear();
        foreach (var v in kept.OrderBy(v => v.DepartsUtc)) Rows.Add(Row(v, _asks.FirstOrDefault(a => a.TripId == v.Trip.Id)));
        Views = kept;
        Picked = Rows.FirstOrDefault(r => r.Id == picked);
        if (Picked is not null) Picked.IsSelected = true;
    }

    /// <summary>Picks the booking of a trip, or clears the pick when it is picked already.</summary>
    [RelayCommand]
    private void Pick(Guid tripId)
    {
        foreach (var r in Rows) r.IsSelected = false;
        Picked = Picked?.Id == tripId ? null : Rows.FirstOrDefault(r => r.Id == tripId);
        if (Picked is not null) Picked.IsSelected = true;
    }

    /// <summary>Shows the list or the timeline.</summary>
    [RelayCommand]
    private void ShowView(string view) => View = view == "Timeline" ? "Timeline" : "List";

    /// <summary>Opens the trip page on a booking.</summary>
    [RelayCommand]
    private void Open(BookingRow row) => _navigator.To(typeof(TripPageViewModel), row.Id.ToString());

    /// <summary>Cancels a booking at the fee its row shows.</summary>
    [RelayCommand]
    private Task CancelAsync(BookingRow row) => RunAsync(async () =>
    {
        var settled = await _trips.CancelBookingAsync(row.Id);
        _toasts.Show("Booking cancelled", settled.Note);
        return null;
    });

    /// <summary>Starts a booking: it becomes the trip in hand and the trip page opens on it.</summary>
    [RelayCommand]
    private async Task StartAsync(BookingRow row)
    {
        try
        {
            var result = await _trips.AcceptAsync(row.Id);
            // A refusal names its blockers and the tab stays.
            if (result.Trip is null) { Message = string.Join(" ", result.Blockers); return; }
            if (result.TravelNote is { } n) _toasts.Show("Trip started", n, null, "Open");
            _navigator.To<TripPageViewModel>(null);
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    /// <summary>Sends the booking's first officer by airline to where the aircraft is.</summary>
    [RelayCommand]
    private Task SendCrewAsync(BookingRow row) => RunAsync(async () =>
    {
        if (_crew is null || row.SendCrewId is not { } id) return null;
        var sent = await _crew.SendToAsync(id, row.SendCrewTo);
        return $"{sent.Name} flies to {sent.ToIcao}, landing {sent.ArrivesUtc:ddd HH:mm}Z.";
    });

    /// <summary>Sends the client the booking's trip sheet.</summary>
    [RelayCommand]
    private Task ConfirmAsync(BookingRow row) => RunAsync(async () =>
        (await _trips.SendConfirmationAsync(row.Id)).Message);

    /// <summary>Answers a client's ask to move a booking: accepted, accepted with the change fee, or declined.</summary>
    [RelayCommand]
    private Task AcceptAskAsync(AskStrip ask) => AnswerAsync(ask, "accept");

    [RelayCommand]
    private Task FeeAskAsync(AskStrip ask) => AnswerAsync(ask, "fee");

    [RelayCommand]
    private Task DeclineAskAsync(AskStrip ask) => AnswerAsync(ask, "decline");

    private Task AnswerAsync(AskStrip ask, string answer) => RunAsync(async () =>
        (await _talks!.DecideClientMoveAsync(ask.Id, answer)).Line);

    /// <summary>Keeps a jet card's call from the guarantee at its commit point, or lets the guarantee have it again.</summary>
    [RelayCommand]
    private Task KeepAsync(BookingRow row) => RunAsync(async () =>
        string.Join(" ", await _jetCards!.CommitCallAsync(row.Id)));

    /// <summary>Moves a booking to the aircraft picked in <see cref="MoveTo"/>.</summary>
    [RelayCommand]
    private Task MoveAsync(BookingRow row) => RunAsync(async () => MoveTo is { } to
        ? string.Join(" ", await _trips.MoveToAircraftAsync(row.Id, to.Aircraft.Id))
        : "Pick the aircraft to move it to.");

    /// <summary>Reads the operators' aircraft on offer to fly a booking, with its terms, or why none is.</summary>
    [RelayCommand]
    private async Task SubcharterAsync(BookingRow row)
    {
        try
        {
            var terms = await _subcharters!.OffersAsync(row.Id);
            SubcharterTerms = terms is null ? ""
                : $"{terms.Route} · {Usd.Text(terms.Price)} · missing it costs {terms.MissCost}, cancelling it {terms.CancelCost}";
            SubcharterOffers = [.. (terms?.Offers ?? []).Select(o => new SubcharterOfferRow(o, new AsyncRelayCommand(() =>
                RunAsync(async () => (await _subcharters.HireAsync(row.Id, o.OperatorAircraftId, o.Quote)).Message))))];
            Message = SubcharterOffers.Count > 0 ? "" : terms?.Blocker ?? terms?.Note ?? "";
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
    }

    /// <summary>Takes a booking back from the operator flying it.</summary>
    [RelayCommand]
    private Task RecallAsync(BookingRow row) => RunAsync(async () => (await _subcharters!.RecallAsync(row.Id)).Message);

    /// <summary>One pass-on offer's row: accepted with one of its aircraft, or declined.</summary>
    private PassOnOfferRow OfferRow(PassOnOfferInfo o) => new(o, AppClock.UtcNow,
        [.. o.Aircraft.Select(a => new PassOnAircraftRow(a,
            new AsyncRelayCommand(() => RunAsync(async () => (await _passOn!.AcceptAsync(o.Id, a.AircraftId)).Message))))],
        new AsyncRelayCommand(() => RunAsync(async () => (await _passOn!.RejectAsync(o.Id)).Message)));

    /// <summary>Runs one action and reads the bookings again, then shows what the action said or why it failed.</summary>
    private async Task RunAsync(Func<Task<string?>> action)
    {
        string? said;
        try
        {
            said = await action();
        }
        catch (Exception ex)
        {
            said = ex.Message;
        }
        await LoadAsync();
        if (said is not null) Message = said;
    }

    /// <summary>One booking's row.</summary>
    private BookingRow Row(BookingView v, ClientMoveView? ask)
    {
        var t = v.Trip;
        var now = AppClock.UtcNow;
        var left = v.DepartsUtc - now;
        return new BookingRow
        {
            Id = t.Id,
            KindChip = new Chip(v.Kind.ToString(), "Muted"),
            Departs = v.DepartsUtc.ToString("ddd dd MMM HH:mm", Us) + "Z",
            DepartsIn = left <= TimeSpan.Zero ? "now" : left.TotalHours >= 24 ? $"in {left.TotalDays:0} d" : $"in {left.TotalHours:0} h",
            DepartsLabel = "Departs",
            Route = t.OriginIcao + " → " + t.DestinationIcao,
            ClientName = t.ClientName,
            Aircraft = v.AircraftRegistration is null ? "" : $"{v.AircraftRegistration} · {v.AircraftType}",
            AircraftId = v.AircraftId,
            Registration = v.AircraftRegistration ?? "",
            From = t.OriginIcao,
            To = t.DestinationIcao,
            Price = t.Price.ToString("C0", Us),
            MissCost = v.MissCost ?? "",
            MissFee = v.MissFee > 0 ? v.MissFee.ToString("C0", Us) : "Nothing.",
            MissedAfter = v.MissedUtc.ToString("ddd dd MMM HH:mm", Us) + "Z",
            CancelCost = v.CancelCost ?? "",
            CancelFee = v.CancelFee,
            CanCancel = v.NoCancel is null,
            Clash = v.Clash ?? "",
            NotNow = v.NotNow ?? "",
            Reposition = v.Reposition ?? "",
            Crew = v.Crew ?? "",
            CrewLate = v.CrewLate,
            SendCrewId = v.SendCrewId,
            SendCrewTo = v.SendCrewTo ?? "",
            OperatedBy = v.OperatedBy ?? "",
            CanSubcharter = _subcharters is not null && t.ClientId is not null && v.OperatedBy is null,
            CanKeep = _jetCards is not null && t.IsJetCardCall && v.OperatedBy is null && t.CallFailToldUtc is null,
            Kept = t.CallKeptUtc is not null,
            CanMove = t.FirstBlockOutUtc is null,
            Ask = ask is null ? null : AskStrip.Of(ask),
            Confirm = v.Confirmation is { } c ? ConfirmationText.Booking(c, now) : "",
            CanConfirm = v.Confirmation?.State == "open",
            ConfirmLabel = v.Confirmation is { } b ? ConfirmationText.Button(b) : "",
        };
    }
}
