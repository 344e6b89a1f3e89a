/*
 * Settings for the week, season, holiday, school-break and demand-index rhythms, plus news,
 * culture and busy shades. They hold no logic beyond the derived On flags. RhythmOptions nests the
 * rest, and its Enabled is a master switch: WeekOn, SeasonsOn and IndexOn each need it and their
 * own Enabled. HolidaysOn further needs SeasonsOn. Every switch starts off, so a freshly built
 * object turns nothing on.
 */
namespace BelveRo.Core.Market;

/// <summary>How the world's days come around: the week, the seasons, the holidays and a demand index.</summary>
public sealed class RhythmOptions
{
    public bool Enabled { get; set; }
    public double MaxLiftFactor { get; set; }
    /// <summary>The public-holidays CSV the seasons read (HolidayCalendar.Parse); empty for none.</summary>
    public string HolidaysCsv { get; set; } = "";
    /// <summary>
    /// WeekOn is false whenever the master Enabled is false, whatever Week.Enabled says; SeasonsOn
    /// and IndexOn follow the same rule.
    /// </summary>
    public bool WeekOn => Enabled && Week.Enabled;
    public bool SeasonsOn => Enabled && Seasons.Enabled;
    public bool IndexOn => Enabled && Index.Enabled;
    /// <summary>
    /// Three flags must all be set: Enabled, Seasons.Enabled and Seasons.Holidays.Enabled.
    /// </summary>
    public bool HolidaysOn => SeasonsOn && Seasons.Holidays.Enabled;
    /// <summary>
    /// The nested option objects start as fresh instances, so the On properties can read them as
    /// soon as the object is built.
    /// </summary>
    public RhythmWeekOptions Week { get; set; } = new();
    public RhythmSeasonOptions Seasons { get; set; } = new();
    public DemandIndexOptions Index { get; set; } = new();
    public CultureOptions Culture { get; set; } = new();
    public List<double> BusyShades { get; set; } = [];
    public RhythmNewsOptions News { get; set; } = new();
}

public sealed class RhythmNewsOptions
{
    public bool Enabled { get; set; }
    public double AbovePercent { get; set; }
    public int Weight { get; set; } = 50;
    /// <summary>
    /// When left unset, Weight starts at 50 and MaxPerRun at 3.
    /// </summary>
    public int MaxPerRun { get; set; } = 3;
}

public sealed class DepartureShape
{
    public Dictionary<string, double> Days { get; set; } = [];
    public List<double> Hours { get; set; } = [];
}

public sealed class RhythmWeekOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Each string key maps to its own list of DayOfWeek values.
    /// </summary>
    public Dictionary<string, List<DayOfWeek>> WeekendByCountry { get; set; } = [];
    public Dictionary<string, double> PostingByDay { get; set; } = [];
    public Dictionary<string, DepartureShape> Departures { get; set; } = [];
    public double TargetFollowsPercent { get; set; }
    /// <summary>
    /// UrgentPercent starts at 100, while the other percents in this class start at zero.
    /// </summary>
    public double UrgentPercent { get; set; } = 100;
    public double WeekendReturnPercent { get; set; }
    public double WeekendReturnNextDayUntilHour { get; set; }
}

public sealed class RhythmSeasonOptions
{
    public bool Enabled { get; set; }
    public double LeisureSwingPercent { get; set; }
    public double ClientLeisurePercent { get; set; }
    public double SnowbirdPercent { get; set; }
    public int SnowbirdOpeningMonths { get; set; }
    public double SnowbirdMovePercent { get; set; }
    public Dictionary<string, List<double>> Overrides { get; set; } = [];
    public List<double> BusinessByMonth { get; set; } = [];
    public List<double> BusinessByMonthSouth { get; set; } = [];
    public List<string> QuietAugustCountries { get; set; } = [];
    /// <summary>Where the summer is the year's quiet stretch.</summary>
    public double QuietAugustFactor { get; set; } = 1;
    /// <summary>
    /// MinFactor and MaxFactor both default to 1, the same value as QuietAugustFactor.
    /// </summary>
    public double MinFactor { get; set; } = 1;
    public double MaxFactor { get; set; } = 1;
    public RhythmHolidayOptions Holidays { get; set; } = new();
    public SeasonStayOptions Stays { get; set; } = new();
}

public sealed class SeasonStayOptions
{
    public bool Enabled { get; set; }
    /// <summary>How many of each season's named stays hold in it at once.</summary>
    public int InSeasonNamed { get; set; } = 3;
    public double LocalHopPercent { get; set; } = 40;
    public double LocalHopNm { get; set; } = 400;
}

public sealed class RhythmHolidayOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// The holiday factors all start at 1, and the day counts start at zero.
    /// </summary>
    public double LeisureBeforeFactor { get; set; } = 1;
    public double LeisureAfterFactor { get; set; } = 1;
    public int LeisureBeforeDays { get; set; }
    public int LeisureAfterDays { get; set; }
    public double BusinessFactor { get; set; } = 1;
    public double PostingFactor { get; set; } = 1;
    public RhythmSchoolOptions School { get; set; } = new();
}

public sealed class RhythmSchoolOptions
{
    public bool Enabled { get; set; }
    public double LeisureBeforeFactor { get; set; } = 1;
    public double LeisureAfterFactor { get; set; } = 1;
    /// <summary>
    /// When left unset, the school look-back is 30 days and the look-ahead 540 days.
    /// </summary>
    public int LookBackDays { get; set; } = 30;
    public int LookAheadDays { get; set; } = 540;
    public int LeisureBeforeDays { get; set; }
    public int LeisureAfterDays { get; set; }
    /// <summary>A stretch this long or longer is counted a break.</summary>
    public int MinBreakDays { get; set; } = 5;
}

/// <summary>The level of demand over the world and over each of its regions.</summary>
public sealed class DemandIndexOptions
{
    public bool Enabled { get; set; }
    public double WorldSwingPercent { get; set; }
    public double WorldDays { get; set; }
    public double RegionSwingPercent { get; set; }
    public double RegionDays { get; set; }
    public double RateSharePercent { get; set; }
    public double MaxRateMovePercent { get; set; }
    /// <summary>
    /// MinPercent and MaxPercent both start at 100, while the swing and day settings start at zero.
    /// </summary>
    public double MinPercent { get; set; } = 100;
    public double MaxPercent { get; set; } = 100;
}
