using System.Text.Json.Serialization;

namespace BelveRo.Core.Clients;

/// <summary>
/// Client lives knobs — the appsettings `ClientLives` section. Every switch defaults off,
/// so a stock install is byte-identical.
/// </summary>
public sealed class ClientLivesOptions
{
    /// <summary>The appsettings section name.</summary>
    public const string SectionName = "ClientLives";

    /// <summary>Master switch: clients live lives beyond the embark decision — intent, preferences,
    /// interests, and the intelligence card. Off spawns no intent and changes nothing.</summary>
    public bool Enabled { get; set; }

    /// <summary>Whether client life events are used: a seat change, promotion, retirement, settling,
    /// children, and the rest.</summary>
    public bool LifeEventsOn => Enabled && LifeEvents.Enabled;

    /// <summary>Whether a client's life drifts on the long dice.</summary>
    public bool DriftOn => LifeEventsOn && Drift.Enabled;

    /// <summary>Whether a client's intent and planned days are used.</summary>
    public bool IntentOn => Enabled && Intent.Enabled;

    /// <summary>Whether client projects are used — a trip for a reason, with days, days to spare,
    /// teammates, and pressure rungs. Needs intent, life events, and the agenda. Off changes nothing.</summary>
    public bool ProjectsOn => AgendaOn && LifeEventsOn && Projects.Enabled;

    /// <summary>Client intent knobs.</summary>
    public IntentOptions Intent { get; set; } = new();

    /// <summary>Whether the day agenda is used — client-dated events layered onto intent. Needs
    /// intent on and the agenda's own switch.</summary>
    public bool AgendaOn => IntentOn && Agenda.Enabled;

    /// <summary>Client day-agenda knobs.</summary>
    public AgendaOptions Agenda { get; set; } = new();

    /// <summary>Client households — life-event household detail. Off spawns no household.</summary>
    public HouseholdOptions Household { get; set; } = new();

    /// <summary>Whether client households are used.</summary>
    public bool HouseholdOn => Enabled && Household.Enabled;

    /// <summary>Client preference knobs.</summary>
    public PreferenceOptions Preferences { get; set; } = new();

    /// <summary>Whether client preferences are used. The lean is also switched by the traits
    /// and money switches — see <see cref="PreferenceOptions"/>.</summary>
    public bool PreferencesOn => Enabled && Preferences.Enabled;

    /// <summary>Interest-strength knobs.</summary>
    public InterestStrengthOptions Interests { get; set; } = new();

    /// <summary>Whether interest strength is used.</summary>
    public bool InterestsOn => Enabled && Interests.Enabled;

    /// <summary>Intelligence-card knobs.</summary>
    public IntelOptions Card { get; set; } = new();

    /// <summary>Whether the intelligence card is used.</summary>
    public bool CardOn => IntentOn && Card.Enabled;

    /// <summary>Client life-event knobs.</summary>
    public LifeEventOptions LifeEvents { get; set; } = new();

    /// <summary>Client drift knobs.</summary>
    public ClientDriftOptions Drift { get; set; } = new();

    /// <summary>Client project knobs.</summary>
    public ProjectOptions Projects { get; set; } = new();
}

/// <summary>Life-event knobs — <c>ClientLives:LifeEvents</c>: the per-year chances by group,
/// the promotion and retirement shifts, the move-in chance, and the caps.</summary>
public sealed class LifeEventOptions
{
    /// <summary>The life events' own switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>Per-year event chance by group — <c>0</c> business, <c>1</c> leisure — that the life
    /// events decide, on a seeded roll per client per sim year.</summary>
    public Dictionary<string, double> PerYearPercent { get; set; } = new();

    /// <summary>Promotion: the stage-point shift toward <c>"luxury"</c> when a client is promoted
    /// (must be positive).</summary>
    public double PromotionBudgetPercent { get; set; } = 20;

    /// <summary>Promotion: the chance a promotion also class-upgrades on the next booking (a seeded
    /// roll per client per event).</summary>
    public double PromotionClassUpPercent { get; set; } = 50;

    /// <summary>Retirement: the shift away from luxury of a retirement (must be negative).</summary>
    public double RetirementBudgetPercent { get; set; } = -30;

    /// <summary>Move-in: the share of UK clients that settle in the South (a seeded roll per client);
    /// the rest settle in the North.</summary>
    public double MoveInRegionPercent { get; set; } = 70;

    /// <summary>The most second homes a renter's destinations can take over a timeline — rolls at the
    /// cap are moved past (a health rule).</summary>
    public int MaxSecondHomes { get; set; } = 2;

    /// <summary>The most children a household may have over a timeline — rolls at the cap are moved
    /// past.</summary>
    public int MaxChildren { get; set; } = 4;

    /// <summary>How many sim years a university child studies at the child's destination before the
    /// child turns grown (a health rule) — the family timeline's years at university.</summary>
    public int UniversityYears { get; set; } = 3;

    /// <summary>Life-event catch-up: the most the realised jurisdiction mix may make up per event
    /// — the departure-feed favouring, once a client's life has changed.</summary>
    public int MaxCatchUpMonths { get; set; } = 24;

    /// <summary>The look-back window, in sim years, for what a client remembers.</summary>
    public double MemoryYears { get; set; } = 2;

    /// <summary>The importance at or above which a remembered problem counts as a <c>MustGo</c> — 3 is
    /// closed-on-arrival, 4 is an unflyable field.</summary>
    public int MustGoImportance { get; set; } = 3;

    /// <summary>How strong on-time or late-boarding doubles in a transfer window days before a worked
    /// flight — and how many days ahead the match reaches.</summary>
    public double MissedTimingFactor { get; set; } = 2;

    /// <summary>The transfer window, in days: how many days ahead a flight's on-time or late-boarding
    /// record reaches, doubled by <see cref="MissedTimingFactor"/>.</summary>
    public double MissedTimingDays { get; set; } = 30;
}

/// <summary>Client intent knobs — <c>ClientLives:Intent</c>: the planning window.</summary>
public sealed class IntentOptions
{
    /// <summary>The intent's own switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>The slack in days the embark window tolerates between a client's best seat and their
    /// planned day — the deadline is the intent's date plus this.</summary>
    public double PlanningDays { get; set; } = 30;
}

/// <summary>Client day-agenda knobs — <c>ClientLives:Agenda</c>. Every field has a
/// stock default.</summary>
public sealed class AgendaOptions
{
    /// <summary>The agenda's own switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>The days ahead around today that agenda events are scattered over.</summary>
    public double HorizonDays { get; set; } = 30;

    /// <summary>How long before an agenda event its local destination tops up (one flight for the next
    /// two legs, reusing <c>DepartmentHubTopUp</c>'s mechanism).</summary>
    public double TopUpBeforeDays { get; set; } = 7;

    /// <summary>The share ceiling a legacy client's trips may take while an event is close.</summary>
    public double MaxSharePercent { get; set; } = 60;

    /// <summary>A legacy client's class-up roll is raised to this one while an agenda event is close.</summary>
    public double FirstToLoyalFrom { get; set; } = 60;

    /// <summary>Minimum hours between two of a client's agenda event days.</summary>
    public double MinHoursBetweenDates { get; set; } = 12;

    /// <summary>Days the agenda's "first time this sector: lands <c>FirstHours</c> before it" reads over
    /// — hours, same season, also the <c>DirectTimeHealth</c> season.</summary>
    public double FirstHours { get; set; } = 24;

    /// <summary>Days the agenda's "second straight day on each end" reads over.</summary>
    public double ChainDays { get; set; } = 3;

    /// <summary>Board meetings a year in the agenda menu.</summary>
    public int BoardMeetingsPerYear { get; set; } = 4;

    /// <summary>Check-up months in the agenda menu; empty (the default) means every year, three weeks
    /// before the anniversary. <c>[4, 10]</c> is twice a year.</summary>
    public int[] CheckUpMonths { get; set; } = [];

    /// <summary>The move-in weeks of the snowbird cluster, a fraction of a year before and
    /// after spring and autumn — the same constant as the dwell pattern's <c>SeasonMoveWeeks</c>.</summary>
    public double SeasonMoveDays { get; set; } = 3;

    /// <summary>Days the "she has an event on the ground" cluster reads off a local destination's
    /// schedule.</summary>
    public double VisitFlexDays { get; set; } = 2;

    /// <summary>Days the "he is in the family way" cluster reads off a school break that coincides with
    /// a resolved family move, around today.</summary>
    public double FamilyFlexDays { get; set; } = 1;

    /// <summary>Days the "she is off to check on a child in university" cluster reads off a child's
    /// university arrival or the UK Easter/Christmas window.</summary>
    public double CheckUpFlexDays { get; set; } = 2;

    /// <summary>Days an agenda trip is kept for a first match in the candidates' past.</summary>
    public double KeepDays { get; set; } = 60;
}

/// <summary>Household knobs — <c>ClientLives:Household</c>: a partner and children
/// per life-event group, and the companions' weekend.</summary>
public sealed class HouseholdOptions
{
    /// <summary>The master switch — off, nobody's household is carried (life-event
    /// destinations still scatter, and "family in tow" falls back to <c>ProfileInTow</c>).</summary>
    public bool Enabled { get; set; }

    /// <summary>Partner, child, and assistant chances per archetype.</summary>
    public Dictionary<string, HouseholdChances> ByArchetype { get; set; } = new();

    /// <summary>The household every reader's default — a life-event client.</summary>
    public HouseholdChances Default { get; set; } = new();

    /// <summary>The weighted child stages a life-event client draws (or grows) from — the
    /// <see cref="ClientHousehold.Young"/>/<see cref="ClientHousehold.School"/>/<see cref="ClientHousehold.Grown"/>
    /// weights the roster reads for a student.</summary>
    public Dictionary<string, double> ChildStages { get; set; } = new();

    /// <summary>The chance a partner takes the client's last name.</summary>
    public double PartnerSharesNamePercent { get; set; } = 60;

    /// <summary>The chance a school break brings a family trip.</summary>
    public double SchoolBreakTripPercent { get; set; } = 60;

    /// <summary>The chance of a visit to a child at university.</summary>
    public double UniversityVisitPercent { get; set; } = 50;

    /// <summary>The chance an assistant travels along on a business trip.</summary>
    public double AssistantTravelsPercent { get; set; } = 20;
}

/// <summary>A team archetype's chances of carrying a household abroard.</summary>
public sealed class HouseholdChances
{
    /// <summary>Chance the client takes a partner on their trips.</summary>
    public double PartnerPercent { get; set; }

    /// <summary>How many children they have, <c>[low, high]</c> drawn uniformly; empty is the
    /// default — nobody's child.</summary>
    public int[] Children { get; set; } = [];

    /// <summary>Chance they come with an assistant, who may travel the non-business sectors too.</summary>
    public double AssistantPercent { get; set; }
}

/// <summary>Client preference knobs — <c>ClientLives:Preferences</c>: the planted menus, the
/// chosen-or-not roll, and the preference lean.</summary>
public sealed class PreferenceOptions
{
    /// <summary>The master switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>At most this many preferences are kept per client — always-asks first, then often.</summary>
    public int MaxKept { get; set; } = 4;

    /// <summary>The "often" chance a kept preference is asked about per booking — "always"
    /// is always asked.</summary>
    public double OftenPercent { get; set; } = 50;

    /// <summary>The chance a booking names one from the week's radar that isn't among a client's own.</summary>
    public double ExtraRequestPercent { get; set; } = 10;

    /// <summary>Team members' menus — already-chosen requests, <c>{ request: [always%, often%] }</c> —
    /// keyed on a group's name (<c>"Business"</c> or <c>"Leisure"</c>), the fallback under
    /// <see cref="ByArchetype"/>.</summary>
    public Dictionary<string, Dictionary<string, double[]>> ByGroup { get; set; } = new();

    /// <summary>Team archetypes' own menus, keyed on <c>client-archetype.json</c>'s id — the primary
    /// table, checked first.</summary>
    public Dictionary<string, Dictionary<string, double[]>> ByArchetype { get; set; } = new();

    /// <summary>The preference lean's knobs — the request probabilities biased by traits,
    /// sensitivity, and loyalty.</summary>
    public PreferenceLeanOptions Leans { get; set; } = new();
}

/// <summary>The preference lean's knobs — the request probabilities biased by traits,
/// sensitivity, and loyalty. Off, or with a switch off, changes nothing.</summary>
public sealed class PreferenceLeanOptions
{
    /// <summary>Per-trait factors on a request's draw chance — <c>{ traitKey: { request: factor } }</c>.
    /// Absent, nothing changes.</summary>
    public Dictionary<string, Dictionary<string, double>> ByTrait { get; set; } = new();

    /// <summary>The requests sensitivity prices.</summary>
    public List<string> PaidRequests { get; set; } = [];

    /// <summary>The clamp on sensitivity's lean factor, <c>[low, high]</c>.</summary>
    public double[] PriceLeanFactor { get; set; } = [];

    /// <summary>The share-sum ceiling the lean's factor clamps against.</summary>
    public double MaxSharePercent { get; set; } = 95;

    /// <summary>The kill switch.</summary>
    public bool Enabled { get; set; }
}

/// <summary>Interest-strength knobs — <c>ClientLives:Interests</c>: the weighted shares
/// casual/fan/devoted per rule, the strength tiers for football/hockey/events, and the game and event
/// widenings per tier.</summary>
public sealed class InterestStrengthOptions
{
    /// <summary>The master switch — the kill switch makes every client casual.</summary>
    public bool Enabled { get; set; }

    /// <summary>Weighted shares casual/fan/devoted, one per strength tier (strict parse, length 3 —
    /// non-negative, non-zero). The default-off kill switch.</summary>
    public double[] StrengthShares { get; set; } = [];

    /// <summary>The per-tier widenings, each strict-parsed to length 3: the interest radius
    /// in nautical miles by tier (casual is the current 100).</summary>
    public double[] RadiusNm { get; set; } = [];

    /// <summary>The per-tier widenings, each strict-parsed to length 3: the percent of extra
    /// games offered by tier in the weekly game schedule (casual is the current 0).</summary>
    public double[] GamePercent { get; set; } = [];

    /// <summary>The per-tier widenings, each strict-parsed to length 3: the percent of extra
    /// events offered by tier in the weekly events schedule (casual is the current 0).</summary>
    public double[] EventPercent { get; set; } = [];

    /// <summary>Draw rolls up in device tiers — a jurisdiction's climb widens the clients' travel roll
    /// by these tiers for that jurisdiction.</summary>
    public int[] TiersUp { get; set; } = [];
}

/// <summary>Intelligence-card knobs — <c>ClientLives:Card</c>: the horizon, the per-client
/// budget, and the prepare-before window.</summary>
public sealed class IntelOptions
{
    /// <summary>The card's own switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>Days ahead the card looks.</summary>
    public double HorizonDays { get; set; } = 30;

    /// <summary>At most this many game-day signals per client per year.</summary>
    public int BudgetAfterTrips { get; set; } = 3;

    /// <summary>The prepare-before window before a game day or a local event.</summary>
    public double PrepareWithinDays { get; set; } = 14;
}
