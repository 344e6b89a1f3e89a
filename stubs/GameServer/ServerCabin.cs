/*
 * Stands in for the game server's cabin of a streamed flight opened with ServerCabin: 005's
 * CabinRun, fed by the tracker hub with the samples it hears for that session (each stamped before
 * the session's tracker takes it), pressed through the sim hub's Press, and told to the account's
 * sim connections as Cabin (SimCabin). Its clock is the flight's: the last reading's wall time.
 */
using System.Collections.Concurrent;
using BelveRo.Contracts;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Data.Efb;

namespace BelveRo.GameServer;

public sealed class ServerCabin(Guid account, Guid sessionId, CabinRun run, FlightTracker tracker)
{
    /// <summary>Each open streamed session's cabin on the server.</summary>
    public static readonly ConcurrentDictionary<Guid, ServerCabin> Runs = new();

    private SimSample? _last;

    public Guid Account => account;

    /// <summary>A sample heard for the flight: stamped by the run, taken by the tracker, then the run moved on.</summary>
    public void Take(SimSample sample)
    {
        lock (this)
        {
            _last = run.Stamp(sample);
            tracker.Process(_last);
            run.After(tracker, _last);
        }
    }

    /// <summary>One of the cabin's buttons, with the sign to set in the cockpit, if any.</summary>
    public (CabinAnswer Answer, bool? Mirror) Press(string action)
    {
        lock (this)
        {
            var now = _last?.WallUtc ?? DateTime.UtcNow;
            var airborne = _last is { OnGround: false };
            return action switch
            {
                MidFlightActions.SignOn => run.SetSign(true, now),
                MidFlightActions.SignOff => run.SetSign(false, now),
                MidFlightActions.Drinks => (run.Serve(InflightServing.Drinks, tracker.Phase, airborne), null),
                MidFlightActions.Meal => (run.Serve(InflightServing.Meal, tracker.Phase, airborne), null),
                MidFlightActions.Descent => (run.CallDescent(airborne), null),
                MidFlightActions.Turbulence => run.CallTurbulence(tracker, now),
                _ => (new CabinAnswer(false, "That isn't one of the cabin's buttons."), null),
            };
        }
    }

    /// <summary>The cockpit didn't take the sign asked of it.</summary>
    public void Unreached(bool on)
    {
        lock (this) run.CockpitUnreached(on);
    }

    /// <summary>The cabin as the sim hub tells it.</summary>
    public SimCabin Message()
    {
        lock (this)
        {
            var state = run.State;
            var at = _last?.WallUtc ?? DateTime.MinValue;
            var live = run.Now is { Facts: { } facts } now
                ? new SimCabinLive(facts.SignBlocked!, now.Serving.ToString(), now.ServedMinutes, now.NeededMinutes, facts.DrinksEndedUtc,
                    facts.MealEndedUtc, now.CallsLeft, now.CallsPerFlight, facts.LastCallUtc, facts.DescentCallUtc, now.Airborne, now.Cruising,
                    now.Taxiing, facts.RoughAir, now.Air, now.AirTone, now.Credit, now.Penalty,
                    [.. now.Items.Select(i => new SimCabinItem(i.Name, i.Result, i.Effect))],
                    new SimCabinLeg(now.Leg.Passengers, now.Leg.Pax, now.Leg.Catering?.ToString() ?? "", now.Leg.Galley, now.Leg.Attendant), at)
                : null;
            return new SimCabin(sessionId, at, state.SignOff, state.Serving.ToString(), state.Calls, state.DescentCalled, state.DrinksOver,
                state.MealOver, state.SignChangedUtc, state.SignChanges, run.Notice, run.SignSource, live);
        }
    }
}
