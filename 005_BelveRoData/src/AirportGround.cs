using BelveRo.Core.Airports;

namespace BelveRo.Data;

/// <summary>
/// What matters for an airport beyond taxi routing: its FIXED-BASE OPERATORS
/// (fuel/handling), kept alongside the airport's layout.
/// Immutable and safe to share across threads, same as a layout.
/// </summary>
public sealed record AirportGround(
    AirportLayout Layout,
    IReadOnlyList<FboPlace> Fbos);
