/*
 * Holds the tunable settings for buying a rival operator: one top-level options class, plus three
 * nested classes for crew, clients and the crash estate. Counts, percents and day or hour figures
 * carry working defaults. Every array and dictionary starts empty, so the reply hours, bands,
 * odds, closing range and health- or standing-keyed tables have values only if configuration
 * supplies them. The nested objects are created up front, so Crew, Clients and Estate are non-null
 * by default. The classes hold no logic and check nothing, so a two-ended setting such as
 * ClosingDays has two values only if configuration gives it two.
 */
namespace BelveRo.Core.Operators;

/// <summary>
/// How buying an owned operator works: the gates that
/// let one be offered at all, how it is valued, the negotiation — one
/// counter, its replies, a band, a closing — what comes across with the
/// company, and the estate of the fatal crash that can hand a rival's
/// business over. Bound from the "Acquisitions" section.
/// </summary>
public sealed class AcquisitionOptions
{
    /// <summary>
    /// The configuration key these options are read from. If it and the settings file disagree,
    /// standard binding finds no section and leaves every value at its default. That means Enabled
    /// stays false and all the arrays and tables stay empty.
    /// </summary>
    public const string SectionName = "Acquisitions";

    /// <summary>Off until the game's own sandbox off-switch — the classic
    /// years have no business up for sale.</summary>
    public bool Enabled { get; set; }

    /// <summary>Gate 1 — the company must be this many days old (2 months).</summary>
    public int MinCompanyDays { get; set; } = 60;

    /// <summary>Gate 2 — at least this many deliveries signed for.</summary>
    public int MinDeliveredTrips { get; set; } = 50;

    /// <summary>Gate 3 — an average per-destination rating at least this high.</summary>
    public double MinAverageReputation { get; set; } = 60;

    /// <summary>Gate 4 — at least this many owned aircraft in the fleet.</summary>
    public int MinOwnedAircraft { get; set; } = 2;

    /// <summary>Gate 5 — no more than this many unfinished deals, in the seller's
    /// own hands and in mine.</summary>
    public int MaxOpenDeals { get; set; } = 1;

    /// <summary>Gate 6 — at least this many days since a purchase (3 months).</summary>
    public int DaysBetweenPurchases { get; set; } = 90;

    /// <summary>Gate 7 — at most this many owned operators in the buyer's chosen
    /// region.</summary>
    public int MaxPerRegion { get; set; } = 3;

    /// <summary>Gate 8 — a rival who walked away from a purchase is not asked
    /// again for this long.</summary>
    public int DeclinedCooldownDays { get; set; } = 90;

    /// <summary>Gate 9 — a "not now" is not repeated inside this many days.</summary>
    public int ReaskCooldownDays { get; set; } = 30;

    /// <summary>Gate 10 — no book facts behind yet: no sale before a week.</summary>
    public double MinBookDays { get; set; } = 7;

    /// <summary>The reply's hours, in the order offered.</summary>
    public double[] AnswerHours { get; set; } = [];

    /// <summary>The seller's first price, recounted here at ask time: three days.</summary>
    public double AskHours { get; set; } = 72;

    /// <summary>The counter's replies, in hours.</summary>
    public double[] CounterAnswerHours { get; set; } = [];

    /// <summary>Accepting my counter takes a day.</summary>
    public double CounterAcceptHours { get; set; } = 24;

    /// <summary>Willing-percent per book health.</summary>
    public Dictionary<string, double> WillingPercentByHealth { get; set; } = [];

    /// <summary>Willing points per standing.</summary>
    public Dictionary<string, double> WillingPointsByStanding { get; set; } = [];

    /// <summary>The resulting range clamp around the book figure — an operator
    /// is a business, and no business goes for 25% of book.</summary>
    public double[] WillingPercentRange { get; set; } = [];

    /// <summary>The likely-price band: this far either side of the ask.</summary>
    public double[] BandEdges { get; set; } = [];

    /// <summary>Goodwill's worth, in years of the seller's operations.</summary>
    public double GoodwillYears { get; set; } = 3;

    /// <summary>A well-run company adds this much to a purchase, percent of book.</summary>
    public double WellRunMarginPercent { get; set; } = 15;

    /// <summary>The work cap: claimed work never values above this percent of the fleet.</summary>
    public double MaxWorkPercentOfFleet { get; set; } = 25;

    /// <summary>Price adjustment per book health, percent.</summary>
    public Dictionary<string, double> PricePercentByHealth { get; set; } = [];

    /// <summary>My lean never values below this percent of the standing ask.</summary>
    public double MinCounterPercentOfAsk { get; set; } = 85;

    /// <summary>The odds of my counter being met, percent.</summary>
    public double[] CounterOddsPercent { get; set; } = [];

    /// <summary>Counter points per health band.</summary>
    public Dictionary<string, double> CounterPointsByHealth { get; set; } = [];

    /// <summary>The advance on agreeing, percent.</summary>
    public double DepositPercent { get; set; } = 5;

    /// <summary>How many days a purchase takes to close — [lo, hi).</summary>
    public double[] ClosingDays { get; set; } = [];

    /// <summary>Years a taken-over lease runs on.</summary>
    public int LeaseTakeoverYears { get; set; } = 2;

    /// <summary>How long a late joiner is held out of the market, in days.</summary>
    public int LateJoinHoldDays { get; set; } = 365;

    /// <summary>What comes across with the company and the seller loses for it.</summary>
    public AcquisitionCrewOptions Crew { get; set; } = new();
    /// <summary>
    /// Starts as a fresh object, so reading its values never meets null unless configuration sets
    /// it so. With defaults, an inherited client starts at 30 loyalty. A client whose willingness
    /// is below 20 leaves, so a default inherited client sits ten points above that line. Its first
    /// regular-visit call falls 90 days out.
    /// </summary>
    public AcquisitionClientOptions Clients { get; set; } = new();
    /// <summary>
    /// Has its own Enabled switch, which defaults to true, while the top-level Enabled defaults to
    /// false. Nothing in these classes ties one switch to the other, so with defaults the estate is
    /// on while ordinary purchases are off.
    /// </summary>
    public EstateOptions Estate { get; set; } = new();
}

/// <summary>Whose livelihood has to survive an acquisition.</summary>
public sealed class AcquisitionCrewOptions
{
    /// <summary>Crew below this loyalty will not go across into new ownership.</summary>
    public double LeavingPercent { get; set; } = 20;

    /// <summary>The Leaving notice and the window it is given within, in days.</summary>
    public int NoticeWithinDays { get; set; } = 90;
    /// <summary>
    /// The notice length, in days, that goes with the window above. With defaults, a 30-day notice
    /// is given within a 90-day window. No check here keeps NoticeDays at or below
    /// NoticeWithinDays, so configuration can set a notice longer than its window.
    /// </summary>
    public int NoticeDays { get; set; } = 30;

    /// <summary>The retention incentive for agreeing to cross: this percent of
    /// a year's wage bill.</summary>
    public double StayBonusPercentOfYear { get; set; } = 30;
}

/// <summary>Whose money has to survive an acquisition.</summary>
public sealed class AcquisitionClientOptions
{
    /// <summary>An inherited client's starting loyalty — thirty points.</summary>
    public double InheritedLoyalty { get; set; } = 30;

    /// <summary>The first regular-visit call to come is this far off, in days.</summary>
    public int FirstCallDays { get; set; } = 90;

    /// <summary>A client below this willingness leaves rather than go across.</summary>
    public double LookingPercent { get; set; } = 20;
}

/// <summary>The estate of the fatal crash: a
/// turnover made once per crash however many lines bid.</summary>
public sealed class EstateOptions
{
    /// <summary>On by default — the estate is a turnover the game
    /// cannot otherwise make.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How long the estate holds the line, in days.</summary>
    public int Days { get; set; } = 5;

    /// <summary>The closeness to the crash site that puts a line in the running.</summary>
    public double WithinNm { get; set; } = 500;

    /// <summary>An established line is in the running regardless: at least this
    /// many deliveries signed off.</summary>
    public int MinDeliveredTrips { get; set; } = 10;
}
