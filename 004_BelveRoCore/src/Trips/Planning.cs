/*
 * Names how far a move applies and how a leg's timing is fixed.
 */
namespace BelveRo.Core.Trips;

public enum MoveScope { FromHere, ThisLeg }

public enum TimingKind { LeaveAt, DueBy, Flexible }
