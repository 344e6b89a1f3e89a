/*
 * Builds the passenger name board for a trip, using a random sequence seeded from the trip's id so
 * the same trip always draws the same names. The client comes first, then household members up to
 * the seat count, then pool names near the client's home airport. Filling stops at the seat count,
 * when the attempts run out, or when a pool has no names.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>Who is going, as the name board reads. Seeded by the trip's id, so the same trip
/// always gives the same board.</summary>
public static class Manifest
{
    /// <summary>The client first, then the client's household aboard, then names from the pools
    /// near the client's home airport until every seat is named. A client who books for a group
    /// is not named; on a leisure or second-home trip a pool name may share the client's last
    /// name.</summary>
    public static IReadOnlyList<string> Names(Trip t, ClientNamePools pools, HouseholdOptions? household = null)
    {
        // Ferry legs and trips with no seats get an empty board.
        if (t.IsFerry || t.Pax <= 0) return [];
        // The seed is folded from every byte of the id, so two runs for one trip draw the same
        // sequence.
        var rng = new Random(t.Id.ToByteArray().Aggregate(17, (acc, b) => acc * 31 + b));
        var list = new List<string>();
        var asClient = t.Client?.Profile.BooksForGroup ?? false;
        // A group booker gets empty parts here, so no client line is added and no name is swapped
        // in.
        var (family, given) = asClient ? ("", "") : PersonName.Split(t.ClientName);
        var swap = given.Length > 0 ? given : null;
        if (family.Length > 0)
            list.Add(Format(family, given ?? ""));
        var household2 = asClient ? null : t.Client?.Household;
        if (household2 != null && household != null)
            foreach (var fellow in ClientHousehold.Aboard(household2, t.Type, rng, household))
            {
                // Once every seat is named, the remaining household members are skipped.
                if (list.Count >= t.Pax) continue;
                var (f, g) = PersonName.Split(fellow);
                if (f.Length > 0) list.Add(Format(f, g));
            }
        // The set is seeded with the names already listed, so a pool draw never repeats the client
        // or a household member.
        var seen = new HashSet<string>(list);
        var home = t.Client?.HomeIcao is { Length: > 0 } h ? h : t.OriginIcao;
        // Attempts are capped at twenty per seat, so repeated duplicate draws end the loop and the
        // board may come up short.
        for (int attempts = 0; list.Count < t.Pax && attempts < t.Pax * 20; attempts++)
        {
            var pool = pools.PoolFor(home, rng);
            if (pool.First.Count == 0 || pool.Last.Count == 0) break;
            // On a leisure or second-home trip, a pool draw uses swap as its last part about half
            // the time.
            var swapped = swap != null && t.Type is TripType.Leisure
                          && rng.NextDouble() < 0.5;
            var full = Format(pool.First[rng.Next(pool.First.Count)],
                              swapped ? swap! : pool.Last[rng.Next(pool.Last.Count)]);
            if (seen.Add(full)) list.Add(full);
        }
        return list;
    }

    /// <summary>
    /// "John" and "Smith" give "SMITH, John"; an empty last part leaves only the first part,
    /// uppercased.
    /// </summary>
    private static string Format(string first, string last) =>
        last.Length == 0 ? first.ToUpperInvariant() : $"{last.ToUpperInvariant()}, {first}";
}
