/*
 * Links the flight page to flights started, flown or completed on another PC through the server,
 * and to a cabin the server may run. A background loop polls the server on a fixed delay. When a
 * remote flight closes, its outcome is fetched and shown, or the session is adopted again if it
 * has reopened. Presses going out use the ServerFlightPress and ServerCabinPress delegates, while
 * presses coming in from the server run the same commands as the desktop's buttons. Cabin state
 * from the server is taken only for the followed session and only in time order, under
 * _serverCabinGate.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;
using BelveRo.Core.Pilot;
using BelveRo.Data.Views;
using BelveRo.Online;

namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel
{
    /// <summary>
    /// Asks the server again and again whether another PC is flying a company flight, until the
    /// watch is cancelled.
    /// </summary>
    private async Task WatchRemoteAsync(CancellationTokenSource watch)
    {
        // One try covers the whole loop, so a cancel thrown by the delay or the check ends it
        // quietly, any other failure stops it after one warning, and the finally runs either way.
        try
        {
            // The flag is only checked between rounds; a cancel during the delay throws rather
            // than falling through here.
            while (!watch.IsCancellationRequested)
            {
                // The delay comes first, so the first check runs one full RemoteCheckEvery after
                // the watch opens, not at once.
                await Task.Delay(RemoteCheckEvery, watch.Token);
                await RestoreOpenFlightAsync(watch.Token);
            }
        }
        catch (OperationCanceledException) { /* the watch was stopped */ }
        catch (Exception ex) { _logger.LogWarning(ex, "Watching the flight on another PC stopped"); }
        finally
        {
            // Only the watch still registered is cleared, so a newer one opened meanwhile stays.
            if (ReferenceEquals(_remoteWatch, watch))
                _remoteWatch = null;
            // The token source is disposed by the loop that was handed it, after it has been
            // unregistered.
            watch.Dispose();
        }
    }

    /// <summary>A flight another PC was flying has closed: its outcome is read off the server
    /// and shown here.</summary>
    private async Task RemoteEndedAsync(Guid sessionId)
    {
        // Remembering the last closed session makes a second report of the same closure return
        // here, so its outcome is read and shown once.
        if (_remoteEnded == sessionId) return;     // the same closure, read twice
        _remoteEnded = sessionId;

        // The purpose is read from _remoteFlight before ClearRemote runs; a missing or unparsable
        // value becomes Free.
        var purpose = Enum.TryParse<FlightPurpose>(_remoteFlight?.Purpose, out var p) ? p : FlightPurpose.Freelance;
        ClearRemote();
        _logger.LogInformation("The company's flight on another PC ({Session}) closed", sessionId);
        if (!_shared.Shared) return;               // nothing shared to read the outcome from

        // The debrief was saved on the other PC: its numbers come from the server.
        try
        {
            var s = await _shared.Api.FlightAsync(sessionId);
            if (s.Status == "Open")
            {
                // It reopened between the two reads: adopt it rather than ending on nothing.
                _remoteEnded = null;
                TakeRemoteSession(s);
                return;
            }
            _savedTouchdown = null;
            var active = new ActiveFlight(s.ClientFlightId, s.AircraftId, s.OpenedUtc, purpose,
                false, s.Id, s.LegId, s.Streamed, null, null);
            SavedText = await OutcomeAsync(s, active, false);
            if (IsRemote) Debrief = null;
            await ShowTripLegAsync(true);
            await LoadRecentAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The flight on another PC closed, and its outcome couldn't be read");
            // _remoteEnded stays set after a failure, so a repeat report of this closure won't try
            // the read again.
            SavedText = "The flight on the other PC ended.";
        }
    }

    /// <summary>Starts a flight on the other PC through the server, with the choice made here.</summary>
    private async Task StartElsewhereAsync()
    {
        // Declared outside the try so it can be used after it; a failure while choosing ends the
        // start with a message instead of pressing.
        string? choice;
        try
        {
            choice = await ChoiceElsewhereAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "What to start on the other PC couldn't be read");
            SavedText = "Couldn't start the flight: " + _shared.Problem(ex);
            return;
        }
        // Null means the checkride question was dismissed, so nothing is sent.
        if (choice == null) return;

        SavedText = "Starting the flight on the other PC…";
        var (done, text) = await PressElsewhereAsync("start", choice);
        SavedText = text;
        // Only a press that went through asks the server about the remote flight at once, rather
        // than waiting for the watch's next round.
        if (done)
            await RestoreOpenFlightAsync();
    }

    /// <summary>What to start: a booked checkride when the captain takes it, the trip's
    /// dispatched leg, or a free flight. Null when the checkride question was dismissed.</summary>
    private async Task<string?> ChoiceElsewhereAsync()
    {
        // A booked checkride is offered first; answering no falls through to the trip leg.
        var booked = await _pilot.BookedCheckrideAsync();
        if (booked != null)
        {
            var asCheckride = AskCheckride(booked);
            if (asCheckride == null) return null;
            if (asCheckride.Value) return "checkride";
        }

        var next = await ShowTripLegAsync(true);
        // Example: when the trip's next leg has status Dispatched the choice is "company"; no leg,
        // or any other status, gives "free".
        return next?.Item2 is { Status: LegStatus.Dispatched } ? "company" : "free";
    }

    /// <summary>Completes the flight on the other PC through the server.</summary>
    private async Task CompleteElsewhereAsync()
    {
        // The id is taken before any await, so the outcome read afterwards belongs to the flight
        // that was pressed, whatever RemoteId holds by then.
        if (RemoteId is not { } sessionId) return;

        SavedText = "Completing the flight on the other PC…";
        var (done, text) = await PressElsewhereAsync("complete", null);
        SavedText = text;
        // If the watch has already seen this closure, RemoteEndedAsync stops at its guard, so the
        // outcome appears once.
        if (done)
            await RemoteEndedAsync(sessionId);
    }

    /// <summary>Sends a Start or Complete press to the server for the flight on another PC.</summary>
    private async Task<(bool Done, string Text)> PressElsewhereAsync(string action, string? choice)
    {
        // The delegate is read once, so the press runs the one seen here; null is treated as a
        // connection still being made.
        var press = ServerFlightPress;
        if (press == null)
            return (false, "Charter Inc is reconnecting to the server: press it again in a moment.");

        try
        {
            var (done, text) = await press(action, choice);
            _logger.LogInformation("{Action} pressed for the flight on another PC: {Text}", action, text);
            return (done, text);
        }
        catch (Exception ex) when (AnswerLost(ex))
        {
            _logger.LogWarning(ex, "{Action} for the flight on another PC went out, and its answer was lost", action);
            // A transport failure may come after the press went out, so the user is told to wait
            // for the result rather than press again.
            return (false, action == "start"
                ? "The answer was lost: the flight shows here once it starts."
                : "The answer was lost: its report shows here once it's completed.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Action} for the flight on another PC didn't reach the server", action);
            return (false, "The server didn't hear it: " + _shared.Problem(ex));
        }
    }

    /// <summary>The press may have reached the server even though its answer didn't come back.</summary>
    private static bool AnswerLost(Exception ex) =>
        ex is OperationCanceledException or IOException or WebSocketException
            or HttpRequestException or TimeoutException;

    internal bool ServerCabinOffered { get; set; }

    /// <summary>
    /// Takes a cabin action name and answers whether it worked and what to say; the shown code
    /// treats null as reconnecting.
    /// </summary>
    internal Func<string, Task<(bool Done, string Text)>>? ServerCabinPress { get; set; }

    /// <summary>The server runs the cabin of the flight followed here.</summary>
    private bool ServerRunsCabin => _cabinSession?.CabinOnServer ?? false;

    /// <summary>The session of the flight tracked here, or of the parked one.</summary>
    internal Guid? SessionNow => IsTracking ? _shown?.SessionId : _parked?.Item2.SessionId;

    /// <summary>
    /// Following a new session resets the newest cabin time to MinValue, so that session's first
    /// state is taken even if it is older than the last state of the session before.
    /// </summary>
    private void FollowSessionCabin(FlightSessionClient? session)
    {
        _cabinSession = session;
        lock (_serverCabinGate)
            _serverCabinAtUtc = DateTime.MinValue;
        if (ServerRunsCabin)
            _logger.LogInformation("The server runs this flight's cabin: its sign, service and calls are pressed there");
    }

    /// <summary>Takes the server's cabin state for the flight shown here, newest first.</summary>
    internal void TakeServerCabin(SimCabin cabin)
    {
        // State for another session is ignored, and so is any state while the cabin runs here.
        if (!ServerRunsCabin || _shown?.SessionId != cabin.SessionId)
            return;

        // The time check and its update happen together under the lock, so of two states arriving
        // at once an older one can't overwrite a newer; an equal time is still taken.
        lock (_serverCabinGate)
        {
            if (cabin.AtUtc < _serverCabinAtUtc) return;
            _serverCabinAtUtc = cabin.AtUtc;
        }

        // An unknown serving name falls back to None.
        var serving = Enum.TryParse<InflightServing>(cabin.Serving, out var s) ? s : InflightServing.None;
        _cabin.Adopt(new CabinState(cabin.SignOff, serving, cabin.Calls, cabin.DescentCalled,
            cabin.DrinksOver, cabin.MealOver, cabin.SignChangedUtc, cabin.SignChanges));
        (_cabinNotice, _signSource) = (cabin.Notice, cabin.SignSource);
    }

    /// <summary>One of the cabin's buttons: pressed here, or on the server when it runs the cabin
    /// or the flight is flown on another PC.</summary>
    internal async Task<CabinAnswer> PressCabinAsync(string action)
    {
        // Example: tracking here with the server's cabin, or not tracking while another PC flies,
        // sends the press to the server; tracking here with a local cabin, or nothing flown
        // anywhere, runs it here.
        if (!(IsRemote && !IsTracking) && !(ServerRunsCabin && IsTracking))
        {
            return action switch
            {
                "sign-on" => SetCabinSign(true),
                "sign-off" => SetCabinSign(false),
                "serve-drinks" => Serve(InflightServing.Drinks),
                "serve-meal" => Serve(InflightServing.Meal),
                "call-descent" => CallDescent(),
                "announce" => await AnnounceAnswerAsync(),
                _ => new CabinAnswer(false, "That isn't one of the cabin's buttons.")
            };
        }

        // The delegate is read once, as for flight presses; null means no connection yet.
        var press = ServerCabinPress;
        if (press == null)
            return Said(new CabinAnswer(false, "The server runs this cabin: Charter Inc is reconnecting to it."));

        // Any failure of the server's press becomes a failed answer with the problem's text, never
        // an exception to the caller.
        try
        {
            var (ok, text) = await press(action);
            _logger.LogInformation("Cabin {Action} on the server's cabin: {Text}", action, text);
            return Said(new CabinAnswer(ok, text));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cabin {Action} couldn't reach the server's cabin", action);
            return Said(new CabinAnswer(false, "The cabin didn't hear it: " + _shared.Problem(ex)));
        }
    }

    private async Task<CabinAnswer> AnnounceAnswerAsync()
    {
        // The cabin's announce button and the tablet share one set of rules about calls left and
        // being airborne.
        var (ok, text) = await AnnounceFromTabletAsync();
        return Said(new CabinAnswer(ok, text));
    }

    /// <summary>Sets the sim's seatbelt sign for the server's cabin, toggling it only when it
    /// isn't already where it should be.</summary>
    internal (bool Done, string Text) SetCockpitSign(bool on)
    {
        var text = on ? "The cockpit's seatbelt sign is on." : "The cockpit's seatbelt sign is off.";
        // Without a sample the switch's position is unknown, so nothing is toggled.
        if (_sim.LatestSample is not { } sample)
            return (false, "The sim isn't sending its state now.");
        // The sim only offers a toggle, so the switch is compared first; toggling a sign already
        // in place would flip it the wrong way.
        if (sample.SeatbeltSwitchOn == on)
            return (true, text);

        _sim.ToggleSeatbeltSign();
        _logger.LogInformation("The cockpit's seatbelt sign set {State} for the server's cabin", on ? "on" : "off");
        return (true, text);
    }

    /// <summary>
    /// A Start pressed through the server: refused while a flight is under way here, and for a
    /// trip leg only when it is still the trip's next one. The leg's read and the start share
    /// the time the press may wait.
    /// </summary>
    internal async Task<(bool Done, string Text)> StartFromServerAsync(Guid? legId, bool checkride,
        TimeSpan wait, string? purpose = null)
    {
        // Timing starts before the leg's read, so whatever the read uses is taken off the time
        // left for the start.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        if (IsTracking || AwaitingCompletion)
            return (false, "A flight is under way on Charter Inc: complete it first.");
        // A free flight is refused while the trip's next leg is dispatched: Start flies that leg.
        var free = !checkride && purpose == "free";

        // The leg is read only for a named leg or a free flight; a checkride goes straight to the
        // start.
        if (!checkride && (legId != null || free))
        {
            var leg = ShowTripLegAsync(true);
            using (var timeout = new CancellationTokenSource())
            {
                // The read races the wait; if the delay wins, the press is answered without
                // waiting for the read.
                if (await Task.WhenAny(leg, Task.Delay(wait, timeout.Token)) != leg)
                {
                    // The read still runs on and may fail after the answer: its failure is only logged.
                    leg.ContinueWith(t => _logger.LogDebug(t.Exception,
                            "The leg's read for an ordered Start failed after its answer"),
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                    return (false, "Charter Inc is still reading its next leg: press Start again.");
                }
                // When the read wins, the delay is cancelled so its timer doesn't run on; the
                // using block disposes the source.
                await timeout.CancelAsync();
            }
            // The read has already finished, so this doesn't wait; a failed read throws here.
            var fresh = await leg;
            if (free && fresh?.Item2?.Status == LegStatus.Dispatched)
                return (false, "The trip's next leg is dispatched: Start flies it.");
            // Example: a press for leg A after A was flown and B is next is refused, as is any
            // named leg when the trip has no next leg.
            if (!free && (fresh == null || fresh.Value.Item2.Id != legId))
                return (false, "Charter Inc's next leg isn't that one: open its Trip page.");
        }

        // Example: a 10 s wait with a 3 s read leaves 7 s for the start; if the read used all of
        // it, the press is refused.
        var left = wait - waited.Elapsed;
        return left > TimeSpan.Zero
            ? await StartFromTabletAsync(checkride, left)
            : (false, "Charter Inc is still reading its next leg: press Start again.");
    }

    /// <summary>Completes the parked flight for a press through the server; a press naming
    /// another flight than the one parked completes nothing.</summary>
    internal async Task<(bool Done, string Text)> FinishFromServerAsync(Guid? sessionId)
    {
        // Only two known, different ids refuse here; a null id or no parked flight goes on to the
        // completion, which refuses itself when nothing is parked.
        if (sessionId is { } id && _parked?.Item2.SessionId is { } parked && parked != id)
            return (false, "Charter Inc has another flight parked: complete it there.");
        return await CompleteFromTabletAsync();
    }

    /// <summary>
    /// Starts a flight with the same command the desktop's button runs, answering the checkride
    /// question with the given answer, and waits up to the given time for tracking to begin.
    /// </summary>
    internal async Task<(bool Done, string Text)> StartFromTabletAsync(bool? asCheckride, TimeSpan wait)
    {
        // The same guards as the desktop's button, so a press from elsewhere can't start what the
        // button couldn't.
        if (!CanTrack || !StartTrackingCommand.CanExecute(null))
            return (false, "Charter Inc can't start a flight now: open the Flight page there to see why.");

        // The answer is held in the field only while this start is being waited on, and cleared in
        // finally however the wait ends.
        _tabletCheckrideAnswer = asCheckride;
        Task run;
        try
        {
            run = StartTrackingCommand.ExecuteAsync(null);
            var waited = Stopwatch.StartNew();
            // The command isn't awaited: this checks every 200 ms until tracking begins, the
            // command ends or the wait runs out, and the command may go on running after it.
            while (!IsTracking && !run.IsCompleted && waited.Elapsed < wait)
                await Task.Delay(200);
        }
        finally { _tabletCheckrideAnswer = null; }

        if (IsTracking)
            return (true, "Tracking started: fly the flight.");
        // A command that ended without tracking stopped by itself, and its SavedText is passed on
        // as the reason.
        if (run.IsCompleted)
            // The start declined or answered early: its own words carry what went wrong.
            return (false, SavedText.Length > 0 ? SavedText : "Tracking didn't start.");
        // Still running after the wait means the start is held up on the desktop.
        return (false, "Charter Inc is waiting for an answer on the desktop.");
    }

    /// <summary>Completes the parked flight at Charter Inc's own debrief button.</summary>
    internal async Task<(bool Done, string Text)> CompleteFromTabletAsync()
    {
        // The same guards as the desktop's debrief button.
        if (!AwaitingCompletion || !CompleteFlightCommand.CanExecute(null))
            return (false, "There's no parked flight to complete.");

        await CompleteFlightCommand.ExecuteAsync(null);
        // A debrief counts as success; without one, the press succeeds only when no SavedText was
        // left, and that text otherwise serves as the reason.
        return Debrief != null
            ? (true, "Flight completed: its debrief is on the Flight tab.")
            : (SavedText.Length == 0, SavedText.Length > 0 ? SavedText : "Flight completed.");
    }

    /// <summary>A checkride is booked right now.</summary>
    internal bool CheckrideBooked => CheckrideText.Length > 0;

    /// <summary>The pattern view shown on this page.</summary>
    internal PatternView PatternNow => _patternView;

    /// <summary>
    /// Announces turbulence to the cabin on the flight being tracked here, counted against the
    /// flight's allowance of calls, and tells why when the call cannot be made.
    /// </summary>
    internal Task<(bool Done, string Text)> AnnounceFromTabletAsync()
    {
        // The tracker is captured once, so the checks and the call below use the same one.
        if (!IsTracking || _tracker is not { } tracker)
            return Task.FromResult((false, "No flight is being tracked."));
        // Zero calls left gets its own answer; any other refusal means the flight isn't airborne
        // and under way.
        if (!tracker.CanAnnounce)
            return Task.FromResult(tracker.AnnouncementsLeft == 0
                ? (false, "No calls left on this flight.")
                : (false, "The call is made in the air, on a flight under way."));

        // CanAnnounce has just been checked, so it is passed as true.
        var cabin = _cabin.CallTurbulence(tracker.CanAnnounce);
        if (cabin.Ok) MirrorCockpit(on: true);
        _logger.LogInformation("Turbulence announced to the cabin at {Time:HH:mm:ss}Z; {Left} calls left after it",
            AppClock.UtcNow, Math.Max(0, tracker.AnnouncementsLeft - 1));
        // Example: a 15-minute cover at 1420Z shows 1435Z; the time is added only when the call
        // went through.
        var until = AppClock.UtcNow.AddMinutes(_tracking.AnnouncementCoversMinutes);
        return Task.FromResult((cabin.Ok, cabin.Ok
            ? $"{cabin.Text} The bumps count less until {until:HHmm}Z."
            : cabin.Text));
    }

    /// <summary>
    /// The turbulence calls left on the tracked flight, and until when the latest one counts.
    /// Null when nothing is being tracked.
    /// </summary>
    internal (int Left, DateTime? Until)? Announcements =>
        IsTracking && _tracker is { } tracker ? (tracker.AnnouncementsLeft, tracker.WarnedUntil) : null;

    /// <summary>
    /// Changing the card also raises HasCabinNow.
    /// </summary>


    /// <summary>
    /// Changing the checkride card also raises HasCheckride and ShowCheckrideBooked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCheckride))]
    [NotifyPropertyChangedFor(nameof(ShowCheckrideBooked))]
    private CheckrideCardView? _checkride;

    /// <summary>
    /// Changing the comfort card also raises HasComfortNow and HasComfortGauges.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasComfortNow))]
    [NotifyPropertyChangedFor(nameof(HasComfortGauges))]
    private ComfortCardView? _comfortCard;



}
