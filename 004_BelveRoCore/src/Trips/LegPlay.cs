/*
 * Names a leg's motion and the result a leg returns: continue, settled or awaiting a decision.
 */
namespace BelveRo.Core.Trips;

public enum LegMotion { TaxiingOut, Airborne, Landed }

public enum LegResult
{
    Continue,
    Settled,
    AwaitingDecision
}
