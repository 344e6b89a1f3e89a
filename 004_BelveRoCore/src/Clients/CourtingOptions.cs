/*
 * Configuration for rival courting: a master switch plus three groups of settings, one for rival
 * offers the player can answer, one for clients whose usual operator lets them down, and one for
 * clients who stopped flying with the company. Each group has its own Enabled flag, which defaults
 * to true, while the master flag defaults to false. The nested groups are built with their
 * defaults along with the outer object, so reading a value such as Play.ChancePercent finds a null
 * group only if one is set to null explicitly. ClientCourting.PercentFor reads the Play group to
 * price an offer.
 */
using System.Collections.Generic;

namespace BelveRo.Core.Clients;

/// <summary>
/// The company is courted by the operators its clients grew around:
/// their rivals play for its frequent flyers, and the clients
/// themselves feel it when the flying stops. The knobs live in
/// <c>requests.courting</c> of operator.json.
/// </summary>
public sealed class CourtingOptions
{
    /// <summary>
    /// Master switch. Off by default, like rivals, which it builds on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Rival-offer settings. ClientCourting.PercentFor looks up the offered discount in its
    /// PercentByStyle map, so an empty map gives no style a discount.
    /// </summary>
    public CourtingPlayOptions Play { get; set; } = new();

    /// <summary>
    /// Let-down settings: a per-client interval between checks and a weekly cap on asking clients
    /// per company.
    /// </summary>
    public CourtingLetDownOptions LetDown { get; set; } = new();

    /// <summary>
    /// Neglect settings: a loyalty floor, an idle span and a gap between two notices for one
    /// client.
    /// </summary>
    public CourtingNeglectedOptions Neglected { get; set; } = new();
}

/// <summary>
/// A rival offer, made to match your usual operator's own discount for
/// the same trip.
/// </summary>
public sealed class CourtingPlayOptions
{
    /// <summary>
    /// Each play is its own switch, so you can turn one off without
    /// giving the player the whole courting package.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// A client who has to be loyal to be played for. A promiscuous
    /// client has no loyalty to break.
    /// </summary>
    public double MinLoyalty { get; set; } = 70;

    /// <summary>
    /// The client flew your usual operator recently enough for a rival
    /// to bother. Beyond this, the usual operator has already given up
    /// on them too.
    /// </summary>
    public double RecentDays { get; set; } = 90;

    /// <summary>
    /// Chance a rival plays, per client, each time it is checked.
    /// </summary>
    public double ChancePercent { get; set; } = 6;

    /// <summary>
    /// A second play for the same client must wait this long.
    /// </summary>
    public double CooldownDays { get; set; } = 10;

    /// <summary>
    /// Once a rival has played for a client and let them go again, that
    /// client is not played for for this long.
    /// </summary>
    public double ClientCooldownDays { get; set; } = 45;

    /// <summary>
    /// The discount a rival offers, as a percentage by the operator's
    /// style name. Your own styles are not in here: your competitors
    /// do not play to match you.
    /// </summary>
    public Dictionary<string, double> PercentByStyle { get; set; } = new();

    /// <summary>
    /// How long the client gives you to answer, in game hours. Letting
    /// the window run out counts as saying nothing, and the client goes.
    /// A player who is offline might still appreciate the chance to
    /// claw client loyalty back from a rival offer, so this is
    /// deliberately long.
    /// </summary>
    public double AnswerHours { get; set; } = 72;

    /// <summary>
    /// The window a matched offer pools over: the client's spend in the
    /// months before the play.
    /// </summary>
    public int SpendMonths { get; set; } = 12;

    /// <summary>
    /// Sweetening costs the rival's percentage plus this much more.
    /// </summary>
    public double SweetenExtraPercent { get; set; } = 3;

    /// <summary>
    /// What sweetening changes, in loyalty.
    /// </summary>
    public double SweetenLoyalty { get; set; } = 3;

    /// <summary>
    /// What letting the client go costs you, in loyalty.
    /// </summary>
    public double LetGoLoyalty { get; set; } = 15;
}

/// <summary>
/// The client's usual operator not handling their needs: slow, or
/// busy on commitments that are not theirs, or simply moved on.
/// </summary>
public sealed class CourtingLetDownOptions
{
    /// <summary>
    /// Separate from Play.Enabled and on by default, so each switch has to be turned off on its
    /// own.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Checked again until it happens; this is how long between
    /// checks for a client.
    /// </summary>
    public double CooldownDays { get; set; } = 3;

    /// <summary>
    /// At most this many clients a week ask, per company. Nobody calls
    /// once a day on the same thing.
    /// </summary>
    public int MaxPerCompanyPerWeek { get; set; } = 2;
}

/// <summary>
/// A client you flew who has not flown with the company for a while.
/// </summary>
public sealed class CourtingNeglectedOptions
{
    /// <summary>
    /// Like the let-down switch, this is on by default and separate from the other groups'
    /// switches.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Uses the same loyalty scale as Play.MinLoyalty, with a lower default of 60 against 70.
    /// </summary>
    public double MinLoyalty { get; set; } = 60;

    /// <summary>
    /// How long without flying before it annoys them.
    /// </summary>
    public double Days { get; set; } = 21;

    /// <summary>
    /// Between two notices for the same client.
    /// </summary>
    public double CooldownDays { get; set; } = 14;
}
