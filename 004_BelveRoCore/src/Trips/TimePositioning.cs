/*
 * Holds the settings for schedule talks, with nested positioning and client-move settings, as
 * mutable properties that configuration binding fills. Any key left out keeps the default shown.
 */
namespace BelveRo.Core.Trips;

/// <summary>
/// Tuning for time talks, loaded from <see cref="SectionName"/> in appsettings.json.
/// </summary>
public sealed class TimeTalkOptions
{
    public const string SectionName = "TimeTalks";

    public bool Enabled { get; set; }

    /// <summary>Trip type name → give hours.</summary>
    public Dictionary<string, double> GiveHoursByTripType { get; set; } = new();

    /// <summary>Client archetype name → the factor it moves the give by.</summary>
    public Dictionary<string, double> ArchetypeFactor { get; set; } = new();

    /// <summary>The punctuality term's reference rate.</summary>
    public double PunctualityReference { get; set; } = 0.77;

    public double PunctualityMinFactor { get; set; } = 0.5;
    public double PunctualityMaxFactor { get; set; } = 2.0;

    public double LoyaltyFactorPer100 { get; set; } = 1.0;

    public double FirmFactor { get; set; } = 1.25;

    public double PatienceDays { get; set; } = 30;

    public double PatienceFactor { get; set; } = 0.5;

    public double TurnMinutes { get; set; } = 45;

    public double MinCreditPercent { get; set; } = 3;

    /// <summary>
    /// Both default to 15, so out of the box the full-give credit and the maximum credit coincide.
    /// </summary>
    public double FullGiveCreditPercent { get; set; } = 15;
    public double MaxCreditPercent { get; set; } = 15;

    public double SensitivityLean { get; set; } = 1.4;

    public double ShortenStayFactor { get; set; } = 1.5;

    public double FavourFromLoyalty { get; set; } = 60;

    /// <summary>
    /// Arrays and collections start empty rather than null, so code reading them sees no entries
    /// when the section omits them.
    /// </summary>
    public double[] FavourLoyalty { get; set; } = Array.Empty<double>();

    public double FavourCooldownDays { get; set; } = 30;

    /// <summary>Rebooking factors by hours of notice.</summary>
    public List<NoticeFactor> RebookNoticeFactors { get; set; } = new();

    /// <summary>
    /// Negative by default, unlike the other defaults here.
    /// </summary>
    public double RebookLoyalty { get; set; } = -2;
    public double RebookGiveFactor { get; set; } = 0.5;

    /// <summary>
    /// An int, so the configured value must be a whole number.
    /// </summary>
    public int MaxMovesPerBooking { get; set; } = 2;

    /// <summary>Display grid minutes for the reservation-move prompt.</summary>
    public int SnapMinutes { get; set; } = 15;

    public double PlannerSpanHours { get; set; } = 12;

    public double[] GiveWordHours { get; set; } = Array.Empty<double>();

    /// <summary>
    /// The Positioning and ClientMoves subsections under TimeTalks bind into these two objects,
    /// which start as fresh defaults.
    /// </summary>
    public PositioningPlanOptions Positioning { get; set; } = new();
    public ClientMoveOptions ClientMoves { get; set; } = new();
}

/// <summary>One band: the factor that applies at or after this many hours of notice.</summary>
public sealed class NoticeFactor
{
    /// <summary>
    /// MinHoursNotice defaults to 0 and Factor to 1, so a band with only its notice hours set
    /// carries factor 1.
    /// </summary>
    public double MinHoursNotice { get; set; }
    public double Factor { get; set; } = 1;
}
