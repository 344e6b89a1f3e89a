using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// A seat the company bought for a flight like one it already owns: where it was bought, what it seats, where it
/// sits.
/// </summary>
public sealed record AcquiredSeat(string AtIcao, AircraftType Type, CrewRole Role);
