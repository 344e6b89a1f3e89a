/*
 * Holds the authored tuning for generating client projects, plus the records that carry
 * generation's inputs and its drafts. Each two-number setting is read through a range property.
 * That property keeps the setting only when it is an ordered pair meeting its lower bound, and
 * otherwise returns a fixed default. A kind's own date and week pairs are then clipped into the
 * global range. A pair with no overlap yields the global range unchanged.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Core.Clients;

/// <summary>The client project generator's authored tuning. Anything zero or missing falls back to the
/// code default, never to a switched-off behaviour.</summary>
public sealed class ProjectOptions
{
    public bool Enabled { get; set; }

    public double TellFromLoyalty { get; set; } = 60;

    /// <summary>The share of a client's year a project may ask for, as a percent over the variable
    /// headroom their income affords.</summary>
    public double BudgetHeadroomPercent { get; set; } = 25;

    public double LapseFlownElsewherePercent { get; set; } = 50;

    /// <summary>The one client that stands apart — the university tour.</summary>
    public double UniversityTourPerYearPercent { get; set; } = 15;

    public int UniversityTourLastYears { get; set; } = 2;

    /// <summary>How long a run goes on catching a new client up to today.</summary>
    public int MaxCatchUpMonths { get; set; } = 12;

    /// <summary>The whole-year draw for a client of the given archetype, as a percent.</summary>
    public Dictionary<string, double> PerYearByArchetype { get; set; } = new();

    /// <summary>The whole-year draw for a client the archetypes don't cover.</summary>
    public double OtherPerYearPercent { get; set; } = 25;

    public int[] Dates { get; set; } = [];

    public int[] Weeks { get; set; } = [];

    public int[] FirstDateDays { get; set; } = [];

    /// <summary>
    /// Only a two-element array with 0 &lt;= first &lt;= second is kept, so [30, 10], [5] or an
    /// empty array gives [7, 21]. Zero is allowed here, unlike in the week and date ranges.
    /// </summary>
    public int[] FirstDateRange => FirstDateDays is [var a, var b] && a >= 0 && b >= a ? FirstDateDays : [7, 21];

    /// <summary>
    /// Weeks and dates both need the first value to be at least 1, so [0, 4] falls back to [2, 8].
    /// </summary>
    public int[] WeeksRange => Weeks is [var a, var b] && b >= a && a >= 1 ? Weeks : [2, 8];

    public int[] DatesRange => Dates is [var a, var b] && b >= a && a >= 1 ? Dates : [2, 8];

    public double[] StayDays { get; set; } = [];

    /// <summary>
    /// These are doubles with a lower bound of 0; anything else gives [1, 2].
    /// </summary>
    public double[] StayRange => StayDays is [var a, var b] && b >= a && a >= 0 ? StayDays : [1, 2];

    public Dictionary<string, ProjectKindOptions> Kinds { get; set; } = new();
}

/// <summary>How one kind of project is laid out and what it's worth.</summary>
public sealed class ProjectKindOptions
{
    public string? DevotedTo { get; set; }

    public bool ForRetired { get; set; }

    public double FlexDays { get; set; }

    public List<string> Archetypes { get; set; } = [];

    /// <summary>What a trip is for, to one of the calendar's industry ids — the second thing, besides an
    /// archetype, that puts an event onto a client's calendar. <c>null</c> or empty accepts whatever an
    /// event's own offerings decide.</summary>
    public List<string> Industries { get; set; } = [];

    public double Weight { get; set; } = 1;

    public int[] Dates { get; set; } = [];
    public int[] Weeks { get; set; } = [];
    public int Importance { get; set; } = 2;

    public int LastImportance { get; set; } = 3;

    /// <summary>
    /// The kind's own Dates pair, clipped by Within into the options' DatesRange; WeeksIn does the
    /// same for weeks.
    /// </summary>
    public int[] DatesIn(ProjectOptions o) => Within(Dates, o.DatesRange);

    public int[] WeeksIn(ProjectOptions o) => Within(Weeks, o.WeeksRange);

    public int[] EveryDays { get; set; } = [];

    /// <summary>
    /// The first value must be at least 1; otherwise the range is [7, 14].
    /// </summary>
    public int[] EveryRange => EveryDays is [var a, var b] && b >= a && a >= 1 ? EveryDays : [7, 14];

    /// <summary>How far from the client this kind's trips go, in nm.</summary>
    public double[] PlaceNm { get; set; } = [];

    /// <summary>
    /// Without an authored pair, the range runs from 0 to whatever maxNm the caller passes.
    /// </summary>
    public double[] PlaceRange(double maxNm) => PlaceNm is [var a, var b] && b >= a && a >= 0 ? PlaceNm : [0, maxNm];

    /// <summary>
    /// Intersects the kind's pair with the global one. For example, mine [1, 5] and all [2, 8] give
    /// [2, 5]. Mine [10, 12] and all [2, 8] give a from of 10 above a to of 8, so the whole [2, 8]
    /// comes back. A malformed or reversed own pair also returns all. The all array is indexed
    /// directly, which holds because callers pass the already-validated two-element range
    /// properties.
    /// </summary>
    private static int[] Within(int[] mine, int[] all)
    {
        if (mine is not [var lo, var hi] || hi < lo) return all;
        var from = Math.Max(lo, all[0]);
        var to = Math.Min(hi, all[1]);
        return from > to ? all : [from, to];
    }
}

/// <summary>Everything the generator reads, the way the year engine gets it: the world, where every city
/// is, what a leg's block hours come to, the client's rate, and the calendar already kept.</summary>
public sealed record ProjectInputs(ClientWorld World, IReadOnlyList<RealEvent> Races,
    Func<string, string> RegionOf, Func<string, string, double?> BlockHours, decimal HourlyRate,
    ClientMoneyTraits Money, EventTripOptions EventTrips, double WeekMaxDays,
    Func<string, string>? CityOf = null, IReadOnlyCollection<ClientAgendaEntry>? Kept = null);

/// <summary>A drafted project: the project that owns every day of it, one dated row per leg, and what it
/// cost in all.</summary>
public sealed record ProjectDraft(ClientProject Project, IReadOnlyList<ClientAgendaEntry> Dates,
    decimal Estimate);

/// <summary>A traveller the firm carries. <c>HomeIcao</c>: where this passenger flies <em>from or back
/// to</em>.</summary>
public sealed record FirmTraveller(Guid Id, string HomeIcao, string RegionId);
