/*
 * Settings for maintenance, from squawks and repairs to refurbishment, with three inspection
 * schedules that share one settings type. No number or flag has an initializer, so anything
 * configuration omits is 0 or false. UnscheduledDays is derived rather than set: 2,880 minutes
 * read as 2 days.
 */
namespace BelveRo.Core.Maintenance;

public sealed class MaintenanceOptions
{
    public const string SectionName = "Maintenance";

    public bool RestoreByHoursFlown { get; set; }

    public double DueSoonFraction { get; set; }

    public double SquawksBelowCondition { get; set; }
    public double SquawkChancePerHourPerPoint { get; set; }
    public double GroundingSquawkPercent { get; set; }
    public int DeferDays { get; set; }
    public double DeferrableRepairHours { get; set; }
    public double GroundingRepairHours { get; set; }

    /// <summary>
    /// Each schedule starts as its own empty InspectionOptions, so reading Major.IntervalHours
    /// without configuration gives 0 instead of failing.
    /// </summary>
    public InspectionOptions Minor { get; set; } = new();
    public InspectionOptions Major { get; set; } = new();
    public InspectionOptions Engine { get; set; } = new();

    public double EventInspectionHours { get; set; }

    /// <summary>
    /// How long an unscheduled repair takes, in minutes. See <see cref="UnscheduledDays"/>.
    /// </summary>
    public double UnscheduledMinutes { get; set; }

    /// <summary>
    /// <see cref="UnscheduledMinutes"/> in days.
    /// </summary>
    public double UnscheduledDays => UnscheduledMinutes / (60 * 24);
    public double OverspeedInspectionSeconds { get; set; }
    public double FlapOverspeedInspectionSeconds { get; set; }
    public double GearOverspeedInspectionSeconds { get; set; }
    public double CrashRepairHours { get; set; }
    public decimal CalloutUsd { get; set; }
    public double CalloutExtraDays { get; set; }
    public double MaxDays { get; set; }
    public double RefurbishToCondition { get; set; }
    public double RefurbishCostPercentOfValueGained { get; set; }
    public double RefurbishDays { get; set; }

    /// <summary>
    /// Like the schedules, this starts filled, so it is not null when configuration omits it.
    /// </summary>
    public SquawkOptions Squawks { get; set; } = new();
}
