/*
 * Declares the three card plays and the settings CardPlays reads for them: the loyalty bar, base
 * chance, gain per loyalty point and wait shared by every play, an extra window for offers and a
 * loyalty value for vouches, plus the switch, temperament swing, percentage bounds and odds bands
 * that apply to all three.
 */
using System.Text.Json.Serialization;

namespace BelveRo.Core.Clients;

/// <summary>The three things the business card at the desk is good for: a trip they would say yes to, someone new of theirs, and how well your bid is spoken of.</summary>
public enum CardPlay { OfferTrip, Introduction, Vouch }

/// <summary>The percentage a card play gives. MinLoyalty is read by CardPlays as the bar each play has to clear, no matter which one it is.</summary>
public class CardPlayOptions
{
    /// <summary>
    /// With the defaults, a client at loyalty 40 starts at 50 percent and gains one point per
    /// loyalty point above that, before temperament and the clamp.
    /// </summary>
    public double MinLoyalty { get; set; } = 40;
    public double BaseYesPercent { get; set; } = 50;
    public double YesPerLoyaltyPoint { get; set; } = 1;
    /// <summary>
    /// The wait counts only from this play's own last use.
    /// </summary>
    public double WaitDays { get; set; } = 14;
}

/// <summary>The settings for asking a client to offer a trip, with a window in days of its own.</summary>
public sealed class CardOfferOptions : CardPlayOptions
{
    public double WindowDays { get; set; } = 14;
}

/// <summary>The settings for asking a client to put in a word for you, with the loyalty points it is worth.</summary>
public sealed class CardVouchOptions : CardPlayOptions
{
    public double LoyaltyPoints { get; set; } = 10;
}

/// <summary>How the three questions are asked: whether they can be, how agreeable clients are, and the settings of each play.</summary>
public sealed class CardPlaysOptions
{
    /// <summary>
    /// The configuration section name is kept alongside the options it names.
    /// </summary>
    public const string SectionName = "CardPlays";

    /// <summary>
    /// When false, Blocked closes every play before any other check.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Swing either way for one client. Small, but not nothing: two clients at the same loyalty are not the same client.</summary>
    public double TemperamentPoints { get; set; } = 15;

    /// <summary>However soft or hard the client, the road is never certain nor closed: a hopeful ask always has some chance, and an unlikely one always a little.</summary>
    public double MinYesPercent { get; set; } = 10;
    /// <summary>
    /// This is the upper end of the clamp on YesPercent and MinYesPercent is the lower end, so the
    /// defaults keep every ask between 10 and 95 percent.
    /// </summary>
    public double MaxYesPercent { get; set; } = 95;
    /// <summary>From this percentage the odds read Likely; under UnlikelyUnderPercent they read Unlikely, and Maybe in between.</summary>
    public double LikelyFromPercent { get; set; } = 70;
    public double UnlikelyUnderPercent { get; set; } = 40;

    /// <summary>The settings of each play.</summary>
    public CardOfferOptions Offer { get; set; } = new();
    /// <summary>
    /// Introduction uses only the shared settings and has no extras of its own.
    /// </summary>
    public CardPlayOptions Introduction { get; set; } = new();
    public CardVouchOptions Vouch { get; set; } = new();

    /// <summary>
    /// Any value other than OfferTrip or Introduction maps to Vouch, matching the default branches
    /// in CardPlays.
    /// </summary>
    public CardPlayOptions Of(CardPlay play) => play switch { CardPlay.OfferTrip => this.Offer, CardPlay.Introduction => this.Introduction, _ => this.Vouch };
}

/// <summary>
/// One event the client would go to, with the sentence that gives their reason; Fits builds these
/// and OfferRow and OfferTrip read them.
/// </summary>
public sealed record EventFit(Events.RealEvent Event, string Why);
