/*
 * Turns one full-name string into a first name and a surname. A "The … family" string yields an
 * empty first name and the family name. A couple joined by " and " is cut down to what follows the
 * last " and ". The rest is split on spaces: the first token is the first name, and the last token
 * plus any particle words right before it form the surname.
 */
namespace BelveRo.Core.Clients;

/// <summary>
/// Splits a drawn character's full name into (first, last) so the primary contact
/// becomes a real <see cref="BelveRo.Core.Domain.ClientProfile.Person"/>
/// with editable identity fields.
///
/// Why: the model drew the name as one string and the editor couldn't show or
/// change it — the schema had no field. First + last, and an abbreviated first
/// made of initials is the whole first name (not a middle name).
///
/// The split is intentionally rough, the same way the client's own greeting uses
/// the first token: the first token is the first name; the last token is the
/// surname, together with any family-name particles right before it.
/// Not a name-parsing library — a display aid, with the editable Person
/// fields as the real answer.
/// </summary>
public static class PersonName
{
    // Family-name particles that chain into one surname, never the first name.
    // Kept tight — only real connectors, never a first name.
    private static readonly HashSet<string> Particles = new(StringComparer.OrdinalIgnoreCase)
    {
        "al", "el", "bin", "ibn", "de", "del", "della", "der", "den", "di", "da",
        "das", "do", "dos", "du", "la", "le", "van", "von", "ter", "te", "dela",
        "mac", "st.",
    };

    /// <summary>
    /// Returns (first, last). First is the first name; last is the surname, which
    /// begins at the run of family-name particles before the last token so a
    /// multi-part surname stays whole rather than being split mid-surname.
    /// Empty pieces when the input has nothing to give (a blank outside draw).
    /// </summary>
    public static (string First, string Last) Split(string name)
    {
        // Trimming first lets the family and couple checks match despite stray outer spaces.
        var full = name.Trim();
        // "The ... family" — a household drawn as one "person". The household is
        // one record under one name: first = "", last = what sits between the tags.
        if (full.StartsWith("The ", StringComparison.OrdinalIgnoreCase)
            && full.EndsWith(" family", StringComparison.OrdinalIgnoreCase)
            && full.Length > "The  family".Length)
            return ("", full[4..^7].Trim());
        // "A and B Surname": a couple/duo drawn as one "person". The email default
        // and every text line would otherwise take the whole string. Whatever follows
        // the last " and " is the person whose name is used, family name included.
        var and = full.LastIndexOf(" and ", StringComparison.Ordinal);
        // The match is ordinal and case-sensitive, so " And " does not split; "X and Y van Z"
        // keeps "Y van Z".
        if (and >= 0) full = full[(and + 5)..];
        var parts = full.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank or all-space name gives two empty pieces.
        if (parts.Length == 0) return ("", "");
        // A single token is taken as a first name with no surname.
        if (parts.Length == 1) return (parts[0], "");
        // Walk back over surname particles to find where the surname begins:
        // first token is always the first name; then take the longest trailing
        // run of particle tokens as part of the surname.
        int start = parts.Length - 1;
        while (start > 1 && Particles.Contains(parts[start - 1])) start--;
        // "Y van der Z" walks back from Z over "der" and "van" to give ("Y", "van der Z"). The
        // walk never reaches the first token, so "de Z" gives ("de", "Z").
        return (parts[0], string.Join(' ', parts[start..]));
    }
}
