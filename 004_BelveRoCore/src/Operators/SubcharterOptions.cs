/*
 * Holds the tunable values for handing charters to partner operators: lead time, search reach,
 * quote premiums, reputation and loyalty scaling, per-style comfort and cabin, failure and
 * lateness terms, and the weekly and no-solicitation limits. Per-style dictionaries are keyed by
 * style name, as the rival options are. It carries no logic; most numbers have a usable default,
 * but the band lists, dictionaries and LateMinutes start empty, so nothing comes from them until
 * they are filled.
 */
using BelveRo.Core.Cabin;

namespace BelveRo.Core.Operators;

/// <summary>
/// The subcharter knobs: lead time and search, quotes and notice bands,
/// reputation and loyalty scales, comfort and cabin per style, failure and
/// lateness, and the weekly and no-solicitation limits.
/// </summary>
public sealed class SubcharterOptions
{
    /// <summary>
    /// The configuration section name these settings are read under.
    /// </summary>
    public const string SectionName = "Subcharter";

    /// <summary>
    /// Defaults to false, so subcharters stay off unless set.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>The earliest lead time in hours a partner will work on.</summary>
    public double MinLeadHours { get; set; } = 2;

    /// <summary>The search circle's radius in nm.</summary>
    public double SearchNm { get; set; } = 1500;

    /// <summary>The most partners a search ever turns up.</summary>
    public int MaxOffers { get; set; } = 6;

    /// <summary>The smallest partner quote kept, in percent of the charter
    /// price.</summary>
    public double MinQuotePercentOfPrice { get; set; } = 100;

    /// <summary>A quote's premium bands by lead time.</summary>
    public List<NoticeBand> ShortNotice { get; set; } = new();

    /// <summary>A stayover quote's night percent of the market.</summary>
    public double StayNightPercentOfMarket { get; set; } = 4;

    /// <summary>The flown reputation scales for gains and losses.</summary>
    public double ReputationGainFactor { get; set; } = 0.5;
    /// <summary>
    /// With the defaults, reputation losses weigh twice what gains do, 1 against 0.5.
    /// </summary>
    public double ReputationLossFactor { get; set; } = 1;

    /// <summary>The flown loyalty scales for gains and losses.</summary>
    public double LoyaltyGainFactor { get; set; } = 0.5;
    /// <summary>
    /// Loyalty keeps the same default lean: losses at 1, gains at 0.5.
    /// </summary>
    public double LoyaltyLossFactor { get; set; } = 1;

    /// <summary>The loyalty a notice band settles, by hours out.</summary>
    public List<NoticeLoyaltyBand> NoticeLoyalty { get; set; } = new();

    /// <summary>The loyalty an upgrade earns.</summary>
    public double UpgradeLoyalty { get; set; } = 1;

    /// <summary>The loyalty a nervous budget flight costs.</summary>
    public double NervousBudgetLoyalty { get; set; } = -3;

    /// <summary>The comfort values per style.</summary>
    public Dictionary<string, double[]> ComfortByStyle { get; set; } = new();

    /// <summary>The comfort a class-up adds.</summary>
    public double ClassUpComfort { get; set; } = 0.2;

    /// <summary>The cabin per style.</summary>
    public Dictionary<string, StyleCabin> CabinByStyle { get; set; } = new();

    /// <summary>
    /// The lateness thresholds in minutes.
    /// </summary>
    public double[] LateMinutes { get; set; } = Array.Empty<double>();

    /// <summary>The failure odds in percent, by key.</summary>
    public Dictionary<string, double> FailPercent { get; set; } = new();

    /// <summary>
    /// The failoff's notice in hours.
    /// </summary>
    public double FailNoticeHours { get; set; } = 6;

    /// <summary>
    /// The share of the charter price a failed party is owed with their
    /// apology.
    /// </summary>
    public double FailGoodwillPercent { get; set; } = 10;

    /// <summary>
    /// The share of the charter price a late departure costs the partner.
    /// </summary>
    public double LateRefundPercent { get; set; } = 10;

    /// <summary>The most subcharters accepted per week, and the days of no
    /// solicitation.</summary>
    public int MaxPerWeek { get; set; } = 3;
    /// <summary>
    /// The no-solicitation span defaults to 90 days.
    /// </summary>
    public int NoSolicitDays { get; set; } = 90;
}

/// <summary>
/// A notice band's loyalty: the loyalty settled when the charter is taken
/// from the given hours out.
/// </summary>
public sealed class NoticeLoyaltyBand
{
    /// <summary>
    /// Hours before the charter from which this band's loyalty applies.
    /// </summary>
    public double FromHoursOut { get; set; }
    public double Loyalty { get; set; }
}

/// <summary>
/// The per-style cabin.
/// </summary>
public sealed class StyleCabin
{
    /// <summary>The wifi item; null when none.</summary>
    public CabinItem? Wifi { get; set; }

    /// <summary>
    /// Galley and Champagne are off unless set, and Catering starts at the enum's default value.
    /// </summary>
    public bool Galley { get; set; }
    public CateringLevel Catering { get; set; }
    public bool Champagne { get; set; }

    /// <summary>Whether the style flies the executive layout.</summary>
    public bool ExecutiveLayout { get; set; }
}
