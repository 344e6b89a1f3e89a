/*
 * Tracks a booked leg and runs its passenger cabin against live sim samples. At the start of a
 * leg, LoadCabinLegAsync clears the cabin state and reads the leg's passengers and service.
 * FeedCabin then runs on every sample: when the server runs the cabin it only records the cockpit
 * seatbelt switch, and otherwise DecideCabin applies switch changes and the controller's own
 * updates locally; either way CabinNowAfter rebuilds a CabinNow snapshot. ShowCabin turns that
 * snapshot into the card and the to-do list, while the pilot's commands and the SetCabinSign,
 * Serve and CallDescent calls ask the CabinController and pass its answer through Said, so the
 * card shows the answer at once. MirrorCockpit pushes the sign to the sim's switch and recognises
 * the echo of that press by its timing.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelveRo.Contracts;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;
using BelveRo.Core.Pilot;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Online;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Pages;

/// <summary>The flight tracker: starting a leg, watching it fly, and flying it.</summary>
public sealed partial class FlightPageViewModel : ObservableObject
{
    private readonly SimConnectManager _sim;
    private readonly IFlightLogStore _logs;
    private readonly IAirportStore _airports;
    private readonly ITripService _trips;
    private readonly FuelGate _fuelGate;
    private readonly IPilotService _pilot;
    private readonly TrackingOptions _tracking;
    private readonly ComfortOptions _comfort;
    private readonly ReputationOptions _reputation;
    private readonly FlightQualityOptions _quality;
    private readonly ValidationOptions _validation;
    private readonly ILogger<FlightPageViewModel> _logger;
    private readonly ICharterBoardService? _board;
    private readonly SimBriefClient? _simBrief;
    private readonly SharedWorld _shared;
    private readonly FlightCheckOptions _checks;
    private readonly IFuelService? _fuel;
    private readonly FuelOptions _fuelOptions;
    private readonly ITripDossierService? _dossier;
    private readonly CharterOptions _charters;
    private readonly RatingOptions _ratings;
    private readonly CabinController _cabin;
    private readonly InflightOptions _inflight;
    private readonly ICabinService? _cabinService;
    private readonly IFlightShareService _shares;
    private readonly ToastService _toasts;
    private readonly ModelOptions _models;

    /// <summary>
    /// Written by CabinNowAfter on each sample and read by ShowCabin, Said and the tablet, so it is
    /// volatile to make every reader see the latest snapshot reference.
    /// </summary>
    private volatile CabinNow? _cabinNow;
    /// <summary>
    /// The switch position from the previous sample. It is null from the start of a leg until the
    /// first sample arrives, so DecideCabin only looks for a change from the second sample on, and
    /// MirrorCockpit does nothing before that.
    /// </summary>
    private bool? _cockpitSwitch;
    /// <summary>
    /// The sim time at which a mirror press was sent, with the position it asked for. While this is
    /// set, a switch change to _mirrorWanted is treated as the echo of that press. It is cleared
    /// when the echo arrives or once 3 seconds have passed.
    /// </summary>
    private DateTime? _mirrorAskedUtc;
    private bool _mirrorWanted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCabinNow))]
    private InflightCardView? _cabinCard;

    private PatternTracker? _pattern;
    private volatile PatternView? _patternView;

    private string? _checkrideShown;

    private volatile ComfortNow? _comfortNow;


    /// <summary>
    /// The cabin card hides as soon as a debrief exists, even if a snapshot is still held.
    /// </summary>
    public bool HasCabinNow => CabinCard is not null && Debrief is null;
    /// <summary>The debrief shows once the settled flight's debrief exists.</summary>
    public bool HasDebrief => Debrief is not null;

    public bool HasCheckride => Checkride is not null;

    /// <summary>
    /// The booked text shows only when checkride text exists but there is no checkride card to show
    /// it in.
    /// </summary>
    public bool ShowCheckrideBooked => CheckrideText.Length > 0 && !HasCheckride;

    /// <summary>The cabin's live state, for the tablet's own panels — its
    /// crew-facing load numbers and read-aloud lines. Null when the pilot is
    /// not flying.</summary>
    internal CabinNow? CabinNowForTablet => IsTracking ? _cabinNow : null;

    /// <summary>The pilot's cabin to-dos right now.</summary>
    internal IReadOnlyList<ActionStatus> CabinActionsAt(DateTime nowUtc)
    {
        // When nothing is being tracked or no sample has built a snapshot yet, the to-do list is
        // empty.
        var facts = CabinNowForTablet?.Facts;
        if (facts == null) return Array.Empty<ActionStatus>();
        return MidFlightActions.Cabin(facts, _inflight, _tracking.AnnouncementCoversMinutes, nowUtc);
    }

    private async Task LoadCabinLegAsync(ActiveFlight flight)
    {
        // The reset runs before the early return, so a non-charter leg or a disabled cabin still
        // starts from an empty leg, with mirroring allowed again and no stale switch position left
        // over from the last flight.
        var empty = CabinLeg.Empty;
        _cockpitSwitch = null;
        _mirrorCockpit = true;
        _mirrorAskedUtc = null;
        _cabinNotice = "";
        _signSource = "Charter Inc";
        _cabinLeg = empty;
        if (!_inflight.Enabled || flight.Purpose != FlightPurpose.Company) return;
        try
        {
            _cabinLeg = await _cabinService!.InflightLegAsync(flight.AircraftId);
            _logger.LogInformation(
                "Cabin for this leg: {Pax} passengers, catering {Catering}, galley {Galley}, attendant {Attendant}",
                _cabinLeg.Pax, _cabinLeg.Catering?.ToString() ?? "none", _cabinLeg.Galley, _cabinLeg.Attendant);
        }
        catch (Exception ex)
        {
            // If the read fails, the leg falls back to the empty leg instead of failing the start
            // of the flight.
            _cabinLeg = CabinLeg.Empty;
            _logger.LogWarning(ex, "The cabin's leg couldn't be read; the cabin service waits");
        }
    }

    private void FeedCabin(FlightTracker tracker, SimSample sample)
    {
        // With the cabin disabled or no passengers on board, the snapshot is dropped, so ShowCabin
        // shows no card and CabinActionsAt returns nothing.
        if (!_inflight.Enabled || !_cabinLeg.Passengers) { _cabinNow = null; return; }
        // When the server runs the cabin, no decision is made here. The switch is still recorded
        // so that MirrorCockpit knows the cockpit's position.
        if (ServerRunsCabin) _cockpitSwitch = sample.SeatbeltSwitchOn;
        else DecideCabin(tracker, sample);
        CabinNowAfter(tracker, sample);
    }

    private void DecideCabin(FlightTracker tracker, SimSample sample)
    {
        CabinAnswer? step = null;
        // Only a real change counts. The first sample of a leg just records the position, because
        // nothing has been seen before it.
        if (_cockpitSwitch is { } was && was != sample.SeatbeltSwitchOn)
        {
            if (_mirrorAskedUtc is not null && sample.SeatbeltSwitchOn == _mirrorWanted)
                // The echo of the press is the cockpit following, not a new call.
                _mirrorAskedUtc = null;
            else
                step = _cabin.FromCockpit(sample.SeatbeltSwitchOn, sample.WallUtc);
        }
        else step = _cabin.FollowCockpit(sample.WallUtc);
        if (step != null)
        {
            _cabinNotice = step.Text;
            if (step.Ok)
            {
                // A change accepted from the switch marks the sign as the cockpit's. SetCabinSign
                // marks it back as "Charter Inc".
                _signSource = "the cockpit";
                _logger.LogInformation("Seatbelt sign {State} from the cockpit", _cabin.SignOff ? "off" : "on");
            }
            else _logger.LogInformation("The cockpit's seatbelt switch isn't taken yet: {Text}", step.Text);
        }
        // The position is stored after the comparison, so the next sample is compared against this
        // one.
        _cockpitSwitch = sample.SeatbeltSwitchOn;
        // Example: a press is asked at 12:00:00 sim time. If a sample at 12:00:04 still shows no
        // echo (4 s is more than 3), mirroring stops for the rest of this flight.
        // LoadCabinLegAsync turns it back on for the next leg.
        if (_mirrorAskedUtc is { } asked2
            && (sample.WallUtc - asked2).TotalSeconds > 3)
        {
            _mirrorCockpit = false;
            _mirrorAskedUtc = null;
            _logger.LogInformation("The cockpit's seatbelt switch didn't follow the sim's event: the cockpit is left alone for this flight");
        }
        // The controller's update runs after the switch is handled and is told whether the phase
        // has reached Arrived. Any text it returns replaces the notice set by the switch.
        var turn = _cabin.Update(tracker.Result, _cabinLeg, tracker.Phase >= FlightPhase.Parked);
        if (turn != null) _cabinNotice = turn;
    }

    private void CabinNowAfter(FlightTracker tracker, SimSample sample)
    {
        // Scores the leg so far by building a flight log from the tracker's result, with an empty
        // id, and reading cabin facts from it. The last argument is true only before the Arrived
        // phase.
        var now = InflightRules.Score(InflightFacts.Of(FlightLogFactory.Create(tracker.Result, Guid.Empty, "????")),
            _cabinLeg.Scoring, _inflight, tracker.Phase < FlightPhase.Parked);
        // A null progress means no service is under way, and the fields below then fall back to
        // None, 0 and 0.
        var progress = _cabin.Progress(tracker.Result, _cabinLeg);
        var flying = !sample.OnGround;
        // Counts as taxiing only when on the ground, faster than the parked speed and in one of
        // the four phases listed. For example, 20 kt during Taxiing counts, but 20 kt in any other
        // phase on the ground does not.
        var ground = sample.OnGround && sample.GroundSpeedKt > _tracking.ParkedSpeedKt
            && tracker.Phase is FlightPhase.TaxiOut or FlightPhase.Takeoff or FlightPhase.Parked or FlightPhase.TaxiIn;
        string state, stateTone;
        if (flying)
        {
            // RoughNow is checked first, so rough air wins over the RMS test. Otherwise an RMS at
            // or above ChopRmsG shows light chop.
            if (tracker.Result.RoughNow) { state = "Rough air"; stateTone = "Bad"; }
            else if (tracker.Result.RoughRmsG >= _inflight.ChopRmsG) { state = "Light chop"; stateTone = "Warn"; }
            else { state = "Smooth"; stateTone = "Good"; }
        }
        else
        {
            state = ground ? "Taxiing" : "On the ground";
            stateTone = "Muted";
        }
        var sim = tracker.Result;
        // The same numbers feed two views: the card's fields, and a CabinFacts for the to-do list.
        // The facts also carry what blocks the sign, when each service ended, the latest
        // announcement and the time of the descent call.
        _cabinNow = new CabinNow(_cabin.SignOff, _signSource, state, stateTone,
            progress?.Item1 ?? InflightServing.None, progress?.Item2 ?? 0,
            progress?.Item3 ?? 0, _cabin.DrinksOver, _cabin.MealOver,
            tracker.AnnouncementsLeft, _tracking.AnnouncementsPerFlight,
            _cabin.DescentCalled, _cabinLeg, now.Items,
            now.Credit, now.Penalty,
            flying, tracker.Phase == FlightPhase.Cruise, _cabinNotice,
            ground,
            new CabinFacts(_cabin.SignOff, _cabin.SignBlocker(sample.WallUtc), progress?.Item1 ?? InflightServing.None, progress?.Item2 ?? 0,
                progress?.Item3 ?? 0, _cabin.DrinksOver, _cabin.MealOver,
                now.Items,
                Ended(sim.DrinksClock, sim.DrinksSpilledUtc), Ended(sim.MealClock, sim.MealSpilledUtc),
                tracker.AnnouncementsLeft, _tracking.AnnouncementsPerFlight,
                sim.Announcements.Count > 0 ? sim.Announcements[^1] : null, _cabin.DescentCalled, sim.DescentCallUtc,
                _cabinLeg, flying,
                tracker.Phase == FlightPhase.Cruise, ground, sim.RoughNow));
    }

    /// <summary>
    /// A spill time wins. Otherwise the end of the last clock span is used, and with no spans the
    /// result is null. Example: spans ending 10:05 and 10:20 with no spill give 10:20.
    /// </summary>
    private static DateTime? Ended(IReadOnlyList<ClockSpan> clock, DateTime? spilled)
        => spilled ?? (clock.Count > 0 ? clock[^1].To : null);

    /// <summary>Refresh the cabin's readout and the to-do list, from the same
    /// reading the card shows.</summary>
    private void ShowCabin()
    {
        // Once tracking stops, the card clears even though the last snapshot may still be held.
        var now = IsTracking ? _cabinNow : null;
        CabinCard = now is null ? null : CardOf(now, _inflight);
        var actions = CabinActionsAt(AppClock.UtcNow);
        // The list is replaced only when its items differ, so the bound list isn't swapped out on
        // every refresh.
        if (!actions.SequenceEqual(CabinActions)) CabinActions = actions;
    }

    internal CabinAnswer SetCabinSign(bool on)
    {
        // The tracker must exist as well as the flag, because the sign rules below depend on a
        // live flight.
        if (!IsTracking || _tracker == null) return new(false, "No flight is being tracked.");
        if (!_cabinLeg.Passengers) return new(false, "No passengers aboard this leg.");
        var step = _cabin.SetSign(on, AppClock.UtcNow, true);
        // A refused change still goes through Said, so its reason appears on the card.
        if (!step.Ok) return Said(step);
        _signSource = "Charter Inc";
        // The cockpit switch is pushed only after the controller accepted the change.
        MirrorCockpit(on);
        _logger.LogInformation("Seatbelt sign {State}", on ? "on" : "off");
        return Said(step);
    }

    /// <summary>
    /// The direction comes from the sign's current state: while the sign is off this sends
    /// "sign-on".
    /// </summary>
    [RelayCommand]
    private async Task ToggleCabinSignAsync()
        => await PressCabinAsync(_cabin.SignOff ? "sign-on" : "sign-off");

    [RelayCommand]
    private async Task ServeDrinksAsync() => await PressCabinAsync("serve-drinks");

    [RelayCommand]
    private async Task ServeMealAsync() => await PressCabinAsync("serve-meal");

    [RelayCommand]
    private async Task CallTurbulenceAsync() => await PressCabinAsync("announce");

    [RelayCommand]
    private async Task CallDescentNowAsync() => await PressCabinAsync("call-descent");

    [RelayCommand]
    private async Task RunCabinActionAsync(ActionStatus? action)
    {
        // A null action, or one that can't be pressed right now, is ignored.
        if (action is not { CanPress: true })
        {
            return;
        }

        // Both sign ids go through the toggle command instead of being passed straight on.
        if (action.Id is "sign-on" or "sign-off")
        {
            await ToggleCabinSignAsync();
            return;
        }

        await PressCabinAsync(action.Id);
    }

    /// <summary>Push the seatbelt switch on the sim machine to the sign's state —
    /// where a cockpit switch is connected as a joystick button, it follows the
    /// pilot's own sign. A sim that can't is told, once, not turned back on.</summary>
    private void MirrorCockpit(bool on)
    {
        // Returns early when mirroring is off for this flight, no switch position has been read
        // yet, or the switch already matches the sign. This way a press is never sent blind.
        if (!_mirrorCockpit || _cockpitSwitch is not { } current || current == on) return;
        _mirrorWanted = on;
        // Stamped with the sim's own clock, so the echo of the press is known by
        // its timing, not by what the sim reads at the time.
        _mirrorAskedUtc = _sim.LatestSample?.WallUtc ?? AppClock.UtcNow;
        _sim.ToggleSeatbeltSign();
    }

    internal CabinAnswer Serve(InflightServing kind)
    {
        if (!IsTracking || _tracker == null) return new(false, "No flight is being tracked.");
        // The aircraft counts as airborne only when a latest sample exists and is off the ground.
        // With no sample, it counts as on the ground.
        var step = _cabin.Serve(kind, _cabinLeg, _tracker.Phase, _sim.LatestSample is { OnGround: false });
        if (step.Ok) _logger.LogInformation("Cabin service started: {Kind}", kind);
        return Said(step);
    }

    internal CabinAnswer CallDescent()
    {
        if (!IsTracking || _tracker == null) return new(false, "No flight is being tracked.");
        // The same airborne test is used as for service: with no sample, the call is made as if on
        // the ground.
        var step = _cabin.CallDescent(_sim.LatestSample is { OnGround: false }, _cabinLeg);
        if (step.Ok) _logger.LogInformation("Descent called to the cabin at {Time:HH:mm:ss}Z", AppClock.UtcNow);
        return Said(step);
    }

    private CabinAnswer Said(CabinAnswer answer)
    {
        _cabinNotice = answer.Text;
        // Uses the remote snapshot when this PC shows a flight from elsewhere and isn't tracking
        // one itself. The copy carries the answer text and the current sign, so the card changes
        // before the next sample arrives.
        var card = (IsRemote && !IsTracking ? _remoteCabinNow : _cabinNow) is { } now
            ? now with { Notice = answer.Text, SignOff = _cabin.SignOff } : null;
        if (card != null) CabinCard = CardOf(card, _inflight);
        return answer;
    }

    internal static InflightCardView? CardOf(CabinNow? now, InflightOptions o) => CabinCards.Of(now, o);

    /// <summary>The SimBrief flight plan the pilot copied from the browser.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FillToPlanCommand))]
    private bool _canFillToPlan;
    private OfpSummary? _planForFuel;

    /// <summary>The latest SimBrief plan this session read, with the moment it was
    /// copied, so the ramp can warn when the weights differ and start from the
    /// ATC route rather than SimBrief's own. Null until one has been copied.</summary>
    private (DateTime At, SavedPlan Plan)? _latestOfp;

    private CancellationTokenSource? _cts;
    private FlightTracker? _tracker;
    private DateTime _lastUiUpdate;
    /// <summary>
    /// The tracker's view of the flight: null until a flight is tracked.
    /// </summary>
    private volatile TrackerView? _view;
    [ObservableProperty] private bool _hasRecentFlights;
    [ObservableProperty] private bool _isVoided;
    [ObservableProperty] private FlightLogView? _log;

    /// <summary>True while the flight has ended and the landing is being read —
    /// nothing to do but wait for the assessment to land, and cancel if they
    /// prefer to fly on.</summary>
    /// <summary>
    /// Holds a tracker, its flight and session together while the flight waits to be completed.
    /// </summary>
    private (FlightTracker Tracker, ActiveFlight Flight, FlightSessionClient Session)? _parked;

    /// <summary>The assessed result, shown before confirming.</summary>
    [ObservableProperty] private FlightDebriefView? _debrief;

    /// <summary>This leg's timing — when the gate door opened and closed, and
    /// the touchdown between — with the book time beside it once the leg's
    /// loaded, so the debrief shows what was flown in the time it was booked
    /// in.</summary>
    [ObservableProperty] private FlightTimes? _times;

    /// <summary>The loaded leg's airports, for the tinting — not views.</summary>
    private ActiveFlight? _shown;


    /// <summary>True while a flight is tracked elsewhere — on another PC, or by
    /// the tracker's own idle probe — and the live numbers are off the sim:
    /// only that connection's agent may end the flight.</summary>

    /// <summary>True when Start missed the imported aircraft idling at
    /// its registered gate. Restoring puts it there.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RestoreAircraftCommand))]
    private bool _isSuspended;

    private TripLeg? _mapLeg;
    private OfpDetails? _mapPlan;
    private DateTime _lastMapUpdate;
    private string? _mapDrawn;

    private (double FeetPerMinute, TouchdownSource Source)? _savedTouchdown;
    private TaskCompletionSource<ResumeKind?>? _resuming;
    private ResumeKind _resumeKind;
    private ActiveFlight? _takingUp;
    private string? _modelCaution;
    private string? _droppedLine;

    private const int RemoteRouteMax = 2000;
    private bool _twoPcs;
    private bool _heldElsewhere;
    private RemoteFlight? _remoteFlight;
    private FlightLiveState? _remoteLive;
    private SimCabin? _remoteCabin;
    private CabinNow? _remoteCabinNow;
    private DateTime _remoteLiveHeardUtc;
    private DateTime _remoteCabinHeardUtc;
    private Guid? _remoteEnded;
    private CancellationTokenSource? _remoteWatch;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTrackingCommand))]
    [NotifyPropertyChangedFor(nameof(ShowsStart))]
    [NotifyPropertyChangedFor(nameof(ShowsCabinButtons))]
    private bool _isRemote;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CompleteFlightCommand))]
    [NotifyPropertyChangedFor(nameof(ShowsComplete))]
    private bool _remoteParked;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTrackingCommand))]
    private bool _startsElsewhere;

    private volatile FlightSessionClient? _cabinSession;
    private DateTime _serverCabinAtUtc;
    private bool? _tabletCheckrideAnswer;
}
