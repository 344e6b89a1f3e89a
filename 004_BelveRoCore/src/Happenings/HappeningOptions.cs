/*
 * Settings for random trip events, one class per kind of event, all held under one top-level class
 * meant for binding from the configuration section it names. The top level holds the master
 * switch, the chances, the per-trip cap and the answer windows, and each nested class holds its
 * kind's ranges, weights and loyalty steps. Defaults come from property initializers, and
 * properties without one start at zero or false. The classes only hold values; none of them
 * validates anything.
 */
namespace BelveRo.Core.Happenings;

/// <summary>
/// The happenings system's tunables, bound from <see cref="SectionName"/>.
/// Loyalty values are signed whole steps.
/// </summary>
public sealed class HappeningOptions
{
    /// <summary>
    /// The configuration key the top-level options are read from.
    /// </summary>
    public const string SectionName = "Happenings";

    /// <summary>The master switch over the system.</summary>
    public bool Enabled { get; set; }

    /// <summary>Base chance, in percent, of any happening before departure.</summary>
    public double PreDepartureChancePercent { get; set; }

    /// <summary>
    /// Base chance, in percent, of a client-side happening once per cruising
    /// air leg.
    /// </summary>
    public double InFlightChancePercent { get; set; }

    /// <summary>At most this many happenings per trip (departure included).</summary>
    public int MaxPerTrip { get; set; } = 1;

    /// <summary>Default answer window: the live mode's wait.</summary>
    public int AnswerMinutes { get; set; } = 10;

    /// <summary>The in-flight answer window.</summary>
    public int InFlightAnswerMinutes { get; set; } = 15;

    /// <summary>
    /// Each nested options object starts as a new instance, so its defaults apply whenever the
    /// configuration leaves that subsection out.
    /// </summary>
    public ClientLateOptions ClientLate { get; set; } = new();
    public ExtraPassengerOptions ExtraPassenger { get; set; } = new();
    public CateringLateOptions CateringLate { get; set; } = new();
    public ArriveSoonerOptions ArriveSooner { get; set; } = new();
    public DestinationChangeOptions DestinationChange { get; set; } = new();
    public ExtraStopOptions ExtraStop { get; set; } = new();
    public WeatherChoiceOptions WeatherChoice { get; set; } = new();
}

/// <summary>
/// The bad-weather choice: wait it out or take an
/// alternate.
/// </summary>
public sealed class WeatherChoiceOptions
{
    /// <summary>
    /// Unlike most kinds, this one has its own switch, and it defaults to false.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Eligibility for the wait offer.</summary>
    public int MinWaitMinutes { get; set; } = 60;

    /// <summary>
    /// Great-circle nautical miles within which a clean alternate exists.
    /// </summary>
    public double AlternateNm { get; set; } = 75.0;

    /// <summary>The job days that count as flexible.</summary>
    public double FlexibleJobDays { get; set; } = 2.0;

    public int MustGoImportance { get; set; } = 3;

    public int PriceSensitiveMustGoImportance { get; set; } = 4;

    /// <summary>
    /// Unlike the percent settings elsewhere in these options, this default is written as a
    /// fraction, 0.70.
    /// </summary>
    public double PriceSensitiveAt { get; set; } = 0.70;

    /// <summary>Default answer window: the live mode's wait.</summary>
    public int AnswerMinutes { get; set; } = 10;

    /// <summary>Loyalty step if the wait happens (whole steps; negative is trust lost).</summary>
    public double PostponeLoyalty { get; set; }

    /// <summary>Loyalty step if the alternate is taken.</summary>
    public double AlternateLoyalty { get; set; }
}

/// <summary>
/// By default a destination change is eligible between 40 and 200 nautical miles, with legs of at
/// least 30.
/// </summary>
public sealed class DestinationChangeOptions
{
    /// <summary>Eligibility range in great-circle nautical miles.</summary>
    public double FromNm { get; set; } = 40d;
    public double ToNm { get; set; } = 200d;

    public double MinLegNm { get; set; } = 30d;

    /// <summary>
    /// Weight and both loyalty steps have no initializer, so they default to zero until configured.
    /// </summary>
    public double Weight { get; set; }
    public double AcceptLoyalty { get; set; }
    public double DeclineLoyalty { get; set; }
}

public sealed class ExtraStopOptions
{
    /// <summary>Cap on the detour, in percent, the inserted stop adds.</summary>
    public double MaxDetourPercent { get; set; } = 30d;
    public double MinLegNm { get; set; } = 30d;

    /// <summary>Ground dwell at the inserted stop.</summary>
    public int GroundMinutes { get; set; } = 45;

    public double Weight { get; set; }
    public double AcceptLoyalty { get; set; }
    public double DeclineLoyalty { get; set; }
}

/// <summary>
/// Minutes starts empty, so no wait offer matches until it is configured.
/// </summary>
public sealed class ClientLateOptions
{
    /// <summary>Wait offers when the current forecast covers at least one of these.</summary>
    public int[] Minutes { get; set; } = [];

    /// <summary>
    /// Loyalty step if the operator flies late, waiting (whole steps; negative
    /// is trust lost).
    /// </summary>
    public double WaitLoyalty { get; set; }

    /// <summary>
    /// LeaveChargePercent, Weight and LeaveLoyalty all default to zero.
    /// </summary>
    public double LeaveChargePercent { get; set; }
    public double Weight { get; set; }
    public double LeaveLoyalty { get; set; }
}

public sealed class ExtraPassengerOptions
{
    public double Weight { get; set; }
    public double AcceptLoyalty { get; set; }
    public double DeclineLoyalty { get; set; }
}

/// <summary>
/// Unlike the other kinds, this one carries no loyalty steps, only offer minutes and a weight.
/// </summary>
public sealed class CateringLateOptions
{
    /// <summary>Wait offers when the current forecast covers one.</summary>
    public int[] Minutes { get; set; } = [];
    public double Weight { get; set; }
}

public sealed class ArriveSoonerOptions
{
    /// <summary>Eligibility gate (the "sizable block time" the roadmap names).</summary>
    public double MinBlockMinutes { get; set; } = 60d;
    /// <summary>
    /// The default share band runs from 25 to 60 percent.
    /// </summary>
    public double FromSharePercent { get; set; } = 25d;
    public double ToSharePercent { get; set; } = 60d;

    /// <summary>Reward, percent of the trip's current price.</summary>
    public double EarlierPercent { get; set; } = 7d;

    /// <summary>
    /// Five minutes earlier is the smallest gain the defaults allow.
    /// </summary>
    public int MinEarlierMinutes { get; set; } = 5;

    /// <summary>
    /// This is the only kind whose Weight has a default of one; the other kinds' weights start at
    /// zero.
    /// </summary>
    public double Weight { get; set; } = 1d;
    public double KeptLoyalty { get; set; }
    public double BrokenLoyalty { get; set; }
}
