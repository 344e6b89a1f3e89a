namespace BelveRo.Contracts;

/// <summary>One booking row in the web dispatch shell, flattened server-side.</summary>
public sealed record WebBookingLine(
    Guid TripId,
    string Kind,
    string Route,
    string? ClientName,
    string? ClientCompany,
    int Pax,
    decimal Price,
    string AircraftRegistration,
    string AircraftType,
    DateTime DepartsUtc,
    DateTime MissedUtc,
    string MissCost,
    string CancelCost,
    string? Clash,
    string? NotNow,
    string? Reposition,
    IReadOnlyList<WebLegLine> Legs,
    string? OperatedBy = null,
    string? PassedOnBy = null);

/// <summary>One leg of a booking; Occupied==false = positioning / reposition.</summary>
public sealed record WebLegLine(
    int Sequence,
    string FromIcao,
    string ToIcao,
    bool Occupied,
    string Status,
    DateTime? WindowStartUtc,
    DateTime? WindowEndUtc);
