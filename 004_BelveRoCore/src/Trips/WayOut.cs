/*
 * Describes the candidate fixes for a trip conflict and orders them by price, putting the unpriced
 * ones last in their given order.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>
/// One way out of a conflict between trips: the action, the trip it concerns, and what it would cost.
/// </summary>
public sealed record WayOut(
    string Action,
    Guid TripId,
    string Title,
    decimal? Usd,
    string Detail)
{
    /// <summary>False for a way with no price; such ways are still listed, after the possible ones.</summary>
    public bool Possible => Usd is not null;
}

/// <summary>The action names a way out may carry. One vocabulary, so every caller says the same thing.</summary>
public static class WaysOut
{
    public const string Crew = "crew";

    public const string Cancel = "cancel";

    public const string CrewOther = "crew-other";

    public const string CancelOther = "cancel-other";

    public const string Subcharter = "subcharter";

    public const string SubcharterOther = "subcharter-other";

    /// <summary>
    /// Move alone has no -other counterpart.
    /// </summary>
    public const string Move = "move";

    /// <summary>Possible ways first, cheapest first; then the impossible ones.</summary>
    /// <remarks>Ties among the possible ones, and the impossible ones, keep the order of
    /// <paramref name="ways"/>.</remarks>
    public static IReadOnlyList<WayOut> Rank(IEnumerable<WayOut> ways)
    {
        // The input is materialized once, so it is enumerated a single time and IndexOf works on a
        // fixed list.
        var list = ways.ToList();
        var ordered = new List<WayOut>();
        // IndexOf uses record value equality, so identical entries share an index, and the stable
        // OrderBy still keeps them in input order.
        ordered.AddRange(list.Where(w => w.Possible).OrderBy(w => w.Usd!.Value).ThenBy(w => list.IndexOf(w)));
        ordered.AddRange(list.Where(w => !w.Possible));
        return ordered.AsReadOnly();
    }
}
