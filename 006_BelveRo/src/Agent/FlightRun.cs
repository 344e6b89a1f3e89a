/*
 * Runs one flight from the simulator to completion or cancellation. Each sample is appended as
 * JSON to the flight's recording file, handed to the server session and cabin, and checked for
 * phase, touchdown, interruption and void changes, which are logged once each. A stored join and
 * take length shift the first stretch's sim-session number, once, before the cabin stamps it.
 * While the cabin is not run by the server, the cockpit's seatbelt switch drives the cabin sign.
 */
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Online;
using BelveRo.Sim.Tracking;

namespace BelveRo.Agent;

/// <summary>
/// One flight's telemetry: from SimConnect to its own recording file and the server's flight session, tracked on
/// the way, with the phase, touchdown, interruption and void changes logged.
/// </summary>
internal sealed class FlightRun(
    SimConnectManager sim,
    FlightTracker tracker,
    ActiveFlight flight,
    FlightSessionClient session,
    CabinController cabin,
    InflightOptions inflight,
    ILogger logger)
{
    /// <summary>The tracker that follows this flight.</summary>
    public FlightTracker Tracker => tracker;

    /// <summary>The active flight, with its recording file.</summary>
    public ActiveFlight Flight => flight;

    /// <summary>The server's flight session the samples go to.</summary>
    public FlightSessionClient Session => session;

    /// <summary>The flight's cabin: its seatbelt sign and the stamps on every sample.</summary>
    public CabinController Cabin => cabin;

    /// <summary>How this run's stretch joins an earlier one, applied once before the first sample is stamped.</summary>
    public int? Join { get; init; }

    /// <summary>The server's record of this take's length, used with <see cref="Join"/>.</summary>
    public int? Past { get; init; }

    /// <summary>Each sample, after the tracker and the session have taken it.</summary>
    public event Action<SimSample, FlightTracker>? Sampled;

    /// <summary>
    /// Tracks the flight, appending every sample to the recording file and the server's session, until the
    /// tracking session ends or <paramref name="ct"/> is cancelled.
    /// </summary>
    /// <returns>Whether the tracker is done with the flight.</returns>
    public async Task<bool> RunAsync(CancellationToken ct)
    {
        // The active flight is saved before the recording is opened, so the recording file already
        // has its flight on disk when samples start to arrive.
        Directory.CreateDirectory(AppPaths.RecordingsDirectory);
        var recording = Path.Combine(AppPaths.RecordingsDirectory, flight.RecordingFile);
        ActiveFlightFile.Save(flight);

        // These baselines come from the tracker's current state, so a resumed flight does not log
        // again a phase, touchdown or void it already had.
        var lastPhase = tracker.Phase;
        var touchdownLogged = tracker.Result.TouchdownFinal;
        var lastSuspended = tracker.IsSuspended;
        var lastVoid = tracker.Result.VoidReason;
        // Join and Past are copied to locals and cleared after the first stretch, so the shift is
        // computed exactly once per run.
        var join = Join;
        var past = Past;
        var shift = 0;

        try
        {
            // The file is opened in append mode, so a resumed flight adds to its earlier samples.
            // AutoFlush puts each line on disk as it is written.
            await using var recordingWriter = new StreamWriter(recording, append: true) { AutoFlush = true };
            // Each stretch is shifted by the same amount. With a shift of 2, a stretch whose sim
            // session is 1 is stamped as 3, and a shift of 0 leaves the stretch as it is.
            await Task.Run(() => TrackingSession.RunAsync(sim, tracker, FileRunSample, ct, stretch =>
            {
                if (join is not null || past is not null)
                {
                    shift = SimSessionJoin.Shift(join, past, stretch.SimSession);
                    (join, past) = (null, null);
                }

                return cabin.Stamp(shift == 0 ? stretch : stretch with { SimSession = stretch.SimSession + shift });
            }), ct);

            // Each sample goes to the file, then the session, then the cabin, and only then are
            // the tracker's changes compared and logged.
            void FileRunSample(SimSample sample)
            {
                SampleJson.Write(recordingWriter, sample);
                session.Add(sample, tracker);
                FollowCockpit(sample);

                if (tracker.Phase != lastPhase)
                {
                    logger.LogInformation(
                        "Phase {Phase} at {Time:HH:mm:ss}Z (GS {Gs:F0} kt, AGL {Agl:F0} ft)",
                        tracker.Phase, sample.WallUtc, sample.GroundSpeedKt, sample.AltitudeAglFt);
                    lastPhase = tracker.Phase;
                }

                // The touchdown line is logged once per landing. When TouchdownFinal goes false
                // again, the flag is re-armed for the next landing.
                if (tracker.Result is { TouchdownFinal: true, TouchdownDetail: { } touchdown } && !touchdownLogged)
                {
                    touchdownLogged = true;
                    logger.LogInformation("{Touchdown}", TouchdownRate.Line(touchdown, tracker.Result.TouchdownG));
                }
                else if (!tracker.Result.TouchdownFinal)
                {
                    // A flight that took off again: its next landing draws its own line.
                    touchdownLogged = false;
                }

                if (tracker.IsSuspended != lastSuspended)
                {
                    lastSuspended = tracker.IsSuspended;
                    // The last interruption is the one just opened when the flight is suspended,
                    // and the one just closed when it resumes, which gives the pause's length.
                    var interruption = tracker.Result.Interruptions[^1];
                    if (lastSuspended)
                        logger.LogWarning("Flight interrupted: {Reason}", interruption.Reason);
                    else
                        logger.LogInformation("Flight resumed at {Time:HH:mm:ss}Z after {Seconds:F0} s",
                            sample.WallUtc, (sample.WallUtc - interruption.StartUtc).TotalSeconds);
                }

                if (tracker.Result.VoidReason != lastVoid)
                {
                    lastVoid = tracker.Result.VoidReason;
                    logger.LogWarning("Flight voided: {Reason}", lastVoid);
                }

                Sampled?.Invoke(sample, tracker);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown.
        }

        // After a cancellation this still reports the tracker's state, so an incomplete flight
        // returns false.
        return tracker.IsComplete;
    }

    /// <summary>
    /// Keeps the cabin's seatbelt sign on the cockpit's switch, unless the server runs the cabin: an unchanged
    /// switch is followed, a changed one is taken over.
    /// </summary>
    private void FollowCockpit(SimSample sample)
    {
        // With inflight features off, the switch is not even tracked.
        if (!inflight.Enabled)
            return;

        // The switch is still recorded while the server runs the cabin, so a later flip is
        // measured against the latest position.
        if (session.CabinOnServer)
        {
            lastCockpitSwitch = sample.SeatbeltSwitchOn;
            return;
        }

        // The first sample (no last switch) or a changed switch calls FromCockpit. An unchanged
        // switch calls FollowCockpit. Only an answer with Ok set is logged.
        var answered = lastCockpitSwitch is { } last && last == sample.SeatbeltSwitchOn
            ? cabin.FollowCockpit(sample.WallUtc)
            : cabin.FromCockpit(sample.SeatbeltSwitchOn, sample.WallUtc);
        if (answered is { Ok: true })
            logger.LogInformation("Seatbelt sign {State} from the cockpit", cabin.SignOff ? "off" : "on");

        lastCockpitSwitch = sample.SeatbeltSwitchOn;
    }

    /// <summary>
    /// Null until the first sample, which is why the first comparison always takes the FromCockpit
    /// branch.
    /// </summary>
    private bool? lastCockpitSwitch;
}
