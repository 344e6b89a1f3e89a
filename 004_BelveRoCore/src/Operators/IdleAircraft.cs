using BelveRo.Core.Domain;

namespace BelveRo.Core.Operators;

/// <summary>
/// An airframe matched to a <see cref="CapacityNeed"/> — its operator, the aircraft and its
/// type, how far and how long it has to reposition, and when it is available.
/// </summary>
/// <param name="PositioningNm">Distance the airframe has to reposition, in nautical miles.</param>
/// <param name="PositioningHours">Time the reposition takes, in hours.</param>
public sealed record IdleAircraft(
    Operator Operator,
    OperatorAircraft Aircraft,
    AircraftType Type,
    double PositioningNm,
    double PositioningHours,
    DateTime AtUtc)
{
    /// <summary>True when this airframe's class is above the one asked for.</summary>
    public bool ClassUp(AircraftClass asked) => Type.Class > asked;
}
