/*
 * Handles the player's offer to win a client away from their usual operator with a discount on the
 * client's next trip. While the scope from _game.EnterAsync is held, it loads the single company
 * and runs a chain of checks, and each failed check returns its own refusal message. Once every
 * check passes, it clamps the discount, works out the odds from the client, the relationship, the
 * usual operator and PushyAsync's result, and stores an offered play that decides a few hours
 * later.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>Offering to steal a rival operator's client away with a percentage off - the undercutting tool.</summary>
public sealed partial class UndercutService : IUndercutService
{
    /// <summary>Offer to move a client across to this company off their usual operator, at a percentage off
    /// their next trip. The client decides a few hours later.</summary>
    public async Task<UndercutResult> OfferRegularAsync(Guid clientId, double discountPercent, CancellationToken ct = default)
    {
        // The scope stays open until the method returns, so the checks and the save all run inside
        // it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // SingleAsync expects exactly one company row and throws if there are none or several.
        var company = await db.Companies.SingleAsync(ct);
        var now = Now;
        if (!_options.Enabled) return new UndercutResult(false, "Undercutting is paused in this world.");
        // Only NaN and infinities are refused here; a finite out-of-range value is clamped further
        // down instead.
        if (!double.IsFinite(discountPercent)) return new UndercutResult(false, "Offer the discount in percent.");
        var client = await db.Clients.FirstOrDefaultAsync(c => c.Id == clientId, ct);
        if (client is null) return new UndercutResult(false, "There is no such client.");
        var relation = await db.ClientRelations.AsNoTracking()
            .FirstOrDefaultAsync(r => r.ClientId == clientId && r.CompanyId == company.Id, ct);
        // The client qualifies only if this company has flown them at least once and the
        // relationship is not dormant.
        if (relation is null || relation.TripsFlown <= 0 || relation.IsDormant)
            return new UndercutResult(false, "You can offer this only to a client you have flown.");
        Operator? usual = null;
        if (client.UsualOperatorId is { } uid)
            usual = await db.Operators.AsNoTracking().FirstOrDefaultAsync(o => o.Id == uid, ct);
        if (usual is null) return new UndercutResult(false, "This client has no usual operator to win them from.");
        // A non-null string from CanPlayAsync is the refusal text and is returned unchanged.
        var blocked = await CanPlayAsync(company.Id, clientId, now, db, ct);
        if (blocked is not null) return new UndercutResult(false, blocked);

        var pct = Undercut.ClampDiscount(discountPercent, _options);
        var pushy = await PushyAsync(db, company.Id, clientId, now, ct);
        var odds = RegularOdds(client, relation, company, pct, usual, now, pushy);
        var play = new UndercutPlay
        {
            CompanyId = company.Id,
            Kind = UndercutKind.Regular,
            ClientId = clientId,
            OperatorId = usual.Id,
            OperatorName = usual.Name,
            Summary = $"A regular of {usual.Name}'s",
            DiscountPercent = pct,
            OddsPercent = odds,
            Status = UndercutStatus.Open,
        };
        // The delay comes from play.Id, which is read here before the play is added and saved.
        play.DecidesUtc = now.AddHours(Undercut.DecideAfterHours(play.Id, _options));
        db.UndercutPlays.Add(play);
        // This is the method's only save, so every earlier return leaves the database unchanged.
        await db.SaveChangesAsync(ct);
        return new UndercutResult(true,
            $"Offered: {pct:0.#}% off their next trip, if they come to you. They decide within a few hours. Odds: {Undercut.Band(odds, _options)}.");
    }
}
