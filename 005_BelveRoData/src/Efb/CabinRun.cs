/*
 * Sits between the simulator's readings, the cabin controller and the flight tracker for one run,
 * which Start or Restore resets first. Each reading goes through Stamp, which follows the
 * cockpit's seatbelt switch and stamps the signs, then After, which moves the controller on with
 * the tracker's result and rebuilds the account that Now and ActionsAt read. Crew commands record
 * their answer as the notice. A crew sign set may be passed on to the cockpit; the pending set is
 * remembered so the switch coming round is not taken for a cockpit move, and it is given up after
 * MirrorWait.
 */
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Data.Views;

namespace BelveRo.Data.Efb;

/// <summary>
/// The cabin service over a flight: the controller, what it was last told, and the seatbelt signs kept in step with the cockpit's switch.
/// </summary>
public sealed class CabinRun
{
    /// <summary>How long the server waits for the cockpit to answer before it stops asking.</summary>
    public static readonly TimeSpan MirrorWait = TimeSpan.FromSeconds(20);

    private readonly TimeProvider _clock;
    private readonly CabinController _cabin;
    private InflightOptions _inflight;
    private TrackingOptions _tracking;

    /// <summary>
    /// Last switch position seen on a reading; null until the first reading after Start, so that
    /// reading is only recorded and never counted as a move.
    /// </summary>
    private bool? _cockpitSwitch;
    /// <summary>
    /// Whether crew sign sets are still passed on to the cockpit; false once a pending set timed
    /// out, until CockpitUnreached for the same set or a new Start or Restore turns it back on.
    /// </summary>
    private bool _mirror = true;
    /// <summary>
    /// Reading wall time of the pending set, null when none is waiting; the server clock at the
    /// same ask is kept beside it so the timeout needs both clocks to run out.
    /// </summary>
    private DateTime? _mirrorAskedUtc;
    private DateTime _mirrorAskedServerUtc;
    /// <summary>
    /// The switch position the pending set asked the cockpit for.
    /// </summary>
    private bool _mirrorWanted;
    private string _notice = "";
    private string _signSource = "Charter Inc";

    public CabinRun(InflightOptions inflight, TrackingOptions tracking, TimeProvider clock)
    {
        _inflight = inflight;
        _tracking = tracking;
        _clock = clock;
        _cabin = new CabinController(_inflight);
    }

    /// <summary>The leg the cabin is run for.</summary>
    public CabinLeg Leg { get; private set; } = CabinLeg.Empty;

    /// <summary>True while the service is run and a load is aboard.</summary>
    public bool On => _inflight.Enabled && Leg.Passengers;

    /// <summary>The automation's account of the cabin. Null while it is off.</summary>
    public CabinNow? Now => On ? _now : null;

    /// <summary>The controller itself, for writing exactly what it is holding.</summary>
    public CabinState State => _cabin.State;

    /// <summary>What the service last said, server to client, so it survives reconnects.</summary>
    public string Notice => _notice;

    /// <summary>Who set the signs last, for the crew card.</summary>
    public string SignSource => _signSource;

    private CabinNow? _now;

    /// <summary>
    /// What the crew can ask of the cabin right now, with why somebody cannot - the one list the tablet and the desktop both read.
    /// Before there is a flight the cabin has nothing to answer about, and the list is empty.
    /// </summary>
    public IReadOnlyList<ActionStatus> ActionsAt(DateTime nowUtc) =>
        Now?.Facts is { } facts ? MidFlightActions.Cabin(facts, _inflight, _tracking.AnnouncementCoversMinutes, nowUtc) : [];

    /// <summary>A run is starting: back to a clean leg. The mirrored seatbelts state clears too - the controller's signs start off, so there is nothing for a new run to mirror until the cockpit moves.</summary>
    public void Start(CabinLeg leg)
    {
        _cabin.Reset();
        Leg = leg;
        _cockpitSwitch = null;
        _mirror = true;
        _mirrorAskedUtc = null;
        _notice = "";
        _signSource = "Charter Inc";
        _now = null;
    }

    /// <summary>A run is resuming: the controller rebuilt from the sample it was last seen on and the tracker's result. The cockpit's switch is the one stamped on that sample - without it the next reading would look like the switch moving the instant the run came back.</summary>
    public void Restore(CabinLeg leg, SimSample last, FlightTracker tracker)
    {
        Leg = leg;
        // A service started and no longer under way is over.
        _cabin.Adopt(new CabinState(last.CabinSignOff, last.CabinServing, last.CabinCalls, last.DescentCalled,
            tracker.Result.DrinksStartedUtc is not null && last.CabinServing != InflightServing.Drinks,
            tracker.Result.MealStartedUtc is not null && last.CabinServing != InflightServing.Meal, null, 0));
        _cockpitSwitch = last?.SeatbeltSwitchOn;
        _mirror = true;
        _mirrorAskedUtc = null;
        _notice = "";
        _signSource = "Charter Inc";
        _now = null;
    }

    /// <summary>
    /// A reading: while the service is on, the cockpit's seatbelt switch is followed, and the signs are stamped onto the sample before the tracker sees it.
    /// </summary>
    public SimSample Stamp(SimSample sample)
    {
        // The switch is followed before stamping, so a move on this reading reaches the controller
        // before its signs are stamped onto the same sample.
        if (On) Cockpit(sample);
        return _cabin.Stamp(sample);
    }

    private void Cockpit(SimSample sample)
    {
        CabinAnswer? answer = null;

        // Example: the switch read off, the crew set the signs on and Mirror asked for on; the
        // next reading shows on, so the pending set is cleared and the controller is not told,
        // leaving the sign source with the crew.
        if (_cockpitSwitch is { } previous && previous != sample.SeatbeltSwitchOn && _mirrorAskedUtc is not null && sample.SeatbeltSwitchOn == _mirrorWanted)
        {
            // The switch moving the way the server asked it to is the server's own set coming back, not something the cockpit did.
            _mirrorAskedUtc = null;
        }
        else if (_cockpitSwitch is { } priorSwitch && priorSwitch != sample.SeatbeltSwitchOn)
            answer = _cabin.FromCockpit(sample.SeatbeltSwitchOn, sample.WallUtc);
        else
            answer = _cabin.FollowCockpit(sample.WallUtc);

        if (answer is not null)
        {
            _notice = answer.Text;
            // Only an accepted answer moves the sign source; a refusal still becomes the notice.
            if (answer.Ok) _signSource = "the cockpit";
        }
        _cockpitSwitch = sample.SeatbeltSwitchOn;

        // A set the server made and the switch never came around to: the cockpit was elsewhere. Past the wait it is given up on.
        if (_mirrorAskedUtc is { } asked && sample.WallUtc - asked > MirrorWait && _clock.GetUtcNow().UtcDateTime - _mirrorAskedServerUtc > MirrorWait)
        {
            _mirror = false;
            _mirrorAskedUtc = null;
        }
    }

    /// <summary>
    /// Once the sample has settled on the tracker, the controller is moved on with the result, and what it has to say becomes the notice.
    /// </summary>
    public void Settle(FlightTracker tracker)
    {
        if (!On) return;
        // The third argument tells the controller the flight is at taxi-in or later; a non-null
        // answer replaces the notice.
        var replanned = _cabin.Update(tracker.Result, Leg, tracker.Phase >= FlightPhase.TaxiIn);
        if (replanned is not null) _notice = replanned;
    }

    /// <summary>Builds the cabin's account after a reading, or clears it while the service is off.</summary>
    public void After(FlightTracker tracker, SimSample sample)
    {
        // Clearing here empties Now and ActionsAt as soon as the service is off or the leg carries
        // no load.
        if (!On) { _now = null; return; }

        Settle(tracker);
        // A flight log is built from the tracker's result only to derive the inflight facts that
        // scoring reads.
        var facts = InflightFacts.Of(FlightLogFactory.Create(tracker.Result, Guid.Empty, "????", null, null));
        var score = InflightRules.Score(facts, Leg.Scoring, _inflight, live: tracker.Phase < FlightPhase.TaxiIn);
        var serving = _cabin.Progress(tracker.Result, Leg);
        var aloft = !sample.OnGround;
        // Taxiing needs the aircraft on the ground, above the parked speed and in a ground phase;
        // moving on the ground in any other phase reads as on the ground.
        var taxiing = sample.OnGround && sample.GroundSpeedKt > _tracking.ParkedSpeedKt && tracker.Phase is FlightPhase.Preflight or FlightPhase.TaxiOut or FlightPhase.TaxiIn or FlightPhase.Parked;
        var r = tracker.Result;

        // Aloft, the rough flag wins over chop; with RoughNow false and RMS exactly at the chop
        // threshold the ride reads Light chop.
        var (ride, rideClass) = !sample.OnGround
            ? r.RoughNow ? ("Rough air", "Bad")
            : r.RoughRmsG >= _inflight.ChopRmsG ? ("Light chop", "Warn")
            : ("Smooth", "Good")
            : taxiing ? ("Taxiing", "Muted") : ("On the ground", "Muted");

        // The same figures again as facts for MidFlightActions.Cabin, so ActionsAt argues from
        // what the view shows.
        CabinFacts afterFacts = new(
            SignOff: _cabin.SignOff, SignBlocked: _cabin.SignBlocker(sample.WallUtc), Serving: serving?.Kind ?? default,
            ServedMinutes: serving?.Done ?? 0, NeededMinutes: serving?.Needed ?? 0, DrinksOver: _cabin.DrinksOver, MealOver: _cabin.MealOver,
            Items: score.Items, DrinksEndedUtc: Ended(r.DrinksClock, r.DrinksSpilledUtc), MealEndedUtc: Ended(r.MealClock, r.MealSpilledUtc),
            CallsLeft: tracker.AnnouncementsLeft, CallsPerFlight: _tracking.AnnouncementsPerFlight, LastCallUtc: r.Announcements.Count > 0 ? r.Announcements[^1] : null,
            DescentCalled: _cabin.DescentCalled, DescentCallUtc: r.DescentCallUtc, Leg: Leg, Airborne: aloft, Cruising: tracker.Phase == FlightPhase.Cruise,
            Taxiing: taxiing, RoughAir: r.RoughNow);

        _now = new CabinNow(
            SignOff: _cabin.SignOff,
            SignSource: _signSource,
            Air: ride,
            AirTone: rideClass,
            Serving: serving?.Kind ?? default,
            ServedMinutes: serving?.Done ?? 0,
            NeededMinutes: serving?.Needed ?? 0,
            DrinksOver: _cabin.DrinksOver,
            MealOver: _cabin.MealOver,
            CallsLeft: tracker.AnnouncementsLeft,
            CallsPerFlight: _tracking.AnnouncementsPerFlight,
            DescentCalled: _cabin.DescentCalled,
            Leg: Leg,
            Items: score.Items,
            Credit: score.Credit,
            Penalty: score.Penalty,
            Airborne: aloft,
            Cruising: tracker.Phase == FlightPhase.Cruise,
            Notice: _notice,
            Taxiing: taxiing,
            Facts: afterFacts);
    }

    /// <summary>Where a clock ended: where it spilled, else the end of its last span, else nowhere.</summary>
    private static DateTime? Ended(IReadOnlyList<ClockSpan> clock, DateTime? spilled) => spilled ?? (clock.Count > 0 ? clock[^1].To : null);

    /// <summary>Turns the seatbelts signs on or off, with what the cabin answers back. The second value is what is to be mirrored to the cockpit, null when nothing is.</summary>
    public (CabinAnswer, bool?) SetSign(bool on, DateTime nowUtc)
    {
        // A leg without passengers is refused before the controller is asked, and nothing is
        // mirrored.
        if (!Leg.Passengers) return (new CabinAnswer(false, "No passengers aboard this leg."), null);
        var answer = _cabin.SetSign(on, nowUtc, true);
        // A refusal still becomes the notice, but only an accepted set changes the sign source and
        // may be mirrored.
        if (!answer.Ok) return (Said(answer), null);
        _signSource = "Charter Inc";
        return (Said(answer), Mirror(on, nowUtc));
    }

    /// <summary>The drinks or the meal goes round.</summary>
    public CabinAnswer Serve(InflightServing kind, FlightPhase phase, bool airborne) =>
        Said(_cabin.Serve(kind, Leg, phase, airborne));

    /// <summary>The passengers are told the descent call has been made.</summary>
    public CabinAnswer CallDescent(bool airborne) => Said(_cabin.CallDescent(airborne, Leg));

    /// <summary>The crew calls turbulence: the bumps count less for the covered span, and the signs are asked on in the cockpit.</summary>
    public (CabinAnswer, bool?) CallTurbulence(FlightTracker tracker, DateTime nowUtc)
    {
        // The reason tells running out of calls apart from the flight not being able to announce;
        // this refusal leaves the notice unchanged.
        if (!tracker.CanAnnounce)
            return (new CabinAnswer(false, tracker.AnnouncementsLeft == 0 ? "No calls left on this flight." : "The call is made in the air, on a flight under way."), null);
        var answer = _cabin.CallTurbulence(tracker.CanAnnounce);
        if (!answer.Ok) return (Said(answer), null);
        // Example: a call at 14:05 with 15 covered minutes reads until 1420Z.
        var until = nowUtc.AddMinutes(_tracking.AnnouncementCoversMinutes);
        var text = answer.Text + " The bumps count less until " + until.ToString("HHmm", ViewText.Usd) + "Z.";
        // Turbulence always asks for the signs on; Mirror answers null when the cockpit already
        // shows them.
        return (Said(answer with { Text = text }), Mirror(true, nowUtc));
    }

    /// <summary>
    /// The cockpit could not be reached with a set: when it was the set last asked for, mirroring is taken up again and nothing is left waiting.
    /// </summary>
    public void CockpitUnreached(bool wanted)
    {
        // A failure for any set other than the one last asked for is ignored.
        if (_mirrorWanted != wanted) return;
        _mirror = true;
        _mirrorAskedUtc = null;
    }

    /// <summary>Rides out to the cockpit the next time it is told, alongside the signs it is to show.</summary>
    private bool? Mirror(bool on, DateTime nowUtc)
    {
        // Nothing is mirrored once mirroring was given up, before a reading has shown the switch,
        // or when the switch already matches.
        if (!_mirror || _cockpitSwitch is not { } cockpit || cockpit == on) return null;
        _mirrorWanted = on;
        _mirrorAskedUtc = nowUtc;
        _mirrorAskedServerUtc = _clock.GetUtcNow().UtcDateTime;
        return on;
    }

    private CabinAnswer Said(CabinAnswer answer)
    {
        _notice = answer.Text;
        // Patched into the current account so the view shows the answer and signs before the next
        // reading rebuilds it.
        if (_now is { } now) _now = now with { Notice = answer.Text, SignOff = _cabin.SignOff };
        return answer;
    }
}
