/*
 * Holds the cabin's state for one flight behind a single lock and turns requests from the pilot
 * and the cockpit panel into CabinAnswer results. Every sign change, whether from SetSign,
 * FromCockpit or a later FollowCockpit retry, goes through Change. Change asks Blocker about the
 * per-flight limit and the minimum interval before it flips and counts the sign. Serve starts
 * drinks or the meal once MidFlightActions.ServeBlocker agrees, and Update later ends it from the
 * track result's clocks and spill times. Stamp copies the state onto each sample, while State,
 * Adopt and Reset save, restore and clear it.
 */
namespace BelveRo.Core.Inflight;

using System.Globalization;
using BelveRo.Core.Tracking;

/// <summary>
/// The cabin's side of a flight: the seatbelt sign, the drinks and the meal, and the
/// call for beginning the descent. Only words change, and they change through
/// <see cref="SetSign"/>, <see cref="Serve"/> and <see cref="CallDescent"/>, which
/// tell the cockpit whether they were brought about; nothing here moves the jet.
/// </summary>
public sealed class CabinController
{
    InflightOptions _options;
    readonly object _gate;

    /// <summary>
    /// Time of the last counted sign change. It stays null until the sign first changes, and while
    /// it is null Blocker applies no interval.
    /// </summary>
    DateTime? _signChangedUtc;
    /// <summary>
    /// Counted sign changes this flight, compared with SignChangesPerFlight by ChangesUsed.
    /// CallTurbulence also adds to it when it turns the sign on.
    /// </summary>
    int _signChanges;
    /// <summary>
    /// Stored as "off", so the default false means the sign is on, which is the state Reset
    /// restores.
    /// </summary>
    bool _signOff;
    bool _descentCalled;
    bool _drinksOver;
    bool _mealOver;
    /// <summary>
    /// The service under way, or None. This single field means only one kind runs at a time.
    /// </summary>
    InflightServing _serving;
    int _calls;

    /// The cockpit's switch the sign could not follow yet: the controller doesn't
    /// forget it, and the sign follows the switch the moment the interval allows.
    bool? _cockpitWaiting;

    public CabinController(InflightOptions options)
    {
        _options = options;
        _gate = new object();
    }

    static CultureInfo Inv => CultureInfo.InvariantCulture;

    public bool SignOff { get { lock (_gate) return _signOff; } }

    public InflightServing Serving { get { lock (_gate) return _serving; } }

    public int Calls { get { lock (_gate) return _calls; } }

    public bool DescentCalled { get { lock (_gate) return _descentCalled; } }

    public bool DrinksOver { get { lock (_gate) return _drinksOver; } }

    public bool MealOver { get { lock (_gate) return _mealOver; } }

    /// The track's monitor stamps what happens in the aircraft; the cabin owns those
    /// facts and stamps them onto the sample.
    public SimSample Stamp(SimSample s)
    {
        // The with expression returns a new record with the cabin's fields replaced and leaves the
        // caller's sample unchanged.
        lock (_gate)
            return s with { CabinSignOff = _signOff, CabinServing = _serving, CabinCalls = _calls, DescentCalled = _descentCalled };
    }

    /// What the ledger keeps between two lives.
    public CabinState State
    {
        get
        {
            lock (_gate)
                return new CabinState(_signOff, _serving, _calls, _descentCalled, _drinksOver, _mealOver,
                    _signChangedUtc, _signChanges);
        }
    }

    public void Adopt(CabinState state)
    {
        lock (_gate)
        {
            (_signOff, _serving, _calls, _descentCalled, _drinksOver, _mealOver, _signChangedUtc, _signChanges)
                = (state.SignOff, state.Serving, state.Calls, state.DescentCalled, state.DrinksOver, state.MealOver,
                    state.SignChangedUtc, state.SignChanges);
            // A held cockpit switch is not part of CabinState, so restoring drops it and the sign
            // will not later follow a switch made before the restore.
            _cockpitWaiting = null;
        }
    }

    /// Every Flight begins with the sign on, pursers who have served nothing and no
    /// call made.
    public void Reset()
    {
        lock (_gate)
        {
            _signOff = false;
            _serving = InflightServing.None;
            _calls = 0;
            _descentCalled = false;
            _drinksOver = false;
            _mealOver = false;
            _signChangedUtc = null;
            _signChanges = 0;
            _cockpitWaiting = null;
        }
    }

    /// The pilot calls for the belts directly: the cabin does as it's asked, counting
    /// the chime. Re-asking for the state it's already in counts nothing: the pursers
    /// know their own sign.
    public CabinAnswer SetSign(bool on, DateTime nowUtc, bool tracking = true)
    {
        // These refusals return before the lock, so they neither touch state nor count a change.
        if (!_options.Enabled) return new CabinAnswer(false, "The cabin service is off.");
        if (!tracking)
            return new CabinAnswer(false, "The sign counts once Bramblefield Air tracks the flight.");
        lock (_gate)
        {
            var attempt = Change(on, nowUtc);
            // A successful pilot choice supersedes any held cockpit switch, so FollowCockpit
            // cannot later override it. Ok is also true when the sign was already in that state.
            if (attempt.Ok) _cockpitWaiting = null;
            return attempt;
        }
    }

    /// What the cockpit asked for the belts: undecided until the cabin can honour it.
    /// The sign chimes once a sign-change minimum away — Change refuses within it
    /// without counting, and the switch is remembered.
    public CabinAnswer FromCockpit(bool on, DateTime nowUtc)
    {
        // Returns null, not a refusal, when the service is off.
        if (!_options.Enabled) return null;
        lock (_gate)
        {
            // The latest switch position replaces any earlier held one.
            _cockpitWaiting = on;
            return TakeCockpit(nowUtc, firstTry: true);
        }
    }

    /// The cabin speaks up about a panel switch the controller had to hold: once the
    /// words are allowed (null while nothing is held or the sign still can't follow).
    public CabinAnswer FollowCockpit(DateTime nowUtc)
    {
        if (!_options.Enabled) return null;
        lock (_gate)
        {
            return _cockpitWaiting is null ? null : TakeCockpit(nowUtc, firstTry: false);
        }
    }

    CabinAnswer TakeCockpit(DateTime nowUtc, bool firstTry)
    {
        var on = _cockpitWaiting.Value;
        var attempt = Change(on, nowUtc);
        // The held switch is dropped when it went through or when the change limit is used up,
        // since waiting cannot cure the limit. Only an interval refusal keeps it held.
        if (attempt.Ok || ChangesUsed)
        {
            _cockpitWaiting = null;
            return attempt;
        }
        // Retries stay silent while the sign is still blocked, and only the first try explains the
        // wait.
        if (!firstTry) return null;
        // Gives the seconds still to wait, rounded up and at least 1. With a 30 s minimum and a
        // change 12.4 s ago, 30 − 12.4 = 17.6 becomes 18. With no earlier change it shows 1.
        var remaining = _signChangedUtc is { } changed
            ? Math.Max(1, Math.Ceiling(_options.SignChangeMinSeconds - (nowUtc - changed).TotalSeconds))
            : 1;
        return new CabinAnswer(false, string.Format(Inv,
            "The cockpit's switch is {0}: the sign follows it in {1:0} s, as it changed only just now.",
            on ? "on" : "off", remaining));
    }

    /// <summary>
    /// A limit of 0 or less means no limit.
    /// </summary>
    bool ChangesUsed => _options.SignChangesPerFlight > 0 && _signChanges >= _options.SignChangesPerFlight;

    /// Why the sign can't change now, or null when it can: the limit on changes, then
    /// the interval, and the time it still asks — the controller holds the cockpit's
    /// switch only for what time will cure.
    public string SignBlocker(DateTime nowUtc)
    {
        lock (_gate)
            return Blocker(nowUtc);
    }

    /// <summary>
    /// The change limit is reported before the interval, so a flight that has used up its changes
    /// never shows a wait that would not help.
    /// </summary>
    string Blocker(DateTime nowUtc)
    {
        if (ChangesUsed)
            return "The cabin has heard the chime enough on this flight: the sign stays as it is.";
        // With a 30 s minimum, a change 29.9 s ago still blocks and one 30 s ago passes.
        if (_signChangedUtc is { } changed)
            if ((nowUtc - changed).TotalSeconds < _options.SignChangeMinSeconds)
                return string.Format(Inv,
                    "Give the cabin a moment: the sign changed {0:0} s ago.",
                    (nowUtc - changed).TotalSeconds);
        return null;
    }

    CabinAnswer Change(bool on, DateTime nowUtc)
    {
        // Asking for the current state succeeds without consulting Blocker or counting, so it is
        // never refused, even after the limit is used up.
        if (_signOff == !on)
            return new CabinAnswer(true, on ? "The seatbelt sign is on." : "The seatbelt sign is off.");
        var blocker = Blocker(nowUtc);
        if (blocker is not null) return new CabinAnswer(false, blocker);
        _signOff = !on;
        _signChangedUtc = nowUtc;
        _signChanges++;
        // Turning the sign on leaves _serving as it is; only the message says the service pauses.
        if (on && _serving is not InflightServing.None)
            return new CabinAnswer(true, "The seatbelt sign is on: the service pauses until it's off.");
        return new CabinAnswer(true, on
            ? "The seatbelt sign is on."
            : "The seatbelt sign is off: the passengers can move about.");
    }

    /// Starts drinks or the meal, with the facts the call turns on.
    public CabinAnswer Serve(InflightServing kind, CabinLeg leg, FlightPhase phase, bool airborne)
    {
        if (!_options.Enabled) return new CabinAnswer(false, "The cabin service is off.");
        if (kind == InflightServing.None) return new CabinAnswer(false, "Nothing to serve.");
        lock (_gate)
        {
            // On a passenger leg each kind is served once: a repeat is refused, and asking for the
            // kind already running answers Ok without change. Without passengers neither check
            // applies and ServeBlocker alone decides.
            if (leg.Passengers &&
                (kind == InflightServing.Drinks ? _drinksOver : _mealOver))
                return new CabinAnswer(false, Name(kind) + " " + (kind == InflightServing.Meal ? "was" : "were")
                    + " already served on this leg.");
            if (leg.Passengers && _serving == kind)
                return new CabinAnswer(true, Name(kind) + " " + Is(kind) + " under way.");
            var blocker = MidFlightActions.ServeBlocker(
                kind, leg, _serving, _signOff, phase == FlightPhase.Cruise, airborne);
            if (blocker is not null) return new CabinAnswer(false, blocker);
            _serving = kind;
        }
        // Computed after the lock is released, from the leg's catering and passenger count. The
        // text shows it in whole minutes.
        var need = InflightRules.RequiredMinutes(kind, leg.Catering, leg.Pax, _options);
        return new CabinAnswer(true, string.Format(Inv,
            "{0} under way: {1:0} min of cruise with the sign off{2}.",
            Name(kind), need, leg.Attendant ? "" : ", the passengers helping themselves"));
    }

    /// The call that the descent is starting: made once, in the air, with passengers
    /// aboard.
    public CabinAnswer CallDescent(bool airborne, CabinLeg leg)
    {
        if (!_options.Enabled) return new CabinAnswer(false, "The cabin service is off.");
        if (!leg.Passengers) return new CabinAnswer(false, "No passengers aboard to tell.");
        if (!airborne) return new CabinAnswer(false, "The descent call is made in the air.");
        lock (_gate)
        {
            // Only the first call is accepted, and the flag is cleared only by Reset or Adopt.
            if (_descentCalled) return new CabinAnswer(false, "The passengers already know you're on your way down.");
            _descentCalled = true;
        }
        return new CabinAnswer(true, string.Format(Inv,
            "The passengers are told you're starting the descent. It counts if the descent begins within {0:0} minutes.",
            _options.DescentCallBeforeMinutes));
    }

    /// The pilot's hand: telling the cabin to expect the chop. The belts go on if
    /// they're off.
    public CabinAnswer CallTurbulence(bool canAnnounce)
    {
        // The caller's canAnnounce is the only condition checked here.
        if (!canAnnounce) return new CabinAnswer(false, "No call left on this flight, or not in the air.");
        lock (_gate)
        {
            _calls++;
            // Dropping any held cockpit switch keeps a held "off" from switching the sign back
            // after the call.
            _cockpitWaiting = null;
            // The sign goes on here without consulting Blocker. The change is counted, while
            // _signChangedUtc keeps its earlier time.
            if (_signOff)
            {
                _signOff = false;
                _signChanges++;
            }
        }
        return new CabinAnswer(true, "The passengers are told to expect turbulence, and the seatbelt sign is on.");
    }

    /// Ends the service under way once it spilled, has been served long enough, or
    /// the aircraft landed. Returns the line to keep, or null.
    public string Update(FlightTrackResult r, CabinLeg leg, bool landed = false)
    {
        lock (_gate)
        {
            if (_serving is InflightServing.None) return null;
            var kind = _serving;
            var clock = kind == InflightServing.Drinks ? r.DrinksClock : r.MealClock;
            var spilled = kind == InflightServing.Drinks ? r.DrinksSpilledUtc : r.MealSpilledUtc;
            string line = null;
            // A spill is checked first, then completion, then landing. Completion allows 0.01 min
            // of slack, so 14.995 served minutes against 15 needed counts as served.
            if (spilled is not null)
                line = Name(kind) + " spilled in the turbulence.";
            else if (InflightRules.ServedMinutes(clock) >= InflightRules.RequiredMinutes(kind, leg.Catering, leg.Pax, _options) - .01)
                line = Name(kind) + " served.";
            else if (landed)
                line = Name(kind) + " ended with the landing.";
            if (line is null) return null;
            _serving = InflightServing.None;
            // However a kind ended, it is marked over, so Serve refuses to restart it on a
            // passenger leg.
            if (kind == InflightServing.Drinks) _drinksOver = true; else _mealOver = true;
            return line;
        }
    }

    /// What the service has done and the run it needs.
    public (InflightServing Kind, double Done, double Needed)? Progress(
        FlightTrackResult r, CabinLeg leg)
    {
        // Reads Serving under its own lock, then works on the track result outside it.
        var kind = Serving;
        if (kind is InflightServing.None) return null;
        var clock = kind == InflightServing.Drinks ? r.DrinksClock : r.MealClock;
        return (kind, InflightRules.ServedMinutes(clock),
            InflightRules.RequiredMinutes(kind, leg.Catering, leg.Pax, _options));
    }

    public static string Name(InflightServing kind)
        => kind == InflightServing.Meal ? "The meal" : "Drinks";

    static string Is(InflightServing kind) => kind == InflightServing.Meal ? "is" : "are";
}
