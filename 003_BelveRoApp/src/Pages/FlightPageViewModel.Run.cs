/*
 * The tracking run and the resume. RunTrackingAsync follows one flight from the sim until the
 * tracker calls it complete or the pilot stops it: every sample goes to the recording file, the
 * server's session, the cabin, the checkride's grader and the comfort reading, and the first
 * block-out is recorded for the trips. A complete flight is parked for Complete flight; a stopped
 * one is parked where it landed, or aborted and sent as it stands. ResumeFlightAsync takes up the
 * unfinished flight the marker names: the session is opened again, the tracker rebuilt from the
 * recording, the tablet's record of the closed time taken up where it kept one, and the run goes
 * on from there; a flight already over or stopped is parked or sent.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Online;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel
{
    /// <summary>
    /// Tracks the flight until the tracker calls it complete or Stop tracking cancels the run.
    /// <paramref name="last"/> is the recording's last sample on a resume, <paramref name="takenUp"/>
    /// the samples the sim raised while the tablet's record was read, and <paramref name="join"/> and
    /// <paramref name="past"/> number this stretch's sim session on from the recording's
    /// (<see cref="SimSessionJoin.Shift"/>); a fresh start passes none of them.
    /// </summary>
    private async Task RunTrackingAsync(FlightTracker tracker, ActiveFlight flight, FlightSessionClient session,
        SimSample? last, TakenUp? takenUp, int? join, int? past)
    {
        // The marker is on disk before the recording grows, so a crash from here on leaves an
        // unfinished flight to resume.
        flight = Keep(flight);
        _shown = flight;
        _tracker = tracker;
        _view = TrackerView.Of(tracker);
        _comfortNow = null;
        Debrief = null;
        await LoadCabinLegAsync(flight);
        FollowSessionCabin(session);
        using var cts = new CancellationTokenSource();
        _cts = cts;
        var ct = cts.Token;
        SavedText = "";
        IsTracking = true;
        _logger.LogInformation("Tracking {File}{Resumed}", flight.RecordingFile, last is null ? "" : " from its recording");

        Directory.CreateDirectory(AppPaths.RecordingsDirectory);
        var recording = Path.Combine(AppPaths.RecordingsDirectory, flight.RecordingFile);
        var blockedOut = tracker.Result.BlockOutUtc.HasValue;
        // The shift is worked out once, on the first sample of the stretch.
        var joining = join is not null || past is not null;
        var shift = 0;
        // After a tablet record, the samples the sim raised meanwhile come first, in order.
        ISimSampleSource source = takenUp?.Live is not null ? new AfterTakeUp(_sim, takenUp) : _sim;
        try
        {
            // Appended, so a resumed flight adds to its earlier samples; each line is on disk as
            // it is written.
            await using var writer = new StreamWriter(recording, append: true) { AutoFlush = true };
            await Task.Run(() => TrackingSession.RunAsync(source, tracker, Record, ct, stretch =>
            {
                if (joining)
                {
                    shift = SimSessionJoin.Shift(join, past, stretch.SimSession);
                    joining = false;
                }
                return _cabin.Stamp(shift == 0 ? stretch : stretch with { SimSession = stretch.SimSession + shift });
            }), ct);

            void Record(SimSample sample)
            {
                SampleJson.Write(writer, sample);
                session.Add(sample, tracker);
                FeedCabin(tracker, sample);
                FeedPattern(sample);
                FeedComfort(tracker, sample);
                _view = TrackerView.Of(tracker);
                // The block-out is recorded once, where the aircraft left its stand.
                if (!blockedOut && tracker.Result.BlockOutUtc is { } outUtc)
                {
                    blockedOut = true;
                    _ = RecordBlockOutAsync(flight, (sample.Latitude, sample.Longitude), outUtc);
                }
                Tracked?.Invoke(sample, tracker, flight);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stop tracking.
        }
        catch (Exception e)
        {
            // The flight stays unfinished, to be resumed or discarded.
            _logger.LogError(e, "Tracking {File} stopped with an error", flight.RecordingFile);
            IsTracking = false;
            _cts = null;
            takenUp?.Live?.Dispose();
            SavedText = "Tracking stopped: " + e.Message + " The flight is kept: resume it to carry on.";
            await session.DisposeAsync();
            CheckUnfinishedFlight(flight);
            return;
        }
        IsTracking = false;
        _cts = null;
        takenUp?.Live?.Dispose();
        _view = TrackerView.Of(tracker);

        if (ParkedOnceDown(tracker, _view, flight, session)) return;
        // Stopped in the air or before take-off: the flight is aborted and sent as it stands.
        tracker.Abandon(AppClock.UtcNow, "Stopped by the pilot");
        flight = KeepStop(flight, tracker);
        await SendStoppedAsync(tracker, flight, session);
    }

    /// <summary>
    /// Over, or stopped once down: the landing counts, so the flight is parked for Complete flight
    /// and true comes back. False for a flight still short of that.
    /// </summary>
    private bool ParkedOnceDown(FlightTracker tracker, TrackerView view, ActiveFlight flight, FlightSessionClient session)
    {
        if (!tracker.IsComplete && view.Phase is not (FlightPhase.Landed or FlightPhase.Parked)) return false;
        Park(tracker, flight, session);
        ShowTracker(view);
        return true;
    }

    /// <summary>
    /// Takes up the unfinished flight: after an update's restart the one <see cref="ResumeAfterUpdate"/>
    /// names, otherwise the one the marker names.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanResume))]
    private async Task ResumeFlightAsync()
    {
        var flight = _takingUp ?? ActiveFlightFile.Load();
        if (flight is null || AgentFlying()) { CheckUnfinishedFlight(); return; }
        // Cleared before the awaits that follow, so the command stays off while the resume runs.
        HasUnfinishedFlight = false;
        var session = await ReopenSessionAsync(flight);
        if (session is null) return;
        flight = flight with { SessionId = session.Session?.Id ?? flight.SessionId, Streamed = session.Streamed };
        _cabin.Reset();
        var tracker = Rebuild(flight, out var last, session);

        // Stopped before Charter Inc closed: sent as it stands, or parked once down.
        if (flight.Stopped is not null || tracker.IsComplete)
        {
            _view = TrackerView.Of(tracker);
            _logger.LogInformation("Flight {File} taken up as it stood", flight.RecordingFile);
            // A flight over or stopped is carried on by nobody: the agent's hand-over mark goes.
            AgentHandOver.Clear();
            Resumed(ResumeKind.Parked);
            if (!ParkedOnceDown(tracker, _view, flight, session)) await SendStoppedAsync(tracker, flight, session);
            return;
        }

        TakenUp? takenUp = null;
        var joined = false;
        if (last is not null)
        {
            await ResumePatternAsync(flight, last);
            // The agent's hand-over mark that still bounds the recording's last moment, or the sim
            // still flying the recording's own session, is the same sim flight, joined where it
            // stands. The mark is taken (and gone) on every resume, so it is judged once.
            var handedOver = AgentHandOver.Take(flight.RecordingFile, last.WallUtc, AppClock.UtcNow, _sim.FlightSinceUtc);
            joined = handedOver || _sim.LatestSample is { } seen && seen.SimSession == last.SimSession && seen.WallUtc >= last.WallUtc;
            if (!joined) takenUp = await ReadTabletRecordAsync(flight, last, tracker, session);
        }
        _resumeKind = KindOf(joined, takenUp is not null, tracker.Result.BlockOutUtc.HasValue);
        _logger.LogInformation("Flight {File} taken up: {Kind}", flight.RecordingFile, _resumeKind);
        Resumed(_resumeKind);
        await RunTrackingAsync(tracker, flight, session, last, takenUp,
            joined ? last!.SimSession : null, last?.SimSession);
    }
}
