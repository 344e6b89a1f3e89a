/*
 * Takes up a flight left open on this PC: the hold is taken first, the server's session is
 * opened again (a flight the server already closed is dropped with its outcome), the tracker is
 * rebuilt from the recording, and AgentRules.TakeUpOf decides whether it is tracked on or sent as
 * it stands. A failed reopen leaves the flight open and pauses the take-up for a minute.
 */
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Contracts;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Online;

namespace BelveRo.Agent;

internal sealed partial class AgentLoop
{
    /// <summary>
    /// Takes up the flight the marker names: tracked on from its recording, or sent when the
    /// rebuilt tracker says it is over or was stopped.
    /// </summary>
    private async Task TakeUpAsync(ActiveFlight attached, CancellationToken ct)
    {
        // As at a start, the hold comes before the desktop check.
        HoldFlight();
        if (DesktopOpen())
        {
            LetFlightGo();
            return;
        }

        // The flight streams again only if it streamed before.
        FlightSessionClient session = NewSession(stream: attached.Streamed);
        FlightSessionResponse? reopened;
        try
        {
            reopened = await session.ResumeAsync(attached.AircraftId, attached.Purpose, attached.RecordingFile, attached.SessionId, ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The flight stays open here, and the take-up is tried again after a minute.
            await session.DisposeAsync();
            LetFlightGo();
            _logger.LogWarning(exception, "Flight {File} couldn't be reopened on the server", attached.RecordingFile);
            _takeUpAfterUtc = AppClock.UtcNow + TimeSpan.FromMinutes(1);
            string why = exception is CharterApiException { Blockers.Count: > 0 } caught
                ? string.Join(" ", caught.Blockers)
                : "The server didn't take the flight back yet. It's asked again shortly.";
            Set(AgentState.Waiting, why);
            return;
        }

        // Any status other than Open is a flight the server already closed: the marker goes and
        // its outcome is said.
        if (reopened is not null && reopened.Status != "Open")
        {
            await session.DisposeAsync();
            LetFlightGo();
            ActiveFlightFile.ClearIf(attached.RecordingFile);
            _logger.LogInformation("Flight {File} was already {Status} on the server", attached.RecordingFile, reopened.Status);
            Say("Flight already sent", Outcome(reopened));
            return;
        }

        // The recording is replayed through a fresh tracker, and through the session so a
        // streamed flight's server hears it all.
        FlightTracker tracker = NewTracker();
        SimSample? last = FlightReplay.Replay(attached, tracker, session,
            message => _logger.LogWarning("Recording {File} ends with an unreadable line, ignored: {Message}", attached.RecordingFile, message));
        ActiveFlight flight = attached with
        {
            SessionId = session.Session?.Id ?? attached.SessionId,
            Streamed = session.Streamed,
        };
        CabinController cabin = new(_settings.Get<InflightOptions>());
        cabin.Reset();
        // The simulator's session carries on the recording's numbering when it is the same sim
        // flight, and follows it otherwise.
        FlightRun run = new(_sim!, tracker, flight, session, cabin, _settings.Get<InflightOptions>(), _logger)
        {
            Join = AgentRules.SameSimFlight(last, _seenSession, _seenSessionSinceUtc) ? last!.SimSession : null,
            Past = last?.SimSession,
        };

        TakeUpKind kind = AgentRules.TakeUpOf(flight, tracker);
        _logger.LogInformation("Flight {File} taken up: {Kind}", flight.RecordingFile, kind);
        if (kind == TakeUpKind.Track)
        {
            Begin(run);
            Say("Flight taken up", "The flight left open on this PC is tracked from here.");
            return;
        }

        // Over or stopped: sent as it stands (one that never left the stand is discarded there).
        _plan = null;
        _previous = null;
        _held = false;
        _runStop = new CancellationTokenSource();
        _run = run;
        _simHub?.Nudge();
        BeginSend(run);
    }
}
