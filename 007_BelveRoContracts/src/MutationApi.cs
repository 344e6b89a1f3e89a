/*
 * Positional records with value equality; optional members default to null or false, so a sender
 * can leave out what it cannot report.
 */
namespace BelveRo.Contracts;

public sealed record SimPresence(bool Connected, bool Paused, double? Latitude = null, double? Longitude = null, bool? OnGround = null, double? GroundSpeedKt = null, string? Title = null, string? AtcModel = null, double? FuelLb = null, bool TabletHeard = false, Guid? SessionId = null);

/// <summary>
/// Nullable members keep an unset value apart from false or zero, so SignOn null differs from
/// SignOn false.
/// </summary>
public sealed record SimOrder(Guid Id, string Kind, Guid? LegId = null, Guid? SessionId = null, bool Checkride = false, double? FuelLb = null, string? Reason = null, bool? SignOn = null, string? Purpose = null);

public sealed record SimFlightPress(string Action, string? Choice = null);

public sealed record SimOrderDone(Guid Id, bool Ok, string Text);

public sealed record SimHolding(bool Holds, string HeldBy, bool? HolderSim = null);
