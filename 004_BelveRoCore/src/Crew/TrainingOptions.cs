namespace BelveRo.Core.Crew;

/// <summary>Pilot training and its cost.</summary>
public sealed class CrewTrainingOptions
{
    /// <summary>True to let a listed pilot book a course to fly a type outside his ranking.</summary>
    public bool Enabled { get; set; }

    /// <summary>How many days a crew member is out of work on a course, by the class a type is rated in.</summary>
    public Dictionary<string, int> TypeRatingDaysByClass { get; set; } = new();

    /// <summary>Days for a pilot qualifying for a multi-engine aircraft.</summary>
    public int MultiEngineDays { get; set; }

    /// <summary>Months a seat stays held for a trainee while he is in school before the wage stops.</summary>
    public int PayHoldMonths { get; set; }

    /// <summary>True to charge the steps and hold wage only by the month.</summary>
    public bool MonthlyOnly { get; set; } = true;

    /// <summary>The courses there are to take, by skill key.</summary>
    public Dictionary<string, SkillCourseOptions> Courses { get; set; } = new();

    /// <summary>Share of the wage the crew keeps on a cancelled course.</summary>
    public double CancelKeepPercent { get; set; }
}

/// <summary>One skill taught at a pilot school.</summary>
public sealed class SkillCourseOptions
{
    /// <summary>Fees by step.</summary>
    public decimal[] FeeByStep { get; set; } = [];

    /// <summary>Length of the course in days.</summary>
    public int Days { get; set; }

    /// <summary>Player-facing name.</summary>
    public string Name { get; set; } = "";
}
