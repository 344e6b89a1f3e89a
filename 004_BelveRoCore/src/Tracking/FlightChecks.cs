/*
 * Replays a flight's stamped trace through a fresh tracker to mark which samples are active, then
 * reads the tablet clock's offset from live positions lying on that active trace. Each check after
 * that appends plain-language problems to one shared list. The replay, its active mask and the
 * offset must come first, because the live, speed, fuel, clock and recovered-stretch checks all
 * read them. The result carries the problems, the replay, the share of live positions received
 * promptly, the offset, a block-in fuel ceiling and whether the trace's gaps are vouched for.
 * Trace lookups use a binary search on wall time, so the trace is expected in wall-time order.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.Tracking;

/// <summary>
/// The server's own look at a flight's evidence — run before its money moves. Every number
/// here comes from what the server recorded: the verification trace the client stamped, and
/// the live positions the tablet streamed, as the server received them.
///
/// The structural checks replay the trace through the same <see cref="FlightTracker"/> the
/// client used. The bounds checks (speed, fuel burned, more on board at block-out than bought)
/// go beyond it, and can refuse what the client waved through.
/// </summary>
public static class FlightChecks
{
    /// <summary>
    /// A live position counts toward the live share when its arrival lag, less the clock offset, is
    /// at most this. For example, a position received 75 s after its stamp with a 20 s offset gives
    /// 55 s and counts.
    /// </summary>
    private const double LiveWithinSeconds = 60.0;
    // Movement below this is the tablet's position error, not forward flight.
    private const double MinMoveNm = 0.1;
    /// <summary>
    /// Floor on the time span used for a pair's speed. For example, 0.2 nm over 0.1 s would read
    /// 7200 kt, but over the 1 s floor it reads 720 kt.
    /// </summary>
    private const double MinPairSeconds = 1.0;
    // Sim time advancing less than this across a gap means the sim stood still.
    private const double SimStoodStillSeconds = 0.5;
    /// <summary>
    /// Widens the search for live positions around a kept stretch, and the allowance past the
    /// moment the finish reached the server.
    /// </summary>
    private static readonly TimeSpan RecoveredSlack = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Invariant culture, so numbers and times in problem text read the same whatever the server's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Text = CultureInfo.InvariantCulture;

    /// <summary>
    /// The server's judgement of one flight's stamped evidence, before its money moves, plus
    /// its own replay of the same trace. Problems are in engineer's terms.
    /// </summary>
    public static FlightCheckResult Run(FlightEvidence e, TrackingOptions tracking,
        ValidationOptions validation, FlightCheckOptions o)
    {
        // The one list every check below appends to; each check adds its own wording.
        var problems = new List<string>();
        var report = e.Report;
        // The server's own look at the trace: the same tracker judgement the client made,
        // with the roughness latitude the policy names.
        var serverTracking = tracking;
        // A copy is made only for a positive margin that isn't effectively 1, so the caller's
        // options are never changed. A margin of 1.2 raises the roughness limit by 20% for the
        // replay alone.
        if (o.TraceRoughMargin > 0 && Math.Abs(o.TraceRoughMargin - 1.0) > 1e-9)
        {
            serverTracking = tracking.Copy();
            serverTracking.ComfortRoughRmsG *= o.TraceRoughMargin;
        }
        // Must run before everything else: the active and resumedAlone masks it fills are read by
        // most of the checks below.
        var replay = Replay(e, serverTracking, validation, out var active, out var resumedAlone);
        // The tablet clock's offset, read off the live positions that sit on the replay's active trace.
        var offset = ClockOffset(e, active, validation, o);
        // With no live positions the share is zero rather than a division by zero. For example, 8
        // prompt positions out of 10 gives 0.8.
        var liveShare = e.Live.Count == 0
            ? 0.0
            : (double)e.Live.Count(p => (p.ReceivedUtc - p.WallUtc - offset).TotalSeconds <= LiveWithinSeconds) / e.Live.Count;

        // A flight with no block-out skips every check and settles nothing beyond the replay,
        // share and offset.
        if (report.BlockOutUtc is null) // the flight never left
            return new FlightCheckResult(problems, replay, liveShare) { ClockOffset = offset };
        var trace = e.Trace;
        // The end falls back through landing, takeoff and block-out, so an unfinished report still
        // gives coverage an end.
        var blockIn = report.BlockInUtc ?? report.LandingUtc ?? report.TakeoffUtc ?? report.BlockOutUtc.Value;
        // The trace may start early or end late (the differences go negative). It fails only if it
        // starts too long after block-out or ends too long before the end. With a 30 s tolerance,
        // a first sample 20 s after block-out passes and one 40 s after fails.
        var traceCovers = trace.Count >= 2 &&
            (trace[0].WallUtc - report.BlockOutUtc.Value).TotalSeconds <= o.TraceTimeToleranceSeconds &&
            (blockIn - trace[^1].WallUtc).TotalSeconds <= o.TraceTimeToleranceSeconds;
        if (!traceCovers)
            problems.Add("The flight's verification trace doesn't cover it.");

        // Each stamp is shifted by the offset found above before it is compared with server times.
        CheckClock(e, offset, o, problems);

        // Only the first sample off the earth is reported.
        if (trace.FirstOrDefault(s => !GeoMath.OnEarth(s.Latitude, s.Longitude)) is { } offEarth)
            problems.Add(string.Create(Text, $"A sample's position, {offEarth.Latitude:F4}, {offEarth.Longitude:F4}, is off the earth."));

        // A flight the client logged valid but the server's replay voids is held against it;
        // the client's verdict stays on the record.
        if (report.Outcome == FlightOutcome.Valid && replay.Outcome == FlightOutcome.Voided)
            problems.Add("The server's replay of the flight's trace found: " + replay.VoidReason + ".");

        // Only the tablet's claim that the flight stopped before touchdown, against a trace
        // that shows it landing, is held against the flight.
        if (report.Outcome == FlightOutcome.Aborted && report.LandingUtc is null &&
            replay.LandingUtc is { } stop)
            problems.Add("The report says the flight stopped before touchdown, but its verification trace shows it landing at " +
                Hms(stop) + ".");

        // Gets the unscaled tracking options; only its block-out speed is read there, so the
        // roughness margin has no effect on it.
        CheckReportAgainstTrace(e, tracking, o, problems);

        // Live positions are compared only where two neighbouring active samples bracket them.
        CheckLiveAgainstTrace(e, active, validation, o, problems);

        // Reads resumedAlone so that sim catch-up after an interruption that resumed by itself
        // isn't read as speed.
        CheckSpeeds(e, active, resumedAlone, validation, o, problems);

        CheckPausedMoving(e, active, problems);

        CheckAirTime(e, o, problems);

        // traceCovers decides whether the replay's paused and interrupted times may cap the
        // report's in the burn check.
        CheckFuel(e, active, replay, traceCovers, o, problems);

        CheckRecovered(e, offset, o, problems);

        // The ceiling is used twice: it is checked here against the reported block-in fuel, and it
        // is passed on in the result for settlement.
        var fuelBlockIn = FuelBlockInLimit(e, active);
        if (fuelBlockIn is { } limit && report.FuelBlockInGal is { } claimed && claimed > limit)
            problems.Add($"The fuel at block-in ({claimed.ToString("N0", Text)} gal) is more than the trace and the fuel owned allow ({limit.ToString("N0", Text)} gal).");

        // The trace vouches for its gaps only where it covers the flight, the replay doesn't
        // void what the client logged valid, and it was recorded densely.
        var notOverruled = report.Outcome != FlightOutcome.Valid || replay.Outcome != FlightOutcome.Voided;
        // The non-short-circuit & joins coverage and not being overruled; the density scan runs
        // only when both hold.
        return new FlightCheckResult(problems, replay, liveShare)
        {
            FuelBlockInLimitGal = fuelBlockIn,
            ClockOffset = offset,
            GapsVouched = traceCovers & notOverruled && DenseOutsideGaps(trace, active, validation, o),
        };
    }

    /// <summary>
    /// Whether the trace was recorded densely: its active pairs not broken by an interruption
    /// are at least the policy's share of the samples the trace interval gives over their span.
    /// </summary>
    private static bool DenseOutsideGaps(IReadOnlyList<SimSample> trace, bool[] active,
        ValidationOptions validation, FlightCheckOptions o)
    {
        // Counts active pairs no longer than an interruption gap and sums their seconds. The pair
        // count is then compared with the samples the trace interval would give over that time.
        var pairs = 0;
        var gaps = 0.0;
        for (var i = 1; i < trace.Count; i++)
        {
            var seconds = (trace[i].WallUtc - trace[i - 1].WallUtc).TotalSeconds;
            if (!active[i - 1] || !active[i] || seconds > validation.InterruptionGapSeconds) continue;
            pairs++;
            gaps += seconds;
        }
        // The interval is floored at 1 s, and no qualifying pairs means not dense. For example,
        // 100 pairs over 600 s at a 5 s interval expect 120 samples; at 80% that needs 96, so 100
        // passes.
        return pairs > 0 && pairs >= (gaps / Math.Max(1.0, o.TraceIntervalSeconds)) * o.GapsVouchedDensityPercent / 100.0;
    }

    /// <summary>
    /// The most fuel the flight could hold at block-in: the tanks and the fuel owned, each with
    /// a tolerance, the last fuel the active trace read, and the fuel owned less what the trace
    /// shows it lost. Null where nothing bounds it.
    /// </summary>
    private static double? FuelBlockInLimit(FlightEvidence e, bool[] active)
    {
        // The tolerance is at least 1 gal. Example: tank 50, owned 40 and tolerance 2 give min(52,
        // 42) = 42. Active readings from 40 down to 30 give min(42, 32) = 32, and a loss of 10
        // gives 42 − 10 = 32.
        var tolerance = Math.Max(1.0, e.FuelOwnedToleranceGal);
        var highBound = e.TankGal is { } tank && tank > 0 ? tank + tolerance : (double?)null;
        if (e.FuelOwnedGal is { } owned)
            highBound = Math.Min(highBound ?? double.MaxValue, owned + tolerance);
        // Only active samples with a positive total count; a zero total is treated as no reading.
        var total = e.Trace.Where((s, i) => active[i] && s.FuelTotalGal > 0).Select(s => s.FuelTotalGal).ToList();
        // With no usable reading, only the tank and owned bounds apply, which may be null.
        if (total.Count == 0)
            return highBound;
        highBound = Math.Min(highBound ?? double.MaxValue, total[^1] + tolerance);
        if (e.FuelOwnedGal is { } claimed)
        {
            // The loss is the first reading less the lowest one, not the last, so fuel added later
            // in the trace doesn't shrink it.
            var lost = Math.Max(0, total[0] - total.Min());
            highBound = Math.Min(highBound.Value, claimed + tolerance - lost);
        }
        return highBound;
    }

    /// <summary>
    /// Each stretch of samples the tablet kept through a drop must meet the live track on both
    /// sides, or, at the end of the trace with nothing streamed after it, the flight's finish.
    /// </summary>
    private static void CheckRecovered(FlightEvidence e, TimeSpan offset, FlightCheckOptions o, List<string> problems)
    {
        var trace = e.Trace;
        if (e.Live.Count == 0)
            return;
        // Sorted by wall time so that the last-before and first-after searches below find the
        // nearest live position on each side.
        var live = e.Live.OrderBy(p => p.WallUtc).ToList();
        // Consecutive recovered samples form one stretch; only its first and last samples are
        // compared, and the loop then skips past it.
        for (var i = 0; i < trace.Count; i++)
        {
            if (!trace[i].Recovered) continue;
            var end = i;
            while (end + 1 < trace.Count && trace[end + 1].Recovered)
                end++;
            var first = trace[i];
            var last = trace[end];
            // Before: the last live position stamped no later than 5 s after the stretch starts.
            // After: the first live position stamped no earlier than 5 s before it ends.
            var before = live.LastOrDefault(p => p.WallUtc <= first.WallUtc + RecoveredSlack);
            var after = live.FirstOrDefault(p => p.WallUtc >= last.WallUtc - RecoveredSlack);
            // At most one problem per stretch: the side before is checked first, and the side
            // after is checked only if that passes.
            if (!Meets(before, first, o, out var why))
                problems.Add($"A stretch the tablet kept doesn't meet the live track before it, at {Hms(first.WallUtc)}: {why}.");
            else if (end == trace.Count - 1 && after is null)
            {
                // A stretch that ends the trace with no later live position is held to the finish
                // instead of the live track.
                if (!EndsAtTheFinish(e, last, offset, o, out why))
                    problems.Add($"A stretch the tablet kept doesn't meet the flight's finish, at {Hms(last.WallUtc)}: {why}.");
            }
            else if (!Meets(after, last, o, out why))
                problems.Add($"A stretch the tablet kept doesn't meet the live track after it, at {Hms(last.WallUtc)}: {why}.");
            // Jumps to the stretch's last sample; the loop increment then moves past it.
            i = end;
        }
    }

    private static bool EndsAtTheFinish(FlightEvidence e, SimSample s, TimeSpan offset, FlightCheckOptions o, out string why)
    {
        // The sample, moved onto the server clock by the offset, must not be stamped later than
        // the finish reached the server plus the slack.
        if (s.WallUtc + offset > e.ReceivedUtc + RecoveredSlack)
        {
            why = "stamped after the finish reached the server at " + Hms(e.ReceivedUtc);
            return false;
        }
        // Parked means on the ground at no more than 1 kt.
        if (!s.OnGround || s.GroundSpeedKt > 1.0)
        {
            why = "not parked";
            return false;
        }
        if (e.BlockInPosition is not { } blockIn)
        {
            why = "the report has no block-in position";
            return false;
        }
        // why is set on every path, so the caller can report the measured distance even when the
        // check passes.
        var distance = GeoMath.DistanceNm(blockIn.Item1, blockIn.Item2, s.Latitude, s.Longitude);
        why = string.Create(Text, $"{distance:F1} nm from the block-in");
        return distance <= o.TracePositionToleranceNm;
    }

    private static bool Meets(LivePoint? p, SimSample s, FlightCheckOptions o, out string why)
    {
        // A missing live position, or one further off in time than the recovered-end window, fails
        // before any distance is measured.
        var seconds = p is not null ? Math.Abs((p.WallUtc - s.WallUtc).TotalSeconds) : double.MaxValue;
        if (p is null || seconds > o.RecoveredEndSeconds)
        {
            why = "no live position near it";
            return false;
        }
        var distance = GeoMath.DistanceNm(p.Latitude, p.Longitude, s.Latitude, s.Longitude);
        why = string.Create(Text, $"{distance:F1} nm from the live position {seconds:F0} s away");
        // The allowed gap grows with the sample's ground speed. For example, at 120 kt and 30 s
        // apart the aircraft may be 1 nm off plus the tolerance.
        return distance <= s.GroundSpeedKt * seconds / 3600.0 + o.RecoveredEndToleranceNm;
    }

    /// <summary>
    /// Runs the trace through a fresh tracker, marking each sample active (between block-out
    /// and block-in, and not suspended) and whether an interruption resumed by itself on it.
    /// </summary>
    private static FlightTrackResult Replay(FlightEvidence e, TrackingOptions tracking, ValidationOptions validation,
        out bool[] active, out bool[] resumedAlone)
    {
        // A fresh tracker, so no state from any other flight carries into this replay.
        var tracker = new FlightTracker(tracking, validation) { HeightFallback = FlightTraceJson.AtThousandths(e.Trace) };
        active = new bool[e.Trace.Count];
        resumedAlone = new bool[e.Trace.Count];
        // With no block-out, no sample is active. With no block-in, samples stay active to the end
        // of the trace unless suspended.
        var blockOut = e.Report.BlockOutUtc ?? DateTime.MaxValue;
        var blockIn = e.Report.BlockInUtc ?? DateTime.MaxValue;
        for (var i = 0; i < e.Trace.Count; i++)
        {
            var s = e.Trace[i];
            // Once the tracker completes, later samples are no longer fed, but they still get
            // masks read from the tracker's final state.
            if (!tracker.IsComplete)
                tracker.Process(s);
            active[i] = s.WallUtc >= blockOut && s.WallUtc <= blockIn && !tracker.IsSuspended;
            // True only on the sample whose wall time equals the end of the latest interruption,
            // and only if that interruption resumed by itself.
            resumedAlone[i] = tracker.Result.Interruptions is { Count: >= 1 } spans &&
                spans[^1] is { ResumedByItself: true } last && last.EndUtc == s.WallUtc;
        }
        return tracker.Result;
    }

    private static void CheckClock(FlightEvidence e, TimeSpan offset, FlightCheckOptions o, List<string> problems)
    {
        var allowance = TimeSpan.FromSeconds(o.ClockAllowanceSeconds);
        var opened = e.OpenedUtc - allowance;
        var report = e.Report;
        // Report times are compared with when the evidence reached the server; live positions are
        // compared with their own arrival. Every stamp is shifted by the offset. For example, a
        // sample stamped 12:00:00 with a 3 s offset reads 12:00:03, which is ahead if the evidence
        // arrived at 11:59:00 with a 30 s allowance.
        var stamps = new (string What, DateTime? At)[]
            {
                ("block-out", report.BlockOutUtc),
                ("takeoff", report.TakeoffUtc),
                ("landing", report.LandingUtc),
                ("block-in", report.BlockInUtc),
            }
            .Where(x => x.At.HasValue)
            .Select(x => (What: x.What, At: x.At!.Value + offset, Reached: e.ReceivedUtc))
            .Concat(e.Trace.Select(s => (What: "a sample", At: s.WallUtc + offset, Reached: e.ReceivedUtc)))
            .Concat(e.Live.Select(p => (What: "a position", At: p.WallUtc + offset, Reached: p.ReceivedUtc)))
            .ToList();
        // FirstOrDefault on a tuple yields default with a null What, which is why What is tested.
        // Only the first early stamp and the first ahead stamp are reported.
        var early = stamps.FirstOrDefault(t => t.At < opened);
        if (early.What is not null)
            problems.Add($"The flight's clock doesn't fit the server's: {early.What} at {Hms(early.At)}, before the flight's session opened at {Hms(e.OpenedUtc)}.");
        var ahead = stamps.FirstOrDefault(t => t.At > t.Reached + allowance);
        if (ahead.What is not null)
            problems.Add($"The flight's clock ran ahead of the server's: {ahead.What} at {Hms(ahead.At)} reached the server at {Hms(ahead.Reached)}.");
    }

    private static void CheckReportAgainstTrace(FlightEvidence e, TrackingOptions tracking, FlightCheckOptions o, List<string> problems)
    {
        if (e.Trace.Count == 0)
            return;
        var report = e.Report;
        var valid = report.Outcome == FlightOutcome.Valid;
        // Each event pairs the reported time and fuel with a test its nearest sample must pass and
        // an optional reported position. Block-out allows 0.05 kt under the block-out speed.
        var events = new (string Name, DateTime? At, double? FuelLb, Func<SimSample, bool> Shows, (double, double)? Position)[]
        {
            ("block-out", report.BlockOutUtc, report.FuelBlockOutLb,
                s => s.OnGround && s.GroundSpeedKt >= tracking.BlockOutSpeedKt - 0.05, e.BlockOutPosition),
            ("takeoff", report.TakeoffUtc, report.FuelTakeoffLb, s => !s.OnGround, null),
            ("landing", report.LandingUtc, report.FuelLandingLb, s => s.OnGround, null),
            ("block-in", report.BlockInUtc, report.FuelBlockInLb, s => s.OnGround, e.BlockInPosition),
        };
        // A trace that begins airborne skips the shape test for every event; the time, fuel and
        // position tests still apply.
        var startsAloft = !e.Trace[0].OnGround;
        foreach (var (name, at, fuel, shows, position) in events)
        {
            if (at is not { } time) continue;
            // An event with no sample within the time tolerance gets only the missing-event
            // problem; its fuel, shape and position aren't checked.
            var sample = Nearest(e.Trace, time);
            if (Math.Abs((sample.WallUtc - time).TotalSeconds) > o.TraceTimeToleranceSeconds)
            {
                problems.Add($"The flight's {name} at {Hms(time)} isn't in its verification trace.");
                continue;
            }
            // Compared in pounds against the nearest sample's fuel.
            if (fuel is { } claimed && Math.Abs(sample.FuelLb - claimed) > o.TraceFuelToleranceLb)
                problems.Add($"The fuel at {name} ({Lb(claimed)}) doesn't match the verification trace ({Lb(sample.FuelLb)}).");
            // The shape test applies only to flights the report logged valid.
            if (valid && !startsAloft && !shows(sample))
                problems.Add($"The verification trace doesn't show the {name} at {Hms(time)}.");
            if (position is { } place &&
                GeoMath.DistanceNm(place.Item1, place.Item2, sample.Latitude, sample.Longitude) > o.TracePositionToleranceNm)
                problems.Add("The " + name + " position doesn't match the verification trace.");
        }
    }

    /// <summary>
    /// The tablet clock's offset from the server's: the least lag of the live positions on the
    /// trace, trusted only where positions at that steady lag span long enough.
    /// </summary>
    private static TimeSpan ClockOffset(FlightEvidence e, bool[] active, ValidationOptions validation, FlightCheckOptions o)
    {
        // Only live positions that are both bracketed by the active trace and within the live
        // position tolerance of it inform the offset.
        var onTrace = LiveOnTrace(e, active, validation, o)
            .Where(x => x.Distance <= o.LivePositionToleranceNm)
            .Select(x => x.Point)
            .ToList();
        if (onTrace.Count == 0)
            return TimeSpan.Zero;
        // The least lag is taken as the offset, since transport delay only adds to it.
        var least = onTrace.Min(p => p.ReceivedUtc - p.WallUtc);
        // Steady positions are those within the steady-lag allowance of that least lag.
        var steady = onTrace.Where(p => (p.ReceivedUtc - p.WallUtc - least).TotalSeconds <= o.ClockSteadyLagSeconds).ToList();
        // The steady stretch is measured on arrival times, and the whole span on stamp times.
        var steadyMinutes = (steady.Max(p => p.ReceivedUtc) - steady.Min(p => p.ReceivedUtc)).TotalMinutes;
        var spanMinutes = (onTrace.Max(p => p.WallUtc) - onTrace.Min(p => p.WallUtc)).TotalMinutes;
        // The offset is refused only if the steady stretch is short on both measures, and then
        // stamps are used as sent. For example, with a 10 min minimum and 50% of a 60 min span, 4
        // min is refused and 35 min is trusted.
        if (steadyMinutes < o.ClockSteadyMinutes && steadyMinutes < spanMinutes * o.ClockSteadySpanPercent / 100.0)
            return TimeSpan.Zero;
        return least;
    }

    private static void CheckLiveAgainstTrace(FlightEvidence e, bool[] active, ValidationOptions validation,
        FlightCheckOptions o, List<string> problems)
    {
        // Counts every bracketed position, then gives one summary with the worst distance rather
        // than one problem per position.
        var sent = 0;
        var off = 0;
        var worst = 0.0;
        foreach (var (_, distance) in LiveOnTrace(e, active, validation, o))
        {
            sent++;
            if (distance > o.LivePositionToleranceNm)
            {
                off++;
                worst = Math.Max(worst, distance);
            }
        }
        if (off > 0)
            problems.Add($"{off} of the {sent} positions sent during the flight are off its verification trace (by up to {worst.ToString("F1", Text)} nm).");
    }

    /// <summary>
    /// Each live position that falls between two active samples not split by an interruption,
    /// with its distance from the trace interpolated at its time.
    /// </summary>
    private static IEnumerable<(LivePoint Point, double Distance)> LiveOnTrace(FlightEvidence e, bool[] active,
        ValidationOptions validation, FlightCheckOptions o)
    {
        var trace = e.Trace;
        if (trace.Count < 2)
            yield break;
        // A pair spanning more than this is treated as a gap, and no position is interpolated
        // across it. It is at least two trace intervals.
        var maxGap = Math.Max(validation.InterruptionGapSeconds, 2 * o.TraceIntervalSeconds);
        foreach (var p in e.Live)
        {
            // Finds the sample at or before the position's stamp; the next sample closes the
            // bracket.
            var i = LastAtOrBefore(trace, p.WallUtc);
            // Positions stamped before the first sample, or at or after the last, are skipped.
            if (i < 0 || i + 1 >= trace.Count) continue;
            var from = trace[i];
            var to = trace[i + 1];
            if (!active[i] || !active[i + 1]) continue;
            var seconds = (to.WallUtc - from.WallUtc).TotalSeconds;
            if (seconds > maxGap) continue;
            // A zero-length pair places the position at its first sample.
            var share = seconds <= 0 ? 0.0 : (p.WallUtc - from.WallUtc).TotalSeconds / seconds;
            var dLon = to.Longitude - from.Longitude;
            // Takes the short way across the antimeridian: from 179 to −179 gives −358, corrected
            // to +2, so the interpolation doesn't sweep around the globe.
            if (dLon > 180) dLon -= 360;
            if (dLon < -180) dLon += 360;
            var lat = from.Latitude + share * (to.Latitude - from.Latitude);
            var lon = from.Longitude + share * dLon;
            yield return (p, GeoMath.DistanceNm(lat, lon, p.Latitude, p.Longitude));
        }
    }

    private static void CheckSpeeds(FlightEvidence e, bool[] active, bool[] resumedAlone, ValidationOptions validation,
        FlightCheckOptions o, List<string> problems)
    {
        // Without a type that has a positive cruise speed, none of the three speed checks runs.
        if (e.Type is not { MaxCruiseKtas: { } cruise } type || cruise <= 0)
            return;
        // The limit is cruise plus the allowed tailwind, shared by all three checks.
        var limit = cruise + o.MaxTailwindKt;
        var trace = e.Trace;
        var name = type.DisplayName;
        // First check: the ground speed recorded in any active airborne sample. Only the first
        // excess is reported.
        for (var i = 0; i < trace.Count; i++)
        {
            if (active[i] && !trace[i].OnGround && trace[i].GroundSpeedKt > limit)
            {
                problems.Add($"Ground speed {Kt(trace[i].GroundSpeedKt)} at {Hms(trace[i].WallUtc)}: a {name} cruises at {Kt(cruise)} at most.");
                break;
            }
        }

        // Wall time the sim lagged behind, carried across pairs so a catch-up isn't read as speed.
        var lag = 0.0;
        for (var i = 1; i < trace.Count; i++)
        {
            var from = trace[i - 1];
            var to = trace[i];
            var seconds = (to.WallUtc - from.WallUtc).TotalSeconds;
            var pair = active[i - 1] && active[i];
            var simSeconds = to.SimTimeSeconds - from.SimTimeSeconds;
            var lagBefore = lag;
            // Leaving the active trace resets the lag. An interruption that resumed by itself
            // carries its wall-minus-sim time: capped at the interruption gap if the sim stood
            // still, otherwise at the whole gap. Any other interruption resets the lag. Ordinary
            // pairs accumulate the lag up to the interruption gap.
            lag = !pair
                ? 0.0
                : seconds > validation.InterruptionGapSeconds
                    ? resumedAlone[i]
                        ? Math.Clamp(seconds - simSeconds, 0.0,
                            simSeconds < SimStoodStillSeconds ? validation.InterruptionGapSeconds : seconds)
                        : 0.0
                    : Math.Clamp(lag + seconds - simSeconds, 0.0, validation.InterruptionGapSeconds);
            // Only ordinary active pairs with positive wall time are measured; gaps only set the
            // lag.
            if (!pair || seconds <= 0 || seconds > validation.InterruptionGapSeconds) continue;
            // Sim time may lengthen the span only up to wall time plus the earlier lag. For
            // example, 5 s of wall time after a 10 s lag, with 15 s of sim time, gives a 15 s
            // span, so 2 nm reads 480 kt instead of 1440 kt.
            var span = Math.Max(Math.Max(seconds, MinPairSeconds), Math.Min(simSeconds, seconds + lagBefore));
            var distance = GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
            // The first pair over the limit ends this check.
            if (distance >= MinMoveNm && distance / (span / 3600.0) > limit)
            {
                problems.Add($"The aircraft moved {distance.ToString("F1", Text)} nm in {span.ToString("F0", Text)} s at {Hms(to.WallUtc)}: faster than a {name} flies.");
                break;
            }
        }

        var report = e.Report;
        // Third check: straight-line distance between the samples nearest takeoff and landing
        // against the reported air time.
        if (report.TakeoffUtc is not { } takeoff || report.LandingUtc is not { } landing || trace.Count == 0)
            return;
        var start = Nearest(trace, takeoff);
        var finish = Nearest(trace, landing);
        var distanceNm = GeoMath.DistanceNm(start.Latitude, start.Longitude, finish.Latitude, finish.Longitude);
        var hours = (landing - takeoff).TotalHours;
        // For example, 300 nm at a 200 kt limit needs at least 1.5 h in the air.
        if (distanceNm > 1.0 && hours < distanceNm / limit)
            problems.Add($"Airborne {(hours * 60).ToString("F0", Text)} min for {distanceNm.ToString("N0", Text)} nm: faster than a {name} flies.");
    }

    private static void CheckPausedMoving(FlightEvidence e, bool[] active, List<string> problems)
    {
        var trace = e.Trace;
        for (var i = 1; i < trace.Count; i++)
        {
            var from = trace[i - 1];
            var to = trace[i];
            // Both samples of the pair must be active and marked paused; the first move reported
            // ends the check.
            if (!active[i - 1] || !active[i] || !from.Paused || !to.Paused) continue;
            var distance = GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
            if (distance >= MinMoveNm)
            {
                problems.Add($"The aircraft moved {distance.ToString("F1", Text)} nm at {Hms(to.WallUtc)} with its samples marked paused: a paused sim moves nothing.");
                return;
            }
        }
    }

    private static void CheckAirTime(FlightEvidence e, FlightCheckOptions o, List<string> problems)
    {
        var report = e.Report;
        // Skipped unless the planned en-route time is positive and at least the threshold, the
        // flight landed as planned and is logged valid, and both takeoff and landing are reported.
        if (e.PlannedAirMinutes is not { } planned || planned <= 0 || planned < o.MinAirTimeCheckedFromPlannedMinutes ||
            !e.LandedAsPlanned || report.Outcome != FlightOutcome.Valid ||
            report.TakeoffUtc is not { } takeoff || report.LandingUtc is not { } landing)
            return;
        var airborne = (landing - takeoff).TotalMinutes;
        // For example, 120 planned minutes at 70% require at least 84 minutes airborne.
        if (airborne < planned * o.MinAirTimeOfOfpPercent / 100.0)
            problems.Add($"Airborne {airborne.ToString("F0", Text)} min against the OFP's {planned.ToString("F0", Text)} min en route: under {o.MinAirTimeOfOfpPercent.ToString("0", Text)}% of it.");
    }

    private static void CheckFuel(FlightEvidence e, bool[] active, FlightTrackResult replay, bool covers,
        FlightCheckOptions o, List<string> problems)
    {
        // The larger of a fixed pound allowance and a percentage. For example, 50 lb against 2% of
        // 4000 lb gives 80 lb.
        double Tolerance(double lb) => Math.Max(o.FuelRiseToleranceLb, lb * o.FuelRiseTolerancePercent / 100.0);

        var report = e.Report;
        var interruptions = replay.Interruptions;
        // Gallons read at the last sample at or before block-out are compared with the fuel owned
        // after buying.
        if (e.FuelOwnedGal is { } owned && report.BlockOutUtc is { } blockOut)
        {
            var at = LastAtOrBefore(e.Trace, blockOut);
            if (at >= 0)
            {
                // A zero total is taken as no reading and never flagged.
                var aboard = e.Trace[at].FuelTotalGal;
                if (aboard > 0 && aboard > owned + e.FuelOwnedToleranceGal)
                    problems.Add($"It left the stand with {aboard.ToString("N0", Text)} gal; the company had {owned.ToString("N0", Text)} gal on board after buying fuel.");
            }
        }

        // When the trace covers the flight, paused and interrupted time come from the lesser of
        // report and replay; otherwise from the report. Under 0.1 h, no burn is judged.
        if (e.BurnLbPerHour is { } burn && burn > 0 && report.Outcome == FlightOutcome.Valid &&
            report.FuelBlockOutLb is { } startLb && report.FuelBlockInLb is { } endLb &&
            (covers ? ActiveHours(report, replay) : ActiveHours(report)) is { } hours && hours >= 0.1)
        {
            // For example, 600 lb/h over 2 h expects 1200 lb; at a 50% minimum, at least 600 lb
            // must have burned.
            var expected = burn * hours;
            var burned = startLb - endLb;
            if (burned < expected * o.MinFuelBurnPercent / 100.0)
                problems.Add($"Burned {Lb(burned)} in {hours.ToString("F1", Text)} h; a {e.Type?.DisplayName ?? "this type"} burns about {Lb(expected)} in that time.");
        }

        // After an interruption the sim may restore its fuel; until it settles, the fuel is
        // held against what it had when it was interrupted.
        var restored = new Dictionary<DateTime, double>();
        // Keyed by each interruption's end time; the first entry per end is kept. None is recorded
        // when the settle time is zero.
        foreach (var span in interruptions)
        {
            if (o.RestoreSettleSeconds > 0 && span.EndUtc is { } end)
                restored.TryAdd(end, span.LastKnownState.FuelLb);
        }
        double? low = null;
        (double FuelLb, DateTime? Until)? resume = null;
        // Only active samples are scanned; the running low carries across inactive ones.
        for (var i = 0; i < e.Trace.Count; i++)
        {
            if (!active[i]) continue;
            var s = e.Trace[i];
            var fuel = s.FuelLb;
            // On the sample where an interruption ended, a resume window opens against the fuel
            // known when it was interrupted.
            if (restored.TryGetValue(s.WallUtc, out var before))
                resume = (before, null);
            if (resume is { } r)
            {
                // The window's clock starts at the first unpaused sample after the resume.
                if (r.Until is null && !s.Paused)
                {
                    r = (r.FuelLb, s.WallUtc.AddSeconds(o.RestoreSettleSeconds));
                    resume = r;
                }
                // Once the window passes, the sample falls through to the ordinary rise check.
                if (r.Until is { } until && s.WallUtc > until)
                    resume = null;
                else
                {
                    // Within the window, paused samples are skipped and each other sample is held
                    // to the fuel from before the interruption.
                    if (s.Paused) continue;
                    if (fuel > r.FuelLb + Tolerance(r.FuelLb))
                    {
                        problems.Add($"Fuel rose to {Lb(fuel)} at {Hms(s.WallUtc)} as the flight resumed, past the {Lb(r.FuelLb)} it had when it was interrupted.");
                        return;
                    }
                    // Within the window, the low is set to the current fuel rather than the
                    // minimum, so the settled level becomes the new baseline.
                    low = fuel;
                    continue;
                }
            }
            // Outside a window, a rise above the running lowest plus its tolerance is reported.
            // Only the first fuel problem is reported, and the check then stops.
            if (low is { } lowest && fuel > lowest + Tolerance(lowest))
            {
                problems.Add($"Fuel rose from {Lb(lowest)} to {Lb(fuel)} at {Hms(s.WallUtc)}, during the flight.");
                return;
            }
            low = Math.Min(low ?? fuel, fuel);
        }
    }

    /// <summary>
    /// Uses only the report's own paused and interrupted seconds.
    /// </summary>
    public static double? ActiveHours(FlightLog r) =>
        ActiveHours(r, r.PausedSeconds, r.InterruptedSeconds);

    /// <summary>
    /// Deducts the smaller of the report's and the replay's paused and interrupted time, giving the
    /// longer active time.
    /// </summary>
    private static double? ActiveHours(FlightLog r, FlightTrackResult replay) =>
        ActiveHours(r, Math.Min(r.PausedSeconds, replay.PausedSeconds),
            Math.Min(r.InterruptedSeconds, replay.InterruptedSeconds));

    /// <summary>
    /// Null without both block times, and never below zero. For example, a 3 h block with 600 s
    /// paused and 1200 s interrupted gives 2.5 h.
    /// </summary>
    private static double? ActiveHours(FlightLog r, double pausedSeconds, double interruptedSeconds)
    {
        if (r.BlockOutUtc is not { } blockOut || r.BlockInUtc is not { } blockIn)
            return null;
        return Math.Max(0, (blockIn - blockOut).TotalSeconds - pausedSeconds - interruptedSeconds) / 3600.0;
    }

    /// <summary>
    /// Expects a non-empty trace; its callers check. Times before the first sample or after the
    /// last clamp to that end. A tie goes to the earlier sample.
    /// </summary>
    private static SimSample Nearest(IReadOnlyList<SimSample> trace, DateTime at)
    {
        var i = LastAtOrBefore(trace, at);
        if (i < 0)
            return trace[0];
        if (i + 1 >= trace.Count)
            return trace[i];
        // Equal distance on both sides picks the earlier sample.
        return at - trace[i].WallUtc <= trace[i + 1].WallUtc - at ? trace[i] : trace[i + 1];
    }

    /// <summary>
    /// Binary search returning the index of the last sample stamped at or before the given time.
    /// Among equal stamps it returns the last one. It returns −1 if every sample is later or the
    /// trace is empty.
    /// </summary>
    private static int LastAtOrBefore(IReadOnlyList<SimSample> trace, DateTime at)
    {
        var low = 0;
        var high = trace.Count - 1;
        var found = -1;
        while (low <= high)
        {
            // Moving low past a match keeps the search going toward later equal or
            // earlier-than-target samples.
            var mid = (low + high) / 2;
            if (trace[mid].WallUtc <= at)
            {
                found = mid;
                low = mid + 1;
            }
            else
                high = mid - 1;
        }
        return found;
    }

    /// <summary>
    /// Time of day only, with the date dropped, marked Z for UTC.
    /// </summary>
    private static string Hms(DateTime t) => t.ToString("HH:mm:ss", Text) + "Z";

    private static string Lb(double lb) => lb.ToString("N0", Text) + " lb";

    private static string Kt(double kt) => kt.ToString("N0", Text) + " kt";
}
