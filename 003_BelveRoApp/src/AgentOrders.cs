/*
 * Turns a heard agent order into a (done, reply) pair. CarryOutAsync first refuses orders whose
 * link dropped or that waited OrderWait or longer. It then dispatches on the order's kind to the
 * start, finish, sign, restore or discard handler, each of which checks the named session against
 * IAgentFlight before acting through IAgentSim. WithinWaitAsync races that carrying task against
 * AnswerBy, so the agent gets either the real reply or a holding reply while the work runs on. The
 * only mutable state is _moved, the seatbelt position last sent from here, which Sign both reads
 * and writes; TakeCabin is static and keeps its high-water mark in the caller's ref field.
 */
using BelveRo.Contracts;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;

namespace BelveRo.App;

/// <summary>
/// Carries out the orders the agent hears against the app's own flight tracking:
/// starting, finishing, the seatbelt sign, restoring the stopped position and
/// discarding an interrupted flight.
/// </summary>
internal sealed class AgentOrders
{
    private readonly IAgentSim _sim;
    private readonly IAgentFlight _flight;
    /// <summary>
    /// Called afresh on each start order rather than resolved once, because it can yield null until
    /// the game's settings have been read; that null is answered with StillReading.
    /// </summary>
    private readonly Func<AgentStarts> _starts;
    /// <summary>
    /// Order ages, the answer deadline and the seatbelt toggle stamp all come from this clock, and
    /// so does the delay in WithinWaitAsync, so a test clock drives expiry and the answer race.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// How long an order is acted on once heard: an order whose waiting ran on past
    /// this says so instead.
    /// </summary>
    public static readonly TimeSpan OrderWait = TimeSpan.FromSeconds(25);
    /// <summary>When the answer falls back to a «still at it» reply.</summary>
    public static readonly TimeSpan AnswerBy = OrderWait - TimeSpan.FromSeconds(3);
    /// <summary>Comes back when the order waited out too long, where pressing the
    /// button again is the right answer.</summary>
    public const string Expired = "The order waited too long, so it wasn't carried out: press it again.";
    /// <summary>Comes back when the connection the order was heard on dropped in the
    /// meantime.</summary>
    public const string LinkDropped = "The connection it came on dropped, so it wasn't carried out: press it again.";
    /// <summary>
    /// Holding reply from WithinWaitAsync for a start order still running at AnswerBy; StillAtIt
    /// below serves every other kind.
    /// </summary>
    public const string StillStarting = "The flight is still starting: it shows here once it's tracked.";
    public const string StillAtIt = "The agent is still at it: look again in a moment.";
    public const string UnderWay = "A flight is under way: complete it first.";
    /// <summary>No state from the sim, so nothing can be toggled.</summary>
    public const string NoSimState = "The sim isn't sending its state now.";
    /// <summary>Comes back when the agent's flight isn't the one in hand.</summary>
    public const string NotThisFlight = "The agent isn't flying that flight.";
    /// <summary>
    /// Given by FinishAsync when no flight is in hand and the last sent answer is missing or
    /// belongs to another session.
    /// </summary>
    public const string NothingParked = "There's no parked flight to complete.";
    /// <summary>Comes back while the flight in hand is still being tracked.</summary>
    public const string NotParked = "Nothing to complete: the flight isn't parked on its stand yet.";
    /// <summary>The start plan couldn't be worked out: no flight is loaded in the sim yet.</summary>
    public const string NoFlightLoaded = "Load a flight in MSFS 2024 first.";
    /// <summary>No start reading on hand yet, so Start can't be answered this moment.</summary>
    public const string StillReading = "The agent is still reading the game's settings: press Start again.";
    /// <summary>Comes back when there's nothing interrupted here to discard.</summary>
    public const string NotInterrupted = "The flight isn't interrupted now: nothing to discard.";
    /// <summary>The reason written onto a flight discarded from here when the order
    /// gives none.</summary>
    public const string DiscardReason = "Unfinished flight discarded";
    /// <summary>Comes back when there's no resting position to go back to.</summary>
    public const string NothingToRestore = "The flight isn't interrupted now: nothing to restore.";
    /// <summary>How long a toggle sent from here counts as this app's own until the
    /// sim's state has had time to settle.</summary>
    private static readonly TimeSpan SwitchSettles = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The seatbelt switch this app last sent, and when: <c>Sign</c> switches
    /// targetedly instead of toggling, so a repeated command holds its target
    /// rather than double back. Null while the switch isn't this app's doing.
    /// </summary>
    private (bool On, DateTime AtUtc)? _moved;

    public AgentOrders(IAgentSim sim, IAgentFlight flight, Func<AgentStarts> starts,
                       TimeProvider time)
    {
        _sim = sim;
        _flight = flight;
        _starts = starts;
        _time = time;
    }

    /// <summary>
    /// Carries out the pilot's heard order against this app's flight tracking:
    /// <b>true</b> when the app carried the order out, <b>false</b> with a reason
    /// otherwise (the reply the agent gives); cancelled only when the app closes.
    /// </summary>
    public async Task<(bool Done, string Reply)> CarryOutAsync(HeardOrder heard,
                                                               CancellationToken ct)
    {
        // The link is checked before age, so an order that both expired and lost its link reports
        // the dropped link.
        if (heard.Link.IsCancellationRequested)
        {
            return (false, LinkDropped);
        }
        // Age runs from when the order was heard, not from when it reached here, and the test is
        // >=: an order heard exactly 25 seconds ago is already refused.
        if (_time.GetUtcNow() - heard.HeardAt >= OrderWait)
        {
            return (false, Expired);
        }
        var order = heard.Order;
        try
        {
            // Expected refusals come back as replies rather than exceptions; a sign order without
            // SignOn gets the same reply as an unknown kind.
            return order.Kind switch
            {
                "start" => await StartAsync(order, ct),
                "finish" => await FinishAsync(order.SessionId, ct),
                // Signing and restoring answer at once.
                "sign" => order.SignOn is { } on
                    ? Sign(order.SessionId, on)
                    : (false, "The agent doesn't know that order: update it."),
                "restore" => Restore(order.SessionId),
                // Discarding only the flight in hand, and only while it's interrupted.
                "abandon" => await DiscardAsync(order.SessionId, order.Reason, ct),
                _ => (false, "The agent doesn't know that order: update it."),
            };
        }
        catch (Exception e) when (e is not OperationCanceledException ||
                                  !ct.IsCancellationRequested)
        {
            // Any failure, including a cancellation that did not come through ct, becomes a
            // refusal carrying the exception's message; only cancellation through ct propagates.
            return (false, "It didn't work: " + e.Message);
        }
    }

    /// <summary>
    /// The carried-out order's reply if it arrives before <see cref="AnswerBy"/>,
    /// otherwise a «still starting» or «still at it» reply. Cancelled only when the
    /// reaction halts.
    /// </summary>
    public async Task<(bool Done, string Reply)> WithinWaitAsync(HeardOrder heard,
                                                                 Task<(bool, string)> carrying,
                                                                 CancellationToken ct)
    {
        // The deadline is HeardAt plus AnswerBy, 22 seconds after hearing: an order heard 5
        // seconds ago leaves 17 seconds here, and one heard more than 22 seconds ago leaves
        // nothing and skips the wait.
        var remaining = heard.HeardAt + AnswerBy - _time.GetUtcNow();
        // Work that has already finished is never waited on, so its real result is returned even
        // past the deadline.
        if (!carrying.IsCompleted && remaining > TimeSpan.Zero)
        {
            // The linked source lets the delay be cancelled once the work wins without cancelling
            // ct itself, and it is disposed when the block ends.
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (await Task.WhenAny(carrying, Task.Delay(remaining, _time, waiting.Token)) == carrying)
            {
                // Stops the pending delay so its timer does not outlive the race; when the delay
                // wins instead, carrying is left running and is not awaited.
                await waiting.CancelAsync();
            }
        }
        // IsCompleted is read again, so work that finished just after the delay still gives its
        // real reply; awaiting a completed task returns at once and rethrows if it faulted or was
        // cancelled.
        return carrying.IsCompleted ? await carrying
            : (false, heard.Order.Kind == "start" ? StillStarting : StillAtIt);
    }

    /// <summary>
    /// Plans and begins the ordered flight when none is under way and the sim has a
    /// flight loaded.
    /// </summary>
    private async Task<(bool, string)> StartAsync(SimOrder order, CancellationToken ct)
    {
        // Only one flight at a time: any flight in hand, whatever its state, blocks a new start.
        if (_flight.SessionId is not null)
        {
            return (false, UnderWay);
        }
        var sample = _sim.LatestSample;
        // A missing sample is taken to mean no flight is loaded and is answered as such.
        if (sample is null)
        {
            return (false, NoFlightLoaded);
        }
        var starts = _starts();
        if (starts is null)
        {
            return (false, StillReading);
        }
        // The plan is worked out from the latest sample and the current UTC time; a plan carrying
        // a Problem is refused with that text as the reply, otherwise the tracker's own start
        // reply is passed through.
        var plan = await starts.OrderedAsync(order, sample,
            _time.GetUtcNow().UtcDateTime, ct);
        return plan.Problem is { } refused ? (false, refused) : await _flight.StartAsync(plan, ct);
    }

    /// <summary>
    /// Completes the flight the agent named when it's the flight in hand and no longer
    /// tracked. With no flight in hand, the answer last sent for that flight
    /// (<see cref="IAgentFlight.LastSent"/>) is given again.
    /// </summary>
    private async Task<(bool, string)> FinishAsync(Guid? sessionId, CancellationToken ct)
    {
        // A finish without a session id can't be matched to any flight, so it is refused outright.
        if (sessionId is not { } given)
        {
            return (false, NotThisFlight);
        }
        // With no flight in hand, the stored (id, done, reply) is repeated when its id matches, so
        // a finish order heard again for an already completed flight answers as before instead of
        // failing.
        if (_flight.SessionId is not { } flying)
        {
            return _flight.LastSent is (var id, var done, var reply) && id == given
                ? (done, reply)
                : (false, NothingParked);
        }
        if (given != flying)
        {
            return (false, NotThisFlight);
        }
        // Completing needs tracking to have stopped; while the tracker still follows the flight,
        // the order is refused.
        return _flight.Tracking
            ? (false, NotParked)
            : await _flight.CompleteAsync(ct);
    }

    /// <summary>
    /// The cockpit's seatbelt switch to the stated state. The state is targeted, not a
    /// toggle: a switch that already shows the state leaves the cockpit alone, so a
    /// repeated command never double-toggles.
    /// </summary>
    public (bool, string) Sign(Guid? sessionId, bool on)
    {
        // Because Sign is public, it checks the session itself: a null id, or no flight in hand,
        // compares unequal and is refused.
        if (sessionId is not { } given || _flight.SessionId != given)
        {
            return (false, NotThisFlight);
        }
        var sample = _sim.LatestSample;
        if (sample is null)
        {
            return (false, NoSimState);
        }
        // Briefly after a toggle from here the sim's state can still show the old switch
        // position, so a switch this app just moved is trusted instead.
        var onNow = _moved is (var movedOn, var movedAt) && sample.WallUtc < movedAt + SwitchSettles
            ? movedOn : sample.SeatbeltSwitchOn;
        // Example: the app sent on at time t; a sample stamped t plus 0.4 seconds that still reads
        // off is overridden by the remembered on, so a repeated on order sends nothing, while a
        // sample stamped t plus 1 second or later is believed.
        if (onNow != on)
        {
            // The sim only offers a toggle, so one is sent only when the believed state differs
            // from the target, and the target and send time are remembered for the settle window.
            _sim.ToggleSeatbeltSign();
            _moved = (on, _time.GetUtcNow().UtcDateTime);
        }
        // Reports success whether or not a toggle was sent, since the target state is either
        // already shown or has just been asked for.
        return (true, on ? "The cockpit's seatbelt sign is on." : "The cockpit's seatbelt sign is off.");
    }

    /// <summary>
    /// The aircraft of the flight in hand back to its restore point, the flight
    /// untouched either way. The reply names the outcome.
    /// </summary>
    public (bool, string) Restore(Guid? sessionId)
    {
        // Same session check as Sign: a null id or no flight in hand is refused.
        if (sessionId is not { } given || _flight.SessionId != given)
        {
            return (false, NotThisFlight);
        }
        // Without a restore point on the flight, nothing is sent to the sim.
        if (_flight.RestorePoint is not { } point)
        {
            return (false, NothingToRestore);
        }
        _sim.Restore(point);
        return (true, "The aircraft is going back to where the flight stopped.");
    }

    /// <summary>
    /// The flight in hand discarded: <b>false</b> with the reason when there's nothing
    /// interrupted here to discard, or when the chosen flight is no longer the flight
    /// in hand — never a discard of a different flight.
    /// </summary>
    private async Task<(bool, string)> DiscardAsync(Guid? sessionId, string? reason,
                                                    CancellationToken ct)
    {
        // With no flight in hand the reply is NotInterrupted, not NotThisFlight, because there is
        // nothing here that could be discarded at all.
        if (_flight.SessionId is not { } flying)
        {
            return (false, NotInterrupted);
        }
        // A null session id never equals the flight in hand, so an order without one can't discard
        // anything.
        if (sessionId != flying)
        {
            return (false, NotThisFlight);
        }
        // Checked last, so a flight that is in hand and named but not interrupted is refused with
        // NotInterrupted.
        if (!_flight.Interrupted)
        {
            return (false, NotInterrupted);
        }
        // A null or empty reason falls back to DiscardReason, so every discard from here carries
        // some text.
        return await _flight.DiscardAsync(reason is { Length: > 0 } ? reason : DiscardReason, ct);
    }

    /// <summary>
    /// Adopts the cabin reading heard from the sim when it belongs to the flight in
    /// hand and isn't older than the one last taken.
    /// </summary>
    public static bool TakeCabin(CabinController cabin, Guid? ownSession,
                                 SimCabin heard, ref DateTime lastAtUtc)
    {
        // Readings without an own session, or for another session, are ignored, so a cabin report
        // from a different flight can't overwrite the current one.
        if (ownSession is not { } own || own != heard.SessionId)
        {
            return false;
        }
        // Only strictly older readings are dropped; one stamped the same as the last is adopted
        // again.
        if (heard.AtUtc < lastAtUtc)
        {
            return false;
        }
        // The mark is advanced through the caller's ref before adopting, so the caller's field
        // always holds the newest time taken.
        lastAtUtc = heard.AtUtc;
        // An unknown or missing serving name falls back to None rather than failing the adoption.
        var serving = Enum.TryParse<InflightServing>(heard.Serving, out var s) ? s : InflightServing.None;
        // The state passed on is built only from this one reading.
        cabin.Adopt(new CabinState(heard.SignOff,
            serving, heard.Calls, heard.DescentCalled, heard.DrinksOver, heard.MealOver,
            heard.SignChangedUtc, heard.SignChanges));
        return true;
    }
}
