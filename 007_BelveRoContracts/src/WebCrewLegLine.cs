/*
 * Describes one crew flight leg sent to web clients.
 */
namespace BelveRo.Contracts;

/// <summary>
/// Planned block times are required, while the four actual block, takeoff and landing times are
/// nullable.
/// </summary>
public sealed record WebCrewLegLine(
    int Sequence,
    string FromIcao,
    string ToIcao,
    string Phase,
    string State,
    DateTime PlannedBlockOutUtc,
    DateTime PlannedBlockInUtc,
    DateTime? BlockOutUtc,
    DateTime? TakeoffUtc,
    DateTime? LandingUtc,
    DateTime? BlockInUtc,
    string ArrivalIcao,
    bool Diverted);
