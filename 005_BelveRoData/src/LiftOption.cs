using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One operator and one lift.</summary>
public sealed record LiftOption(
    Guid OperatorId, string Operator,
    Guid AircraftId, string Registration, string TypeName,
    double PositioningNm, DateTime DepartsUtc, DateTime ArrivesUtc,
    decimal Usd, string HomeIcao = "", double HomeNm = 0,
    string? Standing = null, string? StandingTerm = null);
