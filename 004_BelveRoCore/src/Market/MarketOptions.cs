/*
 * Settings are mutable properties, so they can be filled in after construction. Numbers start at
 * zero except FarOutTakeFactor, and collections and nested options start empty rather than null.
 */
namespace BelveRo.Core.Market;

public sealed class MarketOptions
{
    public double ScalePercent { get; set; }

    public double NpcTakePercentPerHour { get; set; }
    public double PayoutTakePower { get; set; }
    public double ShortNoticeHours { get; set; }
    public double ShortNoticeTakeFactor { get; set; }
    public double FarOutHours { get; set; }
    public double MaxTakePercentPerHour { get; set; }
    public double NeedsPilotPercent { get; set; }
    public double ExtraJobsPerCompanyPercent { get; set; }
    public double MaxJobsPercent { get; set; }
    public double SeedAgeHours { get; set; }
    public double MaxCatchUpDays { get; set; }
    public int JobsPerPass { get; set; }
    /// <summary>
    /// Unlike every other number here, this starts at 1 rather than zero when no value is set.
    /// </summary>
    public double FarOutTakeFactor { get; set; } = 1;

    /// <summary>
    /// These start as empty instances, so readers can enumerate them or call TryGetValue without
    /// checking for null when no values were set.
    /// </summary>
    public Dictionary<string, double> OpenJobs { get; set; } = new();
    public AirportDemandOptions AirportDemand { get; set; } = new();
    public Dictionary<string, double> MinOpenJobs { get; set; } = new();

    public Dictionary<string, double> PostsPerHour { get; set; } = new();

    public Dictionary<string, int> FreelanceOpen { get; set; } = new();
    public Dictionary<string, double> ClassFloorPercent { get; set; } = new();
    public Dictionary<string, double> ClassFloorMinJobs { get; set; } = new();
    public Dictionary<string, double> FreelanceClassFloorPercent { get; set; } = new();
    public DemandOptions Demand { get; set; } = new();

    /// <summary>
    /// Empty unless set, so readers must cope with a list that has no entries.
    /// </summary>
    public List<double> HourShape { get; set; } = new();
}
