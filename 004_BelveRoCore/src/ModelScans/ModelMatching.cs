/*
 * Resolves a model's keys to a library type name by trying three alias rules in a fixed order:
 * exact key, then package, then title. Each rule looks only at aliases naming that identifier,
 * matched ordinally. "Not this type" aliases add to one blocked set that carries into later rules,
 * and the first unblocked positive alias wins. Describe turns the resulting rule into plain words.
 */
namespace BelveRo.Core.ModelScans;

/// <summary>
/// How a submission was resolved to a library type — the staff-review page names the rule so a
/// volunteer can tell a confident match from a guess.
/// </summary>
public enum ModelMatchRule
{
    /// <summary>
    /// No match at all.
    /// </summary>
    None,

    /// <summary>
    /// An alias for the exact title and package.
    /// </summary>
    Alias,

    /// <summary>
    /// An alias for the package alone.
    /// </summary>
    PackageAlias,

    /// <summary>
    /// An alias for the title alone.
    /// </summary>
    TitleAlias,

    /// <summary>
    /// A match on the ICAO type designator.
    /// </summary>
    Designator,
}

/// <summary>
/// The outcome of resolving a submission against the model aliases. The identifier rules
/// (title and package, package, title) are tried in order, but no rule overrides a "not this type"
/// alias — such aliases only WITHHOLD matches, and what is withheld is named in
/// <see cref="BlockedTypes" />.
/// </summary>
public sealed record ModelMatch(string? TypeName, ModelMatchRule Rule, IReadOnlySet<string> BlockedTypes);

/// <summary>
/// Matches one type's keys against the pack's model aliases — pure and deterministic.
/// </summary>
public static class ModelMatching
{
    /// <summary>
    /// Resolves keys against aliases. Aliases are considered only for their own identifier —
    /// an alias by package decides only what shares that package, never the title.
    /// Every type a "not this type" alias withholds is recorded in the result.
    /// </summary>
    public static ModelMatch Aliases(ModelKeys keys, IEnumerable<ModelAliasEntry> aliases)
    {
        // The aliases are materialised once because each of the three rules filters them again, so
        // a lazy query would otherwise run up to three times.
        IReadOnlyCollection<ModelAliasEntry> list = aliases as IReadOnlyCollection<ModelAliasEntry> ?? aliases.ToList();
        // Blocked names compare case-insensitively while alias values compare ordinally. Blocks
        // found under the key rule stay in force for the package and title rules, so a type
        // withheld by the exact key cannot come back by title.
        HashSet<string> blocked = new(StringComparer.OrdinalIgnoreCase);

        (ModelMatchBy By, string? Value, ModelMatchRule Rule)[] rules =
        [
            (ModelMatchBy.Key, keys.Key, ModelMatchRule.Alias),
            (ModelMatchBy.Package, keys.PackageKey, ModelMatchRule.PackageAlias),
            (ModelMatchBy.Title, keys.TitleKey, ModelMatchRule.TitleAlias),
        ];

        foreach ((ModelMatchBy by, string? value, ModelMatchRule rule) in rules)
        {
            // An absent or empty key skips its rule, so a scan with no package goes straight from
            // the key rule to the title rule.
            if (value is null || value.Length == 0)
            {
                continue;
            }

            // The aliases naming this identifier at all — "not this type" ones decide first,
            // and a positive alias for such a type is dead.
            List<ModelAliasEntry> named = [.. list.Where(a => a.By == by
                && string.Equals(a.Value, value, StringComparison.Ordinal))];
            foreach (ModelAliasEntry a in named.Where(a => a.NotType))
            {
                blocked.Add(a.TypeName);
            }

            // The first positive alias in input order wins, so the caller's ordering breaks ties.
            // Example: package "x" has aliases A, not-A and B; A is blocked, so B is returned with
            // PackageAlias.
            ModelAliasEntry? hit = named.FirstOrDefault(a => !a.NotType && !blocked.Contains(a.TypeName));
            if (hit is not null)
            {
                return new ModelMatch(hit.TypeName, rule, blocked);
            }
        }

        // The blocked set is returned even when nothing matched, so the review still shows what
        // was withheld.
        return new ModelMatch(null, ModelMatchRule.None, blocked);
    }

    /// <summary>
    /// A row's rule spoken plainly for the navigator — "matched by its package", not
    /// "PackageAlias". Empty for anything else.
    /// </summary>
    public static string Describe(ModelMatchRule rule) => rule switch
    {
        ModelMatchRule.Alias => "by its title and package",
        ModelMatchRule.PackageAlias => "by its package",
        ModelMatchRule.TitleAlias => "by its title",
        ModelMatchRule.Designator => "by its ICAO code",
        _ => "",
    };
}
