/*
 * Describes one crew member or available pilot: identity and naming history, hours, status and
 * contract, pay rates and pay dates, availability, travel and training stamps, ratings, three
 * trait scores and locations. The same row serves a hired member and an unhired one. CompanyId
 * ties the row to a company, and HiredUtc, ReleasedUtc and LeavesUtc stamp when that tie starts
 * and ends. Only one former name fits in FormerName, with RenamedUtc beside it. Money fields are
 * decimal, while hours are double.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// A crew member employed by — or a pilot available to — the player's company
/// (<c>docs/employees.md</c>).
/// </summary>
public sealed class CrewMember : Entity
{
    /// <summary>The crew member's region.</summary>
    public string RegionId { get; set; } = "";

    /// <summary>
    /// Nullable, so a pilot who is only available, not hired, can exist without a company.
    /// </summary>
    public Guid? CompanyId { get; set; }

    /// <summary>The crew member's name (<c>docs/employees.md</c> → "Names").</summary>
    public required string Name { get; set; }

    /// <summary>
    /// The name's identity key (<c>docs/employees.md</c> → "Names"); null on older saves.
    /// </summary>
    public string? NameKey { get; set; }

    /// <summary>The name before a rename; null where the name never changed.</summary>
    public string? FormerName { get; set; }

    /// <summary>When the crew member was renamed.</summary>
    public DateTime? RenamedUtc { get; set; }

    /// <summary>Lifetime flight hours.</summary>
    public double TotalHours { get; set; }

    /// <summary>
    /// Where the member stands in employment; it is read together with timing stamps such as
    /// AvailableUntilUtc and TrainingUntilUtc.
    /// </summary>
    public CrewStatus Status { get; set; }
    /// <summary>
    /// The contract kind. The three rate fields, MonthlySalary, DayRate and HourlyRate, sit on
    /// every row whichever kind is held.
    /// </summary>
    public CrewContract Contract { get; set; }

    // Compensation (docs/employees.md → "Crew costs"), decimal end to end.

    /// <summary>
    /// The monthly salary.
    /// </summary>
    public decimal MonthlySalary { get; set; }

    /// <summary>The daily rate.</summary>
    public decimal DayRate { get; set; }

    /// <summary>
    /// How long this pilot waits for work (<c>docs/employees.md</c> → "Roster generation");
    /// null reads as available.
    /// </summary>
    public DateTime? AvailableUntilUtc { get; set; }

    /// <summary>When the crew member was hired.</summary>
    public DateTime? HiredUtc { get; set; }
    public DateTime? DayEndsUtc { get; set; }
    /// <summary>When the crew member was released.</summary>
    public DateTime? ReleasedUtc { get; set; }

    /// <summary>
    /// The day this crew member is next due a salary payment (<c>docs/employees.md</c>
    /// → "Crew costs").
    /// </summary>
    public DateTime? NextPayUtc { get; set; }

    /// <summary>
    /// The hourly rate (<c>docs/employees.md</c> → "Crew costs").
    /// </summary>
    public decimal HourlyRate { get; set; }

    /// <summary>
    /// The UTC date through which this crew member has been paid.
    /// </summary>
    public DateTime? LastPaidDayUtc { get; set; }

    /// <summary>What the crew member is — null on older saves (<c>docs/employees.md</c> → "Crew roles").</summary>
    public CrewRole? Role { get; set; }
    /// <summary>When the crew member arrives where they are going.</summary>
    public DateTime? ArrivesUtc { get; set; }
    /// <summary>Since when the crew member has been away (<c>docs/employees.md</c> → "Upkeep").</summary>
    public DateTime? NightsAwayFromUtc { get; set; }

    /// <summary>Until when the crew member is in training (<c>docs/employees.md</c> → "Training").</summary>
    public DateTime? TrainingUntilUtc { get; set; }

    /// <summary>The crew member's ratings.</summary>
    public string Ratings { get; set; } = "";

    /// <summary>
    /// Crew traits, three by default.
    /// </summary>
    public int Service { get; set; } = 3;
    /// <summary>
    /// Discipline and Handling, like Service, start at 3 on a new member; the type enforces no
    /// range on them.
    /// </summary>
    public int Discipline { get; set; } = 3;
    public int Handling { get; set; } = 3;

    /// <summary>Until when the crew member's pay is held.</summary>
    public DateTime? PayHeldUntilUtc { get; set; }

    /// <summary>
    /// When the crew member leaves; null outside the window.
    /// </summary>
    public DateTime? LeavesUtc { get; set; }

    /// <summary>
    /// The airline operator the crew member came with, if any.
    /// </summary>
    public Guid? CameWithOperatorId { get; set; }

    /// <summary>Where the crew member is (<c>docs/employees.md</c> → Locations).</summary>
    public string LocationIcao { get; set; } = "";

    /// <summary>
    /// The crew member's home base (<c>docs/employees.md</c> → Locations).
    /// </summary>
    public string HomeIcao { get; set; } = "";
}
