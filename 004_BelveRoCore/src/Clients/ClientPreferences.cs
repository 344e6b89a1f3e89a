/*
 * Of picks a client's request menu, rolls each request once on a stream seeded from the client,
 * and returns a stable kept set. It optionally scales the chances by LeanFactor, whose input
 * LeanFor builds from the traits and money settings. Requests then turns the kept set into one
 * booking's asks using the caller's random, so asks vary per booking while the kept set does not.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>One planted preference: the request, and whether the client always asks.</summary>
public sealed record KeptPreference(string Request, bool Always);

/// <summary>
/// The preference lean's reading of a client — built once per booking from the client's
/// traits and money truth; null below means no lean.
/// </summary>
public sealed record PreferenceLean(
    IReadOnlyCollection<string> Traits,
    double? Sensitivity,
    double MeanSensitivity);

/// <summary>
/// Client preferences: the kept set, the per-booking "often" roll, and the lean
/// — the request probabilities biased by the client's traits and their sensitivity.
/// Off, or for a client whose inputs are absent, nothing.
/// </summary>
public static class ClientPreferences
{
    /// <summary>The kept preferences — always-asks first, kept up to the cap.</summary>
    public static IReadOnlyList<KeptPreference> Of(
        Client c,
        PreferenceOptions o,
        PreferenceLean? lean = null)
    {
        // An archetype table wins even when a group table exists. The group lookup uses the enum's
        // ToString, so the keys must match those names exactly.
        var table = o.ByArchetype.TryGetValue(c.ArchetypeId, out var one)
            ? one
            : o.ByGroup.TryGetValue(c.Group.ToString(), out var many)
                ? many
                : null;
        if (table is null)
        {
            return [];
        }

        // The salt is the same on every call, so a client's kept set stays the same as long as the
        // table and the lean do.
        var roll = LivesRoll.Of(c.Id, "preferences");
        var kept = new List<KeptPreference>();
        // Ordinal key order fixes which draw goes to which request. Without it, dictionary order
        // could hand the draws to different requests.
        foreach (var (request, probs) in table.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var draw = roll.NextDouble() * 100d;
            // A short probability array counts its missing entries as 0.
            var always = probs.Length > 0 ? probs[0] : 0d;
            var often = probs.Length > 1 ? probs[1] : 0d;
            if (lean is not null)
            {
                var f = LeanFactor(request, lean, o.Leans);
                if (f != 1d)
                {
                    // The sum clamp is what keeps the table's own shares valid.
                    always = Math.Min(always * f, o.Leans.MaxSharePercent);
                    // Example with MaxSharePercent 95 and f = 2: always 30 becomes 60, and often
                    // 40 becomes min(80, 35) = 35, so the shares still sum to 95.
                    often = Math.Min(often * f, Math.Max(0d, o.Leans.MaxSharePercent - always));
                }
            }

            // The draw falls into bands: below always is an always-ask, from always up to always +
            // often is an often-ask, and anything higher keeps nothing.
            if (draw < always)
                kept.Add(new KeptPreference(request, true));
            else if (draw < always + often)
                kept.Add(new KeptPreference(request, false));
        }

        // Maximum "sure things" must stay small, and always-asks sort first.
        return kept.OrderByDescending(k => k.Always).Take(Math.Max(0, o.MaxKept)).ToList();
    }

    /// <summary>A request's lean factor — the per-trait factors multiplied, then sensitivity
    /// on a paid-for request relative to the mean. Exactly 1 changes nothing.</summary>
    public static double LeanFactor(string request, PreferenceLean lean, PreferenceLeanOptions o)
    {
        var f = 1d;
        foreach (var trait in lean.Traits)
            if (o.ByTrait.TryGetValue(trait, out var factors) && factors.TryGetValue(request, out var k))
                f *= k;

        // The price lean needs a known sensitivity, a mean below 1 so the divisor stays positive,
        // and a request listed as paid.
        if (lean.Sensitivity is { } s
            && lean.MeanSensitivity < 1d
            && o.PaidRequests.Contains(request))
        {
            // A client more sensitive than average leans off paid requests; one less sensitive leans
            // on them. The clamp applies only when a [low, high] pair is configured.
            var raw = (1d - s) / (1d - lean.MeanSensitivity);
            // With a mean of 0.5: s = 0.8 gives a raw factor of 0.4, and s = 0.2 gives 1.6. A
            // [0.5, 1.5] clamp turns these into 0.5 and 1.5.
            f *= o.PriceLeanFactor is [var lo, var hi] ? Math.Clamp(raw, lo, hi) : raw;
        }
        return f;
    }

    /// <summary>The client's lean — traits and sensitivity, or null when the lean is off.</summary>
    public static PreferenceLean? LeanFor(
        Client c,
        PreferenceOptions o,
        ClientTraitOptions traits,
        ClientMoneyOptions money)
    {
        // Both switches must be on; a null lean makes Of use the table's chances unchanged.
        if (!o.Enabled || !o.Leans.Enabled)
            return null;
        IReadOnlyCollection<string> those = traits is { Enabled: true }
            ? ClientTraits.Of(c.Id, traits).Select(t => t.Key).ToList()
            : new List<string>();

        // A null result leaves sensitivity null, which skips the price lean. A null money section
        // makes the mean 0.5.
        double? sensitivity = ClientMoney.Traits(c, money)?.Sensitivity;
        return new PreferenceLean(those, sensitivity, money?.MeanSensitivity ?? 0.5d);
    }

    /// <summary>The booking request words this client asks about — kept preferences per their
    /// rolls, plus sometimes a drawn demand the client doesn't keep.</summary>
    public static List<string> Requests(
        Client c,
        PreferenceOptions o,
        IReadOnlyList<string> drawn,
        Func<string, bool> fits,
        Random random,
        PreferenceLean? lean = null)
    {
        var asks = new List<string>();
        // The fits filter runs before any roll. Always-asks consume no random draw, so how many
        // draws a booking takes depends on the kept set.
        foreach (var k in Of(c, o, lean).Where(p => fits(p.Request)))
            if (k.Always || random.NextDouble() * 100d < o.OftenPercent)
                asks.Add(k.Request);

        // The extra roll is taken on every call. It adds the first drawn word not already asked,
        // so the drawn list's order matters, and it adds nothing when every drawn word is already
        // asked.
        if (random.NextDouble() * 100d < o.ExtraRequestPercent
            && drawn.FirstOrDefault(d => !asks.Contains(d)) is { } extra)
        {
            asks.Add(extra);
        }

        return asks;
    }
}
