/*
 * Settles a rival's offer by lowering each pursued client's loyalty to the offering company,
 * handing them back to the offer's operator and ending their looking deadline, then clearing that
 * company from the firm's preference and slipping account. It stamps the offer with the given
 * status and time, posts the answered line as company news and returns that same line.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>Resolving rival's offers — the clock runs out, or the operator jumps in and chooses.</summary>
public sealed partial class ClientCourtingService : IRivalOfferService
{
    /// <summary>Every client the rival pursued loses loyalty and falls back to the offer's operator; the firm's preference and its slipping account are cleared.</summary>
    private async Task<string> SilenceAsync(SaveDbContext db, RivalOffer offer, RivalOfferStatus status, DateTime now, CancellationToken ct)
    {
        var play = Options.Play;
        var relation = await ClientRelations.RelationAsync(db, offer.ClientId, offer.CompanyId, ct);
        // Taken before the loop, so the line reports the offer relation's loyalty afterwards minus
        // this value.
        double loyal = relation.Loyalty;
        foreach (var clientId in await PeopleAsync(db, offer, ct))
        {
            var r = await ClientRelations.RelationOrNullAsync(db, clientId, offer.CompanyId, ct);
            // Math.Abs keeps this a loss whatever sign LetGoLoyalty has; 5 or -5 both pass -5 to
            // Move, and clients with no relation are skipped.
            if (r != null) r.Loyalty = ReputationRules.Move(r.Loyalty, -Math.Abs(play.LetGoLoyalty), _reputation.GainBands);
            var c = await db.Clients.FindAsync([clientId], ct);
            if (c != null)
            {
                c.UsualOperatorId = offer.OperatorId;
                c.LookingUntilUtc = null;
            }
        }
        if (offer.FirmId is Guid firmId)
        {
            var firm = await db.Firms.FirstOrDefaultAsync(f => f.Id == firmId, ct);
            // Only a preference pointing at the offering company is cleared; one for another
            // company stays.
            if (firm != null && firm.PreferredCompanyId == offer.CompanyId)
            {
                firm.PreferredCompanyId = null;
                firm.PreferredSinceUtc = null;
            }
        }
        if (offer.FirmId is Guid at)
        {
            var risk = await FirmAccountStore.AtRiskAsync(db, at, offer.CompanyId, ct);
            // Only a Slipping account is resolved; other risk states are left unchanged.
            if (risk != null && risk.Risk == AccountRisk.AtRisk)
            {
                Firms.Resolve(risk, AccountRisk.Kept, now);
                risk.UpdatedUtc = now;
            }
        }
        offer.Status = status;
        offer.AnsweredUtc = now;
        string named = await NamedAsync(db, offer, ct);
        string line = ClientCourting.AnsweredLine(status, named, offer.OperatorName, decimal.Zero, Math.Round(relation.Loyalty - loyal, 2));
        // The key joins the kind with the offer id in N format, 32 hex digits without hyphens.
        await _newswire.PostAsync(db, NewsPost.Company(offer.CompanyId, AnsweredKind, line, $"{AnsweredKind}:{offer.Id:N}") with { Tone = "Warn", Weight = 40 }, ct);
        return line;
    }
}
