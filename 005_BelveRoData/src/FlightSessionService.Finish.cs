/*
 * Finishes a tracked flight session once, under a shared gate and a time limit. A session that is
 * already closed is answered from a quick lookup. Otherwise the uploaded trace is parsed and
 * stored. A session with no block-off time is aborted and its block-off undone. A flown one is
 * filed through the flight store, then checked by replaying its trace and live track points. The
 * replay settles the stored log's times, landing, gaps, fuel and, for managed or rented airframes,
 * block hours, and its problems are written onto the session before it is settled and closed.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Finishing a flight session: the client's report is checked against a replay of its
/// trace, the log is filed, and what the checks find is kept on the session for review.
/// </summary>
public sealed partial class FlightSessionService
{
    /// <summary>
    /// Returns null only when no session has this id. A session that is no longer Open gets its
    /// earlier answer back, so a repeated finish call changes nothing.
    /// </summary>
    public async Task<FlightFinishResult?> FinishAsync(Guid sessionId, FlightResult result,
        IReadOnlyList<string>? findings, byte[]? trace, CancellationToken ct)
    {
        // This untracked read happens before the gate is taken, so repeat calls for closed
        // sessions return at once instead of waiting behind other finishes.
        await using (var early = await _saves.CreateDbContextAsync(ct))
        {
            var probe = await early.FlightSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sessionId, ct);
            if (probe is not null && probe.Status != FlightSessionStatus.Open)
                return new FlightFinishResult(probe, AnsweredProblems(probe));
        }

        // The caller's findings are copied, so adding problems never changes the list passed in.
        var problems = new List<string>(findings ?? Array.Empty<string>());
        var points = new List<SimSample>();
        if (trace is { Length: > 0 })
        {
            // An unreadable trace does not stop the finish: points stays empty and a problem is
            // recorded. Exceptions of other types still propagate.
            try { points = FlightTraceJson.FromBytes(trace, _options.TraceLimits); }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or IOException)
            {
                problems.Add("The flight's verification trace can't be read.");
            }
        }

        // The gate is held until the method returns, so finishes run one at a time.
        using var gate = await _game.EnterAsync(ct);
        // The limit is at least one second, so a configured value of 0 or below still gives one
        // second. Every database step after this uses the deadline's token.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1d, _options.FinishTimeoutSeconds)));
        var finishToken = deadline.Token;
        var now = Now;

        await using var db = await _saves.CreateDbContextAsync(finishToken);
        // This second read, made under the gate, is the one that decides. The session may have
        // been closed between the probe and here.
        var session = await db.FlightSessions.FirstOrDefaultAsync(s => s.Id == sessionId, finishToken);
        if (session is null)
            return null;
        if (session.Status != FlightSessionStatus.Open)
            return new FlightFinishResult(session, AnsweredProblems(session));
        // The raw bytes are kept even when parsing failed. In that case SampleCount is stored as
        // 0.
        if (trace is { Length: > 0 })
        {
            var traceRow = await db.FlightTraces.FirstOrDefaultAsync(t => t.SessionId == session!.Id, finishToken);
            if (traceRow is not null)
            {
                // A session already holding a trace row has it overwritten, so there is only ever
                // one trace per session.
                traceRow.Data = trace;
                traceRow.SampleCount = points.Count;
                traceRow.UploadedUtc = now;
            }
            else
            {
                db.FlightTraces.Add(new FlightTraceData
                {
                    SessionId = session!.Id,
                    CompanyId = session.CompanyId,
                    Data = trace,
                    SampleCount = points.Count,
                    UploadedUtc = now
                });
            }
        }

        if (result.Log.BlockOutUtc is null)
        {
            // Nothing flew: no log, and the block-off mark the session laid is put
            // back so the airframe is listed free again.
            await UndoBlockOutAsync(db, session!, finishToken);
            session!.Status = FlightSessionStatus.Abandoned;
            session.ResultNote = "Nothing was flown (tracking ended before the aircraft left the stand), so nothing changed.";
            // LeftTheStand's non-null answer is used as a clause completing the disputed-report
            // sentence below.
            var leftEarly = LeftTheStand(session!, points);
            if (leftEarly is not null)
            {
                // A report that said the aircraft never left the stand, when its own
                // trace shows it did: the report is disputed and a recording is wanted.
                session!.Problems = string.Join('\n', new[] { "Its report says it never left the stand, but " + leftEarly + "." }.Concat(findings ?? Array.Empty<string>()));
                session.RecordingWanted = true;
            }
            else if (findings is { Count: > 0 })
            {
                // The findings ride along as information only: never a recording.
                session!.Problems = string.Join('\n', findings);
                // Marking it reviewed by the server, with RecordingWanted left unset, keeps an
                // unflown session out of the review queue.
                session.ReviewedUtc = now;
                session.ReviewedBy = "server";
                session.ReviewNote = "Information only: nothing was flown.";
            }

            // An aborted session always returns with no problems, whatever was stored on it.
            await CloseAsync(db, session!, now, finishToken);
            return new FlightFinishResult(session!, Array.Empty<string>());
        }

        // The log is filed under the session's aircraft, its recording named after the session.
        result.Log.AircraftId = session!.AircraftId;
        result.Log.RecordingFile = $"{session.Id:N}/{session.ClientFlightId}";
        // The saved log may come back with times that differ from the report's. The comparison
        // below detects this.
        var log = await _recorder.SaveAsync(result, new TrackedFlight(session.AircraftId, session.Purpose,
            session.ClientFlightId, false), finishToken);
        session.FlightLogId = log.Id;

        // Where the filed log's times came out apart from the report's, the report's are put back.
        var settledToBooking = Apart(log.BlockOutUtc, result.Log.BlockOutUtc) ||
                               Apart(log.TakeoffUtc, result.Log.TakeoffUtc) ||
                               Apart(log.LandingUtc, result.Log.LandingUtc) ||
                               Apart(log.BlockInUtc, result.Log.BlockInUtc);
        // If any one of the four times came out apart, all four are put back together, not just
        // the one that differed.
        if (settledToBooking)
        {
            log.BlockOutUtc = result.Log.BlockOutUtc;
            log.TakeoffUtc = result.Log.TakeoffUtc;
            log.LandingUtc = result.Log.LandingUtc;
            log.BlockInUtc = result.Log.BlockInUtc;
        }

        // Pause and interruption seconds always start from the report. They are reconsidered later
        // against the replay.
        log.PausedSeconds = result.Log.PausedSeconds;
        log.InterruptedSeconds = result.Log.InterruptedSeconds;

        var leg = session.LegId is { } legId
            ? await db.TripLegs.AsNoTracking().FirstOrDefaultAsync(l => l.Id == legId, finishToken)
            : null;
        var trip = leg is null
            ? null
            : await db.Trips.AsNoTracking().FirstOrDefaultAsync(t => t.Id == leg.TripId, finishToken);
        var flown = await TypeFlownAsync(db, session, log, finishToken);
        // Only charter flights, and ferries with a real aircraft id, load the airframe. Without
        // it, there is no owned fuel, no tank size and no sublet billing.
        var aircraft = session.Purpose == FlightPurpose.Company ||
                       (session.Purpose == FlightPurpose.Delivery && session.AircraftId != Guid.Empty)
            ? await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == session.AircraftId, finishToken)
            : null;
        // The airframe's own type is preferred over the type flown when choosing the fuel grade
        // and tank.
        var purchase = aircraft?.Type ?? flown;

        // The fuel grade's density, for converting the report's and the trace's pounds to gallons.
        var density = (double)FuelGrades.DensityLbPerGal(FuelGrades.For(purchase, _economy.Fuel), _economy.Fuel);

        // The fuel is judged estimated only when the report yields no block-in figure, whether or
        // not a substitute is found.
        log.FuelBlockInGal = ReplaySettle.BlockInGallons(log, density);
        var fuelEstimated = false;
        if (log.FuelBlockInGal is null)
        {
            // Without a block-in figure in the report, the last fuel reading in the trace stands for it.
            fuelEstimated = true;
            var point = points.LastOrDefault(s => s.FuelTotalGal > 0 || s.FuelLb > 0);
            if (point is not null)
            {
                // Gallons are used when present. Otherwise pounds are converted: for example, 120
                // lb at 6 lb/gal gives 20.0 gal.
                log.FuelBlockInGal = point.FuelTotalGal > 0
                    ? point.FuelTotalGal
                    : density > 0 ? Math.Round(point.FuelLb / density, 1) : null;
            }
            else
            {
                // No report and no trace figure: the fuel on board at block-off less the
                // type's burn for the time on the clock.
                problems.Add("The report and its trace give no fuel figure. The type's burn for the block time came off the fuel on board.");
                // Every input must be present. If one is missing, the figure stays null although
                // the problem is still recorded. Example: 50 gal on board, a burn of 60 lb/h over
                // 1.5 h, at 6 lb/gal, gives 50 − 90/6 = 35.0 gal. The result is clamped at 0.
                if (aircraft?.FuelOnBoardGal is { } onBoard && BurnLbPerHour(flown) is { } burn && density > 0 &&
                    log.BlockOutUtc is { } was && log.BlockInUtc is { } parked)
                    log.FuelBlockInGal = Math.Max(0, Math.Round(onBoard - burn * (parked - was).TotalHours / density, 1));
            }
        }

        // Live points are ordered by their wall clock, not by when they arrived.
        var track = await db.FlightTrackPoints.AsNoTracking().Where(p => p.SessionId == session.Id).OrderBy(p => p.WallUtc)
            .Select(p => new LivePoint(p.WallUtc, p.ReceivedUtc, p.Latitude, p.Longitude)).ToListAsync(finishToken);

        // What the airframe had on board, for the fuel check.
        var owned = aircraft?.FuelOnBoardGal;
        // The replay sees the report's fuel after the estimate above, so an estimated figure is
        // checked like a reported one.
        var replay = FlightChecks.Run(new FlightEvidence
        {
            Report = log,
            BlockOutPosition = result.BlockOutPosition,
            BlockInPosition = result.BlockInPosition,
            Trace = points,
            Live = track,
            OpenedUtc = session.OpenedUtc,
            ReceivedUtc = now,
            Type = flown,
            BurnLbPerHour = BurnLbPerHour(flown),
            // The leg's planned enroute time, from its OFP where it has one.
            PlannedAirMinutes = PlannedBlock.JudgedEnrouteMinutes(
                trip, leg, OfpDetails.FromJson(leg?.OfpDetailsJson)?.EnrouteMinutes, _economy.BlockTime,
                flown?.MaxCruiseKtas ?? flown?.JetCardCruiseKtas),
            LandedAsPlanned = leg is not null && log.ArrivalIcao == leg.ToIcao,
            FuelOwnedGal = owned,
            FuelOwnedToleranceGal = owned is { } pinned ? _economy.Fuel.MatchToleranceGal(pinned) : 0,
            TankGal = aircraft is null ? null : FuelGrades.TankGallons(purchase!, _economy.Fuel)
        }, _tracking, _economy.Validation, _economy.FlightChecks);
        // Replay problems follow the findings and any trace or fuel problems already listed.
        problems.AddRange(replay.Problems);
        // The live share is stored rounded to three decimals.
        session.LiveShare = Math.Round(replay.LiveShare, 3);
        // A flight its own report voided or aborted keeps its checks as information --
        // unless the replay crashed where the report didn't, or found a landing an
        // aborted report never logged.
        var unseenTouchdown = log.Outcome is FlightOutcome.Voided or FlightOutcome.Aborted &&
                              (!replay.Replay.Crashed || log.Crashed) &&
                              (log.Outcome != FlightOutcome.Aborted || log.LandingUtc is not null || replay.Replay.LandingUtc is null);
        // The cabin rules apply only when the trace carried the cabin and inflight is enabled.
        var inflightWanted = result.CabinInTrace && _inflight is { Enabled: true };

        // A small clock offset is noise; a large one settles the log's times on the server's clock.
        var clockDrift = Math.Abs(replay.ClockOffset.TotalSeconds) > _economy.FlightChecks.ClockAllowanceSeconds
            ? replay.ClockOffset : TimeSpan.Zero;

        // Clock notes are kept apart from problems, so a drift alone never asks for a recording.
        // Example: with a 120 s allowance, an offset of +300 s reads "5 min behind", and −300 s
        // reads "5 min ahead of".
        var small = new List<string>();
        if (clockDrift != TimeSpan.Zero)
            small.Add(string.Create(Text,
                $"{ClockNote}{Math.Abs(clockDrift.TotalMinutes):N0} min {(clockDrift > TimeSpan.Zero ? "behind" : "ahead of")} the server's: the flight's times were settled on the server's."));

        // The report's times, settled inside the session's window with the clock allowance either side.
        var opened = session.OpenedUtc.AddSeconds(-_economy.FlightChecks.ClockAllowanceSeconds);
        // The window is widened by the allowance on both sides before the times are settled into
        // it.
        var received = now.AddSeconds(_economy.FlightChecks.ClockAllowanceSeconds);
        // The four settled times come back as a tuple in the order block-out, takeoff, landing,
        // block-in. outOfOrder lists a description for each time that had to move.
        var times = SettledTimes(log, clockDrift, opened, received, out var outOfOrder);
        if (outOfOrder.Count > 0)
            problems.Add($"The report's times weren't in order inside the flight's session ({Iso(opened)} to {Iso(received)}), so they settled inside it: {string.Join("; ", outOfOrder)}.");

        // A managed airframe's owner is billed, and a rented one's owner paid, for its block hours.
        var managed = aircraft?.Tenure == AircraftTenure.Managed;
        // A rented airframe counts only when it names the airframe it was rented from. A managed
        // one always counts.
        var sublet = aircraft is { Tenure: AircraftTenure.Rented, RentedFromAircraftId: not null } || managed;

        // The stored log is restated whenever the replay has something to say about it.
        var refundable = inflightWanted || points.Count >= 2 || replay.FuelBlockInLimitGal is not null ||
                         clockDrift != TimeSpan.Zero || FlightCosts.Gaps(log) > 0 ||
                         fuelEstimated || outOfOrder.Count > 0 || settledToBooking || sublet;
        // When none of these hold, the stored row is left as the flight store saved it.
        if (refundable)
        {
            // The log is reloaded through this context so that the changes below are tracked and
            // saved here.
            var stored = await db.FlightLogs.FirstOrDefaultAsync(l => l.Id == log.Id, finishToken);
            if (stored is not null)
            {
                // The told block-off is shifted only when the times were not already put back to
                // the report's.
                if (clockDrift != TimeSpan.Zero && !settledToBooking)
                    await ShiftToldBlockOutAsync(db, session, clockDrift, finishToken);

                stored.BlockOutUtc = times.Item1;
                stored.TakeoffUtc = times.Item2;
                stored.LandingUtc = times.Item3;
                stored.BlockInUtc = times.Item4;
                stored.PausedSeconds = result.Log.PausedSeconds;
                stored.InterruptedSeconds = result.Log.InterruptedSeconds;

                // The log as the replay flew it, over the stored log's aircraft and airports.
                var rebuilt = FlightLogFactory.Create(replay.Replay, stored.AircraftId, stored.DepartureIcao,
                    stored.ArrivalIcao, null);
                // The inflight settlement is fed the rebuilt log, before the landing and gaps
                // below overwrite anything in the stored one.
                if (inflightWanted) InflightRules.Settle(stored, rebuilt, _inflight!);

                // Where the trace saw the flight land, the replay's landing corrects the report's.
                if (points.Count >= 2) ReplaySettle.Landing(stored, rebuilt);

                // Pauses and interruptions count only when the replay vouches for them.
                if (replay.GapsVouched) ReplaySettle.Gaps(stored, rebuilt);
                else stored.PausedSeconds = stored.InterruptedSeconds = 0;

                // A managed or rented airframe is billed for the replay's block hours (or the
                // type's estimate between its stands), not fewer the report may give.
                if (sublet)
                {
                    // When the gaps are not vouched, the rebuilt log's hours are not trusted, and
                    // the type's estimate between the two stands is used instead.
                    var replayHours = replay.GapsVouched
                        ? FlightCosts.ActiveBlockHours(rebuilt)
                        : BlockEstimate(aircraft!.Type, result.BlockOutPosition, result.BlockInPosition);
                    var reportHours = FlightCosts.ActiveBlockHours(stored);
                    // Example: with a 120 s allowance (0.033 h), a report of 2.00 h against a
                    // replay of 1.80 h differs by 0.20 h. That exceeds the allowance, so 720 s is
                    // added to InterruptedSeconds.
                    if (reportHours - replayHours > _economy.FlightChecks.ClockAllowanceSeconds / 3600d)
                    {
                        stored.InterruptedSeconds = Math.Round(Math.Max(0, stored.InterruptedSeconds) + (reportHours - replayHours) * 3600);
                        problems.Add(string.Create(Text,
                            $"{(managed ? "Managed for its owner: its owner is billed" : "Rented from another player: its owner is paid")}, and its airframe takes, {replayHours:0.00} block hours ({(replay.GapsVouched ? "its trace's replay" : "the type's estimate between where it left and where it parked")}), not the {reportHours:0.00} its report gives."));
                    }
                }

                // The estimated block-in fuel, or one above what the replay allows, fills a
                // stored log that has none.
                if (stored.FuelBlockInGal is null &&
                    (fuelEstimated || (replay.FuelBlockInLimitGal is { } limit && log.FuelBlockInGal > limit)))
                    stored.FuelBlockInGal = log.FuelBlockInGal;

                // This runs after the fill above, so it sees any figure that was just copied in.
                ReplaySettle.FuelBlockIn(stored, replay.FuelBlockInLimitGal);

                // Changes are saved only in this branch. Session changes are left to the closing
                // step.
                await db.SaveChangesAsync(finishToken);
            }
        }

        if (problems.Count > 0)
        {
            // Problems come first, then the clock note.
            session.Problems = string.Join('\n', problems.Concat(small));
            // Example: a voided report whose replay did not crash is kept as information. An
            // aborted report with no landing, whose replay found one, is not, so it asks for a
            // recording.
            session.RecordingWanted = !unseenTouchdown;
            if (unseenTouchdown)
            {
                // The report itself ended the flight: the problems ride along as information.
                session.ReviewedUtc = now;
                session.ReviewedBy = "server";
                session.ReviewNote = "Information only: the flight's own report voided or aborted it.";
            }
        }
        else if (small.Count > 0)
        {
            // Not a dispute: the only note is the clock the times were settled on.
            session.Problems = string.Join('\n', small);
            session.ReviewedUtc = now;
            session.ReviewedBy = "server";
            session.ReviewNote = "Information only: the flight's times were settled on the server's clock.";
        }

        // ApplyAsync runs before the status is set to Settled and the session is closed.
        await ApplyAsync(session, log.Id, points, finishToken);
        session.Status = FlightSessionStatus.Settled;
        await CloseAsync(db, session, now, finishToken);
        // The log level follows the same split as the review: information for self-ended flights,
        // a warning for flagged ones.
        if (problems.Count > 0 && unseenTouchdown)
            _logger.LogInformation("Flight session {Id} ({Route}) settled as it ended, its checks kept as information: {Problems}",
                session.Id, Route(log), string.Join(" | ", problems));
        else if (problems.Count > 0)
            _logger.LogWarning("Flight session {Id} ({Route}) settled and flagged for review: {Problems}",
                session.Id, Route(log), string.Join(" | ", problems));
        else
            _logger.LogInformation("Flight session {Id} ({Route}) settled: {Note}", session.Id, Route(log), session.ResultNote);
        // The returned problems never include the clock note, which is kept only on the session.
        return new FlightFinishResult(session, problems);
    }
}
