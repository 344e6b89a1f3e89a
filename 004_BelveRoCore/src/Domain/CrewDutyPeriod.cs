/*
 * Records one duty window for one crew member, with its flight hours, kind, overage minutes, pilot
 * count and optional trip.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// One crew member's duty period (<c>docs/employees.md</c> → "Duty and rest"): the window the
/// crew is on duty, its flight time, the over-limit minutes and its kind.
/// </summary>
public sealed class CrewDutyPeriod : Entity
{
    public Guid CompanyId { get; set; }
    public Guid CrewMemberId { get; set; }
    /// <summary>
    /// StartUtc to EndUtc is the duty window; FlightHours is the flown part within it, stored apart
    /// from the window's length.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public double FlightHours { get; set; }
    public CrewDutyKind Kind { get; set; }

    /// <summary>Over-limit minutes (<c>docs/employees.md</c> → "Duty and rest"); zero until an overage occurs.</summary>
    public double OverLimitMinutes { get; set; }

    /// <summary>The trip this duty belongs to; null for free-standing duty.</summary>
    public Guid? TripId { get; set; }

    /// <summary>
    /// How many pilots this period carries.
    /// </summary>
    public int Pilots { get; set; }
}
