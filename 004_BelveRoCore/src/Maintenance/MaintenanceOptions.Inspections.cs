/*
 * Settings for one kind of inspection, with an interval in hours and one in months. Unset values
 * are zero.
 */
namespace BelveRo.Core.Maintenance;

public sealed class InspectionOptions
{
    public double IntervalHours { get; set; }

    /// <summary>
    /// The calendar interval, in months.
    /// </summary>
    public int IntervalMonths { get; set; }
    public double CostHours { get; set; }
    public double Days { get; set; }
    public double RestoresCondition { get; set; }
}
