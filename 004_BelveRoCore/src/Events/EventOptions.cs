/*
 * Configuration bound from the "Events" section, covering how real events are ranked, matched to
 * airports and tiered, and how each feed is read. EventCrowds.At receives an EventOptions
 * alongside its own crowd options and passes it to the tier lookup. Every collection starts as an
 * empty instance, so a missing key yields an empty list or dictionary rather than null. Numeric
 * settings default to zero when unset, except RecurringLookAheadDays, which is 540. Nested classes
 * hold per-source settings: Wikidata classes and series, openfootball league files, sports-times
 * series, and the pacing and paging for balldontlie, Ticketmaster and football-data.
 */
namespace BelveRo.Core.Events;


/// <summary>
///     The real external events that bear on an airport (concerts, conventions,
///     expos, culture, sports) and the sources they are read from.
/// </summary>
public sealed class EventOptions
{
    /// <summary>The options block name read from appsettings.</summary>
    public const string SectionName = "Events";

    /// <summary>How far ahead one-off events are requested.</summary>
    public int LookAheadDays { get; set; }

    /// <summary>
    ///     How many days into the future recurring events are enumerated (and matched to airports), beyond
    ///     <see cref="LookAheadDays">LookAheadDays</see>.
    /// </summary>
    public int RecurringLookAheadDays { get; set; } = 540;

    /// <summary>How long after an event starts it still counts as current.</summary>
    public int KeepPastDays { get; set; }

    /// <summary>Importance at and above which an event is called major.</summary>
    public double MajorAt { get; set; }

    /// <summary>The radius, in nautical miles, within which a venue is considered to serve an airport.</summary>
    public double VenueAirportMaxNm { get; set; }

    /// <summary>The shortest runway, in feet, that a field must have to count as a venue's area airport.</summary>
    public double VenueAirportMinRunwayFt { get; set; }

    /// <summary>The stage importance factors, by stage name.</summary>
    public Dictionary<string, double> StageFactor { get; set; } = new();

    /// <summary>Per-league base importance.</summary>
    public Dictionary<string, double> LeagueImportance { get; set; } = new();

    /// <summary>Per-category base importance, applied when a feed's league is unknown or not ranked.</summary>
    public Dictionary<string, double> CategoryImportance { get; set; } = new();

    /// <summary>The scale tiers of event.</summary>
    public List<EventTier> Tiers { get; set; } = new();

    /// <summary>Named interests: event categories and league names, by interest name.</summary>
    public Dictionary<string, InterestEvents> Interests { get; set; } = new();

    /// <summary>Event sources in order of priority.</summary>
    public List<string> SourcePriority { get; set; } = new();

    /// <summary>The Ticketmaster source's settings.</summary>
    public TicketmasterOptions Ticketmaster { get; set; } = new();

    /// <summary>The football-data source's settings.</summary>
    public FootballDataOptions FootballData { get; set; } = new();

    /// <summary>TheSportsDB league ids, by league name.</summary>
    public Dictionary<string, string> TheSportsDbLeagues { get; set; } = new();

    /// <summary>The Wikidata source's settings.</summary>
    public WikidataOptions Wikidata { get; set; } = new();

    /// <summary>The openfootball/football.json league files to pull.</summary>
    public OpenFootballOptions OpenFootball { get; set; } = new();

    /// <summary>The sports-times season calendars to pull.</summary>
    public SportsTimesOptions SportsTimes { get; set; } = new();

    /// <summary>The balldontlie (NBA) source's read pacing.</summary>
    public BallDontLieOptions BallDontLie { get; set; } = new();
}

/// <summary>One named scale tier of event.</summary>
public sealed class EventTier
{
    /// <summary>The tier's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>The least importance an event of this tier has.</summary>
    public double MinImportance { get; set; }

    /// <summary>The share, in percent, the event pulls toward the airport.</summary>
    public double PullPercent { get; set; }

    /// <summary>How far from the airport the event draws, in nautical miles.</summary>
    public double ReachNm { get; set; }

    /// <summary>The premium, as a percent.</summary>
    public double PremiumPercent { get; set; }
}

/// <summary>
///     The event categories and league names one named interest is in, as "American Football" and "NFL" might be in one.
/// </summary>
public sealed class InterestEvents
{
    /// <summary>EventCategory names, for feeds without a league.</summary>
    public List<string> Categories { get; set; } = new();

    /// <summary>League names ("NBA", "NFL").</summary>
    public List<string> Leagues { get; set; } = new();
}

/// <summary>See <see cref="BelveRo.Core.Events.Sources.WikidataSource" />: which Wikidata classes and series are read,
/// and how their events are classified.</summary>
public sealed class WikidataOptions
{
    /// <summary>Wikidata class Q-number to how its events are classified.</summary>
    public Dictionary<string, WikidataClass> Classes { get; set; } = new();

    /// <summary>The same for recurring series.</summary>
    public Dictionary<string, WikidataClass> Series { get; set; } = new();
}

/// <summary>How events of one Wikidata class are classified: label, league, category and stage.</summary>
public sealed class WikidataClass
{
    /// <summary>
    /// Defaults to an empty string rather than null, so the label is never absent even when the
    /// configuration omits it.
    /// </summary>
    public string Label { get; set; } = "";
    /// <summary>
    /// The league the class's events are credited to, empty by default. Unlike Stage it is not
    /// nullable, so an unset league shows up as an empty string.
    /// </summary>
    public string League { get; set; } = "";
    /// <summary>
    /// An enum property, so a class that names no category gets the EventCategory member whose
    /// value is zero.
    /// </summary>
    public EventCategory Category { get; set; }

    /// <summary>The stage the events of this class are at, if one is set.</summary>
    public string? Stage { get; set; }
}

/// <summary>See <see cref="BelveRo.Core.Events.Sources.OpenFootballSource" />: the openfootball/football.json league files to pull.</summary>
public sealed class OpenFootballOptions
{
    /// <summary>The league files to pull.</summary>
    public List<OpenFootballLeague> Leagues { get; set; } = new();
}

/// <summary>One pulled league: a file path and the league to credit the fixtures to.</summary>
public sealed class OpenFootballLeague
{
    /// <summary>GitHub contents listing path, or a single JSON file, in the openfootball repo.</summary>
    public string File { get; set; } = "";

    /// <summary>The league's name as the rest of the program uses it.</summary>
    public string League { get; set; } = "";

    /// <summary>The IANA zone the file's times are in.</summary>
    public string TimeZone { get; set; } = "UTC";

    /// <summary>Whether the league's seasons follow the calendar year.</summary>
    public bool CalendarYear { get; set; }
}

/// <summary>See <see cref="BelveRo.Core.Events.Sources.SportsTimesSource" />: the series to pull.</summary>
public sealed class SportsTimesOptions
{
    /// <summary>The series pulled, in order.</summary>
    public List<SportsTimesSeries> Series { get; set; } = new();
}

/// <summary>One pulled series: the source's own code, our league, and the name format.</summary>
public sealed class SportsTimesSeries
{
    /// <summary>The source's series code.</summary>
    public string Series { get; set; } = "";

    /// <summary>Our league name for the series.</summary>
    public string League { get; set; } = "";

    /// <summary>The event's name format, e.g. "Formula 1 {0} Grand Prix".</summary>
    public string Name { get; set; } = "{0}";
}

/// <summary>See <see cref="BelveRo.Core.Events.Sources.BallDontLieSource" />: how slowly its free tier is read.</summary>
public sealed class BallDontLieOptions
{
    /// <summary>Seconds between its requests.</summary>
    public double SecondsBetweenCalls { get; set; }
}

/// <summary>See <see cref="BelveRo.Core.Events.Sources.TicketmasterSource" />: the markets read and how far.</summary>
public sealed class TicketmasterOptions
{
    /// <summary>
    /// The countries whose Ticketmaster events are requested. It starts empty, so nothing is
    /// requested until countries are configured.
    /// </summary>
    public List<string> Countries { get; set; } = new();
    /// <summary>
    /// The Ticketmaster segments to request, alongside the countries above. Empty by default, like
    /// Countries.
    /// </summary>
    public List<string> Segments { get; set; } = new();
    /// <summary>
    /// How many result pages are read per request, which sets how far the source reads. It is zero
    /// when unset.
    /// </summary>
    public int MaxPages { get; set; }
}

/// <summary>
///     See <see cref="BelveRo.Core.Events.Sources.FootballDataSource" />'s various needs.
/// </summary>
public sealed class FootballDataOptions
{
    /// <summary>The most days one request spans.</summary>
    public int MaxDaysPerCall { get; set; }

    /// <summary>
    /// The wait between football-data requests, in seconds, matching the pacing setting in
    /// BallDontLieOptions. It is zero when unset.
    /// </summary>
    public double SecondsBetweenCalls { get; set; }
}
