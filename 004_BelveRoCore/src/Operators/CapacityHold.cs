using BelveRo.Core.Domain;

namespace BelveRo.Core.Operators;

/// <summary>
/// One window in which a subcharter operator's aircraft are unavailable — the signal
/// the charter booker reads. A holiday blackout and an open-ended regional contract
/// are the same signal for different reasons.
/// </summary>
/// <param name="OperatorId">The operator the hold applies to.</param>
/// <param name="AircraftId">
/// <c>null</c> for a fleet-wide hold; an aircraft id to block one specific airframe.
/// </param>
/// <param name="FromUtc">Window start, UTC.</param>
/// <param name="UntilUtc">Window end, UTC.</param>
/// <param name="MinClass">Optional aircraft class the hold is tied to; <c>null</c> when none is given.</param>
public sealed record CapacityHold(
    Guid OperatorId,
    Guid? AircraftId,
    DateTime FromUtc,
    DateTime UntilUtc,
    AircraftClass? MinClass = null);
