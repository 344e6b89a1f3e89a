/*
 * Pure helpers for rival offers. They sort candidate clients into a play order, price the offer
 * from the operator's style and the client's spend, and word the messages shown to the player.
 * Rebate rounds half away from zero to whole dollars: 3% of $250 is 7.5, which gives $8. The line
 * builders format their figures with invariant culture and fixed US-dollar formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BelveRo.Core.Operators;

namespace BelveRo.Core.Clients;

/// <summary>
/// Who gets played for, and what the play is worth. Which clients, in
/// which order, and what each of their usual operators offers
/// instead. No clock and no random source, so the same lists create the
/// same events.
/// </summary>
public static class ClientCourting
{
    /// <summary>
    /// The play order, in three groups. Willing: a factor over one and
    /// a unit value below the factor less one. Promiscuous: a factor
    /// under one and a unit value at or above it. Everyone else is
    /// indifferent. Willing come first, then indifferent, then
    /// promiscuous. The caller picks at most one.
    ///
    /// The order inside each group is the caller's.
    /// </summary>
    public static IReadOnlyList<System.Guid> Order(
        IReadOnlyList<(System.Guid Client, double Pf)> inLoyaltyOrder,
        System.Func<System.Guid, double> unit)
    {
        // One list per group. Clients are appended in input order, so each group keeps the
        // caller's order.
        var willing = new List<System.Guid>();
        var indifferent = new List<System.Guid>();
        var promiscuous = new List<System.Guid>();
        foreach ((var client, var pf) in inLoyaltyOrder)
        {
            // Pf 1.5 with unit 0.3 is willing, since 0.3 < 0.5; with unit 0.6 it falls through to
            // indifferent. The unit callback runs at most once per client and never when Pf is
            // exactly 1, which always lands in indifferent.
            if (pf > 1 && unit(client) < pf - 1)
            {
                willing.Add(client);
            }
            else if (pf < 1 && unit(client) >= pf)
            {
                // Pf 0.8 with unit 0.9 lands here, because 0.9 >= 0.8; with unit 0.5 it is
                // indifferent.
                promiscuous.Add(client);
            }
            else
            {
                indifferent.Add(client);
            }
        }

        // Builds one new list with the groups in order: willing, then indifferent, then
        // promiscuous.
        return [.. willing, .. indifferent, .. promiscuous];
    }

    /// <summary>
    /// The discount a rival offers to a client whose usual operator is
    /// the one flying them: that operator's notch, by its own style.
    /// Null when the style is not on the menu, which leaves the client
    /// alone.
    /// </summary>
    public static double? PercentFor(OperatorStyle style, CourtingPlayOptions o) =>
        o.PercentByStyle.TryGetValue(style.ToString(), out var p) && p > 0 ? p : null;

    /// <summary>
    /// What percent of a client's spend is, whole dollars.
    /// </summary>
    public static decimal Rebate(decimal spend, double percent) =>
        spend <= 0 || percent <= 0 ? 0 : decimal.Round(spend * (decimal)percent / 100, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Percent and hours use the 0.# format, so 6 prints as 6 and 7.5 as 7.5. The rival and
    /// shops-around phrases appear only when their flags are set.
    /// </summary>
    public static string PlayLine(
        string operatorName, string client, double percent, double answerHours, bool rival = false, bool shopsAround = false) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{operatorName}{(rival ? ", your rival," : "")} has offered {client} {percent:0.#}% off to move their flights. Match it, sweeten it or let them go, within {answerHours:0.#} hours.{(shopsAround ? " They shop around." : "")}");

    /// <summary>
    /// Loyalty changes print with an explicit sign, such as +3 or -15, and zero prints as +0. The
    /// Matched wording leaves out the loyalty figure, and any status other than the three named
    /// ones gets the unanswered wording.
    /// </summary>
    public static string AnsweredLine(RivalOfferStatus status, string client, string operatorName, decimal rebate, double loyaltyChange) => status switch
    {
        RivalOfferStatus.Matched =>
            $"You matched {operatorName}'s offer to {client}: a {Usd(rebate)} rebate, and they stay.",
        RivalOfferStatus.Sweetened =>
            string.Create(CultureInfo.InvariantCulture,
                $"You sweetened your answer to {operatorName}'s offer to {client}: a {Usd(rebate)} rebate, {loyaltyChange:+0.#;-0.#} loyalty."),
        RivalOfferStatus.LetGo =>
            string.Create(CultureInfo.InvariantCulture,
                $"You let {client} go to {operatorName}: {loyaltyChange:+0.#;-0.#} loyalty."),
        _ =>
            string.Create(CultureInfo.InvariantCulture,
                $"You didn't answer {operatorName}'s offer to {client} in time: {loyaltyChange:+0.#;-0.#} loyalty, and they go."),
    };

    /// <summary>
    /// The company is added in brackets only when it is neither null nor empty.
    /// </summary>
    public static string LetDownLine(string client, string? clientCompany, string route) =>
        $"{client}{(clientCompany is { Length: > 0 } company ? $" ({company})" : "")} has been let down by their usual operator and asks you instead: {route} is offered to you only, on the Charter board.";

    /// <summary>
    /// A count of one reads as "once"; any other count, zero included, reads as "N times".
    /// </summary>
    public static string NeglectedLine(string client, int tripsFlown, string operatorName, string route) =>
        $"{client}, who flew with you {(tripsFlown == 1 ? "once" : $"{tripsFlown} times")}, is flying with {operatorName} from {route}.";

    /// <summary>
    /// Always en-US currency with no decimals, so 1200 prints as $1,200 whatever the current
    /// culture.
    /// </summary>
    private static string Usd(decimal amount) => amount.ToString("C0", CultureInfo.GetCultureInfo("en-US"));
}
