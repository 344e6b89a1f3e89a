/*
 * Records one booked course for one pilot: where and when it runs, the fee paid at booking, its
 * status and its completion. The pilot's name is stored as text at booking, so a later rename of
 * the crew member leaves this record unchanged.
 */
using BelveRo.Core.Crew;

namespace BelveRo.Core.Domain;

/// <summary>
/// A course a pilot is booked on (<c>docs/employees.md</c> → "Training"), paid at booking.
/// </summary>
public sealed class CrewTraining : Entity
{
    public Guid CompanyId { get; set; }
    public Guid CrewMemberId { get; set; }
    /// <summary>
    /// CourseKind comes from BelveRo.Core.Crew, which is why that namespace is imported.
    /// </summary>
    public CourseKind Kind { get; set; }
    /// <summary>The pilot's name at booking, for the ledger.</summary>
    public string PilotName { get; set; } = "";
    /// <summary>The course's code.</summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string SchoolName { get; set; } = "";
    public string AirportIcao { get; set; } = "";
    /// <summary>The fee paid.</summary>
    public decimal FeeUsd { get; set; }
    public DateTime BookedUtc { get; set; }
    public DateTime StartsUtc { get; set; }
    public DateTime EndsUtc { get; set; }
    public CrewTrainingStatus Status { get; set; }
    public DateTime? CompletedUtc { get; set; }
}
