/*
 * Builds one flight record from a stream of sim samples that arrive through Process. Each accepted
 * sample first passes the reload and gap checks. If no interruption is open, it then goes through
 * the phase machine, the low-descent state, validation, warnings, airborne and ground statistics
 * and cabin accounting, in that order, and only then becomes `last`. While an interruption is
 * open, samples reach only TryResume and the warnings, and `last` stays at the pre-gap sample
 * until the aircraft reappears within reach. Everything measured goes into Result, and a voided
 * flight keeps its first reason.
 */
using BelveRo.Core.Economy;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;

namespace BelveRo.Core.Tracking;

/// <summary>
/// Runs over the sim and turns the read-outs into one flight. Read-only with
/// respect to the sim: it watches, it never writes. Clock-driven pieces
/// (window merging, speed averages) take the sample time, never the wall
/// clock, so a replay is exact.
/// </summary>
public sealed partial class FlightTracker
{
    // Tolerance around a sim rate of 1.0x; any drift past it voids the flight.
    const double SimRateEpsilon = 0.001;

    // While the aircraft is above this height, its TouchdownNormalVelocity
    // is remembered as the value held aloft, so a stale reading is not
    // taken for a fresh touchdown.
    const double TouchdownVelocityAloftAglFt = 50;

    // Smoothing constant of the ride baseline: roughly the average of the
    // last few samples.
    const double RideSmoothing = 0.2;

    // How far above the approach height a climb has to take the aircraft
    // before the approach counts as a go-around.
    const double GoAroundMarginFt = 500;

    // The touchdown readings keep settling for this many seconds after the
    // contact; after that they are final.
    const double TouchdownSettleSeconds = 3;

    // How long the aircraft must stay airborne after a ground contact
    // before that contact is reported as a bounce.
    const double MinBounceSeconds = 0.5;

    // After a ground contact, sampling stays fast for this long so a
    // bounce is caught.
    const double FastSamplingAfterTouchdownSeconds = 5;

    // Samples the rough-air window needs before it can report rough air.
    const int MinRoughSamples = 5;

    // Low and on the way down: descending faster than this.
    const double LowDescentFpm = 100;

    // Low and on the way down ends after this long without descending...
    const double LowLevelEndSeconds = 20;

    // ...once back at or above this height.
    const double LowLevelEndMinAglFt = 100;

    const double LateStampSeconds = 1;

    // A paused aircraft that moved no further than this stood still.
    const double PausedStillNm = 0.01;

    /// <summary>
    /// Stores the options and starts with an empty result and no warnings. The `announcing` object
    /// is the lock that guards Result.Announcements, so the public announcement getters and
    /// UpdateCabin do not touch that list at the same time.
    /// </summary>
    public FlightTracker(TrackingOptions tracking, ValidationOptions validation)
    {
        trackingOptions = tracking;
        validationOptions = validation;
        Result = new FlightTrackResult();
        Warnings = [];
        announcing = new object();
    }
    TrackingOptions trackingOptions;
    ValidationOptions validationOptions;

    /// <summary>
    /// Smoothed g and lateral-g baselines for ride quality. They stay null until the first
    /// airborne, unpaused sample after block-out, which seeds them so that the first deviation is
    /// zero.
    /// </summary>
    double? rideG;
    double? rideLateral;
    /// <summary>
    /// Squared vertical deviations within the rough-air window, tagged with their sample time.
    /// `roughSum` is kept as the running sum of the same entries, so the rms is found without
    /// walking the queue.
    /// </summary>
    readonly Queue<(DateTime at, double squared)> rough = new();
    double roughSum;
    /// <summary>
    /// `last` is the last sample the tracker acted on. `previous` is the last sample seen at all,
    /// including samples taken during an interruption, and it only feeds the fuel hold.
    /// </summary>
    SimSample? last;
    SimSample? previous;
    /// <summary>
    /// Vertical trend of the last airborne sample: 1 climbing, -1 descending, 0 level.
    /// `trendSinceUtc` is when that trend or the current phase began.
    /// </summary>
    int trend;
    DateTime trendSinceUtc;
    double maxAglFt;
    /// <summary>
    /// Start of the current airborne spell after a touchdown. It decides between a bounce and a
    /// renewed takeoff.
    /// </summary>
    DateTime? airborneAgainSinceUtc;
    DateTime? touchdownUtc;
    /// <summary>
    /// Touchdown-velocity reading last seen above 50 ft AGL, used to tell a fresh reading from a
    /// stale one.
    /// </summary>
    double? tnvAloft;
    double? readingFps;
    double? heightFpm;
    /// <summary>
    /// Steeper of the two sampled vertical speeds around the contact; the last-resort landing rate.
    /// </summary>
    double touchdownSampleVs;
    /// <summary>
    /// Sample before `last` with a different sim time to the millisecond, so the height trace
    /// always spans two distinct sim instants.
    /// </summary>
    SimSample? beforeLast;
    /// <summary>
    /// Time of the last ground contact or counted bounce. Fast sampling runs for a few seconds
    /// after it.
    /// </summary>
    DateTime? lastContactUtc;
    bool lowOnTheWayDown;
    double lowLevelSeconds;
    DateTime? stoppedSinceUtc;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first route-point interval check after block-out always
    /// passes.
    /// </summary>
    DateTime lastRoutePointUtc;
    (DateTime WallUtc, double SimTimeSeconds)? clockWindowStart;
    /// <summary>
    /// When set, the next even-clock sample becomes the anchor of a new sim-clock window instead of
    /// being measured.
    /// </summary>
    bool clockAnchorOnNext;
    /// <summary>
    /// After a data gap or clock stall, `afterGap` makes the next jump check measure over the time
    /// since `gapFromUtc` and not just the last interval.
    /// </summary>
    bool afterGap;
    DateTime gapFromUtc;
    /// <summary>
    /// The open interruption, or null. While it is set, Process does nothing but try to resume.
    /// </summary>
    Interruption? open;
    (SimSample prior, double wallSeconds)? stall;
    bool startedInAir;
    DateTime? rollSinceUtc;
    /// <summary>
    /// The taxi overspeed run in progress: its seconds and top speed. They are added to the result
    /// only when the speed drops back.
    /// </summary>
    double fastRunSeconds;
    double fastRunTopKt;
    /// <summary>
    /// Seconds of taxiing with the cabin sign off, before takeoff and after landing. Each is
    /// compared against SignOffTaxiNoticedSeconds.
    /// </summary>
    double signOffTaxiOutSeconds;
    double signOffTaxiInSeconds;
    /// <summary>
    /// True when the open interruption came from a data gap. Only such interruptions may resume by
    /// themselves.
    /// </summary>
    bool openFromGap;
    readonly object announcing;

    /// <summary>
    /// A limit of zero or less turns the check off: Past(1.6, 1.5) is true, Past(1.6, 0) is false.
    /// </summary>
    static bool Past(double value, double limit) => limit > 0 && value > limit;

    /// <summary>
    /// Whether the touchdown rate may fall back to the rate taken from the
    /// height trace when the sim gives no fresh touchdown reading.
    /// </summary>
    public bool HeightFallback { get; init; } = true;

    /// <summary>
    /// Moves only forward through SetPhase, apart from the returns to Climb on a go-around or a
    /// renewed takeoff, and the return to TaxiOut on a rejected roll.
    /// </summary>
    public FlightPhase Phase { get; private set; } = FlightPhase.Preflight;

    public FlightTrackResult Result { get; }

    /// <summary>The aircraft has blocked out: the flight is under way and its readings count.</summary>
    public bool BlockedOut => Result.BlockOutUtc is not null;

    /// <summary>The flight is parked and nothing more will change.</summary>
    public bool IsComplete => Phase == FlightPhase.Parked;

    /// <summary>
    /// True from the start of an interruption until TryResume accepts a sample.
    /// </summary>
    public bool IsSuspended => open is not null;

    /// <summary>
    /// Up to the interruption: what the aircraft showed when the sim last
    /// gave data.
    /// </summary>
    public SimSample? LastKnownState => open?.LastKnownState;

    /// <summary>
    /// Replaced with a new list on every processed sample, never edited in place.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; private set; }

    /// <summary>
    /// Whether the controller should sample faster: while the aircraft is
    /// low and on its way down, and for a few seconds after the last ground
    /// contact.
    /// </summary>
    public bool WantsFastSampling =>
        !IsSuspended && last is { Paused: false } s &&
        (lowOnTheWayDown ||
         lastContactUtc is { } c && (s.WallUtc - c).TotalSeconds < FastSamplingAfterTouchdownSeconds);

    /// <summary>
    /// Feeds one sample through the tracker. Samples at or before the last wall time are dropped. A
    /// parked flight ignores everything.
    /// </summary>
    public void Process(SimSample s)
    {
        if (IsComplete) return;

        // Going backwards in time is a wrong read; out-of-order reads get
        // no further than this.
        if (last is not null && s.WallUtc <= last.WallUtc) return;

        // Fuel is held over paused samples.
        s = SimSample.HoldFuelWhilePaused(s, previous);
        // Set before the reload and gap checks, so the fuel hold always compares with the very
        // last sample received, even one taken during an interruption.
        previous = s;

        if (last is null)
        {
            // First sample: the trend clock starts here, and the Preflight phase is logged as the
            // opening phase change.
            trendSinceUtc = s.WallUtc;
            Result.Phases.Add(new PhaseChange(Phase, s.WallUtc));

            // A cold start: on the ground with no engine running.
            Result.ColdStart = s.OnGround && !s.EngineRunning;

            // A first sample already in the air voids the flight at once, then treats that sample
            // as block-out and lift-off so the rest can still be recorded.
            if (!s.OnGround)
            {
                Void(s, "Tracking started with the aircraft in the air");
                StartInAir(s);
            }
        }
        else if (BlockedOut && open is null)
        {
            // A different sim session, or a sim clock that went back more than a second, means a
            // reload. For example, sim time 5000 s followed by 4998.5 s counts, while 4999.5 s
            // does not.
            if (s.SimSession != last.SimSession || s.SimTimeSeconds < last.SimTimeSeconds - 1)
            {
                // A reload straight back into the flight is resumed without
                // a round trip through the interruption screen, same as for
                // a gap: the flight must still be in reach of what it had.
                if (!FlewOn(s)) BeginInterruption(last.WallUtc, "The sim flight was reloaded");
            }
            else if ((s.WallUtc - last.WallUtc).TotalSeconds > validationOptions.InterruptionGapSeconds)
            {
                // The gap is dated from the last good sample, not from the late one that revealed
                // it.
                var gapFrom = last.WallUtc;
                BeginInterruption(gapFrom, $"No data from the sim for {(s.WallUtc - last.WallUtc).TotalSeconds:F0} s", true);
            }
        }

        if (open is not null)
        {
            // On a successful resume the resuming sample becomes `last`, but it is not run through
            // the phase, validation or statistics steps. The next sample is measured against it.
            if (TryResume(s))
            {
                last = s;

                // Samples from before the interruption are not used as the
                // sample before this one.
                beforeLast = null;
            }
            UpdateWarnings(s);
            return;
        }

        // Validate runs after UpdatePhase, so the block-out sample is already checked. UpdateStats
        // and UpdateCabin see the phase this sample produced.
        UpdatePhase(s);
        UpdateLow(s);
        if (BlockedOut) Validate(s);
        UpdateWarnings(s);
        UpdateStats(s);
        UpdateCabin(s);
        // A repeated sim time, such as a paused frame, leaves `beforeLast` in place, so the height
        // trace at touchdown never uses two samples from the same sim instant.
        if (last is null || Math.Round(s.SimTimeSeconds, 3) != Math.Round(last.SimTimeSeconds, 3)) beforeLast = last;
        last = s;
    }

    // Drops the touchdown readings taken at the last contact.
    void ForgetContact() => readingFps = heightFpm = null;

    // Whether the aircraft is low and on its way down, for fast sampling.
    // The state ends once the aircraft has gone LowLevelEndSeconds without
    // descending and is back at or above LowLevelEndMinAglFt.
    void UpdateLow(SimSample s)
    {
        // Outside the airborne phases, on the ground, or at or above the fast-sampling height, the
        // low state ends and its timer resets.
        if (Phase is not (FlightPhase.Climb or FlightPhase.Cruise or FlightPhase.Descent or FlightPhase.Approach)
            || s.OnGround || s.AltitudeAglFt >= trackingOptions.FastSamplingAglFt)
        {
            lowOnTheWayDown = false;
            lowLevelSeconds = 0;
            return;
        }

        // Descending: the low spell starts, or starts over.
        if (s.VerticalSpeedFpm < -LowDescentFpm)
        {
            // Any sample descending faster than 100 fpm restarts the spell. At -150 fpm the timer
            // goes back to 0, while at -80 fpm it keeps counting.
            lowOnTheWayDown = true;
            lowLevelSeconds = 0;
            return;
        }
        if (!lowOnTheWayDown) return;

        // Paused time does not count toward ending the spell.
        if (!s.Paused && last is { Paused: false })
        {
            // Only intervals between two unpaused samples count toward ending the spell.
            lowLevelSeconds += (s.WallUtc - last.WallUtc).TotalSeconds;
        }

        // Both are required. After 21 s without descending at 150 ft AGL the spell ends; at 80 ft
        // it continues however long it lasts.
        if (lowLevelSeconds > LowLevelEndSeconds && s.AltitudeAglFt >= LowLevelEndMinAglFt)
        {
            lowOnTheWayDown = false;
            lowLevelSeconds = 0;
        }
    }

    /// <summary>
    /// Opens an interruption at the last sample, unless one is already open.
    /// </summary>
    public void Interrupt(DateTime wallUtc, string reason)
    {
        // Does nothing before block-out, after parking, or before any sample has arrived, since an
        // interruption needs a last known state.
        if (IsComplete || !BlockedOut || last is null) return;

        if (open is not null)
        {
            // An interruption is already open: it is no longer a mere gap,
            // so it does not resume by itself.
            openFromGap = false;
        }
        else
        {
            // A called interruption never counts as a data gap, so it cannot resume by itself.
            BeginInterruption(last.WallUtc, reason);
        }
    }

    // Whether a reloaded sample still continues the flight: a short gap the
    // sim's clock agrees with, the same aircraft in the same ground state,
    // and a position in reach of where the aircraft was.
    bool FlewOn(SimSample s)
    {
        // `last` is always set here, because Process only calls this after at least one sample.
        var prior = last!;
        var wallSeconds = (s.WallUtc - prior.WallUtc).TotalSeconds;
        var simSeconds = s.SimTimeSeconds - prior.SimTimeSeconds;
        // The sim clock must agree with the wall clock: it may not have gone back more than 1 s or
        // run more than 5 s ahead. For example, a 10 s wall gap with 30 s of sim time fails.
        if (wallSeconds > validationOptions.InterruptionGapSeconds || simSeconds < -1 || simSeconds > wallSeconds + 5) return false;

        // A change of ground state or aircraft always interrupts.
        if (s.OnGround != prior.OnGround || prior.AircraftTitle.Length > 0 && s.AircraftTitle != prior.AircraftTitle) return false;

        // The reach grows with the prior sample's speeds over the gap,
        // scaled by the auto-resume factor.
        var worthNm = validationOptions.ResumeMaxDistanceNm + prior.GroundSpeedKt * wallSeconds / 3600 * validationOptions.AutoResumeSpeedFactor;
        // Example: a prior sample at 120 kt, a 30 s gap and a factor of 1.5 add 120 × 30 / 3600 ×
        // 1.5 = 1.5 nm to the base reach. Vertical speed widens the altitude reach in the same
        // way.
        var worthFt = validationOptions.ResumeMaxAltitudeDiffFt + Math.Abs(prior.VerticalSpeedFpm) * wallSeconds / 60
                      * validationOptions.AutoResumeSpeedFactor;
        var distNm = GeoMath.DistanceNm(prior.Latitude, prior.Longitude, s.Latitude, s.Longitude);
        // Wall time is always positive here, because Process drops samples that do not move
        // forward. The implied-speed check applies only from MinJumpDistanceNm on, so small moves
        // are not divided by a tiny time.
        return Math.Abs(s.AltitudeFt - prior.AltitudeFt) <= worthFt
            && distNm <= worthNm
            && (distNm < validationOptions.MinJumpDistanceNm || distNm / (wallSeconds / 3600) <= validationOptions.MaxImpliedGroundSpeedKt);
    }

    /// <summary>
    /// The interruption starts at the given time and keeps `last` as the state the aircraft has to
    /// return to. Any leftover stall from an earlier auto resume is dropped.
    /// </summary>
    void BeginInterruption(DateTime startUtc, string reason, bool fromGap = false)
    {
        openFromGap = fromGap;
        stall = null;
        open = new Interruption(startUtc, reason, last!);
        Result.Interruptions.Add(open);
    }

    // True when the flight has been restored. Only a restoration at the
    // aircraft's own place within range counts: anything else would bill
    // time nobody saw.
    bool TryResume(SimSample s)
    {
        // All distances, times and clock offsets below are measured from the pre-gap sample, not
        // from the interruption's start time.
        var prior = open!.LastKnownState;
        if (prior.AircraftTitle.Length > 0 && s.AircraftTitle != prior.AircraftTitle) return false;
        if (s.OnGround != prior.OnGround) return false;
        var wallSeconds = (s.WallUtc - prior.WallUtc).TotalSeconds;
        var simSeconds = s.SimTimeSeconds - prior.SimTimeSeconds;

        // An auto-resume is tried only when the interruption was a gap in
        // the data, the sim's clock kept running with it, and nothing about
        // the sample would void the flight. The aircraft may then be as far
        // as it could have flown over the gap.
        var auto = openFromGap && validationOptions.AutoResumeSpeedFactor > 0
                   && wallSeconds <= validationOptions.AutoResumeMaxGapSeconds
                   && s.SimSession == prior.SimSession
                   && simSeconds >= -1 && simSeconds <= wallSeconds + 5
                   && !s.SlewActive
                   && !prior.SlewActive
                   && Math.Abs(s.SimRate - 1) <= SimRateEpsilon && !s.Crashed && !Result.Crashed;
        // Note that wallSeconds runs from the last known state, so a manual restore cannot happen
        // sooner than InterruptionGapSeconds after the last good sample.
        if (!auto)
        {
            // A manual restore needs the full gap to have passed, slew off
            // and the sim back at 1x.
            if (wallSeconds < validationOptions.InterruptionGapSeconds || s.SlewActive
                || Math.Abs(s.SimRate - 1) > SimRateEpsilon)
                return false;
        }

        // A manual restore gets only the fixed reach, while an automatic one adds what the prior
        // speeds could cover over the gap.
        var worthNm = validationOptions.ResumeMaxDistanceNm + (auto ? prior.GroundSpeedKt * wallSeconds / 3600 * validationOptions.AutoResumeSpeedFactor : 0);
        var worthFt = validationOptions.ResumeMaxAltitudeDiffFt + (auto
            ? Math.Abs(prior.VerticalSpeedFpm) * wallSeconds / 60 * validationOptions.AutoResumeSpeedFactor
            : 0);
        if (Math.Abs(s.AltitudeFt - prior.AltitudeFt) > worthFt) return false;
        if (GeoMath.DistanceNm(prior.Latitude, prior.Longitude, s.Latitude, s.Longitude) > worthNm) return false;

        open.EndUtc = s.WallUtc;
        open.ResumedByItself = auto;

        // A manual restore counts the interruption's time, up to the
        // configured number of restores (0 or less: always).
        if (!auto && (validationOptions.MaxUnbilledInterruptions <= 0 || RestoreCount < validationOptions.MaxUnbilledInterruptions))
            Result.InterruptedSeconds += (s.WallUtc - open.StartUtc).TotalSeconds;

        if (!auto) RestoreCount++;
        // Kept so that Validate can later count the stalled part of an automatic gap as paused
        // time.
        stall = auto ? (prior, wallSeconds) : null;

        // The gap is still a gap: the aircraft moved while nobody watched,
        // so the jump check is restarted from the gap's beginning, not from
        // the sample after it.
        gapFromUtc = auto ? prior.WallUtc : s.WallUtc.AddSeconds(-validationOptions.InterruptionGapSeconds);
        open = null;
        openFromGap = false;
        // The sim-clock window is dropped and re-anchored on the next even sample, so time spent
        // in the interruption never enters the clock ratio.
        clockWindowStart = null;
        clockAnchorOnNext = true;
        afterGap = true;

        // The vertical trend is measured afresh from the restore.
        trendSinceUtc = s.WallUtc;
        return true;
    }

    /// <summary>How many times the flight was restored by hand.</summary>
    public int RestoreCount { get; private set; }

    /// <summary>
    /// Whether a cabin announcement would count right now: announcements
    /// are configured, the flight is under way and airborne, and the
    /// allowance is not used up.
    /// </summary>
    public bool CanAnnounce =>
        trackingOptions.AnnouncementCoversMinutes > 0 && BlockedOut
        && last is { OnGround: false } && AnnouncementsLeft > 0;

    /// <summary>Warnings the flight has left in its allowance.</summary>
    public int AnnouncementsLeft
    {
        // Never negative, even if the list somehow holds more entries than the allowance.
        get { lock (announcing) return Math.Max(0, trackingOptions.AnnouncementsPerFlight - Result.Announcements.Count); }
    }

    /// <summary>How long the last warning keeps the seatbelt sign on for.</summary>
    public DateTime? WarnedUntil
    {
        get
        {
            lock (announcing)
            {
                // Example: with the last announcement at time t and a coverage of 15 minutes, the
                // sign holds until t plus 15 minutes. With no announcements the value is null.
                return Result.Announcements.Count == 0 ? null
                    : Result.Announcements[^1].AddMinutes(trackingOptions.AnnouncementCoversMinutes);
            }
        }
    }

    /// <summary>
    /// True when any announcement lies at or before the given time and is no older than the
    /// coverage. Later announcements do not cover earlier samples.
    /// </summary>
    bool Warned(DateTime wallUtc)
    {
        lock (announcing)
            return Result.Announcements.Any(a => a <= wallUtc && wallUtc - a <= TimeSpan.FromMinutes(trackingOptions.AnnouncementCoversMinutes));
    }

    public (DateTime At, string Reason)? Abandoned { get; private set; }

    /// <summary>
    /// Gives the flight up. One that has landed is parked where it stands;
    /// otherwise block-in is taken from the last sample and the flight is
    /// marked aborted, unless it was already voided.
    /// </summary>
    public void Abandon(DateTime wallUtc, string reason)
    {
        // A parked flight is final and ignores the call. Otherwise the reason and time are kept
        // even when the flight was already voided.
        if (IsComplete) return;
        Abandoned = (wallUtc, reason);

        // A flight that has landed parks at its last sample and takes the normal outcome rules, so
        // it is not marked aborted. Without a sample it falls through to the abort path.
        if (Phase is FlightPhase.Landed or FlightPhase.TaxiIn)
        {
            if (last is not null)
            {
                Park(last);
                return;
            }
        }

        // Block-in is filled only once and only after block-out. Fuel in gallons stays null when
        // the sim gives no positive total.
        if (BlockedOut && Result.BlockInUtc is null && last is not null)
        {
            Result.BlockInUtc = last.WallUtc;
            Result.FuelBlockInLb = last.FuelLb;
            Result.FuelBlockInGal = last.FuelTotalGal > 0 ? last.FuelTotalGal : null;
        }

        // A voided flight stays voided.
        if (Result.Outcome == FlightOutcome.Voided) return;
        Result.Outcome = FlightOutcome.Aborted;
        Result.VoidReason = reason;
        Result.VoidedUtc = wallUtc;
    }

    /// <summary>
    /// Advances the phase machine by one sample. Each case looks only at the current phase and this
    /// sample, apart from the timers held in fields.
    /// </summary>
    void UpdatePhase(SimSample s)
    {
        switch (Phase)
        {
            case FlightPhase.Preflight:
                // Block-out is the first ground sample at or above the block-out speed. Aircraft
                // identity and starting fuel are fixed at that moment.
                if (s.OnGround && s.GroundSpeedKt >= trackingOptions.BlockOutSpeedKt)
                {
                    Result.BlockOutUtc = s.WallUtc;
                    Result.FuelBlockOutLb = s.FuelLb;
                    Result.BlockOutPosition = (s.Latitude, s.Longitude);
                    Result.AircraftTitle = s.AircraftTitle;
                    Result.AtcModel = s.AtcModel;
                    SetPhase(FlightPhase.TaxiOut, s);
                }
                break;

            case FlightPhase.TaxiOut:
                if (!s.OnGround)
                {
                    // Leaving the ground straight from taxi, without a sustained roll, still
                    // counts as the lift-off.
                    Liftoff(s);
                }
                else if (s.GroundSpeedKt >= trackingOptions.TakeoffRollSpeedKt)
                {
                    // Brief surges over taxi speed happen (a runway crossing
                    // gone fast); only a sustained roll counts.
                    var since = rollSinceUtc ??= s.WallUtc;
                    // Example: with a 3 s sustain, a roll starting at t keeps the taxi phase until
                    // a sample at t + 3 s or later is still above roll speed.
                    if ((s.WallUtc - since).TotalSeconds >= trackingOptions.TakeoffRollSustainSeconds)
                        SetPhase(FlightPhase.Takeoff, s);
                }
                else rollSinceUtc = null;
                break;

            case FlightPhase.Takeoff:
                if (!s.OnGround)
                {
                    // The first airborne sample is the lift-off.
                    if (Result.TakeoffUtc is null) Liftoff(s);
                    else if (s.AltitudeAglFt >= trackingOptions.ClimbStartAglFt) SetPhase(FlightPhase.Climb, s);
                }
                else if (Result.TakeoffUtc is null && s.GroundSpeedKt < trackingOptions.TakeoffRollSpeedKt)
                {
                    // Slowed below roll speed before lifting off: back to taxi.
                    rollSinceUtc = null;
                    // Only before lift-off: once TakeoffUtc is set, ground samples in the Takeoff
                    // phase change nothing.
                    SetPhase(FlightPhase.TaxiOut, s);
                }
                break;

            case FlightPhase.Climb:
            case FlightPhase.Cruise:
            case FlightPhase.Descent:
            case FlightPhase.Approach:
                // The first ground sample in any airborne phase is the touchdown.
                if (s.OnGround) Touchdown(s);
                else UpdateAirbornePhase(s);
                break;

            case FlightPhase.Landed:
                if (!s.OnGround)
                {
                    // Staying up longer than BounceWindowSeconds turns the landing into a renewed
                    // takeoff. Shorter spells wait for the next ground sample.
                    if (AirborneAgain(s)) TakeOffAgain(s);
                }
                else
                {
                    // An airborne spell that lasted long enough was a bounce.
                    if (airborneAgainSinceUtc is { } since)
                    {
                        var airborne = s.WallUtc - since;
                        // So a bounce is an airborne spell of at least 0.5 s but no longer than
                        // the bounce window. For example, 0.8 s counts, while 0.3 s is taken as
                        // noise.
                        if (airborne.TotalSeconds >= MinBounceSeconds)
                        {
                            Result.Bounces++;
                            // A counted bounce also restarts the fast-sampling period, just as a
                            // first contact does.
                            lastContactUtc = s.WallUtc;
                        }
                    }
                    airborneAgainSinceUtc = null;
                    // Taxi-in starts only on a ground sample below TaxiInSpeedKt.
                    if (s.GroundSpeedKt < trackingOptions.TaxiInSpeedKt)
                        SetPhase(FlightPhase.TaxiIn, s);
                }
                break;

            case FlightPhase.TaxiIn:
                // Parked means stopped at low speed with the engines off. Both
                // are needed: down to taxi speed but not yet in and powered
                // down is taxi-in, and a sim that resumed under power without
                // moving is still taxi-in too.
                var stopped = s.OnGround && s.GroundSpeedKt <= trackingOptions.ParkedSpeedKt && !s.EngineRunning;
                // Keeps the first time of the current stop. Any sample that is not stopped clears
                // it, so the no-brake timer starts over.
                stoppedSinceUtc = stopped ? stoppedSinceUtc ?? s.WallUtc : null;
                if (!s.OnGround)
                {
                    if (AirborneAgain(s)) TakeOffAgain(s);
                }
                else if (stopped && s.ParkingBrakeSet)
                {
                    Park(s);
                }
                else if (stopped && trackingOptions.ParkedWithoutBrakeSeconds > 0
                    && (s.WallUtc - stoppedSinceUtc!.Value).TotalSeconds >= trackingOptions.ParkedWithoutBrakeSeconds)
                {
                    // Stopped long enough without the parking brake set
                    // counts as parked too (0 turns this off).
                    Park(s);
                }
                else
                {
                    // On the ground: any airborne spell is over.
                    airborneAgainSinceUtc = null;
                }
                break;
        }
    }

    /// <summary>
    /// Treats the first airborne sample as both block-out and lift-off and goes straight to Climb.
    /// `startedInAir` keeps the ground-start warning shown for the rest of the flight.
    /// </summary>
    void StartInAir(SimSample s)
    {
        startedInAir = true;
        Result.BlockOutUtc = Result.TakeoffUtc = s.WallUtc;
        Result.FuelBlockOutLb = Result.FuelTakeoffLb = s.FuelLb;
        Result.BlockOutPosition = (s.Latitude, s.Longitude);
        Result.AircraftTitle = s.AircraftTitle;
        Result.AtcModel = s.AtcModel;
        SetPhase(FlightPhase.Climb, s);
    }

    // Block-in: the flight is over.
    void Park(SimSample s)
    {
        Result.BlockInUtc = s.WallUtc;
        Result.FuelBlockInLb = s.FuelLb;
        Result.FuelBlockInGal = s.FuelTotalGal > 0 ? s.FuelTotalGal : null;
        Result.BlockInPosition = (s.Latitude, s.Longitude);
        // Only an undecided flight becomes valid; a voided or aborted one keeps its outcome.
        if (Result.Outcome == FlightOutcome.InProgress) Result.Outcome = FlightOutcome.Valid;

        // Parking makes the touchdown readings final.
        if (Result.LandingUtc is not null) Result.TouchdownFinal = true;

        // Parked ends processing: IsComplete is true from here, and Process and Abandon return at
        // once.
        SetPhase(FlightPhase.Parked, s);
    }

    // Whether the aircraft has stayed airborne past the bounce window.
    bool AirborneAgain(SimSample s)
    {
        // The spell begins at the first airborne sample and ends only when a ground sample, or a
        // renewed takeoff, clears it.
        var since = airborneAgainSinceUtc ??= s.WallUtc;
        return (s.WallUtc - since).TotalSeconds > trackingOptions.BounceWindowSeconds;
    }

    // Everything taken at or set by a rejected touchdown goes, so the flight
    // enters its next phase with an empty slate.
    void TakeOffAgain(SimSample s)
    {
        // Clears the landing fields and the touchdown state. DescentStartUtc is worked out again
        // at the next touchdown from the whole phase history.
        Result.LandingUtc = null;
        Result.FuelLandingLb = null;
        Result.FlapsAtLanding = null;
        Result.TouchdownVerticalSpeedFpm = null;
        Result.TouchdownG = null;
        Result.Bounces = 0;
        Result.TouchdownSource = null;
        Result.TouchdownFinal = false;
        Result.TouchdownDetail = null;
        Result.SignOffAtLanding = false;
        Result.DescentStartUtc = null;
        signOffTaxiInSeconds = 0;
        touchdownUtc = null;
        // The current reading becomes the held-aloft value, so the next touchdown needs a new,
        // different reading before it is taken as the sim's own.
        tnvAloft = s.TouchdownNormalVelocityFps;
        ForgetContact();
        airborneAgainSinceUtc = null;
        stoppedSinceUtc = null;
        // The taxi overspeed run is reset, so taxi-in counting starts from zero after the next
        // landing.
        fastRunSeconds = fastRunTopKt = 0;
        SetPhase(FlightPhase.Climb, s);
    }

    void UpdateAirbornePhase(SimSample s)
    {
        // Example with LevelVsFpm at 200: 350 fpm gives 1, -150 fpm gives 0, and -400 fpm gives
        // -1.
        var trend = s.VerticalSpeedFpm > trackingOptions.LevelVsFpm ? 1
            : s.VerticalSpeedFpm < -trackingOptions.LevelVsFpm ? -1 : 0;
        if (trend != this.trend)
        {
            this.trend = trend;
            trendSinceUtc = s.WallUtc;
        }
        // SetPhase also resets `trendSinceUtc`, so after any phase change each new trend has to
        // build up its full sustain time again.
        var sustained = (s.WallUtc - trendSinceUtc).TotalSeconds;

        // On approach, only a go-around leaves the phase before touchdown.
        if (Phase == FlightPhase.Approach)
        {
            // Going around: the descent is over and the aircraft climbs on.
            if (s.AltitudeAglFt > trackingOptions.ApproachAglFt + GoAroundMarginFt && trend > 0)
                SetPhase(FlightPhase.Climb, s);
            return;
        }

        // Descending below the approach height after having been above it.
        if (s.AltitudeAglFt < trackingOptions.ApproachAglFt && trend < 0 && maxAglFt > trackingOptions.ApproachAglFt)
        {
            SetPhase(FlightPhase.Approach, s);
            return;
        }

        // Climb and descent need PhaseSustainSeconds, while level flight needs the separate
        // CruiseSustainSeconds before the phase changes.
        switch (trend)
        {
            case 1:
                if (Phase != FlightPhase.Climb && sustained >= trackingOptions.PhaseSustainSeconds)
                    SetPhase(FlightPhase.Climb, s);
                break;
            case 0 when Phase != FlightPhase.Cruise && sustained >= trackingOptions.CruiseSustainSeconds:
                SetPhase(FlightPhase.Cruise, s);
                break;
            case -1 when Phase != FlightPhase.Descent && sustained >= trackingOptions.PhaseSustainSeconds:
                SetPhase(FlightPhase.Descent, s);
                break;
        }
    }

    /// <summary>
    /// Records lift-off time, fuel and flap handle, then enters Takeoff. It resets the taxi
    /// overspeed run and drops any touchdown readings, so a later touchdown starts with none.
    /// </summary>
    void Liftoff(SimSample s)
    {
        Result.TakeoffUtc = s.WallUtc;
        Result.FuelTakeoffLb = s.FuelLb;
        Result.FlapsAtTakeoff = s.FlapsHandle;

        // A cabin sign off at lift-off is noted.
        Result.SignOffAtTakeoff |= s.CabinSignOff;
        fastRunSeconds = fastRunTopKt = 0;
        ForgetContact();
        SetPhase(FlightPhase.Takeoff, s);
    }

    void Touchdown(SimSample s)
    {
        Result.LandingUtc = s.WallUtc;
        Result.FuelLandingLb = s.FuelLb;
        Result.FlapsAtLanding = s.FlapsHandle;

        touchdownUtc = s.WallUtc;
        lastContactUtc = s.WallUtc;

        // The sampled rate is the steeper of the last airborne sample and
        // the contact sample. The height-trace rate needs two airborne
        // samples before the contact.
        touchdownSampleVs = Math.Min(last?.VerticalSpeedFpm ?? 0, s.VerticalSpeedFpm);
        // The height rate is taken from `beforeLast`, `last` and this contact sample by
        // TouchdownRate.HeightRate. It is used only when both earlier samples were airborne and
        // the fallback is enabled.
        heightFpm = HeightFallback && beforeLast is { OnGround: false } && last is { OnGround: false }
            ? TouchdownRate.HeightRate(beforeLast, last, s)
            : null;

        // The sim's own touchdown reading, when it is fresh.
        readingFps = FreshTouchdownVelocity(s);
        SetTouchdown();
        Result.TouchdownG = s.GForce;
        Result.SignOffAtLanding = s.CabinSignOff;
        // The descent start is taken from the logged phase changes up to the contact, using the
        // configured level-off minutes.
        Result.DescentStartUtc = InflightRules.DescentStart(Result.Phases, s.WallUtc, trackingOptions.DescentLevelOffMinutes);
        SetPhase(FlightPhase.Landed, s);
    }

    // A touchdown reading counts only when it is set and differs from the
    // one held aloft.
    double? FreshTouchdownVelocity(SimSample s) =>
        s.TouchdownNormalVelocityFps > 0 && s.TouchdownNormalVelocityFps != tnvAloft
            ? s.TouchdownNormalVelocityFps
            : null;

    // The landing rate: the sim's reading if there is one, else the height
    // trace, else the sampled vertical speed.
    void SetTouchdown()
    {
        // The priority is the sim reading converted by TouchdownRate.Fpm, then the height rate,
        // then the rounded sampled speed. For example, with no reading and no height rate, a
        // sampled -600.4 fpm gives -600 from VerticalSpeed.
        var fan = readingFps is { } fps ? TouchdownRate.Fpm(fps) : (double?)null;
        var sample = Math.Round(touchdownSampleVs);
        var to = fan ?? heightFpm ?? sample;
        var source = fan is not null ? TouchdownSource.SimReading
            : heightFpm is not null ? TouchdownSource.Height
            : TouchdownSource.VerticalSpeed;

        Result.TouchdownVerticalSpeedFpm = to;
        Result.TouchdownSource = source;
        // The detail keeps all three candidates next to the chosen one, so the choice can be
        // checked afterwards.
        Result.TouchdownDetail = new TouchdownDetail(to, source, fan, heightFpm, sample);
    }

    // Within the settle window the touchdown g keeps its peak, and a sim
    // reading that arrives late is taken if none was there yet.
    void SettleTouchdown(SimSample s)
    {
        // The touchdown g only ever rises during the settle window, so the peak of the first 3 s
        // is kept.
        Result.TouchdownG = Math.Max(Result.TouchdownG ?? 0, s.GForce);
        // A reading already taken is never replaced. A late fresh one changes both the rate and
        // its source to the sim reading.
        if (readingFps is not null || FreshTouchdownVelocity(s) is not { } fresh) return;
        readingFps = fresh;
        SetTouchdown();
    }

    void SetPhase(FlightPhase phase, SimSample s)
    {
        // Setting the current phase again is a no-op, so no duplicate phase change or route point
        // is logged.
        if (phase == Phase) return;
        Phase = phase;
        trendSinceUtc = s.WallUtc;
        Result.Phases.Add(new PhaseChange(phase, s.WallUtc));
        // Every phase change also drops a route point, apart from the interval points.
        AddRoutePoint(s);
    }

    /// <summary>
    /// Checks run after block-out on every sample. Several may fire on one sample, but Void keeps
    /// only the first reason.
    /// </summary>
    void Validate(SimSample s)
    {
        if (s.Crashed)
        {
            // The crash flag is set even when the flight was already voided for something else.
            Result.Crashed = true;
            Void(s, "The aircraft crashed");
        }
        if (s.SlewActive) Void(s, "Slew mode was used");
        if (Math.Abs(s.SimRate - 1) > SimRateEpsilon) Void(s, $"Simulation rate was {s.SimRate:0.##}x");
        // Skipped while either title is empty.
        if (Result.AircraftTitle.Length > 0 && s.AircraftTitle.Length > 0 && s.AircraftTitle != Result.AircraftTitle)
            Void(s, $"Aircraft changed from \"{Result.AircraftTitle}\" to \"{s.AircraftTitle}\"");
        if (last is not null)
        {
            var dt = (s.WallUtc - last.WallUtc).TotalSeconds;
            var movedIfAny = GeoMath.DistanceNm(last.Latitude, last.Longitude, s.Latitude, s.Longitude);

            // Paused time with the aircraft held in place.
            if ((s.Paused || last.Paused) && movedIfAny <= PausedStillNm)
                Result.PausedSeconds += dt;

            // After a gap, the jump is measured over the time since the gap
            // began, but no longer than the larger of the wall and sim spans.
            var spread = afterGap
                ? Math.Max(dt, s.SimTimeSeconds - last.SimTimeSeconds)
                : dt;
            var window = Math.Min(spread, Math.Max(dt,
                (s.WallUtc - gapFromUtc).TotalSeconds));

            // Wall time the sim's clock did not cover: the sim stalled.
            var clockDrift = dt - (s.SimTimeSeconds - last.SimTimeSeconds);
            // A stall means more than 1 s of wall time passed that the sim clock did not cover.
            // For example, 6 s of wall time against 4 s of sim time is a stall.
            var stalled = clockDrift > 1;
            // A long interval or a stall marks the gap start at the last sample and widens the
            // next sample's jump window.
            if (dt > 5 || stalled) gapFromUtc = last.WallUtc;
            afterGap = dt > 5 || stalled;

            // After an automatic resume, once the sim clock runs evenly
            // again, the stalled part of the gap counts as paused if the
            // aircraft is still within reach of where it was.
            if (stall is { } rest && (!stalled || s.Paused || last.Paused))
            {
                stall = null;
                var over = Math.Max(0, s.SimTimeSeconds - rest.prior.SimTimeSeconds);
                // Example: a 30 s gap, 40 s of wall time since the prior sample and 12 s of sim
                // time gives min(30, 28) = 28 s of paused time. This counts only if the aircraft
                // is within the reach of 12 s of flight.
                var furthest = Math.Min(rest.wallSeconds, (s.WallUtc - rest.prior.WallUtc).TotalSeconds - over);
                var worthNm = validationOptions.ResumeMaxDistanceNm + rest.prior.GroundSpeedKt * over / 3600 * validationOptions.AutoResumeSpeedFactor;
                if (furthest > 1 && GeoMath.DistanceNm(rest.prior.Latitude, rest.prior.Longitude, s.Latitude, s.Longitude) <= worthNm)
                    Result.PausedSeconds += furthest;
            }

            // Example: 5 nm over a 10 s window implies 1800 kt and voids the flight if that
            // exceeds the limit and 5 nm is at least MinJumpDistanceNm.
            if (movedIfAny >= validationOptions.MinJumpDistanceNm && movedIfAny / (window / 3600) > validationOptions.MaxImpliedGroundSpeedKt)
                Void(s, $"Position jumped {movedIfAny:F1} nm in {window:F0} s");
            CheckSimClock(s, dt);
        }
    }

    // The sim's own time observed against the wall clock over a window: a
    // sim running faster than the tolerance voids the flight. Pauses and
    // gaps restart the window.
    void CheckSimClock(SimSample s, double dt)
    {
        // Pauses and long intervals restart the window and re-anchor on the next even sample, so
        // paused or missing time never enters the ratio.
        if (s.Paused || last!.Paused || dt > 5)
        {
            clockWindowStart = null;
            clockAnchorOnNext = true;
            return;
        }
        if (clockAnchorOnNext)
        {
            clockWindowStart = (s.WallUtc, s.SimTimeSeconds);
            clockAnchorOnNext = false;
            return;
        }
        // Without a pending re-anchor, a missing window starts at the previous sample.
        clockWindowStart ??= (last!.WallUtc, last.SimTimeSeconds);
        var wallSpan = (s.WallUtc - clockWindowStart.Value.WallUtc).TotalSeconds;
        if (wallSpan < validationOptions.SimClockWindowSeconds) return;

        // Example: 66 s of sim time over a 60 s window gives 1.1x, a 10% excess, which voids the
        // flight against a 5% tolerance. A slow clock never voids here.
        var ratio = (s.SimTimeSeconds - clockWindowStart.Value.SimTimeSeconds) / wallSpan;
        if ((ratio - 1) * 100 > validationOptions.SimClockTolerancePercent)
            Void(s, $"Sim clock ran at {ratio:0.##}x real time");
        // Each window is judged once and then a new one starts at this sample.
        clockWindowStart = (s.WallUtc, s.SimTimeSeconds);
    }

    void Void(SimSample s, string reason)
    {
        // The first void wins: later reasons and times are dropped.
        if (Result.Outcome == FlightOutcome.Voided) return;
        Result.Outcome = FlightOutcome.Voided;
        Result.VoidReason = reason;
        Result.VoidedUtc = s.WallUtc;
    }

    // The messages shown to the pilot about what holds or would void the
    // flight.
    void UpdateWarnings(SimSample s)
    {
        var list = new List<string>();

        // While interrupted, only restore guidance is shown, naming each condition the restoring
        // sample still fails.
        if (open is { } interruption)
        {
            var saved = interruption.LastKnownState;
            list.Add($"Flight interrupted at {interruption.StartUtc:HH:mm:ss} UTC ({interruption.Reason}). Restore the aircraft to continue.");
            if (saved.AircraftTitle.Length > 0 && s.AircraftTitle != saved.AircraftTitle) list.Add($"Load the same aircraft: \"{saved.AircraftTitle}\".");
            if (Math.Abs(s.SimRate - 1) > SimRateEpsilon) list.Add("Set sim rate to 1x before restoring, or the flight is voided when it resumes.");
            if (s.SlewActive) list.Add("Turn slew off before restoring, or the flight is voided when it resumes.");
            Warnings = list;
            return;
        }

        // Before block-out the wording warns instead of stating that the flight is voided.
        var sign = BlockedOut ? "the flight is voided" : "the flight will be voided if you start moving";
        if (Math.Abs(s.SimRate - 1) > SimRateEpsilon) list.Add($"Simulation rate is {s.SimRate:0.##}x: {sign}.");
        if (s.SlewActive) list.Add($"Slew is on: " + sign + ".");
        if (s.Paused) list.Add("The sim is paused. The flight continues when you unpause.");
        // The ground-start warning applies before block-out, and for the whole flight when
        // tracking began in the air.
        if (!BlockedOut || startedInAir)
        {
            if (!s.OnGround) list.Add("Start tracking on the ground, before you leave the stand.");
        }

        Warnings = list;
    }

    // Airborne statistics: overspeeds, ride quality and comfort limits,
    // then taxi speed, the touchdown settle window and route points.
    void UpdateStats(SimSample s)
    {
        // Only intervals between two unpaused airborne samples after block-out count. Each
        // interval is capped at InterruptionGapSeconds, so one late sample cannot add a long span.
        if (BlockedOut && !s.OnGround && last is { Paused: false } && !s.Paused)
        {
            var seconds = Math.Min((s.WallUtc - last.WallUtc).TotalSeconds, validationOptions.InterruptionGapSeconds);
            if (s.Overspeed) Result.OverspeedSeconds += seconds;
            if (s.FlapSpeedExceeded) Result.FlapOverspeedSeconds += seconds;
            if (s.GearSpeedExceeded) Result.GearOverspeedSeconds += seconds;

            // Ride quality: deviations from a smoothed g baseline.
            rideG ??= s.GForce;
            rideLateral ??= s.LateralG;
            var deviation = s.GForce - rideG.Value;
            var lateral = s.LateralG - rideLateral.Value;
            (rideG, rideLateral) = (rideG.Value + RideSmoothing * deviation,
                rideLateral.Value + RideSmoothing * lateral);
            Result.RideVerticalSumSq += deviation * deviation;
            Result.RideLateralSumSq += lateral * lateral;
            Result.RideSamples++;

            // The rms of the vertical deviations over the configured window
            // is the rough-air reading.
            if (trackingOptions.ComfortRoughRmsG > 0 && trackingOptions.ComfortRoughWindowSeconds > 0)
            {
                rough.Enqueue((s.WallUtc, deviation * deviation));
                roughSum += deviation * deviation;
                // Entries older than the window are dropped from the front, and their squares are
                // taken off the running sum.
                while (rough.Count > 0 && (s.WallUtc - rough.Peek().at).TotalSeconds > trackingOptions.ComfortRoughWindowSeconds)
                    roughSum -= rough.Dequeue().squared;
                if (rough.Count > 0)
                    Result.RoughRmsG = Math.Sqrt(Math.Max(0, roughSum) / rough.Count);

                // Rough air is reported only once the window holds enough
                // samples.
                Result.RoughNow = rough.Count >= MinRoughSamples && Result.RoughRmsG >= trackingOptions.ComfortRoughRmsG;
            }

            // Measured with the seatbelt sign on, the ride a passenger is
            // given notice to.
            if (Warned(s.WallUtc))
                Result.RideWarnedSumSq += deviation * deviation + lateral * lateral;

            if (Math.Abs(s.BankDeg) > trackingOptions.ComfortSteepBankDeg) Result.SteepBankSeconds += seconds;
            if (s.CabinAltitudeRateFpm > trackingOptions.ComfortCabinClimbFpm || -s.CabinAltitudeRateFpm > trackingOptions.ComfortCabinDescentFpm)
                Result.CabinRateSeconds += seconds;
            // Each maximum uses the smaller of the two samples, so only a value held across both
            // counts. For example, cabin climb rates of 400 and 900 fpm count as 400.
            Result.MaxCabinClimbFpm = Math.Max(Result.MaxCabinClimbFpm ?? 0, Math.Min(s.CabinAltitudeRateFpm, last.CabinAltitudeRateFpm));
            Result.MaxCabinDescentFpm = Math.Max(Result.MaxCabinDescentFpm ?? 0, Math.Min(-s.CabinAltitudeRateFpm, -last.CabinAltitudeRateFpm));
            Result.MaxCabinAltitudeFt = Math.Max(Result.MaxCabinAltitudeFt ?? 0, Math.Min(s.CabinAltitudeFt, last.CabinAltitudeFt));

            // A g limit counts only when held across both samples.
            var low = Math.Min(s.GForce, last.GForce);
            var high = Math.Max(s.GForce, last.GForce);

            // The sim reports pitch with nose-up negative.
            var pitch = -s.PitchDeg;
            // The high-g limit needs both samples above it and is off at zero or less. The low-g
            // limit needs both samples below it. For example, 1.6 g and 1.4 g against a 1.5 g
            // limit is not counted.
            if (Past(low, trackingOptions.ComfortHighG) || high < trackingOptions.ComfortLowG) Result.HighGSeconds += seconds;
            if (Past(pitch, trackingOptions.ComfortPitchUpDeg) || Past(-pitch, trackingOptions.ComfortPitchDownDeg)) Result.SteepPitchSeconds += seconds;

            // The extremes also use held values: MaxG is the highest g held across a pair, and
            // MinG the lowest.
            Result.MaxG = Math.Max(Result.MaxG ?? low, low);
            Result.MinG = Math.Min(Result.MinG ?? high, high);
            Result.MaxPitchUpDeg = Math.Max(Result.MaxPitchUpDeg ?? 0, pitch);
            Result.MaxPitchDownDeg = Math.Max(Result.MaxPitchDownDeg ?? 0, -pitch);
            Result.MaxBankDeg = Math.Max(Result.MaxBankDeg ?? 0, Math.Abs(s.BankDeg));
        }

        // On the ground the rough-air window starts empty.
        if (s.OnGround)
        {
            // Touching down also clears the rough-air reading, so the next flight segment starts
            // calm.
            rough.Clear();
            roughSum = 0;
            Result.RoughRmsG = 0;
            Result.RoughNow = false;
        }

        // Taxiing faster than the limit, on taxi-out, taxi-in, or on the
        // runway before lift-off.
        if (BlockedOut && s.OnGround && last is { Paused: false } && !s.Paused && trackingOptions.TaxiMaxSpeedKt > 0
            && (Phase is FlightPhase.TaxiOut or FlightPhase.TaxiIn
                || Phase == FlightPhase.Takeoff && Result.TakeoffUtc is null))
        {
            // A run's time and top speed stay pending while it lasts. For example, 4 s at up to 32
            // kt are added together when the first sample at or below the limit arrives.
            if (s.GroundSpeedKt > trackingOptions.TaxiMaxSpeedKt)
            {
                fastRunSeconds += Math.Min((s.WallUtc - last.WallUtc).TotalSeconds, validationOptions.InterruptionGapSeconds);
                fastRunTopKt = Math.Max(fastRunTopKt, s.GroundSpeedKt);
            }
            else if (fastRunSeconds > 0)
            {
                // The fast run is over: its time and top speed are recorded.
                Result.TaxiOverSpeedSeconds += fastRunSeconds;
                Result.MaxTaxiSpeedKt = Math.Max(Result.MaxTaxiSpeedKt ?? 0, fastRunTopKt);
                fastRunSeconds = fastRunTopKt = 0;
            }
        }

        // While well above the ground the touchdown reading is remembered,
        // so a stale one is not taken for the landing.
        if (!s.OnGround)
        {
            if (s.AltitudeAglFt > TouchdownVelocityAloftAglFt)
            {
                // Between the ground and 50 ft the held value is left alone, so the reading just
                // before contact cannot become the held-aloft one.
                tnvAloft = s.TouchdownNormalVelocityFps;
            }
            // `maxAglFt` is never reset, so it records the highest point since tracking began.
            // MaxAltitudeFt counts only after block-out.
            maxAglFt = Math.Max(maxAglFt, s.AltitudeAglFt);
            if (BlockedOut) Result.MaxAltitudeFt = Math.Max(Result.MaxAltitudeFt ?? double.MinValue, s.AltitudeFt);
        }

        // The touchdown readings settle within the window, then are final.
        if (touchdownUtc is { } contact && Result.LandingUtc is { } && !Result.TouchdownFinal && s.WallUtc > contact)
        {
            if ((s.WallUtc - contact).TotalSeconds <= TouchdownSettleSeconds)
                SettleTouchdown(s);
            else
                Result.TouchdownFinal = true;
        }

        // Route points are added only after block-out, at least RouteIntervalSeconds apart. Phase
        // changes add their own points and restart this interval.
        if (BlockedOut && (s.WallUtc - lastRoutePointUtc).TotalSeconds >= trackingOptions.RouteIntervalSeconds)
            AddRoutePoint(s);
    }

    // Cabin accounting: sign changes, announcements, service starts and
    // spills, sign off while taxiing, and the service clocks in cruise.
    void UpdateCabin(SimSample s)
    {
        // Nothing counts before block-out or without a previous sample to compare with.
        if (!BlockedOut || last is not { } prev) return;

        if (s.CabinSignOff != prev.CabinSignOff) Result.SignChanges++;

        // New cabin calls made while airborne are announcements, up to the
        // allowance.
        if (s.CabinCalls > prev.CabinCalls && !s.OnGround && trackingOptions.AnnouncementCoversMinutes > 0)
            lock (announcing)
                for (var i = prev.CabinCalls; i < s.CabinCalls && Result.Announcements.Count < trackingOptions.AnnouncementsPerFlight; i++)
                    Result.Announcements.Add(s.WallUtc);

        // The first time of each.
        if (s.DescentCalled && !s.OnGround)
        {
            Result.DescentCallUtc ??= s.WallUtc;
        }
        if (s.CabinServing == InflightServing.Drinks)
        {
            Result.DrinksStartedUtc ??= s.WallUtc;
        }
        else if (s.CabinServing == InflightServing.Meal)
        {
            Result.MealStartedUtc ??= s.WallUtc;
        }

        // Taxiing with the sign off: noticed once it has lasted long enough.
        if (s.OnGround && prev.OnGround && s.CabinSignOff && prev.CabinSignOff
            && !s.Paused && !prev.Paused
            && s.GroundSpeedKt > trackingOptions.ParkedSpeedKt && prev.GroundSpeedKt > trackingOptions.ParkedSpeedKt)
        {
            // Capped like the other intervals, so a late sample adds at most
            // InterruptionGapSeconds.
            var gap = Math.Min((s.WallUtc - prev.WallUtc).TotalSeconds, validationOptions.InterruptionGapSeconds);
            if (Result.TakeoffUtc is null)
            {
                signOffTaxiOutSeconds += gap;
                if (signOffTaxiOutSeconds >= trackingOptions.SignOffTaxiNoticedSeconds)
                    Result.SignOffAtTakeoff = true;
            }
            else if (Result.LandingUtc is not null)
            {
                signOffTaxiInSeconds += gap;
                if (signOffTaxiInSeconds >= trackingOptions.SignOffTaxiNoticedSeconds)
                    Result.SignOffAtLanding = true;
            }
        }

        // The rest applies only to airborne intervals between two unpaused samples.
        if (s.OnGround || s.Paused || prev.Paused) return;
        var seconds = Math.Min((s.WallUtc - prev.WallUtc).TotalSeconds, validationOptions.InterruptionGapSeconds);

        // Rough air with the sign off: the time counts, and a service under
        // way is spilled.
        if (Result.RoughNow && s.CabinSignOff)
        {
            Result.SignOffRoughSeconds += seconds;
            if (s.CabinServing == InflightServing.Drinks)
            {
                // Only the first spill of each service is dated. From then on that service's clock
                // stops for good.
                Result.DrinksSpilledUtc ??= s.WallUtc;
            }
            else if (s.CabinServing == InflightServing.Meal)
            {
                Result.MealSpilledUtc ??= s.WallUtc;
            }
        }

        // The service clock runs in cruise with the sign off, while the
        // same service goes on and has not been spilled.
        if (Phase != FlightPhase.Cruise || !s.CabinSignOff || !prev.CabinSignOff || prev.CabinServing != s.CabinServing) return;
        if (s.CabinServing == InflightServing.Drinks && Result.DrinksSpilledUtc is null)
        {
            Extend(Result.DrinksClock, prev.WallUtc, s.WallUtc);
        }
        else if (s.CabinServing == InflightServing.Meal && Result.MealSpilledUtc is null)
        {
            Extend(Result.MealClock, prev.WallUtc, s.WallUtc);
        }
    }

    // Extends the last span when the new one follows on, else starts a new one.
    static void Extend(List<ClockSpan> clock, DateTime from, DateTime to)
    {
        // Intervals that meet end to start merge. For example, 10:00–10:01 followed by 10:01–10:02
        // becomes 10:00–10:02, while a break leaves two spans.
        if (clock.Count > 0 && clock[^1].To == from)
            clock[^1] = clock[^1] with { To = to };
        else
            clock.Add(new ClockSpan(from, to));
    }

    void AddRoutePoint(SimSample s)
    {
        // Altitude and ground speed are rounded to whole units, and the point is tagged with the
        // current phase.
        Result.Route.Add(new RoutePoint(s.WallUtc, s.Latitude, s.Longitude,
            Math.Round(s.AltitudeFt), Math.Round(s.GroundSpeedKt), Phase));
        lastRoutePointUtc = s.WallUtc;
    }
}
