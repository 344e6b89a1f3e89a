/*
 * Looks up the rival operator a client usually flies with, decides whether the player's company
 * may offer them a discount, and returns that operator's name, any blocking reason, an odds band
 * and the minimum discount. Every query is read-only on a context created for this call.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class UndercutService : IUndercutService
{
    public async Task<UndercutRegularInfo?> RegularAsync(Guid clientId, CancellationToken ct = default)
    {
        // The context belongs to this call only and is disposed in the finally block, even on
        // early returns.
        SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        try
        {
            // SingleAsync throws unless exactly one company row exists.
            Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
            DateTime t = Now;

            Client? client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId, ct);
            // Null covers both a missing client and a client with no usual operator.
            if (client?.UsualOperatorId == null)
                return null;

            Operator? @operator = await db.Operators.AsNoTracking().FirstOrDefaultAsync(o => o.Id == client.UsualOperatorId, ct);
            if (@operator == null)
                return null;

            ClientRelation? relation = await db.ClientRelations.AsNoTracking()
                .FirstOrDefaultAsync(r => r.ClientId == clientId && r.CompanyId == company.Id, ct);

            string? blockedReason = null;
            // Checks run in order: a paused world wins, then an unflown or dormant relation, then
            // CanPlayAsync.
            if (!_options.Enabled)
            {
                blockedReason = "Undercutting is paused in this world.";
            }
            else if (relation == null || relation.TripsFlown <= 0 || relation.IsDormant)
            {
                blockedReason = "You can offer this only to a client you have flown.";
            }
            else
            {
                blockedReason = await CanPlayAsync(company.Id, clientId, t, db, ct);
            }

            // Odds are computed even when an offer is blocked. PushyAsync is awaited only when a
            // relation exists.
            double odds = relation == null ? 0 : RegularOdds(
                client, relation, company, _options.MinDiscountPercent, @operator, t, await PushyAsync(db, company.Id, clientId, t, ct));

            return new UndercutRegularInfo(@operator.Name, blockedReason, Undercut.Band(odds, _options), _options.MinDiscountPercent);
        }
        finally { await db.DisposeAsync(); }
    }
}
