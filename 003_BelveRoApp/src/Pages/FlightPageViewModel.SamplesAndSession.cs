/*
 * Drives the flight page. Sim samples refresh the gauges, map and tracker readouts at a throttled
 * rate, and the class also manages a tracked flight's side on the server. A flight gets a server
 * session from OpenSessionAsync, or from ReopenSessionAsync using its stored session id. Both wrap
 * the client in Watched, so refusals and dropped samples reach SessionText. Before a start,
 * WrongAircraftAsync and AtAirportProblemAsync each return a problem message or null. At the end,
 * TrySaveAsync saves on the server and on failure puts the flight back as unfinished, and
 * SummaryAsync builds the text shown afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Contracts;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Online;
using BelveRo.Sim.Tracking;
using BelveRo.App.Dialogs;

namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel : ObservableObject
{
    /// <summary>
    /// Offered only while IsTracking is true. Confirming only cancels _cts; what happens next is up
    /// to whatever observes that token. Declining leaves tracking untouched, and with no _cts a
    /// confirmation does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsTracking))]
    private void StopTracking()
    {
        // The outcome differs, and the prompt says which.
        var outbound = _view?.Phase is FlightPhase.Landed or FlightPhase.Parked;
        var outcome = outbound
            ? "You've landed, so the flight is parked where it stands, its landing counted. Complete it then to settle it."
            : "The flight is aborted: the leg counts as never flown. Fly it again, or cancel the trip.";
        if (AppDialog.Confirm("Stop tracking?\n\n" + outcome, "Stop", "Keep flying", warning: true))
            _cts?.Cancel();
    }

    /// <summary>
    /// Returns true only once the server save succeeds. The touchdown reading is stored first, so
    /// it is set whether or not the save then throws.
    /// </summary>
    private async Task<bool> TrySaveAsync(FlightTracker tracker, ActiveFlight flight, FlightSessionClient? session)
    {
        // Kept only as a pair: if either the vertical speed or its source is missing, nothing is
        // kept, so -180 fpm with no source gives null.
        _savedTouchdown = tracker.Result.TouchdownVerticalSpeedFpm is { } fpm && tracker.Result.TouchdownSource is { } s
            ? (fpm, s)
            : null;

        try
        {
            // A null session is turned into an exception, so it takes the same path as a server
            // error: logged, reported and kept unfinished.
            await SaveOnServerAsync(tracker, flight, session ?? throw new InvalidOperationException("The flight has no session on the server."));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the flight failed; it stays unfinished");
            // The exception's own message is shown to the user between the two fixed sentences.
            SavedText = "Couldn't save the flight: " + ex.Message + " It's kept: resume it to try again.";
            // The flight is back to unfinished: let it be resumed or discarded.
            CheckUnfinishedFlight(flight);
            return false;
        }
    }

    /// <summary>Records where the aircraft blocked out, for its trips. Multileg and synthetic
    /// flights, or a flight without a position, record nothing, and a failure must never
    /// cost the flight itself.</summary>
    private async Task RecordBlockOutAsync(ActiveFlight flight, (double Latitude, double Longitude)? position, DateTime blockOutUtc)
    {
        // The deconstruction pattern both tests the nullable tuple and binds lat and lon, so a
        // null position returns before any call.
        if (flight.Purpose == FlightPurpose.Company || flight.Synthetic || position is not var (lat, lon))
            return;
        try
        {
            await _trips.BlockedOutAsync(flight.AircraftId, lat, lon, blockOutUtc);
        }
        catch (Exception ex)
        {
            // Only a warning: the exception is swallowed, so the caller carries on with the
            // flight.
            _logger.LogWarning(ex, "Recording the block-out failed");
        }
    }

    /// <summary>A problem message if the aircraft isn't at the named airport in the sim,
    /// or null when it is.</summary>
    private async Task<string?> AtAirportProblemAsync(string icao, string where)
    {
        // With no sample yet, the check passes rather than blocking; WrongAircraftAsync does the
        // same.
        var sim = _sim.LatestSample;
        if (sim is null)
            return null;

        // The named airport is passed as the candidate along with the configured radius. The
        // comparison below is an exact, case-sensitive match, so any other result, null included,
        // yields a problem message.
        var at = await _airports.ResolveAsync(sim.Latitude, sim.Longitude, [icao], _validation.AirportRadiusNm);
        return at == icao ? null
            : where + ". Load the flight there in MSFS 2024: the aircraft in the sim is " + (at is null ? "not at an airport" : "at " + at) + ".";
    }

    /// <summary>A problem message if the sim is flying a different aircraft type than the booked
    /// one, or null when they match (or the type can't be read from the sim).</summary>
    private async Task<string?> WrongAircraftAsync(string? expectedType, string registration)
    {
        // Cleared up front so an early return leaves no caution from an earlier check. It is
        // recomputed only when both a sample and an expected type exist.
        _modelCaution = null;
        var now = _sim.LatestSample;
        if (now is null || expectedType is null)
            return null;

        // The type is resolved from the sim's model and title strings; null means it couldn't be
        // identified.
        var flown = await _pilot.ResolveTypeAsync(now.AtcModel, now.AircraftTitle);
        _modelCaution = ModelCaution(flown, now.AircraftTitle, _models.Enabled);
        // An unidentified type passes with only the caution set, and so does an exact match.
        if (flown is null || flown == expectedType)
            return null;

        // Differing type codes are compared by their type ICAO groups, case-insensitively, so two
        // variants sharing a group pass. If either group is missing or empty the check passes too,
        // so only two known, differing groups produce the message.
        var group = await _logs.TypeIcaoAsync(flown);
        var expectedGroup = await _logs.TypeIcaoAsync(expectedType);
        return group is { Length: > 0 } && expectedGroup is { Length: > 0 } && !string.Equals(group, expectedGroup, StringComparison.OrdinalIgnoreCase)
            ? $"The sim has a {AircraftLabels.Name(flown)} loaded, but {registration} is a {AircraftLabels.Name(expectedType)}. Load a {AircraftLabels.Name(expectedType)}; another type voids the flight."
            : null;
    }

    /// <summary>
    /// A caution only when the type is unknown but the sim gave a non-empty title. The review hint
    /// is appended only when submissions are enabled.
    /// </summary>
    internal static string? ModelCaution(string? flown, string? title, bool submissionsOn)
        => flown is null && title is { Length: > 0 }
            ? "Charter Inc doesn't know the model in the sim (\"" + title + "\"): the logbook records the booked type." + (submissionsOn ? " Send it for review on the Sim models page." : "")
            : null;

    /// <summary>
    /// Builds a fresh tracker by replaying the flight's recording into it, passing on the optional
    /// session, and returns the last replayed sample through last. An unreadable trailing line is
    /// logged and ignored rather than failing the rebuild.
    /// </summary>
    private FlightTracker Rebuild(ActiveFlight flight, out SimSample? last, FlightSessionClient? session = null)
    {
        var tracker = NewTracker(_tracking, _validation);
        last = FlightReplay.Replay(flight, tracker, session,
            message => _logger.LogWarning("Recording {File} ends with an unreadable line, ignored: {Message}", flight.RecordingFile, message));

        // With the recording on disk, the cabin is restored from its last sample.
        // A service started and no longer under way is over.
        if (File.Exists(Path.Combine(AppPaths.RecordingsDirectory, flight.RecordingFile)) && last is not null)
            _cabin.Adopt(new CabinState(last.CabinSignOff, last.CabinServing, last.CabinCalls, last.DescentCalled,
                tracker.Result.DrinksStartedUtc is not null && last.CabinServing != InflightServing.Drinks,
                tracker.Result.MealStartedUtc is not null && last.CabinServing != InflightServing.Meal,
                null, 0));

        return tracker;
    }

    /// <summary>Reports whether there is an unfinished flight to resume or discard.</summary>
    internal void CheckUnfinishedFlight() => CheckUnfinishedFlight(ActiveFlightFile.Load());

    /// <summary>
    /// Sets the three unfinished-flight properties together from one flight; null clears both flags
    /// and empties the text. AgentHoldsFlight reflects AgentFlying at the moment of the call, so
    /// the wording can change between calls for the same flight.
    /// </summary>
    private void CheckUnfinishedFlight(ActiveFlight? flight)
    {
        HasUnfinishedFlight = flight is not null;
        AgentHoldsFlight = flight is not null && AgentFlying();
        UnfinishedText = flight is null
            ? ""
            : AgentHoldsFlight
                ? $"The sim agent is tracking the flight started {flight.StartedUtc:yyyy-MM-dd HH:mm} UTC. Charter Inc takes it up in a moment."
                : $"A flight started {flight.StartedUtc:yyyy-MM-dd HH:mm} UTC wasn't finished (Charter Inc was closed or crashed). " +
                  "Resume it to restore the aircraft and continue, or discard it.";
    }

    /// <summary>
    /// A one-line position and state readout. Flaps use the P0 format, so a handle value of 0.5
    /// shows as 50 percent.
    /// </summary>
    private static string Describe(SimSample s) =>
        $"{s.Latitude:F4}, {s.Longitude:F4}, {s.AltitudeFt:N0} ft{(s.OnGround ? " on the ground" : "")}, heading {s.HeadingTrueDeg:F0}°T, " +
        $"IAS {s.IndicatedAirspeedKt:N0} kt, fuel {s.FuelLb:N0} lb, gear {(s.GearDown ? "down" : "up")}, flaps {s.FlapsHandle:P0}";

    /// <summary>
    /// Starts with an outcome line, then adds comfort, quality, completion and not-applied lines,
    /// each on its own line and each skipped when absent.
    /// </summary>
    private async Task<string> SummaryAsync(FlightLog log, FlightPurpose purpose, string? completion, string? notApplied, bool brief = false)
    {
        // The type is looked up by name in the board's types. A missing or unknown name leaves
        // type null, which is still passed to the quality rating.
        var type = log.AircraftTypeName is not null && (await _board.TypesAsync()).TryGetValue(log.AircraftTypeName, out var t) ? t : null;
        // A brief summary, a multileg flight or an aborted one gets no quality rating.
        var quality = brief || purpose == FlightPurpose.Company || log.Outcome == FlightOutcome.Aborted
            ? null
            : FlightQuality.Rate(log, type, _quality);
        // Any outcome other than Valid or Aborted is reported as voided, with its reason.
        var base0 = log.Outcome switch
        {
            FlightOutcome.Valid => $"Flight saved: {log.DepartureIcao} → {log.ArrivalIcao}, valid.",
            FlightOutcome.Aborted => "Flight aborted before touchdown: it counts as never having departed.",
            _ => "Flight saved as voided: " + log.VoidReason,
        };
        // Comfort is added only for a full summary of a valid flight, and only when the rating
        // returns a value.
        return base0 +
               (!brief && log.Outcome == FlightOutcome.Valid && PassengerComfort.Rate(log, _comfort) is { } comfort ? "\n" + PassengerComfort.Line(comfort) : "") +
               (quality == null ? "" : "\n" + FlightQuality.Line(quality)) +
               (completion == null ? "" : "\n" + completion) +
               (notApplied == null ? "" : "\n" + notApplied);
    }

    /// <summary>
    /// Called for each sim sample. Throttling happens before switching to the UI thread, so skipped
    /// samples cause no dispatch.
    /// </summary>
    private void OnSample(SimSample s)
    {
        // The gauges refresh at most twice a second, once a second when the app is
        // in the background, and not at all while it is quiet.
        var now = AppClock.UtcNow;
        var appPresence = AppPresence.Level;
        // For example, at Low presence with the last update 700 ms ago, 700 < 1000 and the sample
        // is skipped; at normal presence the same sample clears the 500 ms bar.
        if (appPresence == PresenceLevel.Quiet || (now - _lastUiUpdate).TotalMilliseconds < (appPresence == PresenceLevel.Low ? 1000 : 500))
            return;
        // The timestamp is taken before the dispatch, and the map check below compares against the
        // same now.
        _lastUiUpdate = now;

        OnUi(() =>
        {
            if (IsRemote)
                return; // the gauges are showing the same flight from the server already
            AircraftText = s.AircraftTitle;
            // Vertical speed is flagged when airborne below 1000 ft above ground and descending
            // faster than 1000 fpm, e.g. -1200 fpm at 800 ft. The raw sample value drives this
            // test, while the shown figure goes through Fpm.
            var instruments = new[]
            {
                new Stat("Altitude", $"{s.AltitudeFt:N0} ft", s.OnGround ? "on the ground" : $"{s.AltitudeAglFt:N0} ft above ground"),
                new Stat("Ground speed", $"{s.GroundSpeedKt:N0} kt"),
                new Stat("Vertical speed", $"{Fpm(s.VerticalSpeedFpm):N0} fpm",
                    "", false, !s.OnGround && s.AltitudeAglFt < 1000 && s.VerticalSpeedFpm < -1000),
                new Stat("Fuel", $"{s.FuelLb:N0} lb"),
                new Stat("State", s.OnGround ? "On ground" : "Airborne", (s.EngineRunning ? "engines on" : "engines off") + (s.ParkingBrakeSet ? ", brake set" : "")),
            };
            // Compared element by element with SequenceEqual, and replaced only when some stat
            // differs.
            if (!instruments.SequenceEqual(Instruments))
                Instruments = instruments;

            // The map and the unfinished note refresh every two seconds at most.
            if ((now - _lastMapUpdate).TotalSeconds >= 2)
            {
                // Set inside the UI callback, on the same thread that calls ShowMap.
                _lastMapUpdate = now;
                ShowMap(s);
                RefreshUnfinished();
            }

            // While tracking with a tracker view, the tracker's warnings take over WarningText.
            // Otherwise the sim-rate, slew and pause states are listed, joined by two spaces: rate
            // 2 and paused gives "Sim rate 2x.  Paused."
            if (_view is { } view && IsTracking)
                ShowTracker(view);
            else
                WarningText = s.SimRate != 1 || s.SlewActive || s.Paused
                    ? string.Join("  ", new[] { s.SimRate != 1 ? $"Sim rate {s.SimRate:0.##}x." : null, s.SlewActive ? "Slew on." : null, s.Paused ? "Paused." : null }.Where(x => x is not null))
                    : "";
        });
    }

    /// <summary>
    /// Phase text reads Parked while AwaitingCompletion, otherwise the phase, marked Interrupted
    /// when suspended. Once tracking has ended it reads Finished with the phase.
    /// </summary>
    private void ShowTracker(TrackerView v)
    {
        IsSuspended = IsTracking && v.IsSuspended;
        PhaseText = AwaitingCompletion ? "Parked"
            : IsTracking ? (v.IsSuspended ? $"Interrupted ({v.Phase})" : $"{v.Phase}")
            : "Finished (" + v.Phase + ")";
        // Aborted counts as voided for IsVoided, though OutcomeText tells the two apart. A null
        // outcome or any other value reads "Valid so far".
        IsVoided = v.Outcome is FlightOutcome.Voided or FlightOutcome.Aborted;
        OutcomeText = v.Outcome switch
        {
            FlightOutcome.Voided => "VOIDED: " + v.VoidReason,
            FlightOutcome.Aborted => "ABORTED: never departed",
            FlightOutcome.Valid => "Valid",
            _ => "Valid so far",
        };
        WarningText = string.Join("  ", v.Warnings);
        var a = _shown;
        // Built only while a flight is held in _shown; otherwise Times is null.
        Times = a is null ? null : new FlightTimes(a.LegId, a.StartedUtc, v.BlockOut, v.Takeoff, v.Landing, v.BlockIn);
        ShowCheckride();
        ShowComfort();
        ShowCabin();
        var blockOut = Zulu(v.BlockOut);
        var takeoff = Zulu(v.Takeoff);
        var landing = Zulu(v.Landing);
        var blockIn = Zulu(v.BlockIn);
        var fuelOut = Lb(v.FuelOut);
        var fuelOff = Lb(v.FuelOff);
        var fuelOn = Lb(v.FuelOn);
        var fuelIn = Lb(v.FuelIn);
        var maxAlt = v.MaxAltitude is { } ma ? $"{ma:N0} ft" : "—";
        var touch = v.TouchdownFpm is { } ld ? $"{ld:N0} fpm" : "—";
        var paused = $"{v.PausedSeconds:N0} s";
        var interrupted = $"{v.InterruptedSeconds:N0} s";
        // G and its source are shown only alongside a touchdown rate. A G reading with no rate
        // gives empty strings, while the missing rate itself shows a dash.
        var g = v is { TouchdownFpm: not null, TouchdownG: { } tg } ? $"{tg:0.00} G" : "";
        var src = v is { TouchdownFpm: not null, TouchdownSource: { } tss } ? TouchdownRate.ShortWords(tss) : "";
        // Log's positional arguments must stay in this order.
        Log = new(blockOut, takeoff, landing, blockIn, fuelOut, fuelOff, fuelOn, fuelIn, maxAlt, touch, paused, interrupted, g, src);
    }

    /// <summary>
    /// Formatted as stored, without time-zone conversion, as 24-hour HH:mm:ss plus Z; a missing
    /// value shows a dash.
    /// </summary>
    private static string Zulu(DateTime? t) => t is { } v ? v.ToString("HH:mm:ss") + "Z" : "—";
    private static string Lb(double? v) => v is { } x ? $"{x:N0} lb" : "—";

    private void UpdateConnection()
    {
        // Tracking needs both a connected sim and a running flight.
        CanTrack = _sim.State == SimConnectionState.Connected && _sim.SimRunning;
        // Requires the two-PC setup, the flight held elsewhere, no local tracking and a non-null
        // ServerFlightPress.
        StartsElsewhere = _twoPcs && _heldElsewhere && !CanTrack && ServerFlightPress is not null;
        // The first case that applies wins: remote view, starting elsewhere, not connected, in a
        // flight, then connected but idle.
        ConnectionText = IsRemote
            ? RemoteLine()
            : StartsElsewhere ? (_heldSim ? "MSFS 2024 runs on another PC: Start flies the flight there." : "Waiting for MSFS 2024 on the other PC.") : _sim.State != SimConnectionState.Connected ? "Waiting for MSFS 2024…"
            : _sim.SimRunning ? "Connected to " + _sim.SimVersion + ", in a flight."
            : "Connected to " + _sim.SimVersion + ". Load a flight to start tracking.";
        // Gauges are emptied when the sim drops, except in remote view, where they show the
        // server's flight.
        if (_sim.State != SimConnectionState.Connected && !IsRemote)
            Instruments = [];
    }

    /// <summary>
    /// Reloads the eight most recent logs into RecentFlights, clearing it first.
    /// </summary>
    private async Task LoadRecentAsync()
    {
        var recentLogs = await _logs.RecentAsync(8);
        RecentFlights.Clear();
        foreach (var l in recentLogs)
        {
            // Block time needs both block times: out at 10:05 and in at 11:47 gives 1:42. A
            // 25-hour span shows as 25:00, since hours aren't wrapped.
            var time = l is { BlockOutUtc: { } o, BlockInUtc: { } i } ? i - o : (TimeSpan?)null;
            var blockTime = time is { } span ? $"{(int)span.TotalHours}:{span.Minutes:00}" : "—";
            RecentFlights.Add(new FlightRow(
                l.DepartureIcao + " → " + (l.ArrivalIcao ?? "?"),
                (l.IsSynthetic ? "synthetic, " : "") +
                l.Outcome switch
                {
                    FlightOutcome.Valid => "valid",
                    FlightOutcome.Aborted => "aborted before touchdown",
                    _ => "voided: " + l.VoidReason
                },
                blockTime,
                l.TouchdownVerticalSpeedFpm is { } ld ? $"{ld:N0} fpm" : "—",
                l.CreatedUtc.ToString("yyyy-MM-dd HH:mm") + "Z",
                l.Outcome != FlightOutcome.Valid ? "Bad" : l.IsSynthetic ? "Info" : "Good",
                l.AircraftTypeName is { } code ? AircraftLabels.Name(code) : l.SimAircraftTitle ?? "",
                l.Outcome switch
                {
                    FlightOutcome.Valid => l.IsSynthetic ? "Synthetic" : "Valid",
                    FlightOutcome.Aborted => "Aborted",
                    _ => l.VoidReason ?? "Voided"
                }));
        }

        HasRecentFlights = RecentFlights.Count > 0;
    }

    private static string RatingCodesText(string code)
        => BelveRo.Core.Pilot.RatingCodes.Phrase(code);

    /// <summary>
    /// Runs at once when already on the UI thread or when there is no application dispatcher.
    /// Otherwise it is queued, so callers must not rely on it having run by the time it returns.
    /// </summary>
    private static void OnUi(Action action)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) action();
        else d.BeginInvoke(action);
    }

    /// <summary>
    /// Hooks the client's Refused and SamplesDropped events to SessionText, both posted to the
    /// dispatcher, and returns the same client. _droppedLine is reset first so a line from an
    /// earlier client isn't shown again.
    /// </summary>
    private FlightSessionClient Watched(FlightSessionClient client)
    {
        _droppedLine = null;
        client.Refused += why => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Without a reason, the last dropped-samples line shows again.
            var what = client.Streamed ? "samples" : "positions";
            // A lost session, a closed one (its reason shown as given) and a temporary refusal
            // each get their own text.
            SessionText = why is null
                ? _droppedLine ?? ""
                : client.Lost
                    ? "The server has no such flight any more: the world was reset, or the company changed elsewhere. Its " +
                      what + " go nowhere. Complete it once parked, or discard it."
                    : client.Closed ? why
                    : $"The server isn't taking this flight's {what}: {why} " +
                      $"Charter Inc asks again every minute; the flight goes on.";
            // Logged only for actual refusals, not when one clears.
            if (why is not null)
                _logger.LogWarning("The server refused flight {File}'s positions: {Why}",
                    client.Session?.ClientFlightId, why);
        });
        // The dropped-samples line is kept, to show again when a refusal clears.
        client.SamplesDropped += why => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            SessionText = _droppedLine = why.Length > 0
                ? "The server dropped some samples it couldn't take. " + why
                : "The server dropped some samples it couldn't take.");
        return client;
    }

    /// <summary>
    /// Loops only to retry after the user agrees to discard the other open flight.
    /// FLIGHT_IN_PROGRESS is handled that way only on the first attempt; on a later one it falls to
    /// the general catch and ends. Every failure disposes the client before returning null.
    /// </summary>
    private async Task<FlightSessionClient?> OpenSessionAsync(ActiveFlight flight)
    {
        SavedText = "Opening the flight on the server…";
        for (var attempt = 0; ; attempt++)
        {
            // A fresh watched client for each attempt, since a failed one has been disposed.
            var client = Watched(new FlightSessionClient(_shared.Api, _shared.Tracker(), _checks)
                { Stream = true, ServerCabin = ServerCabinOffered });
            try
            {
                var session = await client.StartAsync(flight.AircraftId, flight.Purpose,
                    flight.RecordingFile);
                SavedText = "";
                _logger.LogInformation("Flight session {Session} opened on the server for {File}", session.Id, flight.RecordingFile);
                return client;
            }
            // Another flight is open on the server: offer to discard it, once, and try again.
            catch (CharterApiException e) when (e.Code == "FLIGHT_IN_PROGRESS" && attempt == 0)
            {
                await client.DisposeAsync();
                if (!AppDialog.Confirm(
                        "Discard the company's other open flight and start this one?\n\n" +
                        "It's open on the server: started on another PC, or one this PC lost. " +
                        "Discarded, it counts as never having departed.",
                        "Discard it", "Keep it", warning: true))
                {
                    SavedText = "Tracking not started: another flight is open on the server.";
                    return null;
                }
                try
                {
                    // If the server reports no current flight, nothing is discarded and the loop
                    // simply tries again.
                    var held = await _shared.Api.CurrentFlightAsync();
                    if (held is not null)
                        await _shared.Api.DiscardFlightAsync(held.Id);
                }
                catch (Exception discard)
                {
                    _logger.LogWarning(discard, "Discarding the other open flight failed");
                    SavedText = "Couldn't discard the other flight: " + _shared.Problem(discard);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The flight never opened: say why, the server's blockers first.
                await client.DisposeAsync();
                _logger.LogWarning(ex, "Opening the flight on the server failed");
                // The server's blockers, when present, replace the generic message entirely.
                var blockers = ex is CharterApiException { Blockers.Count: > 0 } ce ? ce.Blockers : null;
                SavedText = blockers is not null
                    ? string.Join(" ", blockers)
                    : "Couldn't open the flight on the server: " + _shared.Problem(ex) + " Tracking not started.";
                return null;
            }
        }
    }

    /// <summary>
    /// Streams only if the flight streamed before. Returns a client for an open session, or for a
    /// null session when the server can't be reached. Returns null when the session was already
    /// closed or the resume failed.
    /// </summary>
    private async Task<FlightSessionClient?> ReopenSessionAsync(ActiveFlight flight)
    {
        var client = Watched(new FlightSessionClient(_shared.Api, _shared.Tracker(), _checks)
            { Stream = flight.Streamed });
        try
        {
            var session = await client.ResumeAsync(flight.AircraftId, flight.Purpose,
                flight.RecordingFile, flight.SessionId);
            // Any status other than Open counts as closed. The local file is cleared before the
            // outcome text is built and the recent flights reload.
            if (session is not null && session.Status != "Open")
            {
                // The flight was already closed on the server: the local flight is
                // dropped and its outcome reported.
                var closed = session;
                await client.DisposeAsync();
                ActiveFlightFile.Clear();
                SavedText = await OutcomeAsync(closed, flight, false);
                _logger.LogInformation("Flight {File} was already {Status} on the server", flight.RecordingFile, closed.Status);
                await LoadRecentAsync();
                return null;
            }

            if (session is null)
                // The shared world can't be reached: the session opens again when it answers.
                _logger.LogWarning("Flight {File} resumed while the shared world can't be reached: its session opens again when it answers", flight.RecordingFile);
            return client;
        }
        catch (Exception ex)
        {
            // The flight stays unfinished, to be resumed again.
            await client.DisposeAsync();
            _logger.LogWarning(ex, "Reopening flight {File} on the server failed", flight.RecordingFile);
            var blockers = ex is CharterApiException { Blockers.Count: > 0 } ce ? ce.Blockers : null;
            SavedText = blockers is null
                ? "Couldn't reach the flight on the server: " + _shared.Problem(ex) + " It's kept: try again."
                : "The server won't take the flight back: " + string.Join(" ", blockers);
            // Marks the flight as unfinished again, so it can be resumed or discarded.
            CheckUnfinishedFlight(flight);
            return null;
        }
    }
}
