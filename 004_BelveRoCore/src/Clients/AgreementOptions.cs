/*
 * Holds the adjustable figures for client agreements: the term, the size of blocks, tenders and
 * bids, the scoring of a client's record, the reviews that can end an agreement, renewal, and a
 * news setting. Each property has a default that is used when nothing else is set.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Core.Clients;

/// <summary>
/// How client agreements run.
/// </summary>
public sealed class AgreementOptions
{
    /// <summary>
    /// The name of the settings section these values are read from.
    /// </summary>
    public const string SectionName = "Agreements";

    /// <summary>
    /// Off by default, so agreements stay off until this is set.
    /// </summary>
    public bool Enabled { get; set; } = false;
    public int TermMonths { get; set; } = 12;

    /// <summary>Travellers the client is owed, at least, whatever its size says.</summary>
    public int MinTravellers { get; set; } = 3;

    /// <summary>
    /// What a client pays out a year, by its size.
    /// </summary>
    public Dictionary<string, double> PerYearBySize { get; set; } = new();

    /// <summary>
    /// Percent settings in this class are whole percents, so 40 means 40 % and a bid limit of 110
    /// means 110 %. RecordWeight is the exception: it is written as a fraction.
    /// </summary>
    public double HoursPerTraveller { get; set; } = 20;

    /// <summary>What a block costs the client, as a percent of what it spends on tenders.</summary>
    public double BlockPercentOfTenders { get; set; } = 40;

    /// <summary>Every block is at least this many hours.</summary>
    public double BlockHours { get; set; } = 25;

    /// <summary>Logging in inside this from a direct offer is a discount.</summary>
    public double DirectOfferHours { get; set; } = 48;

    /// <summary>Percent off a direct offer for an early log-in.</summary>
    public double DirectDiscountPercent { get; set; } = 5;

    /// <summary>How long a charter company has to bid on a tendered client.</summary>
    public double TenderHours { get; set; } = 72;

    /// <summary>A bid above this percent cannot win.</summary>
    public double MaxBidPercent { get; set; } = 110;

    /// <summary>The weight of the record-only criterion.</summary>
    public double RecordWeight { get; set; } = 0.15;

    /// <summary>How far back the client's own flown trips count.</summary>
    public double RecordDays { get; set; } = 90;

    /// <summary>The trips in those days that make a full record.</summary>
    public int MinTrips { get; set; } = 10;

    /// <summary>What a single flight may take of a year's work for its client's agreement.</summary>
    public double MaxShareOfYearPercent { get; set; } = 50;

    public double BlockWorthPercent { get; set; } = 100;

    public double FirstCallHours { get; set; } = 4;

    /// <summary>
    /// Durations are doubles, so a fraction of an hour or a day can be set.
    /// </summary>
    public double IntroduceEveryDays { get; set; } = 60;

    public double ReviewEveryDays { get; set; } = 90;

    /// <summary>A year taken this short of its work is marked against the client.</summary>
    public double MinTakenPercent { get; set; } = 60;

    /// <summary>A client is not judged on fewer calls than this.</summary>
    public int MinCallsToJudge { get; set; } = 3;

    /// <summary>An agreement with this many reviews short of its work is ended.</summary>
    public int EndAfterReviewsUnder { get; set; } = 2;

    /// <summary>
    /// The renewal figures sit beside MinTakenPercent, but they are a separate setting: taking 60 %
    /// of the work avoids a mark against the client, while RenewalTakenPercent has its own value,
    /// 80 by default.
    /// </summary>
    public double RenewalOfferDaysBefore { get; set; } = 14;
    public double RenewalTakenPercent { get; set; } = 80;
    /// <summary>
    /// The default here is negative, unlike the other figures in this class.
    /// </summary>
    public double EndLoyalty { get; set; } = -5;

    public double NpcTakeFactor { get; set; } = 3;

    /// <summary>A charter office is advertised only to companies within this distance.</summary>
    public double ShowWithinNm { get; set; } = 750;

    /// <summary>
    /// Only the weight is set here; the other settings of the news poster keep their own defaults.
    /// </summary>
    public NewsPosterOptions News { get; set; } = new() { Weight = 45 };
}
