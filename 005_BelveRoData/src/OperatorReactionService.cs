/*
 * Classifies operators by reading a RelationView map keyed by operator id, where a missing entry
 * always falls back to neutral standing and a score of zero, so every predicate answers for any
 * operator. The standing helpers are static and share nothing but that map. CanOpenBaseAt is the
 * one instance member, reading settings and IdleAtHome. Its station cap is strict: with maxBases
 * 3, an operator holding one station may open another (2 < 3), but one holding two may not (3 < 3
 * is false).
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class OperatorReactionService : IOperatorReactionService
{
    // ---------- standing lookups ----------

    // Operators without an entry in the standing map read as neutral.
    private static RelationStanding StandingOf(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => standing.TryGetValue(o.Id, out var view) ? view.Standing : RelationStanding.Neutral;

    // Neither hostile nor grounded; an unknown health reads as the default state.
    private static bool CanAct(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => StandingOf(standing, o) != RelationStanding.Hostile
           && o.Health.GetValueOrDefault() != OperatorHealth.Grounded;

    /// <summary>
    /// An operator with no map entry reads as neutral, so it is never favoured.
    /// </summary>
    private static bool IsFavoured(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => StandingOf(standing, o) == RelationStanding.Favoured;

    // Neutral standing and a known health no worse than strained.
    private static bool IsNeutralAndSound(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => StandingOf(standing, o) == RelationStanding.Neutral
           && (o.Health is OperatorHealth.Healthy or OperatorHealth.Strained);

    /// <summary>
    /// A missing entry scores 0, the same as an entry whose score is zero.
    /// </summary>
    private static double ScoreOf(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => standing.TryGetValue(o.Id, out var view) ? view.Score : 0d;

    // ---------- expansion ----------

    // An operator may open a base at `home` when it is not its own home, it has no station
    // there yet, one more station stays below the base cap, and it keeps more idle aircraft
    // at home than the configured base allotment.
    private bool CanOpenBaseAt(Operator o, string home, List<OperatorStation> stations, int maxBases, HashSet<Guid> held)
        => !string.Equals(o.HomeIcao, home, StringComparison.OrdinalIgnoreCase)
           && stations.All(s => s.OperatorId != o.Id || !string.Equals(s.Icao, home, StringComparison.OrdinalIgnoreCase))
           && stations.Count(s => s.OperatorId == o.Id) + 1 < maxBases
           && IdleAtHome(o, held).Count > settings.Base.Aircraft;
}
