/*
 * Picks one FBO id from candidates that carry only an id, a price and ownership and contract
 * flags, so the choice needs no database. An empty list gives null.
 */
namespace BelveRo.Core.Facilities;

/// <summary>
/// One way to land somewhere, as a decision needs to see it: an id, a price and two flags,
/// so the rule can be asked without a database behind it.
/// </summary>
public sealed record FboCandidate(string Id, decimal Price, bool Own, bool Contract);

/// <summary>Which of several ways to land to take, by the one rule.</summary>
public static class FboPick
{
    /// <summary>What you own; otherwise the cheapest under contract; otherwise the kept one if offered; otherwise cheapest.</summary>
    public static string? Choose(IReadOnlyList<FboCandidate> fbos, string? keep = null)
    {
        if (fbos.Count == 0) return null;

        // The first owned candidate in list order wins, whatever its price.
        var own = fbos.FirstOrDefault(f => f.Own);
        if (own is not null) return own.Id;

        var contract = fbos.Where(f => f.Contract).OrderBy(f => f.Price).FirstOrDefault();
        if (contract is not null) return contract.Id;

        // OrderBy is stable, so equal prices keep list order.
        return keep is not null && fbos.Any(f => f.Id == keep)
            ? keep
            : fbos.OrderBy(f => f.Price).First().Id;
    }
}
