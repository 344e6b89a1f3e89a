/*
 * Immutable records carry a leg's planning input, its computed UTC times and fuel, and the trip's
 * planned legs, duties and problems.
 */
namespace BelveRo.Core.Crew;

public sealed record CrewLegTimes(
    DateTime ReportUtc,
    DateTime BlockOutUtc,
    DateTime TakeoffUtc,
    DateTime LandingUtc,
    DateTime BlockInUtc,
    DateTime ReleaseUtc)
{
    /// <summary>
    /// Measured from block-out to block-in, so 08:00 to 10:30 gives 2.5.
    /// </summary>
    public double BlockHours => (BlockInUtc - BlockOutUtc).TotalHours;
    /// <summary>
    /// Measured from takeoff to landing only.
    /// </summary>
    public double AirHours => (LandingUtc - TakeoffUtc).TotalHours;
}

/// <summary>Input for one leg when planning crew duty.</summary>
public sealed record CrewLegInput(
    Guid TripLegId,
    int Sequence,
    string FromIcao,
    string ToIcao,
    double DistanceNm,
    string AlternateIcao,
    double AlternateNm,
    DateTime? ReadyFromUtc,
    DateTime? DeadlineUtc,
    bool Occupied);

public sealed record CrewLegPlanned(
    CrewLegInput Leg,
    CrewLegTimes Times,
    double BurnGal,
    double FuelGal,
    bool NewDuty);

public sealed record CrewTripPlan(
    IReadOnlyList<CrewLegPlanned> Legs,
    IReadOnlyList<DutySpan> Duties,
    IReadOnlyList<string> Problems)
{
    /// <summary>
    /// True only when no problems were recorded.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}
