namespace BelveRo.Core.ModelScans;

/// <summary>
/// The policy dial for model submissions, bound from the "Models" config section. Off by
/// default.
/// </summary>
public sealed class ModelOptions
{
    /// <summary>
    /// The configuration section name.
    /// </summary>
    public const string SectionName = "Models";

    /// <summary>
    /// Whether pilots may submit new models from the client at all.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Submissions one fleet may have awaiting review at once — a cap on the queue, not a
    /// verdict on honesty.
    /// </summary>
    public int MaxOpenPerCompany { get; set; } = 3;

    /// <summary>
    /// Fresh submissions one fleet may make a week.
    /// </summary>
    public int MaxPerWeek { get; set; } = 10;

    /// <summary>
    /// Longest note kept from a submission; the client also uses it as the note's input cap.
    /// </summary>
    public int NoteMaxChars { get; set; } = 500;

    /// <summary>
    /// Longest free-text value (registration, version, creator, ...) kept from a scan.
    /// </summary>
    public int MaxTextChars { get; set; } = 256;

    /// <summary>
    /// Spam-flagged submissions from one fleet that block it for
    /// <see cref="BlockDays" />.
    /// </summary>
    public int SpamRejectsToBlock { get; set; } = 3;

    /// <summary>
    /// The window the spam count looks back over.
    /// </summary>
    public int SpamWindowDays { get; set; } = 30;

    /// <summary>
    /// How long a spam block lasts.
    /// </summary>
    public int BlockDays { get; set; } = 30;

    /// <summary>
    /// Distinct fleets that must report one identifier for it to be corroborated.
    /// </summary>
    public int CorroborateCompanies { get; set; } = 2;

    /// <summary>
    /// Two reports of a decision figure within this many percent count as agreeing — reports
    /// of one remembered number never agree exactly.
    /// </summary>
    public double FigureAgreePercent { get; set; } = 2.0;

    /// <summary>
    /// The decision figures tolerant comparison covers, by claim name: "CruiseKt", "TakeoffKt" —
    /// empty leaves it off.
    /// </summary>
    public List<string> SimFigureFields { get; set; } = [];

    /// <summary>
    /// A seen flight counts only when its pilot flew it within this many days.
    /// </summary>
    public int SeenInFlightsDays { get; set; } = 30;

    /// <summary>
    /// Credibility bound on submitted weights, in pounds; a reading outside its bound is
    /// dropped.
    /// </summary>
    public double MaxWeightLb { get; set; } = 1_000_000d;

    /// <summary>
    /// Credibility bound on submitted fuel quantities, in gallons.
    /// </summary>
    public double MaxFuelGal { get; set; } = 100_000d;

    /// <summary>
    /// Credibility bound on submitted speeds, in knots.
    /// </summary>
    public double MaxSpeedKt { get; set; } = 800d;
}
