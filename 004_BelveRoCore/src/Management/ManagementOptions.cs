/*
 * Settings read by the Management rules, with defaults that apply when configuration leaves a
 * value out. Problems in Management lists values out of range, and percents run from 0 to 100.
 * SellPercentPerYear is compounded into a monthly chance, so the default 17 gives about 1.54
 * percent a month.
 */
namespace BelveRo.Core.Management;

public sealed class ManagementOptions
{
    public const string SectionName = "Management";

    /// <summary>
    /// Off by default. OfferBlocker refuses every offer while this is false.
    /// </summary>
    public bool Enabled { get; set; } = false;

    public decimal OwnerCostMarkupPercent { get; set; }

    public int OwnerMinTripsPerYear { get; set; } = 40;

    /// <summary>
    /// The classes private owners keep, as rate keys.
    /// </summary>
    public string[] OwnerClasses { get; set; } = [];

    /// <summary>
    /// OfferBlocker needs a band at least this high when money is on. Problems rejects values under
    /// 1.
    /// </summary>
    public int OwnerMinBand { get; set; } = 3;

    public double OfferMinLoyalty { get; set; } = 70;
    public int OfferMinTripsFlown { get; set; } = 5;

    /// <summary>
    /// Chance in a hundred, rolled per club member per week.
    /// </summary>
    public double OfferPercentPerWeek { get; set; } = 5;

    /// <summary>
    /// How long an offer keeps its place before it is treated as a decline.
    /// </summary>
    public double OfferHours { get; set; } = 72;

    public int MaxOpenOffers { get; set; } = 1;

    /// <summary>
    /// How long after a decline before the same member may be offered again.
    /// </summary>
    public double DeclinedWaitDays { get; set; } = 90;

    /// <summary>
    /// How many managed aircraft each own aircraft of their class or larger covers.
    /// </summary>
    public int MaxManagedPerOwnAircraft { get; set; } = 1;

    public int MaxManaged { get; set; } = 3;

    /// <summary>
    /// Keyed by rate key. Fee returns 0 for a class with no entry, and Problems requires a positive
    /// fee for every OwnerClasses entry.
    /// </summary>
    public Dictionary<string, decimal> FeeUsdPerMonthByClass { get; set; } = [];

    /// <summary>
    /// The company's share of a charter of its owner's aircraft, rounded to the cent.
    /// </summary>
    public decimal CharterSharePercent { get; set; } = 15;

    public bool CrewBilledAtCost { get; set; } = true;

    /// <summary>
    /// How many days the accounting month has, for dividing a salary into the part of the month an
    /// owner's trip falls in.
    /// </summary>
    public int CrewMonthlyShareDays { get; set; } = 30;

    /// <summary>
    /// The notice an owner's trip carries.
    /// </summary>
    public double OwnerMinNoticeHours { get; set; } = 48;

    public bool OwnerPaysFromBase { get; set; } = true;

    /// <summary>
    /// Allowance takes this percent of a class's yearly hours and rounds to whole hours: 250 hours
    /// at 50 gives 125.
    /// </summary>
    public double CharterAllowancePercentOfYear { get; set; } = 50;

    /// <summary>
    /// A charter away exactly this many days is allowed. Only a longer one is refused.
    /// </summary>
    public double CharterMaxDaysAway { get; set; } = 3;

    /// <summary>
    /// The share of owners who keep no pets aboard, decided once per agreement.
    /// </summary>
    public double NoPetsPercent { get; set; } = 40;

    /// <summary>
    /// How many misses inside the window end the agreement, for any reason.
    /// </summary>
    public int EndAfterMissed { get; set; } = 3;

    /// <summary>
    /// A miss counts only if it is later than now minus this many days.
    /// </summary>
    public double MissedWindowDays { get; set; } = 365;

    /// <summary>
    /// Loyalty under this lets the owner leave over poor service.
    /// </summary>
    public double LeaveBelowLoyalty { get; set; } = 40;

    /// <summary>
    /// The notice the owner gives. The aircraft comes back when it runs out.
    /// </summary>
    public double NoticeDays { get; set; } = 30;

    /// <summary>
    /// The last-offer window an owner gives before the aircraft goes on the open market.
    /// </summary>
    public double FirstRefusalDays { get; set; } = 7;

    public double EndByCompanyLoyalty { get; set; } = -30;

    /// <summary>
    /// The chance an owner puts their aircraft up for sale in a year, rolled once a month.
    /// </summary>
    public double SellPercentPerYear { get; set; } = 17;

    /// <summary>
    /// When false, Prorate charges the full fee for the last month.
    /// </summary>
    public bool ProrateLastMonth { get; set; } = true;

    public ManagementReviewOptions Review { get; set; } = new();

    public ManagementNewsOptions News { get; set; } = new();

    public ManagementFirmOptions Firms { get; set; } = new();
}
