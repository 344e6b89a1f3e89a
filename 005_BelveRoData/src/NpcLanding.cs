namespace BelveRo.Data;
/// <summary>One NPC landing event.</summary>
public sealed record NpcLanding(
    string Icao,
    DateTime LandedUtc,
    Guid TripId,
    int Leg,
    string Operator,
    string? BaseFboId = null,
    Guid? OperatorId = null);
