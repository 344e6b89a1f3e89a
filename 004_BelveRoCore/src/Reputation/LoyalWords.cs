/*
 * Picks what a newly loyal client says and formats the logbook line for it. Say tries a phrase
 * keyed to the client's group, falls back to the plain loyal phrase, and passes a fixed sentence
 * for when the templates give nothing.
 */
namespace BelveRo.Core.Reputation;

using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

/// <summary>
/// What a client says when they hand over the business card and become a loyal client: the phrase
/// for their group if the templates have one, the plain loyal phrase otherwise, and a fallback that
/// always says something.
/// </summary>
public static class LoyalWords
{
    public const string Fallback = "We'll reach you next time we need a flight. Phenomenal quality service.";

    public static string Say(MotiveTemplates? templates, Guid clientId, ClientGroup group)
    {
        var key = $"loyal{group}";
        // Missing templates or no phrase for the group both drop to the shared "loyal" key.
        if (templates is null || !templates.Phrases.ContainsKey(key)) key = "loyal";
        return MotiveTemplates.Say(templates, clientId, key, Fallback);
    }

    /// <summary>
    /// The logbook line for a client turning loyal.
    /// </summary>
    public static string Line(string clientName, string words) => $"{clientName} is now a loyal client and gave you their business card: “{words}”";
}
