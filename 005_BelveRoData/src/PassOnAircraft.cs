namespace BelveRo.Data;

/// <summary>A passed-on hull and exactly why it can't fly there now.</summary>
public sealed record PassOnAircraft(
    Guid AircraftId, string Registration, string TypeName,
    string AtIcao, double FerryNm, double FerryHours,
    decimal FerryCost, DateTime ThereUtc,
    IReadOnlyList<string> Blockers);
