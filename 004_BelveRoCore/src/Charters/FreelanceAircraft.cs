using BelveRo.Core.Domain;

namespace BelveRo.Core.Charters;

// An operator's airframe, with its aircraft type and home airport already resolved.
public sealed record FreelanceAircraft(Operator Operator, OperatorAircraft Aircraft,
    AircraftType Type, OriginAirport Origin);
