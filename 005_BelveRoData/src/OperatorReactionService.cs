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
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class OperatorReactionService : IOperatorReactionService
{
    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly OperatorReactionOptions _options;
    private readonly OperatorLifeOptions _lifeOptions;
    private readonly Newswire _wire;
    private readonly IWorldSecret _seeds;
    private readonly TimeProvider _time;
    private readonly ILogger<OperatorReactionService> _logger;
    /// <summary>The one-window-per-save queue; answering an offer is a writer.</summary>
    private readonly GameLock _game;
    /// <summary>The standings a partnership is written through; null leaves partnerships off.</summary>
    private readonly OperatorRelationStore? _partnerships;

    /// <summary>
    /// Only the first seven arguments are required; without a relation store no partnership can
    /// be accepted, and without a lock the service makes its own.
    /// </summary>
    public OperatorReactionService(IDbContextFactory<SaveDbContext> saves, OperatorReactionOptions options,
        OperatorLifeOptions lifeOptions, Newswire wire, IWorldSecret seeds, TimeProvider time,
        ILogger<OperatorReactionService> logger, GameLock? game = null, OperatorRelationStore? partnerships = null)
    {
        _saves = saves;
        _options = options;
        _lifeOptions = lifeOptions;
        _wire = wire;
        _seeds = seeds;
        _time = time;
        _logger = logger;
        _game = game ?? new GameLock();
        _partnerships = partnerships;
    }

    /// <summary>Whether the operators answer the player at all.</summary>
    public bool On => _options.Enabled;

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The company's notices from rival operators, newest first, optionally one operator's only;
    /// an open one carries the answers it can take and what each costs.
    /// </summary>
    public async Task<IReadOnlyList<OperatorReactionView>> ReactionsAsync(Guid? operatorId = null, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var rows = await db.OperatorReactions.AsNoTracking()
            .Where(r => r.CompanyId == company.Id && (operatorId == null || r.OperatorId == operatorId))
            .OrderByDescending(r => r.StartsUtc).ToListAsync(ct);
        var pilots = rows.Select(r => r.CrewMemberId).OfType<Guid>().ToList();
        var pay = await db.Crew.AsNoTracking().Where(c => pilots.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.MonthlySalary, ct);
        var now = Now;
        return rows.Select(r =>
        {
            var open = r.Status == OperatorReactionStatus.Offered && r.ExpiresUtc > now;
            IReadOnlyList<OperatorReactionAnswer> answers = !open ? [] : r.Kind switch
            {
                OperatorReactionKind.Partnership => [new("accept", "Partner with them", 0m), new("decline", "Decline", 0m)],
                OperatorReactionKind.Poach when r.CrewMemberId is { } id && pay.TryGetValue(id, out var monthly) =>
                [
                    new("match", $"Match their offer, +{r.Percent:0}% pay", OperatorReactionRules.Matched(monthly, r.Percent) - monthly),
                    new("bonus", "Pay a stay bonus", OperatorReactionRules.StayBonus(monthly, _options.Poach)),
                    new("letgo", "Let them go", 0m),
                ],
                _ => [],
            };
            return new OperatorReactionView(r.Id, r.OperatorId, r.OperatorName, r.Kind.ToString(), r.Status.ToString(),
                Text(r), r.StartsUtc, r.UntilUtc, r.ExpiresUtc, answers, r.AnsweredUtc);
        }).ToList();
    }

    /// <summary>What the notice says, from what its row holds.</summary>
    private static string Text(OperatorReaction r) => r.Kind switch
    {
        OperatorReactionKind.Undercut => $"{r.OperatorName} prices {r.Percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% under you on {r.Routes.Replace(";", ", ").Replace("-", " to ")}",
        OperatorReactionKind.Based => $"{r.OperatorName} opens a base at your home field {r.Icao}",
        OperatorReactionKind.Partnership => $"{r.OperatorName} offers you a partnership: its overflow to you first, 5% off both ways",
        _ => $"{r.OperatorName} offers {r.CrewName} a {r.Percent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% raise to join them",
    };

    // ---------- standing lookups ----------

    // Operators without an entry in the standing map read as neutral.
    private static RelationStanding StandingOf(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => standing.TryGetValue(o.Id, out var view) ? view.Standing : RelationStanding.Neutral;

    // Neither hostile nor grounded; an unknown health reads as the default state.
    private static bool CanAct(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => StandingOf(standing, o) != RelationStanding.Rival
           && o.Health != OperatorHealth.InTheRed;

    /// <summary>
    /// An operator with no map entry reads as neutral, so it is never favoured.
    /// </summary>
    private static bool IsFavoured(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => StandingOf(standing, o) == RelationStanding.Partner;

    // Neutral standing and a known health no worse than strained.
    private static bool IsNeutralAndSound(IReadOnlyDictionary<Guid, RelationView> standing, Operator o)
        => StandingOf(standing, o) == RelationStanding.Neutral
           && (o.Health is OperatorHealth.Steady or OperatorHealth.Struggling);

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
           && IdleAtHome(o, held).Count > _options.Base.Aircraft;

    /// <summary>The operator's aircraft standing at its home field, neither held nor rented by a
    /// company, by registration so the choice of which move is repeatable.</summary>
    private static List<OperatorAircraft> IdleAtHome(Operator o, HashSet<Guid> held)
        => o.Fleet.Where(a => (a.LocationIcao.Length == 0 || string.Equals(a.LocationIcao, o.HomeIcao, StringComparison.OrdinalIgnoreCase))
                && !held.Contains(a.Id) && !a.RentedByCompanyId.HasValue)
            .OrderBy(a => a.Registration, StringComparer.Ordinal).ToList();

    /// <summary>Every company's reactions: the month's passes run over the whole world.</summary>
    private static IQueryable<OperatorReaction> Rows(SaveDbContext db) => db.OperatorReactions.IgnoreQueryFilters(["Company"]);
}
