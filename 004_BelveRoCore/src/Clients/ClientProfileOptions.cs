/*
 * Settings classes that ClientLife reads for each client behaviour. ClientNoteOptions sets the
 * comfort lines used by Note: a comfort at or below ComplaintMaxComfort can complain, and one at
 * or above ThanksMinComfort can thank. ReferralOptions and its Trust tables feed Refers and
 * ReferralChance, where each step is a two-number array [threshold, value] and malformed pairs are
 * skipped. The chance percents default to zero, so no note, call or flat-chance referral can roll
 * true until they are set. CallOptions also gates the final calls and CallAnswered, and
 * AmendsOptions supplies the percents given to Amount and the loyalty returned by Loyalty.
 */
namespace BelveRo.Core.Clients;

/// <summary>Amends (<see cref="AmendsOptions"/>): answering a client's
/// complaint with a refund or a credit on the client's own page.</summary>
public sealed class AmendsOptions
{
    /// <summary>Switch amends on.</summary>
    public bool Enabled { get; set; }

    /// <summary>Hours the operator has to answer a complaint.</summary>
    public double AnswerHours { get; set; } = 48d;

    /// <summary>A refund, as a percent of the trip's client revenue.</summary>
    public decimal RefundPercent { get; set; } = 10m;

    /// <summary>Loyalty a refund wins back.</summary>
    public double RefundLoyalty { get; set; } = 4d;

    /// <summary>A credit, as a percent of the trip's client revenue.</summary>
    public decimal CreditPercent { get; set; } = 20m;

    /// <summary>Loyalty a credit wins back.</summary>
    public double CreditLoyalty { get; set; } = 6d;

    /// <summary>Days a credit stays usable.</summary>
    public double CreditDays { get; set; } = 120d;
}

/// <summary>The first call (<see cref="CallOptions"/>): a client whose flight
/// out of a closed airport was cancelled, offered to <i>you</i> on the
/// Charter board first.</summary>
public sealed class CallOptions
{
    /// <summary>Switch the feature on: regulars call you on the Charter board
    /// when their flight out of a closed airport is cancelled.</summary>
    public bool Enabled { get; set; }

    /// <summary>Percent chance a qualifying client calls.</summary>
    public double ChancePercent { get; set; }

    /// <summary>Loyalty below this and the client calls someone else.</summary>
    public double MinLoyalty { get; set; } = 40d;

    /// <summary>What the call pays, as a percent of the booking.</summary>
    public decimal PayoutPercent { get; set; } = 160m;

    /// <summary>Hours the call is yours alone.</summary>
    public double FirstHours { get; set; } = 1.5d;

    /// <summary>Loyalty added when a call is flown.</summary>
    public double LoyaltyBonus { get; set; } = 10d;

    /// <summary>Hours before the same client may call again.</summary>
    public double CooldownHours { get; set; } = 72d;

    /// <summary>The most calls one closure may raise.</summary>
    public int MaxPerClosure { get; set; } = 5;
}

/// <summary>Client notes (<see cref="ClientNoteOptions"/>): a flown trip
/// raising a complaint or a line of thanks — rolled from the trip, so reruns
/// agree.</summary>
public sealed class ClientNoteOptions
{
    /// <summary>Chance per landing a client with nothing it lacks writes
    /// praise. Low by design — thanks is the exception, which is what makes
    /// it worth reading.</summary>
    public double ThanksChancePercent { get; set; }

    /// <summary>The comfort at and above which a clean landing can earn
    /// thanks. Higher than the 'complaining' line.</summary>
    public double ThanksMinComfort { get; set; } = 4.5d;

    /// <summary>Chance per landing the client had something to complain
    /// about — an ask that wasn't there, a bad ride, time lost — that
    /// they put in writing.</summary>
    public double ComplaintChancePercent { get; set; }

    /// <summary>The comfort at or below which a trip can earn a complaint.
    /// Inclusive: two stars is a complaint.</summary>
    public double ComplaintMaxComfort { get; set; } = 2d;
}

/// <summary>Referrals (<see cref="ReferralOptions"/>): a loyal client, on a
/// trip it liked, offering a colleague's booking to you.</summary>
public sealed class ReferralOptions
{
    /// <summary>Percent chance per delivered, on-time, ≥<see cref="MinComfort"/>
    /// trip that a client with at least <see cref="MinLoyalty"/> refers someone.</summary>
    public double ChancePercent { get; set; }

    /// <summary>Loyalty a client needs to bother recommending anyone.</summary>
    public double MinLoyalty { get; set; } = 60d;

    /// <summary>Client comfort needed on the delivered trip to earn a referral.</summary>
    public double MinComfort { get; set; } = 3.5d;

    /// <summary>Days before the same client may refer again.</summary>
    public double CooldownDays { get; set; } = 30d;

    /// <summary>Days a referral's booking is held.</summary>
    public double WaitDays { get; set; } = 7d;

    /// <summary>Referral Trust (<see cref="ReferralTrustOptions"/>): the
    /// anti-abuse gate — referrals that land badly, the lifetime
    /// spend a client brings, and where a referred client starts.</summary>
    public ReferralTrustOptions Trust { get; set; } = new();
}

/// <summary>Referral Trust (<see cref="ClientLife.TrustOn"/>): what a
/// referring co-worker costs the referrer, so recommending under false
/// pretences stops being free.</summary>
public sealed class ReferralTrustOptions
{
    /// <summary>Switch the whole gate on.</summary>
    public bool Enabled { get; set; }

    /// <summary>±bands: how far apart a referrer and the referred client may
    /// sit on the career ladder.</summary>
    public int BandSpread { get; set; } = 1;

    /// <summary>The referral chance by loyalty — steps
    /// <c>[minLoyalty, percent]</c>, the chance while a client carries at
    /// least that much loyalty.
    /// Empty falls back to the flat chance (<see cref="ReferralOptions.ChancePercent"/>).</summary>
    public double[][] ChanceByLoyalty { get; set; } = [];

    /// <summary>How lifetime spend scales the referral chance — steps
    /// <c>[minLifetimeSpend, factor]</c>, multiplied on whatever loyalty
    /// earned. Empty applies no spend component.</summary>
    public double[][] SpendFactor { get; set; } = [];

    /// <summary>The ceiling on a referral's chance once every factor has been
    /// applied - so nothing the airline does can make a referral certain.</summary>
    public double MaxChancePercent { get; set; } = 30d;

    /// <summary>The loyalty the referrer's client moves after a referral
    /// flies — up when the referred one liked the trip, down when it didn't.</summary>
    public double GoodTripReferrer { get; set; } = 1d;
    /// <summary>
    /// ReferrerMove returns this when the referred client's loyalty moved down. At the defaults, a
    /// referral that lands badly costs the referrer twice what a good one earns (−2 against +1).
    /// </summary>
    public double PoorTripReferrer { get; set; } = -2d;

    /// <summary>The referred client starts at this share of the referrer's
    /// own loyalty, rounded — "recommended by someone you fly", not a
    /// ten-trip regular on day one.</summary>
    public double StartSharePercent { get; set; } = 20d;
}
