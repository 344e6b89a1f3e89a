/*
 * Decides what a finished trip does to a client's reputation with the operator. Kind grades the
 * trip as great, bad or neither. TwoReferrals, Contact and ContactLoss then decide how a word
 * spreads, with the random picks drawn from ClientLife.Roll keyed on the trip id and a label.
 * HeardBad and ReferralFactor read only the HeardBadUntilUtc on a relation. Notable and PublicLine
 * pick and phrase the public notice, if any, for a trip.
 */
using System.Globalization;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>Guest word of mouth: what a finished trip spreads for a client, how much loyalty a bad word costs, and the public lines notable trips print.</summary>
public sealed class WordOfMouthOptions
{
    /// <summary>The whole module; off leaves every number unchanged.</summary>
    public bool Enabled { get; set; }

    /// <summary>The loyalty a bad word costs, as [min, max]; 5 to 10 when ContactLoyaltyLoss isn't a valid range.</summary>
    public double[] LossRange => ContactLoyaltyLoss is [var min, var max] && max >= min && min >= 0 ? ContactLoyaltyLoss : [5, 10];

    /// <summary>Comfort at or above this makes an on-time delivered trip's word great.</summary>
    public double GreatMinComfort { get; set; } = 4.5;

    /// <summary>Loyalty at or above which a great trip spreads by way of two referrals.</summary>
    public double TwoReferralsFromLoyalty { get; set; } = 80;

    /// <summary>Days before the second referral follows.</summary>
    public double SecondReferralAfterDays { get; set; } = 7;

    /// <summary>Comfort at or below this makes a delivered trip's word bad.</summary>
    public double BadMaxComfort { get; set; } = 2.0;

    /// <summary>The loyalty a bad word costs the contact who heard it, as [min, max].</summary>
    public double[] ContactLoyaltyLoss { get; set; } = [];

    /// <summary>How long a client stays down on you after bad word.</summary>
    public double HeardBadDays { get; set; } = 60;

    /// <summary>The percentage of their referral chance kept while they're down on you.</summary>
    public double HeardBadReferralPercent { get; set; } = 50;

    /// <summary>How many public lines print a day.</summary>
    public int PublicPerDay { get; set; } = 3;

    /// <summary>The weight of a public line.</summary>
    public int PublicWeight { get; set; } = 35;

    /// <summary>A flight scoring at least this comfort is perfect.</summary>
    public double PerfectComfort { get; set; } = 5;

    /// <summary>Planned fuel stops that make a trip long-haul (at least 1).</summary>
    public int LongHaulStops { get; set; } = 2;
}

/// <summary>
/// Stateless rules; every threshold comes from the options passed in.
/// </summary>
public static class WordOfMouth
{
    /// <summary>
    /// Both the client-life switch and its word-of-mouth switch must be on. Null options count as
    /// off.
    /// </summary>
    public static bool On(ClientLifeOptions? o) => o is { Enabled: true, WordOfMouth.Enabled: true };

    /// <summary>What word a finished trip spreads: bad when missed or uncomfortable, great when delivered on time in comfort, otherwise none.</summary>
    public static WordKind Kind(Trip trip, TripOutcome outcome, bool late, double? comfort, WordOfMouthOptions o, decimal penalty = 0m)
    {
        // A trip that ClientLife.Takes rejects spreads no word at all.
        if (!ClientLife.Takes(trip)) return WordKind.None;
        // The missed check runs first, so a missed trip is bad whatever its comfort score.
        if (ClientLifeEvents.Missed(outcome, penalty)) return WordKind.Bad;
        if (outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate)
        {
            // A late delivery can still turn bad on comfort. A null comfort can make a trip
            // neither bad nor great.
            if (comfort is { } ck && ck <= o.BadMaxComfort) return WordKind.Bad;
            // Great needs an on-time, plain Delivered outcome. With the defaults, comfort 4.6
            // gives Great, while comfort 3 gives None.
            if (!late && outcome == TripOutcome.Delivered && comfort is { } c && c >= o.GreatMinComfort) return WordKind.Great;
        }
        return WordKind.None;
    }

    /// <summary>Whether a great trip spreads by way of two referrals: only from loyal enough clients.</summary>
    public static bool TwoReferrals(WordKind kind, double loyalty, WordOfMouthOptions o) => kind == WordKind.Great && loyalty >= o.TwoReferralsFromLoyalty;

    /// <summary>How much of their referral chance a client keeps: word still passes, at a discount, while they're down on you.</summary>
    public static double ReferralFactor(ClientRelation relation, DateTime nowUtc, ClientLifeOptions o)
        => On(o) && (relation.HeardBadUntilUtc is { } t && t > nowUtc)
            ? Math.Clamp(o.WordOfMouth.HeardBadReferralPercent, 0, 100) / 100
            : 1;

    /// <summary>Are they down on you.</summary>
    public static bool HeardBad(ClientRelation? relation, DateTime nowUtc) => relation is { HeardBadUntilUtc: { } t } && t > nowUtc;

    /// <summary>Who hears the word: one of the contacts, picked by the trip's roll; none when there are no contacts.</summary>
    public static Guid? Contact(Guid tripId, IReadOnlyList<Guid> contacts)
        => contacts.Count == 0 ? null : contacts.Order().ElementAt(ClientLife.Roll(tripId, "word:contact").Next(contacts.Count));

    /// <summary>How much loyalty the bad word costs the contact: rolled within the loss range, to one decimal.</summary>
    public static double ContactLoss(Guid tripId, WordOfMouthOptions o)
    {
        // LossRange falls back to [5, 10] whenever the configured pair isn't a valid range.
        var (min, max) = (o.LossRange[0], o.LossRange[1]);
        // A roll of 0.42 on the range [5, 10] gives 5 + 0.42 × 5 = 7.1. When min equals max the
        // result is always min.
        return Math.Round(min + ClientLife.Roll(tripId, "word:loss").NextDouble() * (max - min), 1);
    }

    /// <summary>The line a spread word prints: the route, who heard about the client's trip, and what loyalty it cost.</summary>
    public static string HeardLine(string route, string? contact, string client, double? loss)
        => $"Word got around after {route}: {contact} heard about {client}'s trip" + (loss is { } l ? string.Create(Us, $" (−{l:0.#} loyalty).") : ".");

    // Notable public trips: something to talk about publicly.

    /// <summary>What makes a trip notable: a missed well-known client, a perfect flight, a long haul, or a top client.</summary>
    public static NotableKind Notable(Trip trip, TripOutcome outcome, double? comfort, bool topClient, bool wellKnown, WordOfMouthOptions o, decimal penalty = 0m)
    {
        // The checks run in priority order: a missed trip, then a perfect flight, then a long
        // haul, then a top client.
        if (!ClientLife.Takes(trip)) return NotableKind.None;
        // A missed trip is notable only when the client is well known; otherwise it stops here
        // with None.
        if (ClientLifeEvents.Missed(outcome, penalty)) return wellKnown ? NotableKind.MissedWellKnown : NotableKind.None;
        // A late delivery or any other outcome is never notable.
        if (outcome != TripOutcome.Delivered) return NotableKind.None;
        // The 1e-9 tolerance lets a score that lands a hair under PerfectComfort, through
        // floating-point error, still count as perfect.
        if (comfort is { } c && c >= o.PerfectComfort - 1e-9) return NotableKind.Perfect;
        // A LongHaulStops below 1 is treated as 1. With the default 2, a trip with 2 planned stops
        // is LongHaul unless it was perfect.
        if (trip.PlannedFuelStopCount >= Math.Max(1, o.LongHaulStops)) return NotableKind.LongHaul;
        return topClient ? NotableKind.TopClient : NotableKind.None;
    }

    /// <summary>
    /// Phrases one public sentence for a notable kind, using generic wording when the client or
    /// company name is null. None gives an empty string.
    /// </summary>
    public static string PublicLine(NotableKind kind, string? client, string? company, Trip trip)
    {
        // name starts a sentence and person sits mid-sentence, so only the casing differs. Missed
        // and top-client kinds call an unnamed client well known.
        var name = client ?? (kind is NotableKind.MissedWellKnown or NotableKind.TopClient ? "A well-known client" : "A client");
        var person = client ?? (kind is NotableKind.MissedWellKnown or NotableKind.TopClient ? "a well-known client" : "a client");
        // The fallback operator name is lower case. Capital raises it wherever the name opens the
        // sentence.
        var by = company ?? "a charter operator";
        var o = trip.OriginIcao; var d = trip.DestinationIcao;
        return kind switch
        {
            NotableKind.MissedWellKnown => $"{Capital(by)} missed {(client is null ? person + "'s" : client + "'s")} booking, {o} to {d}.",
            NotableKind.Perfect => $"{name} rated a flight {o} to {d} perfect, flown by {by}.",
            NotableKind.LongHaul => string.Create(Us, $"{Capital(by)} flew {person} {o} to {d}, by way of {trip.PlannedFuelStopCount} fuel stops."),
            NotableKind.TopClient => $"{name} flew {o} to {d} with {by}.",
            _ => ""
        };
    }

    /// <summary>
    /// An empty string is returned as is, since s[0] would throw on it.
    /// </summary>
    static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// The invariant culture keeps number formats fixed, so a loss of 6.8 prints "−6.8" and 7.0
    /// prints "−7".
    /// </summary>
    static readonly CultureInfo Us = CultureInfo.InvariantCulture;
}
