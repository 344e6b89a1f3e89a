/*
 * Holds the settings for contact with clients, with one nested class per part. Each part has its
 * own switch, and one master switch sits above them all. The On properties are the reads that
 * combine the two. Every switch except the remedies' defaults to false, and every list, array and
 * dictionary starts empty, so bands, replies, odds and gift amounts exist only when they are set.
 */
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>
/// The settings for the operator's contact with its clients: late notices, confirmations, rapport, gestures and the assistant's asks.
/// 
/// One switch opens the lot: with it off every part reads as off.
/// </summary>
public sealed class ClientContactsOptions
{
    /// <summary>
    /// The section key these settings sit under.
    /// </summary>
    public const string SectionName = "ClientContacts";

    /// The one switch for the whole.
    public bool Enabled { get; set; }

    /// <summary>
    /// Each On property is true only when both the master switch and the part's switch are set, so
    /// with the defaults all of them read false.
    /// </summary>
    public bool LateOn => Enabled && LateNotice.Enabled;
    public bool ConfirmOn => Enabled && Confirmation.Enabled;
    public bool RapportOn => Enabled && Rapport.Enabled;
    public bool GesturesOn => Enabled && Gestures.Enabled;
    /// <summary>
    /// MoveTime has its own switch but no combined property here; it sits inside LateNotice.
    /// </summary>
    public bool AssistantOn => Enabled && Assistant.Enabled;

    /// A warning to the client when a flight cannot keep its agreed time.
    public LateNoticeOptions LateNotice { get; set; } = new();

    /// Confirmation calls on confirmed client trips.
    public ConfirmationOptions Confirmation { get; set; } = new();

    /// How well the two ends have been keeping each other out of trouble.
    public RapportOptions Rapport { get; set; } = new();

    /// The gestures a client's notes carry: notes, gifts and milestones.
    public GestureOptions Gestures { get; set; } = new();

    /// The assistant's asks of a client.
    public AssistantOptions Assistant { get; set; } = new();
}

/// <summary>
/// The notice a client gets when a flight cannot keep the time already agreed.
/// </summary>
public sealed class LateNoticeOptions
{
    /// The one switch for these.
    public bool Enabled { get; set; }

    /// <summary>
    /// Fractional hours are allowed; the minute settings that follow are whole numbers.
    /// </summary>
    public double ForecastHours { get; set; } = 24;

    public int PromptFromMinutes { get; set; } = 10;

    public int TurnMinutes { get; set; } = 30;

    public int TaxiInMinutes { get; set; } = 5;

    /// <summary>
    /// A ground speed in knots; the margin on the next line is in minutes.
    /// </summary>
    public double MinLiveGroundSpeedKt { get; set; } = 100;
    public int MarginMinutes { get; set; } = 10;

    public int GraceMinutes { get; set; } = 10;

    /// <summary>
    /// The default pad cap of 60 is six times the default grace of 10.
    /// </summary>
    public int MaxPadMinutes { get; set; } = 60;

    /// The bands a client is warned in, with the share asked of them.
    public List<LeadBand> LeadBands { get; set; } = new();

    /// What is offered back for a late flight.
    public RemedyOption Credit { get; set; } = new();
    /// <summary>
    /// Each remedy has its own switch, which defaults to on, but its Percent and shares start at 0.
    /// </summary>
    public RemedyOption Discount { get; set; } = new();
    public RemedyOption Catering { get; set; } = new();
    public RemedyOption Car { get; set; } = new();

    /// The total share of the trip's price the remedies may ask.
    public double MaxSharePercent { get; set; } = 100;

    /// The loyalty (points) each way a notice was handled.
    public double BrokenLoyalty { get; set; } = -3;
    /// <summary>
    /// The defaults rank a broken notice at -3, an unbacked one at -2 and an update at -1.
    /// </summary>
    public double UnbackedLoyalty { get; set; } = -2;
    public double UpdateLoyalty { get; set; } = -1;

    /// <summary>
    /// A percent on a 0 to 100 scale, like MaxSharePercent.
    /// </summary>
    public double ComplaintWithNoticePercent { get; set; } = 30;

    /// Whether crew are messaged too.
    public bool CrewAutoNotice { get; set; } = true;

    /// <summary>
    /// Counted in days, unlike the minute and hour settings above.
    /// </summary>
    public int CreditDays { get; set; } = 120;

    /// Asking a client to accept a moved block time.
    public MoveTimeOptions MoveTime { get; set; } = new();
}

/// <summary>
/// The settings for asking a client to accept a moved block time.
/// </summary>
public sealed class MoveTimeOptions
{
    /// Whether a client is asked for a moved block time at all.
    public bool Enabled { get; set; }

    /// The shortest lead the offer is voiced on.
    public int MinLeadMinutes { get; set; } = 120;

    /// The odds told for each lead band.
    public List<OddsBand> OddsByLead { get; set; } = new();

    /// The points that move a client's willingness to accept a different time.
    public double LoyalFrom { get; set; } = 40;
    /// <summary>
    /// LoyaltyPerPoint is a multiplier, while the other point settings are amounts and default to
    /// negative values.
    /// </summary>
    public double LoyaltyPerPoint { get; set; } = 0.3;
    public double ImpatientPoints { get; set; } = -20;
    /// <summary>
    /// A fraction from 0 to 1, not a percent like the Percent settings.
    /// </summary>
    public double PunctualAbove { get; set; } = 0.85;
    public double PunctualPoints { get; set; } = -10;
    public double NoFlexPoints { get; set; } = -20;
    public double RecentAskDays { get; set; } = 90;
    /// <summary>
    /// The heaviest default penalty here, -30, applies within RecentAskDays of 90.
    /// </summary>
    public double RecentAskPoints { get; set; } = -30;

    /// The bounds of the odds told.
    public double MinPercent { get; set; } = 10;
    public double MaxPercent { get; set; } = 90;

    /// Where "likely" and "unlikely" begin.
    public double LikelyFromPercent { get; set; } = 70;
    /// <summary>
    /// With the defaults 70 and 40, readings from 40 up to 70 are neither likely nor unlikely.
    /// </summary>
    public double UnlikelyUnderPercent { get; set; } = 40;

    public double OnTimeSharePercent { get; set; } = 50;

    /// The loyalty (points) a moved time costs.
    public double MoveLoyalty { get; set; } = -1;

    /// The schedule factors that count against a moved block time.
    public List<NoticeFactor> NoticeFactors { get; set; } = new();

    /// <summary>
    /// A separate setting from LateNotice.TurnMinutes: this one is a double defaulting to 45, that
    /// one an int defaulting to 30.
    /// </summary>
    public double TurnMinutes { get; set; } = 45;
}

/// <summary>
/// One odds reading: the lead from which it applies, and the chance told.
/// </summary>
public sealed class OddsBand
{
    /// <summary>
    /// The lead here is in hours; LeadBand's lead is in whole minutes.
    /// </summary>
    public double FromHours { get; set; }
    public double Percent { get; set; }
}

/// <summary>
/// One band of notice and the part of it asked of the client.
/// </summary>
public sealed class LeadBand
{
    public int FromMinutes { get; set; }
    public double SharePercent { get; set; }
    /// <summary>
    /// Empty unless it is set.
    /// </summary>
    public string Name { get; set; } = "";
}

/// <summary>The switch and the price of one remedy.</summary>
public sealed class RemedyOption
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A decimal, unlike the double shares below it.
    /// </summary>
    public decimal Percent { get; set; }
    public double SharePercent { get; set; }
    public double GourmandSharePercent { get; set; }
}

/// <summary>
/// Confirmation calls on confirmed client trips.
/// </summary>
public sealed class ConfirmationOptions
{
    public bool Enabled { get; set; }

    /// How many hours before departure the confirmation window opens.
    public double OpensHours { get; set; } = 48;

    /// How many hours before departure the confirmation window closes.
    public double ClosesHours { get; set; } = 2;

    /// <summary>
    /// Empty by default, so no reply times exist until they are set.
    /// </summary>
    public int[] ReplyMinutes { get; set; } = Array.Empty<int>();

    public double WishPercent { get; set; } = 40;
    public double PartyPercent { get; set; } = 15;

    /// The loyalty (points) for a kept, changed, or wish-met confirmation.
    public double ConfirmLoyalty { get; set; } = 1;
    /// <summary>
    /// Confirm and wish-met both add 1 by default, and a change takes 1 away.
    /// </summary>
    public double ChangedLoyalty { get; set; } = -1;
    public double WishMetLoyalty { get; set; } = 1;
    /// <summary>
    /// A whole number of minutes, defaulting to 15.
    /// </summary>
    public int KeptWithinMinutes { get; set; } = 15;
}

/// <summary>
/// How well the two ends have been keeping each other out of trouble, and what that is worth.
/// </summary>
public sealed class RapportOptions
{
    public bool Enabled { get; set; }

    /// How many of a client's own past flights are read, and where warm and cool begin.
    public int Window { get; set; } = 10;
    public int WarmFrom { get; set; } = 3;
    /// <summary>
    /// Readings can be negative. With the defaults, 3 and above is warm, under -1 is cool, and -1
    /// through 2 is neither.
    /// </summary>
    public int CoolUnder { get; set; } = -1;

    /// <summary>
    /// Points, defaulting to 10.
    /// </summary>
    public double SharePoints { get; set; } = 10;
}

/// <summary>
/// Gestures a client's notes carry: notes, gifts and milestones.
/// </summary>
public sealed class GestureOptions
{
    public bool Enabled { get; set; }

    public int WindowDays { get; set; } = 14;

    /// The loyalty (points) each gesture is worth.
    public double NoteLoyalty { get; set; } = 1;
    /// <summary>
    /// A gift is worth three notes by default.
    /// </summary>
    public double GiftLoyalty { get; set; } = 3;

    /// The gift amount in USD for each band.
    public Dictionary<string, decimal> GiftUsdByBand { get; set; } = new();

    /// <summary>
    /// In days, like WindowDays above, which is 14.
    /// </summary>
    public int CooldownDays { get; set; } = 30;

    public double LikesAttentionBonus { get; set; } = 1;

    /// The trip counts and years that earn a milestone.
    public int[] MilestoneTrips { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Both milestone arrays start empty, so no count or year earns a milestone until one is
    /// listed.
    /// </summary>
    public int[] MilestoneYears { get; set; } = Array.Empty<int>();
}

/// <summary>
/// The assistant's asks of a client, each with one-tap replies.
/// </summary>
public sealed class AssistantOptions
{
    /// <summary>
    /// The asks below have no switch of their own; AssistantOn governs them all.
    /// </summary>
    public bool Enabled { get; set; }

    /// The replies it offers, in minutes.
    public int[] ReplyMinutes { get; set; } = Array.Empty<int>();

    public PlansAskOptions Plans { get; set; } = new();

    public PrefersAskOptions Prefers { get; set; } = new();

    public DayBeforeOptions DayBefore { get; set; } = new();

    public QuoteAskOptions Quote { get; set; } = new();

    public ThanksOptions Thanks { get; set; } = new();
}

/// <summary>
/// The ask about a job the client has said nothing about.
/// </summary>
public sealed class PlansAskOptions
{
    public int CooldownDays { get; set; } = 30;
    /// <summary>
    /// Cooldown and horizon both default to 30 days.
    /// </summary>
    public int HorizonDays { get; set; } = 30;

    public double FirstCallHours { get; set; } = 24;
}

/// <summary>
/// The ask about what a client prefers.
/// </summary>
public sealed class PrefersAskOptions
{
    /// <summary>
    /// Half the Plans cooldown by default.
    /// </summary>
    public int CooldownDays { get; set; } = 14;
}

/// <summary>
/// The day-before-departure call.
/// </summary>
public sealed class DayBeforeOptions
{
    public double Percent { get; set; } = 10;
    /// <summary>
    /// FromHours defaults above ToHours (24 and 4), and AnswerHours of 3 is shorter than that span.
    /// </summary>
    public double FromHours { get; set; } = 24;
    public double ToHours { get; set; } = 4;
    public double AnswerHours { get; set; } = 3;
    public double PartyPercent { get; set; } = 30;

    /// <summary>
    /// Empty by default; the agree and decline loyalty defaults are +1 and -1.
    /// </summary>
    public int[] ShiftMinutes { get; set; } = Array.Empty<int>();
    public double AgreeLoyalty { get; set; } = 1;
    public double DeclineLoyalty { get; set; } = -1;
}

/// <summary>
/// The quote ask.
/// </summary>
public sealed class QuoteAskOptions
{
    /// A client below this loyalty is never given a quote.
    public double LoyaltyFrom { get; set; } = 50;

    /// <summary>
    /// A percent on a 0 to 100 scale.
    /// </summary>
    public double WeeklyPercent { get; set; } = 35;

    /// The lead in days an ask is sent with.
    public int[] LeadDays { get; set; } = Array.Empty<int>();

    public double AnswerHours { get; set; } = 24;

    /// The band that is asked about, as a share of the going rate.
    public double MinPercent { get; set; } = 90;
    /// <summary>
    /// The band runs from 90 to 120 percent of the going rate by default.
    /// </summary>
    public double MaxPercent { get; set; } = 120;

    public double OddsAtLeast { get; set; } = 95;
    public double OddsAtMarket { get; set; } = 75;
    /// <summary>
    /// The odds fall from 95 at least, through 75 at market, to 20 at most.
    /// </summary>
    public double OddsAtMost { get; set; } = 20;

    public double LikelyFromPercent { get; set; } = 70;
    /// <summary>
    /// The same defaults as MoveTime's likely and unlikely settings, but these are separate
    /// settings.
    /// </summary>
    public double UnlikelyUnderPercent { get; set; } = 40;

    /// <summary>
    /// Matches the Plans ask's default of 24 hours.
    /// </summary>
    public double FirstCallHours { get; set; } = 24;
}

/// <summary>
/// The short thank-you sent to a client whose last leg has landed.
/// </summary>
public sealed class ThanksOptions
{
    /// The USD amount for each band.
    public Dictionary<string, decimal> UsdByBand { get; set; } = new();

    /// <summary>
    /// In days, longer than the gesture and assistant cooldowns.
    /// </summary>
    public int CooldownDays { get; set; } = 60;

    /// <summary>
    /// An int, unlike the double loyalty settings elsewhere.
    /// </summary>
    public int MaxPoints { get; set; } = 3;
}
