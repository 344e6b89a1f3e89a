/*
 * Grades a left-hand traffic pattern as a sequence of goals, fed one simulator sample at a time
 * through Process. The tracker reads each sample's position relative to the active runway, as
 * distance along its centre line and distance across it. It checks only the current goal, then
 * closes it as met or missed through Close, which moves on to the next open goal. Once the
 * take-off runway is found, the plan is re-anchored on that runway, and every later heading and
 * distance is measured from it. Instruction, Goals, View and Misses read the same state for
 * display and for the final grade.
 */
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Pilot;

/// <summary>
/// Grades a left-hand traffic pattern flown in the simulator against the examiner's clearance.
///
/// It watches the flight's position, heading and height and marks every manoeuvre in its order:
/// take-off from the active runway, the crosswind turn, the downwind at the pattern altitude, the
/// examiner's base and intercept headings, established on the final, and the landing.
///
/// If the take-off is from another runway, or the runway is found beside its charted position, the
/// rest of the pattern is measured from the runway actually flown from.
/// </summary>
public sealed class PatternTracker
{
    /// <summary>
    /// Indices into Names, _states and _notes, in the order the pattern is flown; Close relies on
    /// this order to advance.
    /// </summary>
    private const int Takeoff = 0, Crosswind = 1, Downwind = 2, Base = 3, Intercept = 4, Final = 5, Landing = 6;
    /// <summary>
    /// With fewer roll positions than this, only the liftoff point is matched and the runway is not
    /// moved onto the roll.
    /// </summary>
    private const int MinRollSamples = 3;
    /// <summary>
    /// Runways within this many degrees of each other count as parallel or reciprocal.
    /// FinalWithinFt also uses it as its rounding step of ten feet.
    /// </summary>
    private const double ParallelDeg = 10d;

    private static readonly string[] Names = ["Take off from the active runway", "Crosswind turn", "Downwind at the pattern altitude", "Base: the examiner's heading", "Intercept: the examiner's heading", "Established on the final", "Land on the runway"];

    private static readonly TimeSpan BounceWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Checkride tolerances and limits shared by every check.
    /// </summary>
    private readonly CheckrideOptions _o;
    /// <summary>
    /// Replaced, never edited in place, when the take-off runway is found or moved onto the roll.
    /// </summary>
    private PatternPlan _plan;
    private readonly PatternGoalState[] _states = new PatternGoalState[Names.Length];
    private readonly string[] _notes = new string[Names.Length];
    /// <summary>
    /// Index of the current goal; equals Names.Length once every goal is closed.
    /// </summary>
    private int _goal;
    /// <summary>
    /// Null until the first sample, so that sample can be neither a liftoff nor a touchdown.
    /// </summary>
    private bool? _onGround;
    private DateTime? _liftoffUtc;
    /// <summary>
    /// Positions on the ground at roll speed since the last slower sample, used to locate the
    /// take-off runway.
    /// </summary>
    private readonly List<(double Latitude, double Longitude)> _roll = [];
    /// <summary>
    /// Idents of runway ends already moved onto the roll; BoundFt narrows their match distance to
    /// the on-runway distance.
    /// </summary>
    private readonly HashSet<string> _placed = [];
    /// <summary>
    /// Along-track distance from the previous sample, used to spot the crossing of the threshold
    /// line.
    /// </summary>
    private double? _lastAlong;
    /// <summary>
    /// Set once the examiner would have given the base or intercept turn; they select the
    /// instruction text and the intercept check.
    /// </summary>
    private bool _baseGiven, _interceptGiven;
    /// <summary>
    /// Degrees true minus magnetic from the last sample carrying both headings; zero until then.
    /// </summary>
    private double _variation;

    public PatternTracker(PatternPlan plan, CheckrideOptions options)
    {
        _plan = plan;
        _o = options;
        Array.Fill(_notes, string.Empty);
        // Only the take-off starts as current; the other goals keep the array's default state
        // until Close reaches them.
        _states[Takeoff] = PatternGoalState.Current;
    }

    /// <summary>The plan in force: anchored on the runway actually flown from, once known.</summary>
    public PatternPlan Plan => _plan;

    /// <summary>How far the runway was moved sideways onto the take-off roll, in feet, once known.</summary>
    public double? RunwayOffsetFt { get; private set; }

    /// <summary>
    /// True once Close has advanced past the landing; Process then only records the ground state.
    /// </summary>
    public bool Done => _goal >= Names.Length;

    /// <summary>Every manoeuvre in the order it is flown, each with what it shows so far.</summary>
    public IReadOnlyList<PatternGoal> Goals => [.. Names.Select((n, i) => new PatternGoal(n, _states[i], _notes[i], Checks(i)))];

    /// <summary>Everything the picture needs, in the order the pattern is flown.</summary>
    public PatternView View => new(_plan, Instruction, Goals, Done);

    /// <summary>
    /// All pattern headings derive from the anchored runway's true heading. With H = 270, crosswind
    /// is 180, downwind 090 and base 000, all left turns.
    /// </summary>
    private double H => _plan.Runway.HeadingTrue;
    private PatternSize S => _plan.SizeOr(_o);
    private double CrosswindHeading => PatternRide.Normalize(H - 90);
    private double DownwindHeading => PatternRide.Normalize(H + 180);
    private double BaseHeading => PatternRide.Normalize(H + 90);
    private double InterceptHeading => PatternRide.Normalize(H + _o.InterceptAngleDeg);

    /// <summary>True heading as it appears on the gyro, in three figures.</summary>
    private string Magnetic(double trueHeading)
    {
        // Normalizing before rounding keeps the result in range, and a zero result is shown as
        // 360. With true 95 and variation 5, the text is "090".
        int magnetic = (int)Math.Round(PatternRide.Normalize(trueHeading - _variation));
        return (magnetic == 0 ? 360 : magnetic).ToString("000", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Ft(double ft) => ft.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    private static string Num(double value) => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    private string AltitudeTolerance => "±" + Ft(_o.PatternToleranceFt);
    private string HeadingTolerance => "±" + Num(_o.PatternHeadingToleranceDeg) + "°";

    /// <summary>How close to the centre line the final must be, in feet, rounded to ten.</summary>
    private double FinalWithinFt => Math.Round(S.FinalWithinNm * 6076.12 / ParallelDeg) * ParallelDeg;

    /// <summary>How the air is moving, for telling the pilot which way the runway is with it.</summary>
    private string Wind => _plan.WindFromTrue is int wind ? $"it's into the wind, {wind:000}° at {_plan.WindKt} kt" : "the wind is calm";

    /// <summary>What to do now; on the base, whether the examiner has given the base turn, otherwise the intercept.</summary>
    public string Instruction => InstructionAt(_goal, _goal == Base ? _baseGiven : _interceptGiven);

    /// <summary>
    /// The instruction for the goal as it stands with the examiner's turn given or not. On the base
    /// and the intercept, what the pilot is to do depends on whether the examiner has given the turn.
    /// </summary>
    public string InstructionAt(int goal, bool examinerGave)
    {
        string runway = _plan.Runway.Ident;
        string altitude = Ft(_plan.PatternAltitudeFt);
        string hold = HeadingTolerance;

        // Base and Intercept each have two texts, before and after the examiner's turn. The
        // final's text depends on whether a final length is set, and any index past the landing
        // gives the closing text.
        return goal switch
        {
            Takeoff => $"Takeoff: runway {runway}, {Wind}.\nAnother runway counts with up to {Num(_o.TailwindLimitKt)} kt of tailwind.",
            Crosswind => $"Upwind: climb on {Magnetic(H)}. Crosswind: turn left to {Magnetic(CrosswindHeading)} ({hold}).\n" +
                         $"Turn past the runway's end, within {Ft(_o.CrosswindBelowPatternFt)} ft of {altitude} ft ({AltitudeTolerance}).",
            Downwind => $"Downwind: turn left to {Magnetic(DownwindHeading)} ({hold}), hold {altitude} ft ({AltitudeTolerance}).\n" +
                        $"That's {Ft(_plan.PatternAglFt)} ft above the field; stay {Num(S.DownwindMinNm)} to {Num(S.DownwindMaxNm)} nm out.",
            Base when !examinerGave => $"Abeam the threshold: hold {altitude} ft ({AltitudeTolerance}) on {Magnetic(DownwindHeading)}.\n" +
                                       $"The examiner turns you in, {Num(S.BaseLatestNm)} nm past it at the latest.",
            Base => $"Base: turn left to {Magnetic(BaseHeading)} ({hold}), descend and maintain {Ft(_plan.VectorAltitudeFt)} ft.",
            Intercept when !examinerGave => $"Base: fly {Magnetic(BaseHeading)} at {Ft(_plan.VectorAltitudeFt)} ft.\n" +
                                            $"The examiner turns you onto the final {Num(S.InterceptAtNm)} nm from its course.",
            Intercept => $"Intercept: turn left to {Magnetic(InterceptHeading)} ({hold}) to join the final.\n" +
                         $"Maintain {Ft(_plan.VectorAltitudeFt)} ft until established. Cleared to land runway {runway}.",
            Final when S.FinalNm > 0 => $"Final: a {Num(S.FinalNm)} nm final on runway {runway}'s centre line, {Magnetic(H)} ({hold}).\n" +
                                  $"Inside {Num(S.FinalFromNm)} nm, within {Ft(FinalWithinFt)} ft. Stable by {Ft(_o.StableAglJetFt)} ft AGL.",
            Final => $"Final: join runway {runway}'s centre line on {Magnetic(H)} ({hold}).\n" +
                     $"Stay within {Ft(FinalWithinFt)} ft of it, inside {Num(S.FinalFromNm)} nm of the threshold.",
            Landing => $"Landing: runway {runway}. Cleared to land.\nTouch down within {Ft(BoundFt(_plan.Runway))} ft of its centre line.",
            _ => "Checkride flown: taxi in, park and complete the flight. It's graded then.",
        };
    }

    /// <summary>How each manoeuvre in the order will be marked: the tolerances it is measured against.</summary>
    private string Checks(int goal)
    {
        string runway = _plan.Runway.Ident;
        string hold = HeadingTolerance;

        // Any index from the landing on falls to the last case, the landing's check.
        return goal switch
        {
            Takeoff => $"runway {runway}, or another with up to {Num(_o.TailwindLimitKt)} kt of tailwind",
            Crosswind => $"a left turn to {Magnetic(CrosswindHeading)} ({hold}) past the runway's end, within {Ft(_o.CrosswindBelowPatternFt)} ft of {Ft(_plan.PatternAltitudeFt)} ft ({AltitudeTolerance})",
            Downwind => $"{Ft(_plan.PatternAltitudeFt)} ft ({AltitudeTolerance}) abeam the threshold, heading {Magnetic(DownwindHeading)} ({hold}), {Num(S.DownwindMinNm)} to {Num(S.DownwindMaxNm)} nm out on the left",
            Base => $"the examiner's heading, {Magnetic(BaseHeading)} ({hold}), before the final course",
            Intercept => $"the examiner's heading, {Magnetic(InterceptHeading)} ({hold}), before the final course",
            Final => $"on the centre line within {Ft(FinalWithinFt)} ft, heading {Magnetic(H)} ({hold}), inside {Num(S.FinalFromNm)} nm of the threshold",
            _ => $"runway {runway}, within {Ft(BoundFt(_plan.Runway))} ft of its centre line"
        };
    }

    public void Process(SimSample s)
    {
        // With both headings given, their difference is the magnetic variation, which turns true
        // headings into the magnetic ones the pilot is told.
        if (s.HeadingMagneticDeg != 0 && s.HeadingTrueDeg != 0)
            _variation = Signed(s.HeadingTrueDeg - s.HeadingMagneticDeg);

        // A true heading of exactly 0 counts as not given; the magnetic heading plus the last
        // known variation is used instead.
        double heading = s.HeadingTrueDeg != 0 ? s.HeadingTrueDeg : PatternRide.Normalize(s.HeadingMagneticDeg + _variation);

        // The ground state is recorded before the Done check, so it stays current even after the
        // grading ends.
        bool? wasOnGround = _onGround;
        _onGround = s.OnGround;
        if (Done) return;

        // Both need a known previous state; they compare it with this sample's state.
        bool tookOff = wasOnGround == true && !s.OnGround;
        bool landed = wasOnGround == false && s.OnGround;

        if (_goal == Takeoff)
        {
            // The positions of the take-off roll: on the ground at roll speed. A slower sample
            // starts the roll over.
            if (s.OnGround)
            {
                // With RunwayRollFromKt at zero or below, the roll is always cleared, so the
                // liftoff point alone finds the runway.
                if (_o.RunwayRollFromKt > 0 && s.GroundSpeedKt >= _o.RunwayRollFromKt)
                    _roll.Add((s.Latitude, s.Longitude));
                else
                    _roll.Clear();
            }

            // Until the liftoff, samples only build the roll; no other goal is checked.
            if (!tookOff) return;
            _liftoffUtc = s.WallUtc;
            TookOff(s, heading);
            return;
        }

        // A touchdown soon after the liftoff, before the crosswind turn, is a bounce, not a landing.
        if (landed && _goal == Crosswind && _liftoffUtc is { } liftoff && s.WallUtc - liftoff < BounceWindow)
            return;

        (double along, double across) = PatternRide.From(_plan.Runway, s.Latitude, s.Longitude);

        // Kept before being overwritten so this sample can be compared with the previous one.
        double? lastAlong = _lastAlong;
        _lastAlong = along;

        double tolerance = _o.PatternHeadingToleranceDeg;
        // Height above the field, used only in the notes.
        double above = s.AltitudeFt - _plan.ElevationFt;

        if (landed)
        {
            Landed(s, heading, along, across);
            return;
        }

        // Ground samples after the take-off that are not a touchdown are ignored.
        if (s.OnGround) return;

        // Abeam the threshold, well off the centre line: where the downwind is judged.
        bool pastThreshold = lastAlong is > 0 && along <= 0 && Math.Abs(across) >= S.DownwindMinNm / 2;

        if (_goal == Crosswind)
        {
            // Without a crosswind turn, the same sample goes on to be judged as the downwind.
            if (pastThreshold)
            {
                Miss(Crosswind, "no crosswind turn before the downwind.");
            }
            else
            {
                if (PatternRide.AngleDiff(heading, CrosswindHeading) <= tolerance)
                {
                    // Along-track distance is measured from the threshold, so anything short of
                    // the runway's length is before its end.
                    bool beforeEnd = along < _plan.Runway.LengthNm;
                    // The lowest passing altitude is the pattern altitude minus the allowed
                    // distance below and the altitude tolerance. With 1,500, 300 and 100 ft, it is
                    // 1,100 ft.
                    bool closeBelow = s.AltitudeFt >= _plan.PatternAltitudeFt - _o.CrosswindBelowPatternFt - _o.PatternToleranceFt;
                    string below = "within " + Ft(_o.CrosswindBelowPatternFt) + " ft of the pattern's " + Ft(_plan.PatternAglFt);

                    // The turn is due past the runway's end, no lower than the given distance under
                    // the pattern altitude.
                    if (!beforeEnd && closeBelow)
                        Meet(Crosswind, "turned at " + Ft(above) + " ft above the field.");
                    else if (!beforeEnd)
                        Miss(Crosswind, $"turned at {Ft(above)} ft above the field: the turn comes {below}.");
                    else if (closeBelow)
                        Miss(Crosswind, "turned before the runway's end, at " + Ft(above) + " ft above the field: the turn comes past it.");
                    else
                        Miss(Crosswind, "turned before the runway's end and low, at " + Ft(above) + " ft above the field.");
                }
                else if (PatternRide.AngleDiff(heading, PatternRide.Normalize(H + 90)) <= tolerance && above > 200)
                {
                    Miss(Crosswind, "turned right: the pattern is left-hand.");
                }

                // Headings near neither turn leave the crosswind open for the next sample.
                return;
            }
        }

        if (_goal == Downwind)
        {
            // The downwind is judged as the flight passes abeam the threshold.
            if (!pastThreshold) return;

            var fault = new List<string>();

            // Judged against the pattern altitude as set, not the height above the field.
            double off = s.AltitudeFt - _plan.PatternAltitudeFt;
            if (Math.Abs(off) > _o.PatternToleranceFt)
                fault.Add($"{Ft(Math.Abs(off))} ft {(off < 0 ? "under" : "over")} the pattern's {Ft(_plan.PatternAltitudeFt)} ft");

            if (PatternRide.AngleDiff(heading, DownwindHeading) > tolerance)
                fault.Add("on heading " + Magnetic(heading) + ", not " + Magnetic(DownwindHeading));

            // Negative across is the left of the centre line, so the distance out on a left
            // downwind is -across.
            if (across > 0)
                fault.Add("on the right of the runway: the pattern is left-hand");
            else if (-across < S.DownwindMinNm || -across > S.DownwindMaxNm)
                fault.Add($"{-across:0.0} nm from the runway, not {S.DownwindMinNm:0.#} to {S.DownwindMaxNm:0.#}");

            // All faults found on the same sample go into a single note.
            if (fault.Count == 0)
                Meet(Downwind, $"abeam the threshold at {Ft(s.AltitudeFt)} ft, {-across:0.0} nm out.");
            else
                Miss(Downwind, "abeam the threshold " + string.Join(", ", fault) + ".");

            return;
        }

        if (_goal == Base)
        {
            // How far past the threshold the base must come for the final to be long enough.
            double intercept = S.FinalNm > 0 ? S.FinalNm + PatternRide.Closing(Math.Min(S.InterceptAtNm, -across), S.FinalWithinNm, _o) : 0;

            // The examiner gives the base turn once the threshold is 45° behind, or at the latest
            // distance past it, but not before the final would be long enough.
            if (!_baseGiven && along <= -Math.Abs(across) || along <= -S.BaseLatestNm)
            {
                // The turn is only given once the flight is at least that far past the threshold.
                if (along <= -intercept)
                    _baseGiven = true;
            }

            // Crossing to the right of the centre line while still on base closes the base as
            // missed.
            if (across > 0)
            {
                Miss(Base, "flew through the final course before turning base, " + Ft(across * 6076.12) + " ft past it.");
            }
            else if (PatternRide.AngleDiff(heading, BaseHeading) <= tolerance)
            {
                // Holding the base heading meets the goal even if the turn came early; only the
                // note differs.
                if (_baseGiven)
                    Meet(Base, $"on heading {Magnetic(heading)} at {Ft(s.AltitudeFt)} ft.");
                else
                    Meet(Base, $"on heading {Magnetic(heading)} at {Ft(s.AltitudeFt)} ft, turned in before the examiner's word.");

                // If the flight is already within the intercept distance, the intercept is given
                // at once for the next goal.
                if (-across <= S.InterceptAtNm) _interceptGiven = true;
            }

            return;
        }

        if (_goal == Intercept)
        {
            // The examiner gives the intercept heading once the flight is within the given
            // distance of the final course.
            if (!_interceptGiven && -across <= S.InterceptAtNm)
                _interceptGiven = true;

            // Joining the final first closes the intercept as missed and the final as met on the
            // same sample; Close advances through both in order.
            if (Established(heading, along, across))
            {
                Miss(Intercept, "turned onto the final without the examiner's heading, " + Magnetic(InterceptHeading) + ".");
                Meet(Final, $"{Math.Abs(across) * 6076.12:N0} ft off the centre line, {-along:0.0} nm out.");
            }
            else if (across > 0)
            {
                Miss(Intercept, "flew through the final course, " + Ft(across * 6076.12) + " ft past it.");
            }
            else if (_interceptGiven && PatternRide.AngleDiff(heading, InterceptHeading) <= tolerance)
            {
                Meet(Intercept, "on heading " + Magnetic(heading) + ".");
            }

            return;
        }

        if (_goal == Final)
        {
            if (Established(heading, along, across))
            {
                Meet(Final, $"{Math.Abs(across) * 6076.12:N0} ft off the centre line, {-along:0.0} nm out.");
            }
            else if (along > 0)
            {
                // Passing the threshold without meeting the established test closes the final; a
                // touchdown then grades the landing.
                Miss(Final, "never established on the final before the threshold.");
            }
        }
    }

    /// <summary>
    /// On the centre line and the runway's heading, short of the threshold and inside the final's
    /// distance: where an approach is judged.
    /// </summary>
    private bool Established(double heading, double along, double across) =>
        Math.Abs(across) <= S.FinalWithinNm && PatternRide.AngleDiff(heading, H) <= _o.PatternHeadingToleranceDeg && along <= 0 && along >= -S.FinalFromNm;

    /// <summary>
    /// Finds the runway flown from, moves it onto the roll when there are enough roll positions,
    /// and re-anchors the plan on it. A take-off that matches no runway leaves the plan as it was.
    /// </summary>
    private void TookOff(SimSample s, double heading)
    {
        // The runway is found from the positions of the take-off roll. With too few of them, the
        // liftoff position alone is used.
        var ran = _roll.Count >= MinRollSamples ? _roll : [(s.Latitude, s.Longitude)];

        (RunwayEnd Runway, double Across)? found = Match(ran, s.Latitude, s.Longitude, heading, takeoff: true);
        if (found is not { } match)
        {
            Miss(Takeoff, "not from a runway.");
            return;
        }

        // Only a roll with enough positions shows where the runway really lies; a single liftoff
        // point moves nothing.
        RunwayEnd end = _roll.Count >= MinRollSamples ? Place(match.Runway, match.Across) : match.Runway;

        // Comparing idents means a runway that was only moved still counts as the active one.
        if (end.Ident == _plan.Runway.Ident)
        {
            _plan = _plan with { Runway = end };
            Meet(Takeoff, "from runway " + end.Ident + ".");
            return;
        }

        double tailwind = 0;
        // Negating the headwind component gives the tailwind, so a headwind gives a negative
        // tailwind that always passes.
        if (_plan.WindFromTrue is int wind) tailwind = -PatternRide.Headwind(end, wind, _plan.WindKt);

        // The pattern that follows starts and turns at the runway flown from, not the one told.
        _plan = _plan with { Runway = end };

        // The plan is re-anchored whether or not the tailwind passes.
        if (tailwind > _o.TailwindLimitKt)
            Miss(Takeoff, $"from runway {end.Ident}, with {tailwind:0} kt of tailwind.");
        else
            Meet(Takeoff, "from runway " + end.Ident + ".");
    }

    /// <summary>
    /// The charted runway end aligned with the heading whose centre line the positions lie closest to
    /// on average, if they are within its bound.
    /// </summary>
    private (RunwayEnd Runway, double Across)? Match(IReadOnlyList<(double Latitude, double Longitude)> ran, double lat, double lon, double heading, bool takeoff, string? except = null)
    {
        // A liftoff may come a little past the runway's end; a touchdown may not.
        double beyond = takeoff ? 0.3 : 0.05;
        (RunwayEnd Runway, double Across)? best = null;

        foreach (var end in _plan.Runways)
        {
            // Ends not aligned with the heading, and the excluded one, are never considered.
            if (end.Ident == except || PatternRide.AngleDiff(heading, end.HeadingTrue) > _o.PatternHeadingToleranceDeg) continue;
            double along = PatternRide.From(end, lat, lon).Along;
            // The liftoff or touchdown point itself must lie along the runway: up to 0.05 nm short
            // of the threshold and at most the allowed distance past the end.
            if (along < -0.05 || along > end.LengthNm + beyond) continue;

            // The averaged across distance keeps its sign, which Place uses to choose the
            // direction of the move.
            double across = ran.Average(p => PatternRide.From(end, p.Latitude, p.Longitude).Across);
            if (best is null || Math.Abs(across) < Math.Abs(best.Value.Across)) best = (end, across);
        }

        // Only the closest aligned end is bounded; if it lies too far out, nothing matches, even
        // if another end would fit.
        if (best is not { } found || Math.Abs(found.Across) * 6076.12 > BoundFt(found.Runway)) return null;
        return found;
    }

    /// <summary>
    /// How far off the centre line still counts as that runway: up to the match distance, but no more
    /// than half the gap to a parallel runway, and never less than the on-runway distance. A runway
    /// already placed counts only within the on-runway distance.
    /// </summary>
    private double BoundFt(RunwayEnd end)
    {
        // Also falls back to the on-runway distance when the match distance is no larger.
        if (_placed.Contains(end.Ident) || _o.RunwayMatchWithinFt <= _o.OnRunwayWithinFt) return _o.OnRunwayWithinFt;

        // Half the sideways distance from this end's centre line to each parallel end's threshold.
        // With no parallel runway, the maximum double leaves the match distance in force.
        double gap = _plan.Runways
            .Where(p => p.Ident != end.Ident && PatternRide.AngleDiff(p.HeadingTrue, end.HeadingTrue) <= ParallelDeg)
            .Select(p => Math.Abs(PatternRide.From(end, p.Latitude, p.Longitude).Across) * 6076.12 / 2)
            .DefaultIfEmpty(double.MaxValue).Min();

        // With match 500 ft, on-runway 100 ft and a parallel 700 ft away: the gap is 350, so
        // min(500, 350) = 350 and max(100, 350) = 350 ft.
        return Math.Max(_o.OnRunwayWithinFt, Math.Min(_o.RunwayMatchWithinFt, gap));
    }

    /// <summary>Moves the runway sideways onto the take-off roll, both its ends, and returns the moved end.</summary>
    private RunwayEnd Place(RunwayEnd end, double acrossNm)
    {
        // Sideways towards the roll; the opposite end of the same runway is moved with it.
        double bearing = PatternRide.Normalize(end.HeadingTrue + (acrossNm >= 0 ? 90 : -90));
        // The opposite end is the one on a heading within ten degrees of the reciprocal whose
        // threshold lies within the on-runway distance of this end's centre line; the nearest
        // wins.
        RunwayEnd? other = _plan.Runways
            .Where(p => p.Ident != end.Ident && PatternRide.AngleDiff(p.HeadingTrue, PatternRide.Normalize(end.HeadingTrue + 180)) <= ParallelDeg)
            .Select(p => (Runway: p, Across: Math.Abs(PatternRide.From(end, p.Latitude, p.Longitude).Across) * 6076.12))
            .Where(x => x.Across <= _o.OnRunwayWithinFt)
            .OrderBy(x => x.Across)
            .Select(x => x.Runway)
            .FirstOrDefault();

        // Each end is moved the same distance on the same bearing, so the two ends stay in line.
        RunwayEnd Moved(RunwayEnd e)
        {
            (double latitude, double longitude) = GeoMath.Offset(e.Latitude, e.Longitude, bearing, Math.Abs(acrossNm));
            return e with { Latitude = latitude, Longitude = longitude };
        }

        // both ends are moved together, so they stay one runway
        var runways = _plan.Runways.Select(e => e.Ident == end.Ident || e.Ident == other?.Ident ? Moved(e) : e).ToList();

        // Once placed, later matches against these ends allow only the on-runway distance.
        _placed.Add(end.Ident);
        if (other is not null) _placed.Add(other.Ident);
        // Signed feet: 0.01 nm gives 61 ft, positive to the right of the centre line.
        RunwayOffsetFt = Math.Round(acrossNm * 6076.12);

        _plan = _plan with { Runways = runways };
        return runways.First(e => e.Ident == end.Ident);
    }

    /// <summary>
    /// Closes every open goal before the landing, then grades the touchdown against the cleared
    /// runway, then any other runway, then none.
    /// </summary>
    private void Landed(SimSample s, double heading, double along, double across)
    {
        // Landing is the last manoeuvre, so every one not already flown was skipped.
        for (int goal = _goal; goal < Landing; goal++)
            Miss(goal, goal == Final ? "landed without being established on the final." : "the flight landed first.");

        // A touchdown is matched on its own point, not on an average.
        var ran = new[] { (s.Latitude, s.Longitude) };

        // A touchdown up to 0.05 nm short of the threshold counts, and is reported as 0 ft past
        // it.
        if (OnRunway(_plan.Runway, s.Latitude, s.Longitude, heading))
            Meet(Landing, $"on runway {_plan.Runway.Ident}, {Math.Max(0, along) * 6076.12:N0} ft past the threshold.");
        else if (Match(ran, s.Latitude, s.Longitude, heading, takeoff: false, except: _plan.Runway.Ident) is { } other)
            Miss(Landing, $"on runway {other.Runway.Ident}, not {_plan.Runway.Ident}.");
        else
            Miss(Landing, $"not on a runway: {Math.Abs(across) * 6076.12:N0} ft off runway {_plan.Runway.Ident}'s centre line.");
    }

    /// <summary>Whether the point is on the runway the pilot was cleared to, rather than one beside it.</summary>
    private bool OnRunway(RunwayEnd end, double lat, double lon, double heading)
    {
        (double along, double across) = PatternRide.From(end, lat, lon);
        // Needs the across distance within the runway's bound, the point from 0.05 nm short of the
        // threshold to 0.05 nm past the end, and the heading within tolerance.
        return Math.Abs(across) * 6076.12 <= BoundFt(end) && along is >= -0.05 and <= double.PositiveInfinity && along <= end.LengthNm + 0.05 && PatternRide.AngleDiff(heading, end.HeadingTrue) <= _o.PatternHeadingToleranceDeg;
    }

    private void Meet(int goal, string note) => Close(goal, PatternGoalState.Met, note);

    private void Miss(int goal, string note) => Close(goal, PatternGoalState.Missed, note);

    private void Close(int goal, PatternGoalState state, string note)
    {
        // A goal is closed only once; later verdicts on it are dropped, which keeps the first
        // note.
        if (_states[goal] is PatternGoalState.Met or PatternGoalState.Missed) return;

        _states[goal] = state;
        _notes[goal] = note;

        // A goal closed ahead of the current one is skipped over here when the current goal
        // closes.
        while (_goal < Names.Length && _states[_goal] is PatternGoalState.Met or PatternGoalState.Missed)
            _goal++;

        // The next open goal becomes current; past the landing, nothing is marked.
        if (_goal < Names.Length) _states[_goal] = PatternGoalState.Current;
    }

    /// <summary>What was missed, with its note, then what was not flown.</summary>
    public IReadOnlyList<string> Misses()
    {
        // Missed goals come first, in the order flown, each with its note.
        var list = Names.Select((n, i) => (n, i)).Where(x => _states[x.i] == PatternGoalState.Missed).Select(x => $"{x.n}: {_notes[x.i]}").ToList();
        // Goals never closed, whether waiting or current, follow as not flown.
        list.AddRange(Names.Select((n, i) => (n, i)).Where(x => _states[x.i] is PatternGoalState.Ahead or PatternGoalState.Current).Select(x => $"{x.n}: not flown."));
        return [.. list];
    }

    /// <summary>
    /// Wraps any angle into the range from -180 up to 180. 350 gives (890 % 360) − 180 = −10; −5
    /// gives (535 % 360) − 180 = −5.
    /// </summary>
    private static double Signed(double degrees) => (degrees % 360 + 540) % 360 - 180;
}
