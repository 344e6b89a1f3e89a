/*
 * Mutable settings classes for hiring, pay, and the crew features. CrewOptions owns one instance
 * of each nested group, and every group and array starts from an initializer, so an absent key
 * leaves an empty array or a default object rather than null. Riders, moves, lifts and relocation
 * each hang on a plain bool Enabled, which stays false and keeps the feature off unless set. The
 * nested groups carry working defaults such as a 300 nm lift search or one bag per rider. The
 * top-level numbers have no initializer and read zero until configured.
 */
using System.Collections.Generic;

namespace BelveRo.Core.Crew;

/// <summary>
/// The crew settings, bound from the "Crew" configuration section.
/// </summary>
public sealed class CrewOptions
{
    /// <summary>
    /// The key of the configuration section these settings are read from. It must match the
    /// section's name in configuration, or no value from that section reaches these properties and
    /// each keeps its initializer or the type's default.
    /// </summary>
    public const string SectionName = "Crew";

    /// <summary>Applicants generated per region the first time its board is seen.</summary>
    public int CandidatesPerRegion { get; set; }

    /// <summary>Pay for multi-engine pilots, in %.</summary>
    public double MultiEnginePercent { get; set; }

    /// <summary>A day rate is this share of the monthly pay.</summary>
    public double DayRatePercentOfMonthly { get; set; }

    /// <summary>When the day rate begins — minutes before the flight's takeoff ("report for duty").</summary>
    public double ReportMinutesBeforeDeparture { get; set; }

    /// <summary>The quick-hire premium, in %.</summary>
    public double QuickHirePremiumPercent { get; set; }

    /// <summary>The minimum flight hours per day of a quick hire.</summary>
    public double QuickHireHoursPerDay { get; set; }

    /// <summary>The hours a quick hire is taken on for.</summary>
    public double QuickHireHours { get; set; }

    /// <summary>The fewest hours a quick hire commits to.</summary>
    public int QuickHireMinHours { get; set; }

    /// <summary>Hours per type rating.</summary>
    public int HoursPerRating { get; set; }

    /// <summary>A copilot's pay, in % of the captain's day rate.</summary>
    public double CopilotEffectPercent { get; set; }

    /// <summary>Each priced attribute above the mediocre point raises the day rate by this
    /// many percent.</summary>
    public double AttributePayPercentPerPoint { get; set; }

    /// <summary>Pay factors by experience bracket; past the last entry the last factor
    /// repeats.</summary>
    public double[] ExperiencePayFactor { get; set; } = [];

    /// <summary>Candidate availability in days.</summary>
    public int[] CandidateDays { get; set; } = [];

    /// <summary>Where a pilot's total-hours brackets break; edges must ascend.</summary>
    public int[] TotalHours { get; set; } = [];

    /// <summary>Where a pilot's type-rating brackets break; edges must ascend.</summary>
    public int[] TypeRatings { get; set; } = [];

    /// <summary>The AI crew's behaviour in the air.</summary>
    public AiCrewOptions Ai { get; set; } = new();

    /// <summary>The crew search.</summary>
    public CrewSearchOptions Search { get; set; } = new();

    /// <summary>Simulator training.</summary>
    public CrewTrainingOptions Training { get; set; } = new();

    /// <summary>Relocation of a new hire. Off by default.</summary>
    public CrewRelocationOptions Relocation { get; set; } = new();

    /// <summary>Captains' moves.</summary>
    public CrewMovesOptions CrewMoves { get; set; } = new();

    /// <summary>Crews lifted to an aircraft away from their base.</summary>
    public CrewLiftOptions Lifts { get; set; } = new();

    /// <summary>Riders — pilots deadheading on another aircraft's leg.</summary>
    public CrewRidersOptions Riders { get; set; } = new();
}

/// <summary>Riders: pilots carried as passengers on the company's own
/// flights.</summary>
public sealed class CrewRidersOptions
{
    /// <summary>Off: nobody rides.</summary>
    public bool Enabled { get; set; }

    /// <summary>Bags per rider; 0 and only the body counts.</summary>
    public int BagsEach { get; set; } = 1;
}

/// <summary>Captains' moves: whether a captain is posted away, under
/// what rules.</summary>
public sealed class CrewMovesOptions
{
    /// <summary>Off: nobody moves — every pilot stays put.</summary>
    public bool Enabled { get; set; }

    /// <summary>The shortest stay worth a posting, in days.</summary>
    public double MinStayDays { get; set; } = 2;

    /// <summary>The share, in %, used in the move's draw.</summary>
    public double SharePercent { get; set; } = 15;

    /// <summary>The posting price: this share, in %, of the role's asking monthly pay.</summary>
    public double PricePercent { get; set; } = 90;

    /// <summary>Passenger counts by aircraft class.</summary>
    public Dictionary<string, int> PaxByClass { get; set; } = new();

    /// <summary>How many hours before the leg the posting's deadline falls.</summary>
    public double DeadlineBeforeLegHours { get; set; } = 2;

    /// <summary>Days ahead the posting runs past the last flight.</summary>
    public double PostDaysAhead { get; set; } = 3;

    /// <summary>The least lead time, in hours, a posting needs against its leg.</summary>
    public double MinLeadHours { get; set; } = 6;

    /// <summary>At most this many moves open at once per region.</summary>
    public int MaxOpenPerRegion { get; set; } = 2;
}

/// <summary>Lifts: crews brought to an aircraft away from their base
/// on a ferry leg.</summary>
public sealed class CrewLiftOptions
{
    /// <summary>Off: no lifts are arranged.</summary>
    public bool Enabled { get; set; }

    /// <summary>How far to look for the aircraft, in nautical miles of straight line.</summary>
    public double SearchNm { get; set; } = 300;

    /// <summary>The most the aircraft waits for a crew, in hours.</summary>
    public double MaxWaitHours { get; set; } = 12;

    /// <summary>How long a crew is held once it is down, in hours.</summary>
    public double ReadyHours { get; set; } = 1.5;

    /// <summary>At most this many options per aircraft.</summary>
    public int MaxOptions { get; set; } = 3;
}

/// <summary>Relocation of a new hire.</summary>
public sealed class CrewRelocationOptions
{
    /// <summary>Off by default.</summary>
    public bool Enabled { get; set; }

    /// <summary>The relocation cost, in USD.</summary>
    public decimal Usd { get; set; }
}
