/*
 * Picks a limited number of stories from a newest-first list so that no family takes more than its
 * share, and returns them in their original order. Family maps a slug to a family through the
 * configured prefixes, with a detail counted under its parent. Cap turns the share percentage into
 * a count per family, and Select uses both, setting exempt stories outside every cap.
 */
namespace BelveRo.Core.News;

/// <summary>Picks which stories the news feed shows, so that no one family of stories crowds out the rest.</summary>
public static class NewsMix
{
    /// <summary>The suffix that marks a slug as the follow-on detail of the slug it elaborates.</summary>
    public const string DetailSuffix = ".detail";

    /// <summary>Whether this slug is a headline's follow-on rather than a story of its own.</summary>
    public static bool IsDetail(string kind) => kind.EndsWith(DetailSuffix, StringComparison.Ordinal);

    /// <summary>
    ///     The family a slug is counted under. Any ".detail" suffix is set aside first so a detail inherits its parent's
    ///     family; the slug then belongs to the first family with a prefix it starts with, and a slug no family names counts
    ///     under the part before its first dot.
    /// </summary>
    public static string Family(string kind, NewsMixOptions o)
    {
        // Stripping the suffix first means "weather.rain.detail" is judged as "weather.rain".
        if (IsDetail(kind))
        {
            kind = kind[..^DetailSuffix.Length];
        }

        foreach (var (name, prefixes) in o.Families)
        {
            if (prefixes.Any(p => kind.StartsWith(p, StringComparison.Ordinal)))
            {
                return name;
            }
        }

        // For example, "sport.final" counts as "sport". A slug with no dot, or one starting with a
        // dot, counts as its whole self.
        var dot = kind.IndexOf('.');
        return dot > 0 ? kind[..dot] : kind;
    }

    /// <summary>How many stories of one family the limit allows: at least one, whatever the mix says.</summary>
    public static int Cap(int limit, NewsMixOptions o) =>
        Math.Max(1, (int)Math.Floor(limit * Math.Clamp(o.MaxSharePercent, 1, 100) / 100.0));

    /// <summary>
    ///     Up to <paramref name="limit"/> stories in their original order, with the stories within their family's cap
    ///     taken before the overflow, and the <paramref name="exempt"/> ones held to no cap: those newer than the oldest
    ///     story kept always come along, and older ones fill whatever slots are left.
    /// </summary>
    public static List<T> Select<T>(IReadOnlyList<T> newestFirst, int limit, Func<T, string> kind,
        Func<T, bool> exempt, NewsMixOptions o)
    {
        // When the mix is off, the newest stories are taken as they come, and exempt ones get no
        // special handling.
        if (!o.Enabled)
        {
            return newestFirst.Take(limit).ToList();
        }

        if (limit <= 0)
        {
            return [];
        }

        // For example, a limit of 10 at 40% gives 4 per family, and a limit of 2 gives Floor(0.8)
        // but is held at 1.
        var cap = Cap(limit, o);
        var chosen = new List<int>();
        var overflow = new List<int>();
        var exempted = new List<int>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // The first pass splits the indices, which ascend from newest to oldest, into exempt,
        // within cap and overflow lists.
        for (var i = 0; i < newestFirst.Count; i++)
        {
            var story = newestFirst[i];
            if (exempt(story))
            {
                exempted.Add(i);
                continue;
            }

            var family = Family(kind(story), o);
            var settled = counts.GetValueOrDefault(family);
            if (settled < cap)
            {
                counts[family] = settled + 1;
                chosen.Add(i);
            }
            else
            {
                overflow.Add(i);
            }
        }

        // Stories within their family's cap come first, the overflow after.
        var pool = chosen.Concat(overflow).ToList();
        var keep = 0;
        var expand = -1;
        // Pool stories are kept in order for as long as they, plus every exempt story no older
        // than the oldest index kept, still fit. For example, limit 3 and cap 1, with 0 weather, 1
        // exempt, 2 weather and 3 sport, keep 0 and 3, bring exempt 1 along, and stop before 2.
        foreach (var index in pool)
        {
            var next = Math.Max(expand, index);

            // Every exempt story newer than the oldest one kept comes along and takes a slot too.
            if (keep + 1 + Starved(next) > limit)
            {
                break;
            }

            expand = next;
            keep++;
        }

        var kept = pool.Take(keep).Concat(exempted.Take(Starved(expand))).ToList();

        // Whatever slots remain go to the older exempt stories.
        kept.AddRange(exempted.Skip(Starved(expand)).Take(limit - kept.Count));
        // Sorting the indices restores newest-first order after the pool and exempt lists were
        // joined.
        kept.Sort();
        return kept.Select(i => newestFirst[i]).ToList();

        // How many exempt stories are no older than the story at this index.
        int Starved(int at)
        {
            // exempted is ascending, so a found index counts itself and everything before it, and
            // a miss's complement is the number of indices below at. At −1 the count is 0.
            var before = exempted.BinarySearch(at);
            return before < 0 ? ~before : before + 1;
        }
    }
}
