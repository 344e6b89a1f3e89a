/*
 * Builds the keys, titles and dates for a firm's monthly office visit and its network's yearly
 * global meeting, and decides how a network is laid out. Keys take the form "firm:<32 hex
 * digits>:visit:yyyy-MM" or "firm:<32 hex digits>:global:yyyy", and one regex reads them back.
 * Whether, where and when a firm visits each month are separate LivesRoll draws, each under its
 * own label with the month in it. Draw uses the caller's Random, while NextOffice, NextHeadOffice
 * and GlobalAccount choose by rank, size, count and id.
 */
using System.Text.RegularExpressions;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>
/// How a firm's visiting seminar and its network's global seminar choose the place, the people, and the date.
/// </summary>
public static class FirmNetworks
{
    /// <summary>
    /// Only the start of the key is anchored: "firm:", a Guid written in its "N" form (32 lowercase
    /// hex digits), then the kind in group 1. Whatever follows the kind is not checked.
    /// </summary>
    private static readonly Regex KeyPattern = new("^firm:[0-9a-f]{32}:(visit|global):", RegexOptions.CultureInvariant);

    // The key is the office and the month together: however many people that office puts aboard, they are one table.

    public static string VisitKey(Guid firmId, DateTime monthStart) =>
        FormattableString.Invariant($"firm:{firmId:N}:visit:{monthStart:yyyy-MM}");

    /// <summary>
    /// There is one global key per firm and year, against one visit key per month.
    /// </summary>
    public static string GlobalKey(Guid firmId, int year) =>
        FormattableString.Invariant($"firm:{firmId:N}:global:{year}");

    /// <summary>
    /// A key counts as a network key when it matches either kind. Null is neither kind.
    /// </summary>
    public static bool IsNetworkKey(string? key) => IsVisitKey(key) || IsGlobalKey(key);

    public static bool IsVisitKey(string? key) =>
        key is not null && KeyPattern.Match(key) is { Success: true } m && m.Groups[1].Value == "visit";

    public static bool IsGlobalKey(string? key) =>
        key is not null && KeyPattern.Match(key) is { Success: true } m && m.Groups[1].Value == "global";

    /// <summary>A visit is the office's own: "A visit to the EDLG office".</summary>
    public static string VisitTitle(string icao) => "A visit to the " + icao + " office";

    /// <summary>The global meeting is the network's: "The global meeting at EHRD". A network is named for where it
    /// meets.</summary>
    public static string GlobalTitle(string icao) => "The global meeting at " + icao;

    /// <summary>How an office is called: the brand and its city, joined by a comma.</summary>
    public static string OfficeName(string brand, string city) => $"{brand}, {city}";

    /// <summary>A stored office name's brand: everything before its last comma. Office names follow no convention of
    /// ours, so a name without one is returned whole.</summary>
    public static string BrandOf(string officeName)
    {
        // For "Acme, North, Paris" the last ", " is at index 11, so "Acme, North" is returned. If
        // there is no ", ", or it sits at index 0, the whole name is returned.
        var comma = officeName.LastIndexOf(", ", StringComparison.Ordinal);
        return comma <= 0 ? officeName : officeName[..comma];
    }

    public static bool VisitsIn(Guid firmId, DateTime monthStart, FirmNetworkOptions o)
    {
        // Twelve or more visits a year means a visit every month, and zero or fewer means none.
        // Between those, each month passes with chance VisitsPerYear/12; for example, 3 gives
        // 0.25.
        if (o.VisitsPerYear >= 12) return true;
        if (o.VisitsPerYear <= 0) return false;
        return LivesRoll.Of(firmId, FormattableString.Invariant($"net:visits:{monthStart:yyyy-MM}")).NextDouble()
            < o.VisitsPerYear / 12d;
    }

    /// <summary>Which office the firm travels to this month. An office that is not the head office travels to the
    /// head office; the head office goes to one of the others, chosen at random each month, and nowhere when there
    /// are none.</summary>
    public static string VisitPlace(Guid firmId, DateTime monthStart, NetworkShare n)
    {
        // Any office other than the head office always visits the head office.
        if (!n.IsHeadOffice) return n.HeadOfficeIcao;
        // Null marks a head office with no other office to visit.
        if (n.OtherOffices.Count == 0) return null;
        return n.OtherOffices[LivesRoll.Of(firmId, FormattableString.Invariant($"net:visitto:{monthStart:yyyy-MM}")).Next(n.OtherOffices.Count)];
    }

    /// <summary>The visit's start: 14:00 UTC, five to twenty-four days after the month's first, drawn per firm and
    /// month.</summary>
    public static DateTime VisitStart(Guid firmId, DateTime monthStart)
    {
        // Next(0, 20) gives 0 to 19, so the visit falls on day 6 to 25, which exists in every
        // month. Only the year and month of monthStart are used.
        var day = LivesRoll.Of(firmId, FormattableString.Invariant($"net:visitday:{monthStart:yyyy-MM}")).Next(0, 20);
        return new DateTime(monthStart.Year, monthStart.Month, 1, 14, 0, 0, DateTimeKind.Utc).AddDays(5 + day);
    }

    /// <summary>The seminar's own date and month in the year: any month, on a day from the tenth to the twentieth,
    /// at 09:00 UTC.</summary>
    public static DateTime GlobalStart(Guid networkId, int year)
    {
        // One roll draws the month first and then the day. Swapping the two calls would change
        // every date drawn.
        var r = LivesRoll.Of(networkId, FormattableString.Invariant($"net:global:{year}"));
        return new DateTime(year, r.Next(1, 13), r.Next(10, 21), 9, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>A network's delegates: nobody when there are no travellers, the one traveller when there is one, and
    /// otherwise those the firm puts aboard.</summary>
    public static IReadOnlyList<Guid> Delegates(
        Guid firmId, string key, IReadOnlyList<Guid> travellers, AccountsOptions o) => travellers.Count switch
    {
        0 => [],
        1 => [travellers[0]],
        _ => Firms.Aboard(firmId, key, travellers, o),
    };

    /// <summary>Which industry a network serves and the centres it opens in: the best-ranked centre of each region,
    /// as many as the office range draws, picked with more weight on better ranks. Nothing when no industry is
    /// configured or there are too few regions.</summary>
    public static NetworkPlan Draw(IReadOnlyList<NetworkCentre> centres, FirmNetworkOptions o, Random r)
    {
        if (o.Industries.Count == 0) return null;
        // Each region keeps only its lowest GfciRank centre, so a network never opens two offices
        // in one region.
        var regional = centres.GroupBy(c => c.RegionId).Select(g => g.MinBy(c => c.GfciRank)!).ToList();
        var range = o.OfficeRange;
        if (regional.Count < range[0]) return null;
        // The size is drawn from range[0] to range[1] inclusive and capped by the number of
        // regions. With 5 regions and a draw of 7, the size is 5.
        var size = Math.Min(regional.Count, r.Next(range[0], range[1] + 1));
        var pool = regional.ToList();
        var list = new List<NetworkCentre>();
        while (list.Count < size && pool.Count > 0)
        {
            // The weight is 1/√rank, with the rank raised to at least 1. Rank 1 weighs 1, rank 4
            // weighs 0.5 and rank 100 weighs 0.1, so better ranks are favoured without shutting
            // out the rest.
            var c = Weighted(pool, c => 1 / Math.Sqrt(Math.Max(1, c.GfciRank)), r);
            // Removing the pick from the pool keeps a centre from being chosen twice.
            list.Add(c); pool.Remove(c);
        }
        // The industry is drawn after the centres from the same Random, so the order of draws
        // affects both results.
        return new NetworkPlan(o.Industries[r.Next(o.Industries.Count)], list);
    }

    /// <summary>The best-ranked centre in a region this network has no office in yet and that is not blocked.
    /// Nothing once the network has its maximum of offices, or while its last opening is too recent.</summary>
    public static NetworkCentre NextOffice(
        IReadOnlyList<NetworkCentre> centres, IReadOnlyCollection<string> regionsIn, DateTime? lastOpenedUtc,
        DateTime nowUtc, FirmNetworkOptions o, IReadOnlyCollection<string> blocked = null)
    {
        // Offices are counted by the regions the network is in.
        if (regionsIn.Count >= o.MaxOffices) return null;
        // The wait is measured in years of 365.25 days; a value of 2 needs 730.5 days. A network
        // that has never opened an office does not wait.
        if (lastOpenedUtc is { } last && (nowUtc - last).TotalDays < o.OpeningEveryYears * 365.25) return null;
        // Returns null when every region is already taken or blocked.
        return centres.Where(c => !regionsIn.Contains(c.RegionId) && (blocked == null || !blocked.Contains(c.RegionId)))
            .OrderBy(c => c.GfciRank).FirstOrDefault();
    }

    /// <summary>The next head office a network's firms would elect: the largest trading office that is not already
    /// the head office, the lowest id for a tie.</summary>
    public static Firm NextHeadOffice(IEnumerable<Firm> offices) => offices
        .Where(f => f.Trades && !f.IsHeadOffice)
        .OrderByDescending(f => f.People).ThenBy(f => f.Id)
        .FirstOrDefault();

    /// <summary>The network's global account: the company preferred by the most offices, once at least two and at
    /// least the configured number share it, the lowest id for a tie. `null` while none is shared widely
    /// enough.</summary>
    public static Guid? GlobalAccount(IEnumerable<Firm> offices, FirmNetworkOptions o) => offices
        .Where(f => f.PreferredCompanyId is not null)
        .GroupBy(f => f.PreferredCompanyId!.Value).Where(g => g.Count() >= Math.Max(2, o.GlobalAccountFrom))
        .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => (Guid?)g.Key)
        .FirstOrDefault();

    /// <summary>Picks one item at random, each in proportion to its weight.</summary>
    private static T Weighted<T>(IReadOnlyList<T> items, Func<T, double> weight, Random r)
    {
        // The roll lands in [0, total), and the weights are subtracted in turn until it reaches
        // zero. With weights 1 and 0.5 and a roll of 1.2, the first step leaves 0.2 and the second
        // leaves -0.3, so the second item is picked.
        var total = items.Sum(weight);
        var roll = r.NextDouble() * total;
        foreach (var item in items)
        {
            roll -= weight(item);
            if (roll <= 0) return item;
        }
        // The last item is returned when floating-point rounding leaves the roll just above zero.
        return items[^1];
    }
}
