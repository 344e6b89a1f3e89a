/*
 * Handles the server side of this page: settling a finished flight on the company server,
 * discarding it there, and offering again an open flight whose local marker was lost. It also
 * mirrors a company flight flown on another PC. Pushed sessions, live samples and cabin reports
 * arrive through TakeRemoteSession, TakeRemoteLive and TakeRemoteCabin. Each is dropped unless a
 * second PC is known, the session isn't this PC's own and it isn't the one last ended. What
 * survives is stored in the _remote fields, drawn by ShowRemote and followed by WatchRemote until
 * ClearRemote cancels the watch and restores this PC's own view.
 */
using System.IO;

using System.IO.Compression;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Contracts;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Online;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// Keeping the flight log on the company's server, and showing a company flight flown on another PC.
/// <para>
/// A flight is settled on the server when it is open there: the server's reply is shown, and a held flight
/// sends its recording when the server asks for it.
/// </para>
/// <para>
/// A company flight flown on another PC is followed off the server's session and its live samples: its
/// phase, outcome, instruments, comfort, cabin and route line show on this screen.
/// </para>
/// </summary>
public sealed partial class FlightPageViewModel : ObservableObject
{
    /// <summary>
    /// A flight this app remembers but the server doesn't: the marker was lost while the flight was open.
    /// If the server has this install's open flight and its recording is on this PC, the offer is made
    /// again; nothing if either isn't true.
    /// </summary>
    private async Task RecoverLostFlightAsync()
    {
        // Recovery runs only when nothing is tracking, no marker is on disk, the marker is flagged
        // as lost and the server is shared.
        if (IsTracking || ActiveFlightFile.Load() is not null || !ActiveFlightFile.Lost || !_shared.Shared) return;

        try
        {
            FlightSessionResponse? session = await _shared.Api.CurrentFlightAsync();
            // The marker is read again after the await, because one may have been written while
            // the server was being asked; an existing marker always wins.
            if (session is null || ActiveFlightFile.Load() is not null) return;

            // The recording, validated as the marker is (an active-flight.json isn't trusted past the name).
            string clientFlightId = session.ClientFlightId;
            // Path.GetFileName drops any directory part, so an id such as "a/b" becomes "b", no
            // longer equals the id, and is refused; only a bare file name inside
            // RecordingsDirectory is accepted.
            string recording = Path.GetFileName(clientFlightId);
            if (recording != clientFlightId ||
                !File.Exists(Path.Combine(AppPaths.RecordingsDirectory, recording)) ||
                !Enum.TryParse(session.Purpose, out FlightPurpose purpose))
            {
                return;
            }

            // The rebuilt marker takes the server session's id, leg, open time and streamed flag,
            // with Synthetic always false, so the flight resumes as that session.
            ActiveFlightFile.Save(new ActiveFlight(
                recording, session.AircraftId, session.OpenedUtc, purpose,
                Synthetic: false,
                SessionId: session.Id, session.LegId, session.Streamed));
            _logger.LogWarning("The flight marker was lost: flight {File} offered again from its session {Session}, open on the server",
                clientFlightId, session.Id);
        }
        catch (Exception ex)
        {
            // Quiet: the next check asks again.
            _logger.LogWarning(ex, "The flight marker was lost, and the server's open flight couldn't be read");
        }
    }

    /// <summary>
    /// Discards the open flight on the server; true when done. When that fails the flight is kept and
    /// offered again.
    /// </summary>
    private async Task<bool> DiscardOnServerAsync(FlightSessionClient client, ActiveFlight flight)
    {
        // Any exception from the server is caught here; the caller only sees false.
        try
        {
            await client.DiscardAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Discarding the flight on the server failed");
            SavedText = "Couldn't discard the flight on the server: " + _shared.Problem(ex) + " It's kept: discard it again.";
            // The flight is handed to CheckUnfinishedFlight so it is offered again, as the summary
            // says.
            CheckUnfinishedFlight(flight);
            return false;
        }
    }

    /// <summary>Logging the open flight on the server and settling it there; one reply is shown.</summary>
    private async Task SaveOnServerAsync(FlightTracker tracker, ActiveFlight flight, FlightSessionClient client)
    {
        // This text stays on screen for as long as FinishAsync is awaited; an exception from
        // FinishAsync leaves this method and goes to the caller.
        SavedText = "Sending the flight to the server… retrying until it answers (if Charter Inc closes first, at the next resume).";

        // When asked: its recording, gzipped
        FlightSessionResponse session = await client.FinishAsync(tracker);
        // sent turns true only after an upload succeeds. A failed upload is logged and not
        // rethrown, so the server's reply is still shown.
        bool sent = false;
        if (session.RecordingWanted)
        {
            try
            {
                await client.UploadRecordingAsync(Gzipped(flight.RecordingFile));
                sent = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Sending the recording of held flight {Session} failed", session.Id);
            }
        }

        _logger.LogInformation("Flight {Session} ({File}) is {Status} on the server{Note}{Problems}",
            session.Id, flight.RecordingFile, session.Status,
            string.IsNullOrEmpty(session.Note) ? "" : ": " + session.Note,
            session.Problems.Count > 0 ? "; held for: " + string.Join(" ", session.Problems) : "");

        // OutcomeAsync builds the wording from the reply; sent decides which of the Held texts
        // about the recording is chosen.
        SavedText = await OutcomeAsync(session, flight, sent);

        // The picture as the server now has it
        await ShowTripLegAsync();
        await LoadRecentAsync();
    }

    /// <summary>
    /// Turns the server's status string into the one reply shown; statuses other than the four
    /// named are echoed in brackets.
    /// </summary>
    private async Task<string> OutcomeAsync(FlightSessionResponse session, ActiveFlight flight, bool recordingSent)
    {
        switch (session.Status)
        {
            // The settled log is looked up among the 10 most recent logs. If the server's
            // FlightLogId isn't among them, or is absent, the plain settled text with the note is
            // shown instead of the summary.
            case "Settled":
            {
                // Settled: the same wording as settling here, with the debrief of the log the server reports
                FlightLog? log = session.FlightLogId is { } id
                    ? (await _logs.RecentAsync(10)).FirstOrDefault(l => l.Id == id)
                    : null;
                // Debrief is set only when the log is found, and SummaryAsync is told whether one
                // was produced.
                if (log is not null) Debrief = await DebriefAsync(log.Id);
                return log is null
                    ? "The server settled the flight." + Line(session.Note)
                    : await SummaryAsync(log, flight.Purpose, session.Note, null, Debrief is not null);
            }
            case "Held":
                // The problems are joined with spaces. The recording sentence is chosen in order:
                // sent, else wanted but failed, else nothing.
                return "The server holds the flight for review: " + string.Join(" ", session.Problems) +
                    (recordingSent ? " Its recording went with it." : session.RecordingWanted ? " Its recording couldn't be sent." : "") +
                    " It's applied to the trip once reviewed.";
            case "Abandoned":
                return "Flight discarded: it counts as never having departed.";
            case "Rejected":
                return "The flight was reviewed and voided." + Line(session.Note);
            default:
                return "The server has the flight (" + session.Status + ").";
        }
    }

    /// <summary>
    /// Puts the note on its own line: "x" gives "\nx", while null or empty adds nothing.
    /// </summary>
    private static string Line(string? text) => string.IsNullOrEmpty(text) ? "" : "\n" + text;

    /// <summary>The flight's recording, as the server wants it: gzipped.</summary>
    private static byte[] Gzipped(string recordingFile)
    {
        // The GZipStream sits in the inner using so it is disposed, writing its final block,
        // before ToArray reads output; leaveOpen keeps output open for that read.
        using var output = new MemoryStream();
        using (var gz = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var source = new FileStream(Path.Combine(AppPaths.RecordingsDirectory, recordingFile),
                   FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            source.CopyTo(gz);
        }

        return output.ToArray();
    }

    internal Func<string, string, Task<(bool, string?)>>? ServerFlightPress { get; set; }

    /// <summary>
    /// Which of start and complete the page offers: a flight parked on another PC can be completed here too.
    /// </summary>
    public bool ShowsStart => !AwaitingCompletion && !IsRemote;
    public bool ShowsComplete => AwaitingCompletion || RemoteParked;
    /// <summary>The cabin's buttons, in the cases PressCabinAsync serves: tracked here, or flown on another PC.</summary>
    public bool ShowsCabinButtons => IsTracking || IsRemote;
    /// <summary>
    /// Same rule as ShowsComplete.
    /// </summary>
    private bool CanComplete() => AwaitingCompletion || RemoteParked;

    /// <summary>
    /// The session record's id is preferred; a live sample's SessionId is used when only samples
    /// have arrived.
    /// </summary>
    private Guid? RemoteId => _remoteFlight?.Id ?? _remoteLive?.SessionId;

    /// <summary>
    /// A flight of this PC's making (or standing), one a remote company one must never show over; the
    /// unfinished marker too, so a dropped flight isn't replaced before its chance to resume has come.
    /// </summary>
    private bool OwnFlightNow => IsTracking || AwaitingCompletion || HasUnfinishedFlight;
    /// <summary>
    /// While this PC has its own flight every session counts as its own; otherwise only the session
    /// matching _shown's SessionId does.
    /// </summary>
    private bool Own(Guid sessionId) => OwnFlightNow || _shown?.SessionId == sessionId;

    /// <summary>
    /// What the server says about this install and its other ends: a second PC alive, the sim held
    /// elsewhere, and whether that is the sim.
    /// </summary>
    internal void SimHeld(bool twoPcs, bool elsewhere, bool elsewhereSim = true)
    {
        // arrived is true only on the change from one PC to two, so RestoreOpenFlightAsync starts once
        // per arrival rather than on every report.
        bool arrived = twoPcs && !_twoPcs;
        _twoPcs = twoPcs;
        _heldElsewhere = elsewhere;
        _heldSim = elsewhereSim;
        // Losing the second PC drops the whole mirror at once.
        if (!twoPcs) ClearRemote();
        UpdateConnection();
        if (arrived) _ = RestoreOpenFlightAsync();
    }

    /// <summary>
    /// The company's flight, in the air on another PC: its `live` updates. Another remote company one is
    /// watched (that PC's), a flight of this one's own never is.
    /// </summary>
    internal void TakeRemoteLive(FlightLiveState state)
    {
        // A session equal to _remoteEnded is refused, so late samples from a flight already ended
        // can't bring it back.
        if (!_twoPcs || Own(state.SessionId) || state.SessionId == _remoteEnded) return;

        // A late sample never rolls back a newer live one
        var knew = _remoteLive;
        // A sample older than the one held for the same session is dropped; an equal AtUtc still
        // passes.
        if (knew is not null && knew.SessionId == state.SessionId && state.AtUtc < knew.AtUtc) return;

        // When a different session starts, the old one is ended first. The new session's cabin, if
        // already heard, is saved around RemoteEndedAsync and restored afterwards.
        if (RemoteId is { } shown && shown != state.SessionId)
        {
            // The cabin already heard for the new session survives the old one's end
            SimCabin? cabin = _remoteCabin is { } c && c.SessionId == state.SessionId ? c : null;
            RemoteEndedAsync(shown);
            _remoteCabin = cabin;
        }

        // known is read before _remoteFlight may be dropped below; an unknown session triggers
        // RestoreOpenFlightAsync to fetch its record.
        bool known = RemoteId == state.SessionId;
        // A route line belongs to one session, so it restarts when the live session changes.
        if (_remoteLive?.SessionId != state.SessionId)
            _remoteRoute.Clear();

        // The last one known of this session, whether its own or held since its own ended had come
        if (_remoteFlight is not null && _remoteFlight.Id != state.SessionId) _remoteFlight = null;

        (_remoteLive, _remoteLiveHeardUtc) = (state, AppClock.UtcNow);
        Track(state);
        ShowRemote();

        WatchRemote();
        if (!known) _ = RestoreOpenFlightAsync();
    }

    /// <summary>
    /// The company's flight's session on another PC, as the server pushes it: only a streamed, open one
    /// that isn't this PC's own.
    /// </summary>
    internal void TakeRemoteSession(FlightSessionResponse session)
    {
        // Only open, streamed sessions are mirrored; held, settled or unstreamed ones are ignored
        // here.
        if (!_twoPcs || !session.Streamed || session.Status != "Open" || Own(session.Id) || session.Id == _remoteEnded) return;

        // Live data of another session can't be mixed with this record, so it and its route are
        // dropped.
        if (_remoteLive is not null && _remoteLive.SessionId != session.Id)
        {
            _remoteLive = null;
            _remoteRoute.Clear();
        }

        _remoteFlight = new RemoteFlight(session.Id, session.LegId, session.OpenedUtc, session.Purpose, session.Phase,
            session.Suspended, session.BlockOutUtc);
        ShowRemote();
        WatchRemote();
    }

    /// <summary>
    /// Another end's cabin, as the server last knew it; not this PC's flight (its own cabin stands on this
    /// end), and nothing of a company's while it is this PC's flight being flown.
    /// </summary>
    internal void TakeRemoteCabin(SimCabin cabin)
    {
        // A report without a Live part is ignored, as are older reports for the same session.
        if (!_twoPcs || cabin.Live is null || Own(cabin.SessionId) || cabin.SessionId == _remoteEnded) return;

        var knew = _remoteCabin;
        if (knew is not null && knew.SessionId == cabin.SessionId && cabin.AtUtc < knew.AtUtc) return;

        (_remoteCabin, _remoteCabinHeardUtc) = (cabin, AppClock.UtcNow);

        // An unrecognised Serving string is taken as no service.
        InflightServing served = Enum.TryParse(cabin.Serving, out InflightServing s) ? s : InflightServing.None;
        // _cabin adopts the report for any session that passed the filter, but the cabin box is
        // redrawn only when the report is for the session shown.
        _cabin.Adopt(new CabinState(cabin.SignOff, served, cabin.Calls, cabin.DescentCalled, cabin.DrinksOver, cabin.MealOver,
            cabin.SignChangedUtc, cabin.SignChanges));

        if (IsRemote && cabin.SessionId == RemoteId) ShowRemoteCabin();
    }

    /// <summary>
    /// Where the company's flight is on a trip leg, as the other PC reported it: its live phase and
    /// position, else the session's phase alone; nothing when that flight isn't on this leg.
    /// </summary>
    private (FlightPhase Phase, (double Lat, double Lon)? Position)? RemoteOn(TripLeg leg)
    {
        // The flight must carry a leg id equal to this leg; a flight without a leg is never placed
        // on one.
        if (!IsRemote || _remoteFlight is not { LegId: { } locked } || locked != leg.Id) return null;

        // A live phase that doesn't parse falls back to the session's phase, which gives no
        // position.
        if (_remoteLive is not null && Enum.TryParse<FlightPhase>(_remoteLive.Phase, out FlightPhase at))
            return (at, (_remoteLive.Latitude, _remoteLive.Longitude));

        return Enum.TryParse<FlightPhase>(_remoteFlight.Phase, out FlightPhase sent)
            ? (sent, null)
            : null;
    }

    /// <summary>The remote session's figures on this screen.</summary>
    private void ShowRemote()
    {
        // With no remote id left, the mirror is cleared rather than drawn empty.
        if (RemoteId is not { } session) { ClearRemote(); return; }

        FlightLiveState? live = _remoteLive;
        RemoteFlight? record = _remoteFlight;

        // The first time a remote flight is drawn, this PC's debrief is removed and the switch is
        // logged once.
        if (!IsRemote)
        {
            IsRemote = true;
            Debrief = null;
            _logger.LogInformation("Showing the company's flight on another PC ({Session})", RemoteId);
        }

        // Phase: the other PC's live one, else the session's; failing both, preflight
        string? phase = live?.Phase ?? record?.Phase ?? "Preflight";
        // With live data, any outcome other than InProgress also counts as parked, so a voided,
        // aborted or valid flight offers completion. Without live data only the phase "Parked"
        // does.
        RemoteParked = live is not null ? live.Phase == "Parked" || live.Outcome != "InProgress" : phase == "Parked";
        bool paused = live?.Suspended == true || (record?.Suspended ?? false);
        // Parked wins over interrupted; for example, a suspended session in "Preflight" shows
        // "Interrupted (Preflight)".
        PhaseText = RemoteParked ? "Parked" : paused ? "Interrupted (" + phase + ")" : phase;

        bool struck = live?.Outcome is "Voided" or "Aborted";
        IsVoided = struck;
        OutcomeText = live?.Outcome switch
        {
            "Voided" => "VOIDED: " + live.VoidReason,
            "Aborted" => "ABORTED: never departed",
            "Valid" => "Valid" ,
            _ => "Valid so far"
        };

        var warnings = (IEnumerable<string>?)live?.Warnings ?? [];
        // The interruption text leads the warnings, with trailing periods trimmed and one added
        // back, so "Paused.." becomes "Paused.".
        if (live is { Suspended: true, Interruption: { Length: > 0 } interrupted })
            warnings = warnings.Prepend(interrupted.TrimEnd('.') + ".");
        WarningText = string.Join("  ", warnings);

        DateTime? blockOut = live?.BlockOutUtc ?? record?.BlockOutUtc;
        Times = new FlightTimes(record?.LegId, record?.OpenedUtc, blockOut, live?.TakeoffUtc, live?.LandingUtc, live?.BlockInUtc);
        // The touchdown rate shows only once it is final, and the G figure only alongside it.
        double? fpm = live is { TouchdownFinal: true, TouchdownFpm: { } t } ? t : null;
        Log = new FlightLogView(Zulu(blockOut), Zulu(live?.TakeoffUtc), Zulu(live?.LandingUtc), Zulu(live?.BlockInUtc),
            Lb(null), Lb(null), Lb(null), Lb(null),
            "—",
            fpm is { } v ? $"{v:N0} fpm" : "—",
            "—", "—",
            fpm is not null && live?.TouchdownG is { } g ? $"{g:0.00} G" : "", "");
        IReadOnlyList<Stat> instruments = live is null
            ? ([])
            :
            [
                new("Altitude", $"{live.AltitudeFt:N0} ft", ""),
                new("Ground speed", $"{live.GroundSpeedKt:N0} kt", ""),
                new("Heading", $"{live.HeadingDeg:000}°", ""),
            ];
        // Instruments is reassigned only when its content differs, so an equal list raises no
        // change.
        if (!instruments.SequenceEqual(Instruments)) Instruments = instruments;

        ShowRemoteComfort(live);

        // The cabin of whatever is flying here (this PC's is walked in HandleFlight)
        ShowRemoteCabin();
        UpdateConnection();
        // The map moves only with a live sample; a session record alone carries no position.
        if (live is not null)
            ShowMap(new SimSample
            {
                WallUtc = live.SampleUtc, Latitude = live.Latitude, Longitude = live.Longitude,
                AltitudeFt = live.AltitudeFt, GroundSpeedKt = live.GroundSpeedKt, HeadingTrueDeg = live.HeadingDeg
            });
    }

    /// <summary>
    /// Parked comes first. A flying flight silent for longer than RemoteQuietAfter shows the last
    /// time it was heard.
    /// </summary>
    private string RemoteLine() => !RemoteParked
        ? _remoteLive is not null && AppClock.UtcNow - _remoteLiveHeardUtc > RemoteQuietAfter
            ? $"Flying on another PC: no word from it since {_remoteLiveHeardUtc:HH:mm}Z."
            : "Flying on another PC."
        : "Parked on another PC.";

    /// <summary>
    /// The comfort of the company's flight, as the other PC rated it: nothing before block out, a
    /// placeholder until it is rated.
    /// </summary>
    private void ShowRemoteComfort(FlightLiveState? live)
    {
        // No card before block out; after it, an unrated flight gets the muted placeholder.
        if (live?.BlockOutUtc is null) { ComfortCard = null; return; }

        if (live.Comfort is { } pax)
        {
            // The passengers' rating is turned into a bar as 6 minus it, to one decimal: a rating
            // of 4.3 gives 1.7, which is then judged against the comfort thresholds.
            double bar = Math.Round(6 - pax, 1);
            string verdict = bar <= _comfort.GoodAtOrBelow ? "Good" : bar >= _comfort.BadAtOrAbove ? "Bad" : "Warn";
            ComfortCard = CardOf(new ComfortNow(bar, pax,
                PassengerComfort.Words(bar), verdict, [], []), _comfort);
            return;
        }

        ComfortCard = CardOf(new ComfortNow(null, null, "Rated once airborne", "Muted", [], []), _comfort);
    }

    /// <summary>The page's cabin box and its actions for the company's flight on another PC.</summary>
    private void ShowRemoteCabin()
    {
        // flightNow comes back from RemoteCabinNow, so the actions use the same extrapolated
        // flight time as the card.
        _remoteCabinNow = RemoteCabinNow(out DateTime flightNow);
        CabinCard = _remoteCabinNow is null ? null : CardOf(_remoteCabinNow, _inflight);
        IReadOnlyList<ActionStatus>? now = _remoteCabinNow?.Facts is { } f ? MidFlightActions.Cabin(f, _inflight, _tracking.AnnouncementCoversMinutes, flightNow) : [];
        if (!now.SequenceEqual(CabinActions)) CabinActions = now;
    }

    /// <summary>
    /// The company's flight's cabin, as the other PC last reported it; nothing when the cabin heard isn't
    /// the shown session's or the leg carries no passengers.
    /// </summary>
    private CabinNow? RemoteCabinNow(out DateTime flightNow)
    {
        // flightNow starts as the wall clock so it has a value even when null is returned.
        flightNow = AppClock.UtcNow;
        // Nothing is shown when inflight service is off, no live cabin is held, the cabin belongs
        // to another session or the leg carries no passengers.
        if (!_inflight.Enabled || _remoteCabin is not { Live: { } live } sim || sim.SessionId != RemoteId ||
            !live.Leg.Passengers) return null;

        // The flight's clock since the cabin was heard
        flightNow = live.FlightUtc + (AppClock.UtcNow - _remoteCabinHeardUtc);

        // The flight time is advanced by the wall time since the cabin was heard; an unparsed
        // Serving counts as none.
        InflightServing serving = Enum.TryParse(sim.Serving, out InflightServing s) ? s :             InflightServing.None;
        CabinLeg leg = new(live.Leg.Passengers, live.Leg.Pax,
            Enum.TryParse(live.Leg.Catering, out CateringLevel c) ? c : (CateringLevel?)null,
            live.Leg.Galley, live.Leg.Attendant);
        double served, needed;
        // When the service reported as served differs from the one now running, needed is
        // recomputed from the rules and served starts at 0.
        if (serving != InflightServing.None)
        {
            // A service other than the one reported as served starts from nothing
            if (live.Served != sim.Serving) { needed = InflightRules.RequiredMinutes(serving, leg.Catering, leg.Pax, _inflight); served = 0; }
            else { served = live.ServedMinutes; needed = live.NeededMinutes; }
        }
        else { served = 0; needed = 0; }

        // Calls left are capped by what the per-flight allowance leaves after the calls made:
        // CallsLeft 3, CallsPerFlight 4 and Calls 2 give min(3, 2) = 2.
        int calls = Math.Min(live.CallsLeft, Math.Max(0, live.CallsPerFlight - sim.Calls));

        // The items are copied into a new list, shared by the facts and the card.
        var items = new List<InflightItem>();
        items.AddRange(live.Items.Select(i => new InflightItem(i.Name, i.Result, i.Effect)));
        // The sign blocker comes from _cabin, which TakeRemoteCabin last set from this report.
        CabinFacts facts = new(sim.SignOff, _cabin.SignBlocker(flightNow),
            serving, served, needed, sim.DrinksOver, sim.MealOver, items,
            live.DrinksEndedUtc, live.MealEndedUtc, calls, live.CallsPerFlight, live.LastCallUtc,
            sim.DescentCalled, live.DescentCallUtc, leg, live.Airborne, live.Cruising, live.Taxiing, live.RoughAir);

        return new CabinNow(sim.SignOff, sim.SignSource, live.Air, live.AirTone, serving, served, needed,
            sim.DrinksOver, sim.MealOver, calls, live.CallsPerFlight, sim.DescentCalled, leg, items,
            live.Credit, live.Penalty, live.Airborne, live.Cruising, sim.Notice, live.Taxiing, facts);
    }

    /// <summary>The company's flight's line on the route.</summary>
    private void Track(FlightLiveState state)
    {
        // A phase that doesn't parse is recorded as Planning.
        FlightPhase phase = Enum.TryParse(state.Phase, out FlightPhase p) ? p : FlightPhase.Preflight;

        // A point at each phase change, otherwise at most one every 30 seconds
        if (_remoteRoute.Count > 0)
        {
            RoutePoint last = _remoteRoute[^1];
            // Same phase within 30 seconds adds nothing: a point 20 s after the last is skipped,
            // one at 30 s is added.
            if (last.Phase == phase && (state.SampleUtc - last.WallUtc).TotalSeconds < 30) return;
        }

        // Once the line reaches RemoteRouteMax points, the oldest 500 are dropped in one step.
        if (_remoteRoute.Count >= RemoteRouteMax) _remoteRoute.RemoveRange(0, 500);
        _remoteRoute.Add(new RoutePoint(state.SampleUtc, state.Latitude, state.Longitude,
            state.AltitudeFt, state.GroundSpeedKt, phase));
    }

    /// <summary>
    /// The held remote data is always cleared, but the screen fields are reset only when a remote
    /// flight was shown.
    /// </summary>
    private void ClearRemote()
    {
        _remoteWatch?.Cancel();
        _remoteWatch = null;
        _remoteFlight = null;
        _remoteLive = null;
        _remoteCabin = null;
        _remoteCabinNow = null;
        _remoteRoute.Clear();
        if (!IsRemote) return;

        IsRemote = false;
        RemoteParked = false;
        PhaseText = "Not tracking";
        OutcomeText = "";
        IsVoided = false;
        WarningText = "";
        Instruments = [];
        IReadOnlyList<ActionStatus> noCabin = [];
        ComfortCard = null; CabinCard = null; CabinActions = noCabin;

        // This PC's own sim back on the screen
        UpdateConnection();
        // The map returns to this PC's latest sim sample.
        ShowMap(_sim.LatestSample);
    }

    /// <summary>
    /// Following the company's flight by its events: the session and its live samples, only while the
    /// company's flight is flown on another PC.
    /// </summary>
    private void WatchRemote()
    {
        // Only one watch runs at a time, and only when the server is shared.
        if (_remoteWatch is not null || !_shared.Shared) return;

        // The token is kept in _remoteWatch so ClearRemote can cancel it; WatchRemoteAsync isn't
        // awaited, so this returns at once.
        CancellationTokenSource stop = _remoteWatch = new();
        WatchRemoteAsync(stop);
    }
}
