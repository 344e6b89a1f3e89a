/*
 * Holds the small types the client model is made of: a client's states and the context they are
 * refreshed in, the options that drive states, habits and drift, the rows of a client's intel card,
 * the ties to institutions and the second homes.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Core.Clients;

/// <summary>
/// One state a client is in (travelling for a season, a new job, wary of storms…): its key, the case
/// it belongs to (<see cref="Source"/>), when it runs, and where and for what date it holds.
/// </summary>
public sealed class ClientState
{
    public string Key { get; set; } = "";
    /// <summary>What begun it ("agenda", "earnings", a trip…); a key and source make one case.</summary>
    public string? Source { get; set; }
    public string Words { get; set; } = "";
    public DateTime FromUtc { get; set; }
    public DateTime UntilUtc { get; set; }
    /// <summary>The place and date the state is about, if any.</summary>
    public string? PlaceIcao { get; set; }
    public DateTime? DateUtc { get; set; }
    /// <summary>The company the state concerns, if any.</summary>
    public Guid? CompanyId { get; set; }

    /// <summary>Whether the state runs at <paramref name="at"/>: from its start up to, not including, its end.</summary>
    public bool On(DateTime at) => FromUtc <= at && at < UntilUtc;

    /// <summary>Whether the other state is the same case: the same key from the same source.</summary>
    public bool SameCase(ClientState other) => Key == other.Key && Source == other.Source;
}

/// <summary>What the states of a client are refreshed against.</summary>
public sealed record StateContext(
    DateTime Now,
    IReadOnlyList<RealEvent> Events,
    Func<string, (double Lat, double Lon)?> Position,
    double? BudgetUsedPercent = null,
    IReadOnlyList<RealEvent>? Schedule = null,
    IReadOnlyList<Team>? Teams = null);

/// <summary>The knobs of one state: whether it is used, how it ranks, how it changes flying, how long it lasts and how it reads.</summary>
public sealed class StateOptions
{
    public bool Enabled { get; set; }
    /// <summary>The higher ranks first when more states are on than count.</summary>
    public int Priority { get; set; }
    /// <summary>The factors on the client's business, leisure and short-notice trips, and on all their trips, while on; 1 changes nothing.</summary>
    public double Business { get; set; } = 1;
    public double Leisure { get; set; } = 1;
    public double ShortNotice { get; set; } = 1;
    public double Trips { get; set; } = 1;
    /// <summary>The shortest trip the client takes while on, in nautical miles; 0 for any.</summary>
    public double MinTripNm { get; set; }
    /// <summary>The factor on leisure trips to places within <see cref="PlaceNm"/> of the state's place; 1 changes nothing.</summary>
    public double PlaceLeisure { get; set; } = 1;
    public double PlaceNm { get; set; }
    /// <summary>The steps the state adds to each style.</summary>
    public Dictionary<string, int> Styles { get; set; } = [];
    /// <summary>How many days a begun state lasts.</summary>
    public int Days { get; set; }
    /// <summary>How the state reads, and what the client's own sheet says instead where it is private.</summary>
    public string Words { get; set; } = "";
    public string? PrivateWords { get; set; }
}

/// <summary>
/// The knobs of the client states model (<see cref="ClientStates"/>): the switch, each state's own
/// options, how many count and are held, and the calendar, circuit, summit, hosting, off-season,
/// money, weariness and wedding rules the world states are derived by.
/// </summary>
public sealed class ClientStatesOptions
{
    /// <summary>Off by default: no states, and every factor built on them stays 1.</summary>
    public bool Enabled { get; set; }
    /// <summary>Each state's options, by key.</summary>
    public Dictionary<string, StateOptions> States { get; set; } = [];
    /// <summary>How many states count at once, and how many a profile holds.</summary>
    public int MaxAtOnce { get; set; } = 2;
    public int MaxHeld { get; set; } = 8;

    /// <summary>The agenda date a state with a place and date becomes: its importance and flex days.</summary>
    public int DateImportance { get; set; } = 3;
    public double DateFlexDays { get; set; } = 1;
    /// <summary>How near a trip's place must be to a state's to serve its motive.</summary>
    public double MotivePlaceNm { get; set; } = 50;

    /// <summary>The archetypes that keep earnings season (Deal) and quarter ends, and how long each runs.</summary>
    public List<string> EarningsArchetypes { get; set; } = [];
    public int EarningsDays { get; set; } = 21;
    public List<string> QuarterEndArchetypes { get; set; } = [];
    public int QuarterEndDays { get; set; } = 10;

    /// <summary>The leagues each archetype follows on a circuit, and how the races near home make one.</summary>
    public Dictionary<string, List<string>> Circuits { get; set; } = [];
    public int CircuitMinImportance { get; set; } = 3;
    public int CircuitBackDays { get; set; } = 2;
    public int CircuitWindowDays { get; set; } = 60;
    public double CircuitReachNm { get; set; } = 500;
    public int CircuitLeadDays { get; set; } = 7;

    /// <summary>The archetypes and leagues of summits, and how near and how long before and after they hold.</summary>
    public List<string> SummitArchetypes { get; set; } = [];
    public List<string> SummitLeagues { get; set; } = [];
    public double SummitReachNm { get; set; } = 300;
    public int SummitLeadDays { get; set; } = 14;
    public int SummitDays { get; set; } = 3;

    /// <summary>Hosting an important event near home: how important, how near, how long before and after.</summary>
    public int HostingMinImportance { get; set; } = 3;
    public double HostingNm { get; set; } = 50;
    public int HostingLeadDays { get; set; } = 14;
    public int HostingDays { get; set; } = 3;

    /// <summary>The sports archetypes, each league's off seasons ("M-D/M-D", season end then opener) and playoff days.</summary>
    public List<string> SportsArchetypes { get; set; } = [];
    public Dictionary<string, List<string>> OffSeasons { get; set; } = [];
    public Dictionary<string, int> PlayoffDays { get; set; } = [];
    public int PlayoffOutDays { get; set; } = 7;
    public int OffSeasonAheadDays { get; set; } = 14;
    public int OffSeasonBackDays { get; set; } = 14;
    public int OffSeasonLeadDays { get; set; } = 7;

    /// <summary>The year's budget: reined in from and until these percents used, spending freer late in the year.</summary>
    public double ReinedInFromPercent { get; set; } = 90;
    public double ReinedInUntilPercent { get; set; } = 75;
    public int SpendingFromMonth { get; set; } = 10;
    public double SpendingUnderPercent { get; set; } = 60;
    public int SpendingUntilMonth { get; set; } = 12;
    public int SpendingUntilDay { get; set; } = 20;
    /// <summary>How long a money state is held at most.</summary>
    public int MoneyHoldDays { get; set; } = 7;

    /// <summary>Weary: how many trips in the window, and how far over the usual pace.</summary>
    public int WearyMinTrips { get; set; } = 3;
    public double WearyPaceFactor { get; set; } = 2;
    public int WearyWindowDays { get; set; } = 14;

    /// <summary>The chance a medical trip leads to treatment, and the follow-up's days [min, max] and hour.</summary>
    public double TreatmentPercent { get; set; } = 50;
    public int[] FollowUpDays { get; set; } = [14, 28];
    public int FollowUpHour { get; set; } = 9;
    /// <summary>The longest block hours of a trip from which the client rests after it (the LongHaul state).</summary>
    public double LongHaulHours { get; set; } = 5;

    /// <summary>A grown child's wedding: the chance a year, how far ahead [min, max], the hour, and the days around it.</summary>
    public double WeddingPerYearPercent { get; set; } = 5;
    public int[] WeddingDays { get; set; } = [30, 90];
    public int WeddingHour { get; set; } = 15;
    public int WeddingWeekDays { get; set; } = 3;
}

/// <summary>
/// How clients' booking habits spread (<see cref="ClientHabits"/>): how far ahead they book against a
/// reference, and how punctual they are against one. Off by default, when every factor is 1.
/// </summary>
public sealed class ClientHabitsOptions
{
    public bool Enabled { get; set; }
    public LeadTimeHabitOptions LeadTime { get; set; } = new();
    public PunctualityHabitOptions Punctuality { get; set; } = new();
}

/// <summary>The lead-time habit: a client booking <see cref="ReferenceDays"/> ahead tilts nothing.</summary>
public sealed class LeadTimeHabitOptions
{
    public double ReferenceDays { get; set; } = 4;
    public double MinFactor { get; set; } = 0.5;
    public double MaxFactor { get; set; } = 2;
}

/// <summary>The punctuality habit: a client as punctual as <see cref="Reference"/> is late as often as any.</summary>
public sealed class PunctualityHabitOptions
{
    public double Reference { get; set; } = 0.8;
    public double MinFactor { get; set; } = 0.5;
    public double MaxFactor { get; set; } = 2;
}

/// <summary>
/// How clients drift through life on the long dice (<see cref="ClientDrift"/>): good and hard years,
/// what retirement does to their styles, and the clock their children move from school to university by.
/// </summary>
public sealed class ClientDriftOptions
{
    public bool Enabled { get; set; }
    /// <summary>The chance a year of a good or hard year, and the share of those that are good.</summary>
    public double FortunePerYearPercent { get; set; } = 10;
    public double GoodYearPercent { get; set; } = 50;
    /// <summary>How far a good or hard year moves the client's budget, in percent.</summary>
    public double FortuneBudgetPercent { get; set; } = 15;
    /// <summary>How many money bands a fortune may shift a client at most, either way.</summary>
    public int MaxBandShift { get; set; } = 1;
    /// <summary>The steps retirement adds to each style.</summary>
    public Dictionary<string, int> RetiredStyles { get; set; } = [];
    /// <summary>How many years a young child waits for school, and a school child for university.</summary>
    public int YoungYears { get; set; } = 5;
    public int SchoolYears { get; set; } = 13;
    /// <summary>The month university starts in, by country; the default elsewhere.</summary>
    public Dictionary<string, int> UniversityMonthByCountry { get; set; } = [];
    public int UniversityMonth { get; set; } = 9;
}

/// <summary>One line of a client's intel card.</summary>
public sealed record IntelRow(string Label, string Text);

/// <summary>A client's tie to an institution, with the role they hold there.</summary>
public sealed class InstitutionTie
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "";
}

/// <summary>A client's second home, and the months they spend there.</summary>
public sealed class SeasonalHome
{
    public string Icao { get; set; } = "";
    public List<int> Months { get; set; } = [];
}

/// <summary>The keys of the states the code sets by name.</summary>
public static class ClientStateKey
{
    /// <summary>The states <see cref="ClientStates.World"/> derives afresh on every refresh.</summary>
    public static readonly IReadOnlySet<string> World =
        new HashSet<string>(["Circuit", "Summit", "Hosting", "OffSeason", "ReinedIn", "Spending"], StringComparer.Ordinal);

    /// <summary>The money states, which read without an end day.</summary>
    public static readonly IReadOnlySet<string> Money =
        new HashSet<string>(["ReinedIn", "Spending"], StringComparer.Ordinal);
}
