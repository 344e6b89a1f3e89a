namespace BelveRo.Data;

/// <summary>
/// Represents computed flown hours for an aircraft over a period.
/// </summary>
public sealed record FlownHours(
    Guid? AircraftId,
    int Year,
    int Month,
    int Flights,
    double Hours);
