/*
 * Thins a sample stream into a trace while a FlightTracker runs alongside it. Add must follow the
 * tracker's processing of the same sample, because it reads the tracker's phase, suspension and
 * outcome into a Key with the sample's own flags. A sample is kept on a Key change, once the trace
 * interval has passed, or while the touchdown window is open, and a touchdown pulls the buffered
 * recent samples back in. Close appends the last processed sample, and Of drives this over a whole
 * recording.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;

namespace BelveRo.Core.Tracking;

// Builds the lean trace a flight would record: down-sample, keep every state
// change, always keep a touchdown's neighbourhood, and on closing put the
// aircraft's last processed sample on file.
public sealed class FlightTraceBuilder
{
    private readonly FlightCheckOptions options;
    private readonly List<SimSample> _samples = new();
    /// <summary>
    /// Samples within the touchdown window of the newest one; it is filled on every accepted stamp,
    /// even once the trace is full or in every-sample mode.
    /// </summary>
    private readonly Queue<SimSample> _recent = new();
    /// <summary>
    /// Key of the last accepted sample, compared by value, strings included, to detect a change.
    /// </summary>
    private Key? _previous;
    private DateTime? _lastWall;
    private DateTime _lastIncluded;
    /// <summary>
    /// End of the window after touchdown; until then the cadence check lets every sample through,
    /// and it is null before any touchdown.
    /// </summary>
    private DateTime? _touchdownUntil;
    private SimSample? _lastProcessed;

    public FlightTraceBuilder(FlightCheckOptions options) => this.options = options;

    public bool EverySample { get; set; }
    public int MaxSamples { get; init; } = int.MaxValue;
    public bool Full { get; private set; }

    public IReadOnlyList<SimSample> Samples => _samples;

    public void Add(SimSample s, FlightTracker tracker)
    {
        // A rewound or repeated wall-clock stamp is dropped.
        if (_lastWall is { } lastWall && s.WallUtc <= lastWall)
        {
            return;
        }

        _lastWall = s.WallUtc;
        // Frozen while the sim is paused - the same hold-still the tracker runs
        // on, so the event trail and the profile agree.
        s = SimSample.HoldFuelWhilePaused(s, _lastProcessed);
        var previous = _lastProcessed;
        _lastProcessed = s;
        // A negative TraceTouchdownWindowSeconds is clamped to zero, and then the buffer keeps
        // only the newest sample.
        var window = TimeSpan.FromSeconds(Math.Max(0, options.TraceTouchdownWindowSeconds));
        // The rolling buffer always holds the last window of samples: when a
        // touchdown is detected it opens the neighbourhood around itself, and
        // without this the first second or two after the wheels-down sample
        // would fall outside it.
        _recent.Enqueue(s);
        // Example: with a 10 s window and samples every 4 s, at t=20 the loop drops t=8, which is
        // 12 s old, and keeps t=12, 16 and 20.
        while (_recent.Count > 0 && s.WallUtc - _recent.Peek().WallUtc > window)
        {
            _recent.Dequeue();
        }

        var key = new Key(tracker.Phase, tracker.IsSuspended, tracker.Result.Outcome,
            s.OnGround, s.EngineRunning, s.ParkingBrakeSet, s.SimRate, s.SlewActive, s.Paused, s.Crashed,
            s.SimSession, s.AircraftTitle, s.AtcModel,
            s.CabinSignOff, s.CabinServing, s.CabinCalls, s.DescentCalled, s.Recovered);
        // Only a move into Landed counts, and never on the first sample, because _previous is
        // still null then.
        var touchedDown = key.Phase == FlightPhase.Landed && _previous is { } p && p.Phase != FlightPhase.Landed;
        var changed = _previous != key;
        _previous = key;
        // The Key is updated before this check, so changes after the cap are still tracked; once
        // full, every later sample is refused.
        if (_samples.Count >= MaxSamples)
        {
            Full = true;
            return;
        }
        // Diagnostic mode: the generated file IS the sample stream the
        // simulator produced, so the reader overlays two recordings sample to
        // sample - no extrapolation to misjudge, and every tiny hop shows.
        if (EverySample)
        {
            _samples.Add(s);
            _lastIncluded = s.WallUtc;
            return;
        }

        if (touchedDown)
        {
            // Touchdown lands whatever the cadence says, and it opens a window
            // around itself: the samples already on file within it are merged
            // with the rolling buffer.
            var from = s.WallUtc - window;
            var start = _samples.Count;
            // Walks back over trace samples no older than the window start, leaving start at the
            // first index to rebuild.
            while (start > 0 && _samples[start - 1].WallUtc >= from)
            {
                start--;
            }

            // DistinctBy keeps the first sample for each stamp, so the trace's copy wins over the
            // buffered one, and the buffer supplies the touchdown sample itself.
            var merged = _samples.Skip(start).Concat(_recent).DistinctBy(x => x.WallUtc).OrderBy(x => x.WallUtc).ToList();
            _samples.RemoveRange(start, _samples.Count - start);
            _samples.AddRange(merged);
            _lastIncluded = s.WallUtc;
            // The neighbourhood extends a full window from here - until then every
            // accepted sample stays.
            _touchdownUntil = s.WallUtc + window;
            return;
        }
        else if (_samples.Count > 0 && !changed &&
                 (s.WallUtc - _lastIncluded).TotalSeconds < options.TraceIntervalSeconds &&
                 s.WallUtc > (_touchdownUntil ?? DateTime.MinValue))
        {
            return;
        }

        // The sample before a change, possibly thinned away earlier, goes in first unless the
        // trace already reaches its stamp, so the trace shows where the old state ended.
        if (changed && previous is { } rewound)
        {
            // A change has closed whatever run preceded it, and the close is the
            // run's own last sample.
            if (_samples.Count == 0 || _samples[^1].WallUtc < rewound.WallUtc)
            {
                _samples.Add(rewound);
            }
        }

        _samples.Add(s);
        _lastIncluded = s.WallUtc;
    }

    // The last processed sample may have been skipped by the cadence; closing
    // puts it on file so the trace ends where the aircraft came to rest.
    public void Close()
    {
        // Appends only when the trace ends earlier, so a second Close adds nothing.
        if (_lastProcessed is { } last && (_samples.Count == 0 || _samples[^1].WallUtc < last.WallUtc))
        {
            _samples.Add(last);
        }
    }

    // One pass over a recording, as the recorder saw it go by: the tracker
    // processes each sample, the builder takes it, and the pass stops once the
    // flight is complete.
    public static IReadOnlyList<SimSample> Of(IEnumerable<SimSample> recording, TrackingOptions tracking,
        ValidationOptions validation, FlightCheckOptions options)
    {
        var tracker = new FlightTracker(tracking, validation);
        var builder = new FlightTraceBuilder(options);
        // The tracker always sees each sample first, and the sample that completes the flight is
        // still added before the loop stops.
        foreach (var s in recording)
        {
            tracker.Process(s);
            builder.Add(s, tracker);
            if (tracker.IsComplete)
            {
                break;
            }
        }

        builder.Close();
        return builder.Samples;
    }

    /// <summary>
    /// Record equality compares every field, so any flag flip, sim-rate change, new session or
    /// title, or new call count counts as a change.
    /// </summary>
    private readonly record struct Key(
        FlightPhase Phase,
        bool Suspended,
        FlightOutcome Outcome,
        bool OnGround,
        bool Engine,
        bool Brake,
        double SimRate,
        bool Slew,
        bool Paused,
        bool Crashed,
        int SimSession,
        string Title,
        string AtcModel,
        bool SignOff,
        InflightServing Serving,
        int Calls,
        bool DescentCalled,
        bool Recovered);
}
