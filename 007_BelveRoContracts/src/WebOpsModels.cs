/*
 * Declares two immutable records for the operations screens, one per pilot row and one per crew
 * trip row, compared by value.
 */
namespace BelveRo.Contracts;

/// <summary>
/// Rest start and arrival times may be null.
/// </summary>
public sealed record WebPilotLine(
    Guid Id,
    string Name,
    string Contract,
    string Role,
    string LocationIcao,
    string HomeIcao,
    IReadOnlyList<string> CanFly,
    double TotalHours,
    string Duty,
    DateTime? RestedFromUtc,
    DateTime? ArrivesUtc,
    double Last24Hours,
    double QuarterHours,
    double YearHours,
    string CrewTrip);

/// <summary>
/// CanRecall defaults to false, so a caller that omits it produces a trip that cannot be recalled.
/// </summary>
public sealed record WebCrewTripLine(
    Guid TripId,
    string Route,
    string ClientName,
    string Status,
    string State,
    string Registration,
    string TypeName,
    string CaptainName,
    string FirstOfficerName,
    DateTime? DecisionDueUtc,
    string DivertedAtIcao,
    IReadOnlyList<WebCrewLegLine> Legs,
    WebPosition Position,
    bool CanRecall = false);
