/*
 * Picks and applies one rival reaction to a company in a market region for a given month.
 * RollAsync loads the company's relation standing when a relation store is set and ranks the
 * operators the company can see. It hands that ranking to the handler for the drawn kind. Each
 * handler fills the shared OperatorReaction log and returns a news post, or null when its
 * conditions fail. Only a returned post is published and makes RollAsync return the log. Undercut
 * and poach percentages are drawn from the seed, a region-month-company key and a per-kind label.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Randomness;

namespace BelveRo.Data;

/// <summary>
/// The operators answer you: an operator can undercut your routes, open a base at your home
/// field, offer you a partnership, or try to poach one of your crew. Each reaction is logged
/// and posts a single news story, which you answer on the operator's page.
/// </summary>
public sealed partial class OperatorReactionService : IOperatorReactionService
{
    /// <summary>
    /// Returns the filled log when a reaction happened, or null when the drawn kind found nothing
    /// to act on.
    /// </summary>
    public async Task<OperatorReaction?> RollAsync(SaveDbContext db, CompanyShare company, MarketRegion region, List<Operator> ops, DateTime month, OperatorReactionKind kind, long seed, DateTime now, CancellationToken ct)
    {
        OperatorRelationStore? store = _partnerships;
        // Without a relation store the standing is empty, so every lookup yields the default
        // RelationView and the calculator receives null options.
        IReadOnlyDictionary<Guid, RelationView> standing = store is null
            ? new Dictionary<Guid, RelationView>()
            : await store.ForCompanyAsync(db, company.CompanyId, now, ct);
        // Region id, year-month and the company id as 32 hex digits without hyphens, e.g.
        // "R1|yyyy-MM|" followed by the company hex, so draws differ per region, month and
        // company.
        var key = $"{region.RegionId}|{month:yyyy-MM}|{company.CompanyId:N}";
        // Visible operators come first by contact bonus, then by larger fleet; the final order by
        // Id makes ties come out the same on every roll.
        var ranked = ops
            .Where(o => CanAct(standing, o))
            .OrderByDescending(o => ScoreOf(standing, o))
            .ThenByDescending(o => o.Fleet.Count)
            .ThenBy(o => o.Id)
            .ToList();
        // Built before the kind is known; each handler sets the operator and status fields, and
        // the log is dropped when no post results.
        OperatorReaction log = new()
        {
            CompanyId = company.CompanyId,
            RegionId = region.RegionId,
            Kind = kind,
            SharePercent = company.SharePercent,
            StartsUtc = now,
            CreatedUtc = now,
            UpdatedUtc = now,
        };
        // An arm whose when clause fails (no ranked operator, no poachable crew, or no ranked
        // operator with positive cash) falls to the default and yields null. The poach arm queries
        // crew before looking for a raider.
        NewsPost? post = kind switch
        {
            // The first ranked operator undercuts your recent routes.
            OperatorReactionKind.Undercut when ranked.FirstOrDefault() is { } op =>
                await Undercut(db, company, region, op, now, log, key, month, seed, ct),
            // A rival opens a base at your home field.
            OperatorReactionKind.Based => await RivalBase(db, company, region, ops, ranked, now, log, month, ct),
            // An operator offers you a partnership, answered on its page.
            OperatorReactionKind.Partnership => Partner(company, ops, standing, store, now, log, month, seed),
            // The richest operator offers one of your crew a raise.
            OperatorReactionKind.Poach when await CrewApproachAsync(db, company.CompanyId, now, ct) is { } target
                && ranked.Where(o => o.Cash > 0m).OrderByDescending(o => o.Cash).ThenBy(o => o.Id).FirstOrDefault() is { } raider =>
                Poach(company, target, raider, now, log, key, month, seed),
            _ => null,
        };
        if (post is not null)
        {
            // With no wire the post is not published, but the log is still returned.
            if (_wire is not null)
            {
                // Rival moves go out as rivalry stories, the rest as ordinary posts.
                if (post.Kind.StartsWith("rival.", StringComparison.Ordinal))
                {
                    await _wire.PostRivalryAsync(db, post, ct);
                }
                else
                {
                    await _wire.PostAsync(db, post, ct);
                }
            }
            return log;
        }
        return null;
    }

    private async Task<NewsPost?> Undercut(SaveDbContext db, CompanyShare company, MarketRegion region, Operator op, DateTime now, OperatorReaction _logger, string key, DateTime month, long seed, CancellationToken ct)
    {
        IReadOnlyList<string> routes = await TopUndercutRoutesAsync(region.RegionId, company.CompanyId, now, db, ct);
        // With no recent routes in the region there is nothing to undercut, so no reaction is
        // recorded.
        if (routes.Count == 0)
        {
            return null;
        }
        // The undercut label keeps this draw apart from the poach draw made with the same seed and
        // key.
        var pct = OperatorReactionRules.Draw(_options.Undercut.Percent, WorldRoll.Of(seed, key, "operator:reaction:undercut"));
        _logger.OperatorId = op.Id;
        _logger.OperatorName = op.Name;
        _logger.Status = OperatorReactionStatus.Active;
        _logger.UntilUtc = now.AddDays(_options.Undercut.Days);
        _logger.Percent = pct;
        _logger.TakeFactor = _options.Undercut.TakeFactor;
        // Routes are stored semicolon-joined; in the story each hyphen becomes " to ", so
        // "AAAA-BBBB" reads "AAAA to BBBB".
        _logger.Routes = string.Join(';', routes);
        // "0.#" with Inv prints 12.5 as "12.5" and 12.0 as "12". The last argument ties the story
        // to operator, company and month.
        return NewsPost.Company(company.CompanyId, "rival.undercut", $"{op.Name} prices {pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% under you on {string.Join(", ", routes.Select(r => r.Replace("-", " to ")))} for {_options.Undercut.Days} days", $"rival.undercut:{op.Id:N}:{company.CompanyId:N}:{month:yyyyMM}") with
        {
            Tone = "Warn",
            Weight = 55,
            OperatorId = op.Id,
        };
    }

    /// <summary>When trips have left your home field in the region lately, a rival with room for another base opens one there and moves a few idle aircraft in.</summary>
    private async Task<NewsPost?> RivalBase(SaveDbContext db, CompanyShare company, MarketRegion region, List<Operator> ops, List<Operator> ranked, DateTime now, OperatorReaction _logger, DateTime month, CancellationToken ct)
    {
        // Null or missing home fields become "", which ends the reaction.
        var home = await db.Companies.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.Id == company.CompanyId).Select(c => c.HomeBaseIcao).FirstOrDefaultAsync(ct) ?? "";
        if (home.Length == 0)
        {
            return null;
        }
        // Reuses the undercut route window to decide what counts as lately.
        var since = now.AddDays(-_options.Undercut.RouteDays);
        var touched = await db.Trips.IgnoreQueryFilters(["Company"]).AnyAsync(t => t.RegionId == region.RegionId && t.OriginIcao == home && t.PostedUtc >= since, ct);
        if (!touched)
        {
            return null;
        }
        var held = await OperatorLifeService.HeldAircraftAsync(db, ops, now, ct);
        var opIds = ops.Select(o => o.Id).ToList();
        // Open stations of every passed operator are loaded, but only ranked operators can be
        // picked.
        var stations = await db.OperatorStations.Where(s => s.ClosedUtc == null && opIds.Contains(s.OperatorId)).ToListAsync(ct);
        // Falls back to three bases when no life options are set.
        var cap = _lifeOptions?.Stations.MaxBases ?? 3;
        // With a cap of 3, an operator holding three open stations is skipped; one holding two,
        // none at the home field, qualifies.
        Operator? second = ranked.FirstOrDefault(o => stations.Count(s => s.OperatorId == o.Id) < cap && stations.All(s => s.OperatorId != o.Id || s.Icao != home));
        if (second is null)
        {
            return null;
        }
        // Moves at most Base.Aircraft of the idle aircraft; the story still names the configured
        // number.
        foreach (OperatorAircraft ap in IdleAtHome(second, held).Take(_options.Base.Aircraft))
        {
            ap.LocationIcao = home;
        }
        // The new station and the moved aircraft are only staged on the context here.
        db.OperatorStations.Add(new OperatorStation { OperatorId = second.Id, Icao = home, OpenedUtc = now, CreatedUtc = now, UpdatedUtc = now });
        _logger.OperatorId = second.Id;
        _logger.OperatorName = second.Name;
        _logger.Status = OperatorReactionStatus.Active;
        _logger.UntilUtc = now.AddDays(_options.Base.Days);
        _logger.TakeFactor = _options.Base.TakeFactor;
        _logger.Icao = home;
        return NewsPost.Company(company.CompanyId, "rival.base", $"{second.Name} opens a base at your home field {home}, with {_options.Base.Aircraft} aircraft", $"rival.base:{second.Id:N}:{company.CompanyId:N}:{month:yyyyMM}") with
        {
            Tone = "Warn",
            Weight = 55,
            OperatorId = second.Id,
        };
    }

    /// <summary>With relations enabled, the best-placed operator offers a partnership that waits on its page.</summary>
    private NewsPost? Partner(CompanyShare company, List<Operator> ops, IReadOnlyDictionary<Guid, RelationView> standing, OperatorRelationStore? store, DateTime now, OperatorReaction _logger, DateTime month, long seed)
    {
        // Partnerships need the relation store and its options enabled; otherwise this kind yields
        // nothing.
        if (store?.Options is not { Enabled: true })
        {
            return null;
        }
        // Same ranking as RollAsync, but with the enabled options passed explicitly, taking only
        // the top operator.
        Operator? partner = ops
            .Where(o => IsNeutralAndSound(standing, o))
            .OrderByDescending(o => ScoreOf(standing, o))
            .ThenByDescending(o => o.Fleet.Count)
            .ThenBy(o => o.Id)
            .FirstOrDefault();
        if (partner is null)
        {
            return null;
        }
        _logger.OperatorId = partner.Id;
        _logger.OperatorName = partner.Name;
        // Pending with an expiry, unlike the Active undercut and base reactions, because the
        // company must answer the offer.
        _logger.Status = OperatorReactionStatus.Offered;
        _logger.ExpiresUtc = now.AddDays(_options.Partnership.OfferDays);
        return NewsPost.Company(company.CompanyId, "operator.partnership", $"{partner.Name} offers you a {_options.Partnership.Days}-day partnership: its overflow to you first, 5% off both ways. Answer on its page", $"operator.partnership:{partner.Id:N}:{company.CompanyId:N}:{month:yyyyMM}") with
        {
            Weight = 55,
            OperatorId = partner.Id,
        };
    }

    private NewsPost? Poach(CompanyShare company, CrewMember member, Operator raider, DateTime now, OperatorReaction _logger, string key, DateTime month, long seed)
    {
        // The raise is drawn like the undercut percentage but from RaisePercent under its own
        // label.
        var pct = OperatorReactionRules.Draw(_options.Poach.RaisePercent, WorldRoll.Of(seed, key, "operator:reaction:poach"));
        _logger.OperatorId = raider.Id;
        _logger.OperatorName = raider.Name;
        _logger.Status = OperatorReactionStatus.Offered;
        _logger.ExpiresUtc = now.AddDays(_options.Poach.OfferDays);
        _logger.Percent = pct;
        _logger.CrewMemberId = member.Id;
        _logger.CrewName = member.Name;
        // The story is keyed by raider, crew member and month rather than by company.
        return NewsPost.Company(company.CompanyId, "crew.poach", $"{raider.Name} offers {member.Name} a {pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% raise to join them. Match it, keep them with a bonus or let them go, on its page", $"crew.poach:{raider.Id:N}:{member.Id:N}:{month:yyyyMM}") with
        {
            Tone = "Warn",
            Weight = 60,
            OperatorId = raider.Id,
        };
    }
}
