/*
 * Stores one naming culture's word lists and derives feminine family names by trying its suffix
 * substitutions in list order. A family's mix of cultures is held as weighted parts, and a single
 * culture gets weight 1.
 */
namespace BelveRo.Core.Names;

/// <summary>
/// Western-register word-tables for sampling <i>personal</i> names. Conlangs generate their own;
/// a name family may mix several cultures.
/// </summary>
public sealed record NameCulture(
    string Id, string Style, IReadOnlyList<string> First, IReadOnlyList<string> Male,
    IReadOnlyList<string> Female, IReadOnlyList<string> Last,
    IReadOnlyList<(string From, string To)> FemaleRule, bool FamilyFirst)
{
    /// <summary>
    /// True when the culture has both male and female name lists (then gender picks the list). A culture with
    /// one list takes that list regardless of gender.
    /// </summary>
    public bool Gendered => Male.Count > 0 && Female.Count > 0;

    /// <summary>
    /// The feminine form of a family name by this culture's preview-grade gendering rule: the first matching
    /// suffix substitution (Russian -ов→ова, -ский→ская…); a name matching no rule is returned unchanged.
    /// A rough approximation of a feminine family of that stem, not the attested feminine surname.
    /// </summary>
    public string FemaleForm(string last)
    {
        // Rules are tried in list order and the first ordinal, case-sensitive suffix match wins,
        // so a longer suffix must come before a shorter one it ends with. For example, "Иванов"
        // with ("ов", "ова") drops two characters and becomes "Иванова". An empty From matches
        // every name.
        foreach (var (from, to) in FemaleRule)
            if (last.EndsWith(from, StringComparison.Ordinal))
                return string.Concat(last.AsSpan(0, last.Length - from.Length), to);
        // This is reached when no rule matches or the rule list is empty.
        return last;
    }
}

/// <summary>One family's name-culture mix.</summary>
/// <param name="Parts">Each part's culture id and its non-negative share.</param>
public sealed record CultureMix(IReadOnlyList<(string Culture, double Weight)> Parts)
{
    /// <summary>All of a family's households come from one culture, weight 1.</summary>
    public static CultureMix Of(string culture) => new([(culture, 1.0)]);
}
