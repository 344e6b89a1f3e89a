/*
 * Ranks everything the application can name against a typed query and returns a short, ordered
 * list of places to go. Find gathers candidate hits from the given pages, the tabs in
 * LinkText.PageNames, the aircraft, clients, crew and operators in LinkNames and the optional
 * cities, tagging each with the order of its kind. Rank scores each title against the query, and
 * the matches are sorted, stripped of repeats and capped at Most. A query shaped like an airport
 * code gets an extra Airport hit placed just after the titles that begin with it.
 */
using BelveRo.App.Controls;
using BelveRo.App.Pages;

namespace BelveRo.App.Shell;

/// <summary>One thing the search found, with the page and view it leads to.</summary>
public sealed record SearchHit(string Kind, string Title, string Detail, Type Page, string View);

/// <summary>
///   Looks a name up in the things the application already knows the names of: every page, every tab, every aircraft,
///   every client, every crew member, every operator and every city, matched on what is typed.
///   A name that begins with the query ranks first, then one where any word of it begins with the query.
///   Ties keep the order below, and hits that lead to the same place under the same title are one entry.
/// </summary>
public static class QuickSearch
{
    /// <summary>The most hits a search gives.</summary>
    public const int Most = 12;

    /// <summary>
    ///   The hits for the query, at most <see cref="Most"/> of them; an empty query finds nothing, and a query that
    ///   looks like an airport code is also offered as an airport.
    /// </summary>
    /// <param name="pages">Every page's title, its view model type and the text shown beside it.</param>
    /// <param name="names">What the documents actually name.</param>
    public static IReadOnlyList<SearchHit> Find(
        string query,
        IEnumerable<(string Title, Type Page, string View)> pages,
        LinkNames names,
        IEnumerable<(string Name, LinkTarget Target)>? cities = null)
    {
        // Matching and the code test both use the trimmed query, so a query of only spaces counts
        // as empty.
        var q = query.Trim();
        if (q.Length == 0)
        {
            return Array.Empty<SearchHit>();
        }

        // The second value is the kind's order, 0 for pages up to 6 for cities, used only to break
        // ties between equally ranked titles.
        var hits = new List<(SearchHit Hit, int Order)>();
        foreach (var (title, page, view) in pages)
        {
            hits.Add((new SearchHit("Page", title, view, page, null), 0));
        }

        // Only page names that carry a view count as tabs, and that view is what the hit opens on
        // its page.
        foreach (var (title, page, view) in LinkText.PageNames.Where(t => t.Stage is not null))
        {
            hits.Add((new SearchHit("Tab", title, "On the " + PageTitle(page, pages) + " page", page, view!), 1));
        }

        foreach (var name in names.Aircraft)
        {
            hits.Add((new SearchHit("Aircraft", name, "Its card on the Fleet page", typeof(FleetPageViewModel), name), 2));
        }

        foreach (var (name, id) in names.Clients)
        {
            hits.Add((new SearchHit("Client", name, "What you know of them", typeof(ClientsPageViewModel), id.ToString()), 3));
        }

        foreach (var name in names.Crew)
        {
            hits.Add((new SearchHit("Crew", name, "On the Crew page", typeof(CrewPageViewModel), null), 4));
        }

        // A null Operators list is taken as no operators.
        foreach (var name in names.Operators ?? Array.Empty<string>())
        {
            hits.Add((new SearchHit("Operator", name, "Who they are, their fleet and where you stand", typeof(OperatorPageViewModel), name), 5));
        }

        foreach (var (name, target) in cities ?? Array.Empty<(string, LinkTarget)>())
        {
            // A city whose target is its city page says so; any other target is described as its
            // first field's Airport page.
            hits.Add((new SearchHit(
                "City",
                name,
                target.Page == typeof(CityPageViewModel)
                    ? "What brings clients there"
                    : "Its first field's Airport page",
                target.Page,
                target.View), 6));
        }

        // Rank 3 means the title does not contain the query at all and drops out; the rest sort by
        // rank, then kind, then shorter title, then title ignoring case, and DistinctBy keeps the
        // first, best-placed entry of any repeat.
        var matches = hits
            .Select(h => (h.Hit, h.Order, Rank: Rank(h.Hit.Title, q)))
            .Where(h => h.Rank < 3)
            .OrderBy(h => h.Rank)
            .ThenBy(h => h.Order)
            .ThenBy(h => h.Hit.Title.Length)
            .ThenBy(h => h.Hit.Title, StringComparer.OrdinalIgnoreCase)
            .Select(h => h.Hit)
            .DistinctBy(h => (h.Page, h.View, h.Title))
            .ToList();

        if (IsCode(q))
        {
            // The airport goes after the leading titles that start with the query: for "abcd" with
            // two such hits it is inserted at index 2, ahead of any word or inner match.
            matches.Insert(
                Math.Min(matches.Count, matches.TakeWhile(h => Rank(h.Title, q) == 0).Count()),
                new SearchHit("Airport", q.ToUpperInvariant(), "Runways, weather, charts and its ground layout", typeof(AirportPageViewModel), q.ToUpperInvariant()));
        }

        // The cap comes after the airport insert, so that hit can push the last ranked match out.
        return matches.Take(Most).ToList();
    }

    /// <summary>
    ///   Four ASCII letters or digits with at least one letter among them, the shape of an airport code.
    /// </summary>
    public static bool IsCode(string q) =>
        q.Length == 4 && q.All(char.IsAsciiLetterOrDigit) && q.Any(char.IsAsciiLetter);

    /// <summary>
    /// Returns 0 when the name starts with the query, 1 when a later match starts a word, 2 when it
    /// only appears inside a word, and 3 when absent; for "Fleet Overview", "ov" gives 1 and "view"
    /// gives 2.
    /// </summary>
    internal static int Rank(string name, string query)
    {
        if (name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var i = name.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (i < 0)
        {
            return 3;
        }

        for (; i >= 0; i = name.IndexOf(query, i + 1, StringComparison.OrdinalIgnoreCase))
        {
            // Here i is at least 1, because a match at 0 returned 0 above, so name[i - 1] is in
            // range.
            if (!char.IsLetterOrDigit(name[i - 1]))
            {
                return 1;
            }
        }

        return 2;
    }

    private static string PageTitle(Type page, IEnumerable<(string Title, Type Page, string View)> pages)
    {
        // With no matching page the default tuple's Title is null, and the type name minus
        // "PageViewModel" is used, so FleetPageViewModel becomes "Fleet".
        var title = pages.FirstOrDefault(p => p.Page == page).Title;
        return title ?? page.Name.Replace("PageViewModel", "", StringComparison.Ordinal);
    }
}
