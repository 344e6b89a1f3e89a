/*
 * Builds headline wording from counts and names. Count relies on Number, and List and And end with
 * the same final join.
 */
using System.Globalization;

namespace BelveRo.Core.News;

/// <summary>Small wording helpers for headlines: numbers as words, articles,
/// counted nouns and joined lists.</summary>
public static class NewsText
{
    private static readonly string[] Words =
        ["no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve"];

    /// <summary>
    /// Zero reads "no", so Count(0, "jet") gives "no jets". Negative numbers and numbers from 13 up
    /// stay as invariant-culture digits.
    /// </summary>
    public static string Number(int n) =>
        n < 0 || n >= Words.Length ? n.ToString(CultureInfo.InvariantCulture) : Words[n];

    /// <summary>
    /// Only the first character is tested against the vowel letters: "owl" gives "an owl", and an
    /// empty name gives "a ".
    /// </summary>
    public static string WithArticle(string name) =>
        (name.Length > 0 && "AEIOUaeiou".Contains(name[0]) ? "an " : "a ") + name;

    public static string Count(int n, string noun, string? plural = null) =>
        Number(n) + " " + (n == 1 ? noun : plural ?? noun + "s");

    /// <summary>At most <paramref name="most"/> distinct names, the rest
    /// counted as "and N more".</summary>
    public static string List(IEnumerable<string> items, int most = 3)
    {
        // Blank names are dropped before counting. With five names and most 3, the result is "A,
        // B, C and 2 more".
        List<string> names = items.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        if (names.Count > most)
            return $"{string.Join(", ", names.Take(most))} and {names.Count - most} more";
        return names.Count switch
        {
            0 => "",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
        };
    }

    public static string And(IEnumerable<string> items)
    {
        // Unlike List, this keeps duplicates and never shortens the list.
        List<string> names = items.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return names.Count switch
        {
            0 => "",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
        };
    }
}
