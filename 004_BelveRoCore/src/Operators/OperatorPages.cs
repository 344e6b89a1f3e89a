/*
 * Helpers shared by the operator pages. They choose which operator to show first, label a leg's
 * call at an airport for today, order ramp aircraft, and test whether headline text names an
 * operator. Every method is static and takes the clock as a parameter instead of reading it, so
 * equal inputs always give equal output. LegToday produces the same RampWhat statuses that Order
 * ranks.
 */
namespace BelveRo.Core.Operators;

/// <summary>Shared seams for operator pages—Fleet first. Logic lives in Core for testability.</summary>
public static class OperatorPages
{
    /// <summary>Home region first, then largest in-sim fleet among remaining open operators, then the first named one.</summary>
    public static T? Pick<T>(IReadOnlyList<T> named, Func<T, string?> region, Func<T, bool> closed, Func<T, int> fleet, string? viewerRegion)
        where T : class
    {
        // Home-region candidates can only exist when a viewer region is given, and regions compare
        // with case-sensitive equality. Operators tied on fleet keep their list order, because
        // OrderByDescending is stable.
        var pick = named
            .Where(o => viewerRegion is not null && region(o) == viewerRegion && !closed(o))
            .OrderByDescending(fleet).FirstOrDefault();
        // If no home-region operator qualifies, the largest open operator anywhere is used. If
        // every operator is closed, the first in the list is used, and an empty list gives null.
        if (pick is null)
        {
            pick = named.Where(o => !closed(o)).OrderByDescending(fleet).FirstOrDefault();
            pick ??= named.FirstOrDefault()!;
        }
        return pick;
    }

    /// <summary>This leg's "today" line at an airport: its arrival when it lands there today (due or landed), else its departure when it leaves today (leaving or flying). Null when there's nothing today.</summary>
    public static (RampWhat What, DateTime AtUtc)? LegToday(string icao, string fromIcao, string toIcao, DateTime departsUtc, DateTime landsUtc, DateTime now)
    {
        // Today runs from midnight to midnight of now's date, so a landing at 23:50 counts but one
        // at 00:10 the next day does not.
        var today = now.Date;
        bool Today(DateTime t) => t >= today && t < today.AddDays(1);
        // The arrival is tested first, so a leg that both lands at and leaves from this airport
        // today reports only its arrival. A time equal to now counts as past, so a landing at
        // exactly now reads Landed, not Due.
        if (string.Equals(toIcao, icao, StringComparison.OrdinalIgnoreCase) && Today(landsUtc))
            return (landsUtc > now ? RampWhat.Due : RampWhat.Landed, landsUtc);
        if (string.Equals(fromIcao, icao, StringComparison.OrdinalIgnoreCase) && Today(departsUtc))
            return (departsUtc > now ? RampWhat.Leaving : RampWhat.Flying, departsUtc);
        return null;
    }

    /// <summary>Parked at the top, then due, leaving, flying and landed—soonest first within each, then by registration. The page's order, shared.</summary>
    public static IReadOnlyList<RampAircraft> Order(IEnumerable<RampAircraft> aircraft) =>
        aircraft.OrderBy(a => a.What switch { RampWhat.Parked => 0, RampWhat.Due => 1, RampWhat.Leaving => 2, RampWhat.Flying => 3, RampWhat.Landed => 4, _ => 5 })
                .ThenBy(a => a.AtUtc ?? DateTime.MaxValue).ThenBy(a => a.Registration, StringComparer.Ordinal).ToList();

    /// <summary>Whether a headline is about the operator itself rather than only mentioning it: it must begin with the name, followed by its end, a space, an apostrophe, a comma or a colon.</summary>
    public static bool IsAbout(string headline, string name) =>
        headline.StartsWith(name, StringComparison.Ordinal) && (headline.Length == name.Length || headline[name.Length] is ' ' or '\'' or ',' or ':');

    /// <summary>Whether headline or blurb names the entity at all. Substring match, then the characters a name continues into are checked: a bare "Sky" must not match "Skyway" (#52, where an unrelated row painted as owned).</summary>
    public static bool Names(string headline, string name)
    {
        // Each search restarts one character after the last hit, so repeated and overlapping
        // occurrences are all checked. For example, "Sky" in "Skyway and Sky" fails at index 0
        // because 'w' follows, then succeeds at index 11, where the match reaches the end.
        for (var i = headline.IndexOf(name, StringComparison.Ordinal); i >= 0; i = headline.IndexOf(name, i + 1, StringComparison.Ordinal))
        {
            // The string edge or any character that is not a letter or digit counts as a boundary,
            // so "Sky," and "(Sky)" both match.
            var leftOk = i == 0 || !char.IsLetterOrDigit(headline[i - 1]);
            var end = i + name.Length;
            var rightOk = end == headline.Length || !char.IsLetterOrDigit(headline[end]);
            if (leftOk && rightOk) return true;
        }
        return false;
    }

    /// <summary>A style's display name, shared with #30's cockpit.</summary>
    public static string StyleText(OperatorStyle style) => style switch
    {
        OperatorStyle.Budget => "Budget",
        OperatorStyle.Premium => "Premium",
        _ => "Standard"
    };

    /// <summary>A read for the public list, or null when there is no health on record.</summary>
    public static string? HealthText(OperatorHealth? health) => health switch
    {
        OperatorHealth.Growing => "Growing",
        OperatorHealth.Steady => "Steady",
        OperatorHealth.Struggling => "Struggling",
        OperatorHealth.InTheRed => "In the red",
        _ => null
    };
}
