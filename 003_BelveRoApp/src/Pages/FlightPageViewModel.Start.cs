/*
 * Decides which flight Start tracking begins (a booked checkride, a freelance job in an operator's
 * aircraft, or a company flight in the pilot's own aircraft), opens a server session for it and
 * hands it to the tracking run. A stopped flight is either parked until Complete flight saves it,
 * saved straight away, or discarded on the server when it never blocked out. The unfinished flight
 * lives in the ActiveFlightFile marker, which is cleared only after a successful save or server
 * discard, so it can still be discarded or resumed later, including right after an update's
 * restart. The flight on screen, the parked flight and SavedText, the message shown to the pilot,
 * are shared by every path here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Serilog;
using BelveRo.App.Dialogs;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>Tracks the current flight off the sim, records it, and submits it.</summary>
public sealed partial class FlightPageViewModel : ObservableObject
{
    /// <summary>The checkride line: the rating or ratings, the airport and the school's name, and where to start tracking.</summary>
    internal static string CheckrideLine(Checkride ride) =>
        $"Checkride booked for the {RatingCodesText(ride.Rating)}{(string.IsNullOrEmpty(ride.AirportIcao) ? "" : $" at {ride.AirportIcao}{(ride.SchoolName is { Length: > 0 } name ? ride.AwayFromSchool ? $" ({name}'s instructor)" : $" ({name})" : "")}")}{(ride.Card is not null || !string.IsNullOrEmpty(ride.AirportIcao) ? ". Fly the pattern and the examiner's headings, off the runway into the wind" : "")}. Start tracking there{(ride.SchoolAircraft ? " in the school's aircraft" : "")}, and Start tracking asks whether it's the checkride.";

    /// <summary>
    /// Start is offered only when this app can track or the start happens elsewhere, and nothing
    /// else holds the page: no tracking under way, no unfinished flight in the marker, no parked
    /// flight waiting for Complete flight, and no remote flight.
    /// </summary>
    private bool CanStart() =>
        (CanTrack || StartsElsewhere) && !IsTracking && !HasUnfinishedFlight && !AwaitingCompletion && !IsRemote;

    /// <summary>
    /// Keeps tracker, flight and session together until CompleteFlightAsync takes them;
    /// AwaitingCompletion being true is what keeps CanStart false meanwhile.
    /// </summary>
    private void Park(FlightTracker tracker, ActiveFlight flight, FlightSessionClient? session)
    {
        _parked = (tracker, flight, session); _shown = flight; AwaitingCompletion = true; SavedText = "";
        _logger.LogInformation("Flight {File} parked: waiting for Complete flight", flight.RecordingFile);
    }

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private async Task CompleteFlightAsync()
    {
        // With nothing parked here but a flight parked remotely, completion is handed to that
        // other side instead.
        if (_parked is null && RemoteParked) { await CompleteElsewhereAsync(); return; }
        if (_parked is not var (tracker, flight, session)) return;
        // Cleared before the first await, so a repeated run finds nothing parked and can't save
        // the same flight twice.
        _parked = null;
        AwaitingCompletion = false;
        try
        {
            // The marker is cleared only when the save succeeds; a failed save leaves the flight
            // unfinished, so it can be discarded or resumed later. The session is disposed in
            // either case.
            if (await TrySaveAsync(tracker, flight, session)) ActiveFlightFile.Clear();
        }
        finally { if (session is not null) await session.DisposeAsync(); }
        // The view is rebuilt from the tracker whether or not the save succeeded.
        _view = TrackerView.Of(tracker);
        ShowTracker(_view);
    }

    /// <summary>The debrief of one flight, with the touchdown's source taken from the figure saved here when the two match.
    /// Null when there is no debrief or it can't be read.</summary>
    private async Task<FlightDebriefView?> DebriefAsync(Guid flightLogId)
    {
        try
        {
            var debrief = await _logs.DebriefAsync(flightLogId);
            if (debrief is null) return null;
            // The source is copied only on an exact match: a saved touchdown of -180 fpm and a
            // debrief of -180 take the saved source, while a debrief of -182 keeps its own.
            if (_savedTouchdown is { } saved && debrief.TouchdownFpm == saved.FeetPerMinute)
                debrief = debrief with { TouchdownSource = saved.Source };
            return FlightDebriefView.Of(debrief, _comfort, new FlightShareControl(_shares, _toasts, _logger, flightLogId));
        }
        catch (Exception e)
        {
            // A read failure is logged and reported as null, the same as having no debrief, so the
            // page simply shows none.
            _logger.LogWarning(e, "The flight's debrief couldn't be read");
            return null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartTrackingAsync()
    {
        // While the sim agent flies this account's flight, the page only refreshes the
        // unfinished-flight state and starts nothing.
        if (AgentFlying())
        {
            _logger.LogInformation("Start tracking waits: the sim agent holds this account's flight");
            SavedText = "The sim agent is starting a flight. Try again if it isn't handed over.";
            CheckUnfinishedFlight();
            return;
        }
        // When tracking can't run in this app but can start elsewhere, the whole start is handed
        // over.
        if (!CanTrack && StartsElsewhere) { await StartElsewhereAsync(); return; }
        ActiveFlight? flight;
        try
        {
            // Any exception while choosing the flight ends the start with its message in
            // SavedText.
            flight = await FlightToStartAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Starting tracking failed");
            SavedText = "Couldn't start tracking: " + e.Message;
            return;
        }
        if (flight is null) return;
        var session = await OpenSessionAsync(flight);
        if (session is null) return;
        // The session's id and streaming flag are stamped into the flight record before tracking
        // begins, so the flight carries them from then on.
        flight = flight with { SessionId = session.Session.Id, Streamed = session.Streamed };
        // Cabin state is reset so a new flight doesn't inherit the previous one's.
        _cabin.Reset();
        await RunTrackingAsync(NewTracker(_tracking, _validation), flight, session, null, null, null, null);
    }

    /// <summary>
    /// Feeds recorded samples through the tracker and the session, writes each one to the recording
    /// file, then runs the same tracking path a normal start uses.
    /// </summary>
    internal async Task TrackForTestsAsync(FlightTracker tracker, ActiveFlight flight, IReadOnlyList<SimSample> flown)
    {
        var session = await OpenSessionAsync(flight);
        // The message a failed session open left in SavedText becomes the exception's message.
        if (session is null) throw new InvalidOperationException(SavedText);
        flight = flight with { SessionId = session.Session.Id, Streamed = session.Streamed };
        Directory.CreateDirectory(AppPaths.RecordingsDirectory);
        // The writer is disposed before tracking runs, so the recording is complete on disk when
        // RunTrackingAsync reads or continues it.
        await using (var recording = new StreamWriter(Path.Combine(AppPaths.RecordingsDirectory, flight.RecordingFile)))
        {
            foreach (var sample in flown)
            {
                tracker.Process(sample);
                session.Replay(sample, tracker);
                SampleJson.Write(recording, sample);
            }
        }
        _cabin.Reset();
        await RunTrackingAsync(tracker, flight, session, null, null, null, null);
    }

    internal void StopForTests() => _cts?.Cancel();

    internal static FlightTracker NewTracker(TrackingOptions tracking, ValidationOptions validation) =>
        new(tracking.Copy(), validation.Copy());

    /// <summary>
    /// The answer is three-way: true flies the checkride, false flies a company flight, null
    /// cancels the start.
    /// </summary>
    private static bool? AskCheckride(Checkride checkride) =>
        AppDialog.Ask("Fly this as your " + RatingCodesText(checkride.Rating) + " checkride?\n\nCheckride: in the aircraft loaded in the sim, no trip, no company fuel.\nCompany flight: a normal flight.", "Checkride", "Company flight");

    /// <summary>The flight Start tracking begins: a booked checkride, a freelance job in an operator's aircraft, or a company flight
    /// in the pilot's own aircraft. Null, with the reason in SavedText, when none can start.</summary>
    private async Task<ActiveFlight?> FlightToStartAsync()
    {
        var checkride = await _pilot.BookedCheckrideAsync();
        if (checkride is not null)
        {
            // An answer already given on the tablet is used in place of the dialog.
            var answer = _tabletCheckrideAnswer ?? AskCheckride(checkride);
            // Cancelling ends the start with no message; answering false falls through to the trip
            // and company checks below.
            if (answer is null) return null;
            if (answer.Value)
            {
                // The airport check runs only when the checkride names an airport; the problem's
                // text is prefixed with where the checkride is.
                if (checkride.AirportIcao is { Length: > 0 } icao
                    && await AtAirportProblemAsync(icao, checkride.AwayFromSchool ? $"Your checkride is at {icao}, with {checkride.SchoolName}'s instructor" : $"Your checkride is at {icao} ({checkride.SchoolName})") is { } problem)
                {
                    SavedText = problem;
                    return null;
                }
                // The pattern is built from the sim's latest sample at the moment of starting.
                _pattern = await PlanCheckrideAsync(checkride, _sim.LatestSample);
                _patternView = _pattern?.View;
                // The recording name comes from the UTC start time, formatted yyyyMMdd-HHmmss with
                // a Z suffix; a checkride without an aircraft gets Guid.Empty.
                var checkrideFlight = new ActiveFlight($"flight-{AppClock.UtcNow:yyyyMMdd-HHmmss}Z.jsonl", checkride.AircraftId ?? Guid.Empty, AppClock.UtcNow,
                    FlightPurpose.Checkride, false, null, null, false, null, null);
                FuelStartText = "Checkride: " + RatingCodesText(checkride.Rating) + ".";
                _logger.LogInformation("Checkride tracking started ({Rating}); recording to {File}", checkride.Rating, checkrideFlight.RecordingFile);
                return checkrideFlight;
            }
        }

        var activeLeg = await ShowTripLegAsync(true, null);
        // With no active leg, the default pair leaves both trip and leg null, which fails every
        // pattern test below.
        var (trip, leg) = activeLeg ?? default;
        // Trip blockers are checked only for an active leg, and any one of them stops the start;
        // all of them are joined into the message.
        if (leg is { Status: LegStatus.Dispatched } && TripRules.StartBlockers(trip, leg, AppClock.UtcNow) is { Count: > 0 } blockers)
        {
            SavedText = string.Join(" ", blockers);
            return null;
        }
        // The crew check applies only to a company trip whose active leg hasn't blocked out yet;
        // the first crew member not aboard gives the message.
        if (leg is { Status: LegStatus.Dispatched, BlockOutUtc: null } && trip is { IsFreelance: false }
            && await _trips.ReadinessAsync(null) is { } ready
            && Readiness.CrewNotAboard(ready.Checks).FirstOrDefault() is { } notAboard)
        {
            SavedText = notAboard.Text;
            return null;
        }

        // The freelance path needs an operator aircraft id; a freelance trip without one falls
        // through to the pilot's own aircraft.
        if (trip is { IsFreelance: true, OperatorAircraftId: { } operatorAircraft })
        {
            if (await AtAirportProblemAsync(leg!.FromIcao, trip.OperatorAircraftRegistration + " waits at " + leg.FromIcao) is { } notWaiting)
            {
                SavedText = notWaiting;
                return null;
            }
            if (await WrongAircraftAsync(trip.OperatorAircraftType, trip.OperatorAircraftRegistration) is { } wrongType)
            {
                SavedText = wrongType;
                return null;
            }
            // The leg is linked to the flight only while it is active.
            var freelanceFlight = new ActiveFlight($"flight-{AppClock.UtcNow:yyyyMMdd-HHmmss}Z.jsonl", operatorAircraft, AppClock.UtcNow,
                FlightPurpose.Freelance, false, null, leg.Status == LegStatus.Dispatched ? (Guid?)leg.Id : null, false, null, null);
            _pattern = null;
            _patternView = null;
            FuelStartText = $"Freelance for {trip.OperatorName} in {trip.OperatorAircraftRegistration}, {AircraftLabels.Name(trip.OperatorAircraftType)}; the operator fuels it."
                + (_modelCaution is { } caution ? " " + caution : "");
            _logger.LogInformation("Freelance tracking started in {Registration}; recording to {File}", trip.OperatorAircraftRegistration, freelanceFlight.RecordingFile);
            return freelanceFlight;
        }

        // Company path: the pilot's primary aircraft must exist, be at its listed airport and
        // match the type loaded in the sim before fuel is checked.
        var aircraft = await _logs.PrimaryAircraftAsync();
        if (aircraft is null)
        {
            SavedText = "You have no aircraft yet. Accept a freelance job on the Charter board to fly an operator's aircraft.";
            return null;
        }
        if (await AtAirportProblemAsync(aircraft.LocationIcao, aircraft.Registration + " is at " + aircraft.LocationIcao) is { } notHere)
        {
            SavedText = notHere;
            return null;
        }
        if (await WrongAircraftAsync(aircraft.Type?.JetCardName, aircraft.Registration) is { } wrongAircraft)
        {
            SavedText = wrongAircraft;
            return null;
        }
        // A progress message shown while the fuel check runs; it is always replaced below.
        SavedText = "Checking fuel…";
        FuelGateResult fuel;
        try
        {
            fuel = await _fuelGate.PrepareAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Fuel check failed");
            // A thrown fuel check is turned into a result that can't start, so both failures end
            // the same way.
            fuel = new FuelGateResult(false, "Fuel check failed: " + e.Message + ". Tracking not started.");
        }
        if (!fuel.CanStart)
        {
            SavedText = fuel.Message;
            return null;
        }
        FuelStartText = fuel.Message + (_modelCaution is { } fuelCaution ? " " + fuelCaution : "");
        // A leg is linked only for a company trip with an active leg.
        var flight = new ActiveFlight($"flight-{AppClock.UtcNow:yyyyMMdd-HHmmss}Z.jsonl", aircraft.Id, AppClock.UtcNow,
            FlightPurpose.Company, false, null, trip is { IsFreelance: false } && leg is { Status: LegStatus.Dispatched } ? (Guid?)leg.Id : null, false, null, null);
        _pattern = null;
        _patternView = null;
        _logger.LogInformation("Tracking started for {Registration}; recording to {File}", aircraft.Registration, flight.RecordingFile);
        return flight;
    }

    /// <summary>
    /// Discard and resume both need an unfinished flight that the agent doesn't hold, and no
    /// tracking under way.
    /// </summary>
    private bool CanResume() => HasUnfinishedFlight && !IsTracking && !AgentHoldsFlight;

    /// <summary>Whether the sim agent is flying this signed-in account's flight.</summary>
    private static bool AgentFlying() => AppPaths.Game.IsSignedIn && AgentNames.AgentFlyingFor(AppPaths.DataDirectory, AppPaths.AccountDirectory);

    /// <summary>Looks for the unfinished flight again while the sim agent holds or flies one and nothing is being tracked or resumed.</summary>
    public void RefreshUnfinished() { if (!IsTracking && !ResumeFlightCommand.IsRunning && (AgentHoldsFlight || AgentFlying())) CheckUnfinishedFlight(); }

    /// <summary>
    /// Order decides ties: a handover wins over a tablet record, which wins over block-out; (false,
    /// true, true) gives TabletRecord.
    /// </summary>
    internal static ResumeKind KindOf(bool handedOver, bool tabletRecord, bool blockedOut)
        => handedOver ? ResumeKind.Joined : tabletRecord ? ResumeKind.TabletRecord : blockedOut ? ResumeKind.Waits : ResumeKind.Fresh;

    /// <summary>
    /// Completes the pending after-update task with how the flight was taken up, and drops it so
    /// later resumes report to nobody.
    /// </summary>
    private void Resumed(ResumeKind? kind)
    {
        _resuming?.TrySetResult(kind);
        _resuming = null;
    }

    /// <summary>Takes up, after an update's restart, the unfinished flight the update put down. Null when there is none to take up;
    /// otherwise a task that ends with how the flight was taken up.</summary>
    public Task<ResumeKind?>? ResumeAfterUpdate()
    {
        // Nothing is taken up while tracking or a resume is running, when no update left a flight
        // waiting, or while the agent flies.
        if (IsTracking || ResumeFlightCommand.IsRunning || !UpdateResume.Waiting || AgentFlying()) return null;
        var flight = ActiveFlightFile.Read(out var damaged);
        // The update's name is taken only when the marker reads undamaged.
        var name = damaged ? null : UpdateResume.Take();
        if (name is null) return null;
        // The unfinished-flight state is refreshed before the comparison, so the resume command
        // sees the current marker.
        CheckUnfinishedFlight(flight);
        // Only the very recording the update put down is taken up, and only if the resume command
        // can run now.
        if (flight is null || flight.RecordingFile != name || !ResumeFlightCommand.CanExecute(null)) return null;
        _logger.LogInformation("Taking up the flight {File} after the update", flight.RecordingFile);
        // Continuations run asynchronously, so whoever awaits the task doesn't run inside
        // TrySetResult.
        var resuming = new TaskCompletionSource<ResumeKind?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _resuming = resuming;
        // Not awaited; its outcome reaches the caller only through resuming.Task.
        ResumeAfterUpdateAsync(resuming, flight);
        return resuming.Task;
    }

    /// <summary>
    /// _takingUp marks the flight for the resume command while it runs. If Resumed already set a
    /// kind, the null set in the finally block has no effect.
    /// </summary>
    private async Task ResumeAfterUpdateAsync(TaskCompletionSource<ResumeKind?> resuming, ActiveFlight flight)
    {
        try
        {
            _takingUp = flight;
            await ResumeFlightCommand.ExecuteAsync(null);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "The flight taken up after the update stopped with an error");
        }
        finally { _takingUp = null; resuming.TrySetResult(null); }
    }

    private async Task SendStoppedAsync(FlightTracker tracker, ActiveFlight flight, FlightSessionClient session)
    {
        // The session is disposed when this method leaves, on every path.
        await using var sending = session;
        _view = TrackerView.Of(tracker); _shown = flight;
        // With no block-out the aircraft never left the stand, so the flight is discarded rather
        // than saved.
        if (!tracker.Result.BlockOutUtc.HasValue)
        {
            // An unreachable server keeps the flight as unfinished instead of losing it.
            if (session.Waiting)
            {
                SavedText = "The server (" + _shared.ServerName + ") can't be reached: the flight is kept. Try again when it answers.";
                CheckUnfinishedFlight(flight);
                return;
            }
            // The marker is cleared only when the server confirms the discard.
            if (await DiscardOnServerAsync(session, flight)) { ActiveFlightFile.Clear(); SavedText = "Discarded. The aircraft never left the stand, so nothing was recorded."; _logger.LogInformation("Stopped flight {File} discarded before block-out; nothing saved", flight.RecordingFile); }
            return;
        }
        if (await TrySaveAsync(tracker, flight, session)) ActiveFlightFile.Clear();
        ShowTracker(_view);
    }

    /// <summary>
    /// Writes the marker. File or permission errors are only logged, and the flight is returned
    /// either way so the caller carries on.
    /// </summary>
    private ActiveFlight Keep(ActiveFlight flight)
    {
        try
        {
            ActiveFlightFile.Save(flight);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(e, "Flight {File}'s marker couldn't be saved", flight.RecordingFile);
        }
        return flight;
    }

    /// <summary>
    /// Only an abandoned tracker changes anything: its time and reason are stored as the flight's
    /// stop and written to the marker; otherwise the flight comes back unchanged and unwritten.
    /// </summary>
    private ActiveFlight KeepStop(ActiveFlight flight, FlightTracker tracker) =>
        tracker.Abandoned is { } abandoned ? Keep(flight with { Stopped = new FlightStop(abandoned.Item1, abandoned.Item2) }) : flight;

    internal Func<DateTime, Task<IReadOnlyList<SimSample>>>? AskTablet { get; set; }

    [RelayCommand(CanExecute = nameof(CanResume))]
    private async Task DiscardFlightAsync()
    {
        ActiveFlight flight;
        // Load's result is assigned inside the test; a missing marker ends the discard.
        if (!HasUnfinishedFlight || (flight = ActiveFlightFile.Load()!) is null) return;
        if (AgentFlying()) { CheckUnfinishedFlight(); return; }
        if (!AppDialog.Confirm("Discard the unfinished flight?\n\nBefore touchdown it's aborted and counts as never having departed; after touchdown it's saved as landed where it was.", "Discard", "Keep")
            || !HasUnfinishedFlight) return;
        if (AgentFlying()) { CheckUnfinishedFlight(); return; }   // between the confirm and here
        // Cleared before the awaits that follow, so CanResume stays false while the discard runs.
        HasUnfinishedFlight = false;
        var session = await ReopenSessionAsync(flight); if (session is null) return;
        // An unreachable server restores the unfinished state so the flight can be discarded or
        // resumed later.
        if (session.Waiting) { await session.DisposeAsync(); SavedText = "The server (" + _shared.ServerName + ") can't be reached: the flight is kept. Discard or resume it when it answers."; CheckUnfinishedFlight(flight); return; }
        await using var sending = session;
        var tracker = Rebuild(flight, out _, session);
        // An existing abandonment keeps its time and reason; otherwise the discard itself is
        // recorded as the stop.
        if (tracker.Abandoned is null) tracker.Abandon(AppClock.UtcNow, "Unfinished flight discarded");
        // The stop is written before anything is sent, so a failed send still leaves it in the
        // marker.
        flight = KeepStop(flight, tracker);
        if (!tracker.Result.BlockOutUtc.HasValue)
        {
            if (await DiscardOnServerAsync(session, flight)) { ActiveFlightFile.Clear(); SavedText = "Discarded. The aircraft never left the stand, so nothing was recorded."; _logger.LogInformation("Unfinished flight {File} discarded before block-out; nothing saved", flight.RecordingFile); }
            return;
        }
        // After block-out the flight is saved as it stands; the marker is cleared and the view
        // shown only when the save succeeds.
        if (await TrySaveAsync(tracker, flight, session))
        {
            ActiveFlightFile.Clear();
            var view = TrackerView.Of(tracker);
            _view = view; _shown = flight;
            ShowTracker(view);
        }
    }

    /// <summary>
    /// Restore needs a suspended flight and a sim this app can track.
    /// </summary>
    private bool CanRestore() => IsSuspended && CanTrack;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAircraftAsync()
    {
        // The position restored is the last state the tracker view knew.
        var state = _view?.LastKnownState;
        if (state is null) return;
        if (!AppDialog.Confirm($"Move the aircraft back to where the flight was interrupted?\n\n{Describe(state)}\n\n"
            + (state.OnGround ? "" : "Have the same aircraft loaded with engines running; the sim will put it in the air at that speed. ") + "Autopilot, avionics and the flight plan aren't restored.",
            "Restore", "Cancel", acceptByDefault: false))
        { return; }
        try
        {
            // After the restore request the code waits a fixed five seconds before comparing the
            // sim's position with the saved one.
            _sim.Restore(state);
            RestoreText = "Restoring…";
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (_sim.LatestSample is { } after)
            {
                // The distance is in nautical miles; the altitude, fuel and speed differences go
                // only to the log.
                var moved = GeoMath.DistanceNm(state.Latitude, state.Longitude, after.Latitude, after.Longitude);
                var suspended = _view?.IsSuspended ?? false;
                _logger.LogInformation("Restore check: {Distance:F2} nm and {Alt:F0} ft from saved state; fuel {Fuel:F0} lb (saved {SavedFuel:F0}); IAS {Ias:F0} kt (saved {SavedIas:F0}); flight {Status}",
                    moved, after.AltitudeFt - state.AltitudeFt, after.FuelLb, state.FuelLb, after.IndicatedAirspeedKt, state.IndicatedAirspeedKt,
                    suspended ? "still suspended" : "resumed");
                // The tracker view still being suspended decides the message; a 2.34 nm gap shows
                // as 2.3 nm.
                RestoreText = suspended ? $"The aircraft is {moved:F1} nm from the saved position. Try Restore again, or check the warnings above." : "Restored. The flight continues.";
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Restore failed");
            RestoreText = "Restore failed: " + e.Message;
        }
    }
}
