/*
 * Decides how clients react to being noticed in the world. DiscretionOf draws a percentage from
 * ClientLife.Roll, keyed by the client id and the label "discretion", and places it in the group's
 * blend. ShareLoyalty turns that discretion into a signed loyalty change. ShareNotice words that
 * change before a share and ShareLine after it. Notable and ArrivalLine separately decide which
 * events count and word the arrival notice.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>
/// Client-stories settings: how far client awareness in the world goes. Off by default.
/// Discretion blends per client group, the notable tier floor, the weight and the per-event and
/// per-day caps, and the loyalty a shared flight moves.
/// </summary>
public sealed class ClientStoriesOptions
{
    /// <summary>
    /// Name of the settings section these options belong to; the colon separates nested section
    /// names.
    /// </summary>
    public const string SectionName = "News:ClientStories";

    public bool Enabled { get; set; }

    /// <summary>Discretion blends by client group name; a group missing here uses
    /// <see cref="DiscretionShare.Default"/>.</summary>
    public Dictionary<string, DiscretionShare> Discretion { get; set; } = new();

    /// <summary>The lowest event tier counted notable. Defaults to tier A.</summary>
    public string MinEventTier { get; set; } = "A";

    /// <summary>Most awards one person can win at one event. Defaults to three.</summary>
    public int MaxPerEvent { get; set; } = 3;

    /// <summary>Most awards one person can win in a day. Defaults to eight.</summary>
    public int MaxPerDay { get; set; } = 8;

    /// <summary>The weight a client's discretion adds to the client's own priority share mixing.
    /// Defaults to 40.</summary>
    public int Weight { get; set; } = 40;

    /// <summary>The loyalty a private client loses when their flight is shared. Defaults to 4.</summary>
    public double ShareMindLoyalty { get; set; } = 4.0;

    /// <summary>
    /// The loyalty a client who likes attention gains when their flight is shared. Defaults to 3.
    /// For both loyalty values the sign is ignored, because ShareLoyalty and ShareNotice take the
    /// absolute value.
    /// </summary>
    public double ShareEnjoyLoyalty { get; set; } = 3.0;
}

/// <summary>One client group's discretion blend: the two chances its archetypes roll against,
/// percentages out of 100.</summary>
public sealed class DiscretionShare
{
    /// <summary>
    /// Chance, out of 100, that a client in this group rolls Private.
    /// </summary>
    public double PrivatePercent { get; set; }

    /// <summary>
    /// Chance, out of 100, of Likes attention, stacked above PrivatePercent. Whatever the two leave
    /// below 100 is Neutral, and if they sum past 100 no roll lands on Neutral.
    /// </summary>
    public double AttentionPercent { get; set; }

    public static readonly DiscretionShare Default = new() { PrivatePercent = 20, AttentionPercent = 15 };
}

/// <summary>
/// Stateless helpers; every method takes its options as an argument.
/// </summary>
public static class ClientStories
{
    // Tier letters by importance, loudest first.
    private const string Tiers = "SABCDEF";

    /// <summary>A client's discretion, rolled once: a seeded roll against the client's group's blend
    /// of 20 percent Private, 15 percent Likes attention, 65 percent Neutral by default.</summary>
    public static Discretion DiscretionOf(Guid clientId, ClientGroup group, ClientStoriesOptions o)
    {
        // Looks up by the enum member's name. With the default dictionary comparer the keys must
        // match that name exactly, including case.
        var share = o.Discretion.TryGetValue(group.ToString(), out var mixed) ? mixed : DiscretionShare.Default;
        // Scaled to a percentage so it compares directly with the blend's percentages.
        var roll = ClientLife.Roll(clientId, "discretion").NextDouble() * 100.0;
        if (roll < share.PrivatePercent)
        {
            return Discretion.Private;
        }

        // With the default blend, a roll of 10 is Private, 27 is Attention (20 <= 27 < 35) and 50
        // is Neutral.
        return roll < share.PrivatePercent + share.AttentionPercent ? Discretion.Attention : Discretion.Neutral;
    }

    /// <summary>True for an event at the chosen tier or louder (default tier A).</summary>
    public static bool Notable(string? tier, string? minTier)
    {
        // Only the first letter counts, in either case, so "a+" reads as A. An empty tier, or a
        // letter outside SABCDEF, gives -1 and is never notable.
        var level = string.IsNullOrEmpty(tier)
            ? -1
            : Tiers.IndexOf(char.ToUpperInvariant(tier[0]));
        // A missing floor falls back to A. An unknown floor letter gives -1, which makes every
        // event not notable.
        var floor = string.IsNullOrEmpty(minTier)
            ? Tiers.IndexOf('A')
            : Tiers.IndexOf(char.ToUpperInvariant(minTier[0]));
        // A lower index is louder, so notable means an index at or below the floor. With floor A
        // (1), S (0) and A (1) pass and B (2) fails.
        return level >= 0 && floor >= 0 && level <= floor;
    }

    /// <summary>The notice line for an arrival at a notable event; an unnamed operator reads as a
    /// private charter operator.</summary>
    public static string ArrivalLine(
        string client,
        string? clientCompany,
        string airportIcao,
        string eventName,
        string? flownBy)
    {
        // The company is added in parentheses only when given, as in "Client (Company)".
        var who = string.IsNullOrEmpty(clientCompany) ? client : client + " (" + clientCompany + ")";
        // Invariant culture keeps the interpolation free of local formatting.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{who} landed at {airportIcao} for {eventName}, flown by {(string.IsNullOrEmpty(flownBy) ? "a private charter operator" : flownBy)}");
    }

    /// <summary>A client's loyalty response to a share of their flight: mind is worth minus
    /// ShareMind, do not care is zero, like someone to share is plus ShareEnjoy.</summary>
    public static double ShareLoyalty(Discretion d, ClientStoriesOptions o) => d switch
    {
        Discretion.Private => -Math.Abs(o.ShareMindLoyalty),
        Discretion.Attention => Math.Abs(o.ShareEnjoyLoyalty),
        _ => 0.0,
    };

    /// <summary>The display name of a discretion; null for neutral.</summary>
    public static string? DiscretionName(Discretion d) => d switch
    {
        Discretion.Private => "Private",
        Discretion.Attention => "Likes attention",
        _ => null,
    };

    /// <summary>The disclosure a share carries before it is offered, so a player weighs the
    /// loyalty each way: private costs minus ShareMind, attention earns plus ShareEnjoy, neutral
    /// gets none (null).</summary>
    public static string? ShareNotice(string client, Discretion d, ClientStoriesOptions o) => d switch
    {
        Discretion.Private => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{client} values their privacy: sharing this flight costs {Math.Abs(o.ShareMindLoyalty):0.#} loyalty. The page names no one, but it shows the route and the day."),
        Discretion.Attention => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{client} would enjoy seeing this flight shared: it earns about {Math.Abs(o.ShareEnjoyLoyalty):0.#} loyalty."),
        _ => null,
    };

    /// <summary>The client sheet's reaction line: the reason and its signed loyalty change.</summary>
    public static string ShareLine(string client, Discretion d, string route, double loyaltyChange)
    {
        // The two-section format always shows a sign and at most one decimal: 3 gives "+3", -2.5
        // gives "-2.5", and zero uses the first section and gives "+0".
        var change = loyaltyChange.ToString("+0.#;-0.#", System.Globalization.CultureInfo.InvariantCulture);
        // The wording follows the discretion, not the sign of loyaltyChange, and the neutral line
        // leaves the change out.
        return d switch
        {
            Discretion.Private => $"{client} minded seeing the {route} flight shared: {change} loyalty",
            Discretion.Attention => $"{client} enjoyed seeing the {route} flight shared: {change} loyalty",
            _ => $"{client} didn't mind the {route} flight being shared",
        };
    }
}
