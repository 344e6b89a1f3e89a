/*
 * Finds the firm's latest active, already started travel agreement and phrases it for the caller's
 * company, falling back to a fiscal line for qualifying firms.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    /// <summary>
    /// The line for the firm's latest travel agreement that has begun.
    /// If the agreement has an end date, the line says who holds it and
    /// until when. If it has none, the firm's fiscal line is returned
    /// when the firm qualifies.
    /// </summary>
    public async Task<string?> AgreementNoteAsync(SaveDbContext db, Firm firm, Guid companyId,
        bool isPublic, CancellationToken ct = default)
    {
        // Without agreement options no note is produced, not even the fiscal line.
        if (_agreements is null)
            return null;

        var now = _time.GetUtcNow().UtcDateTime;
        // Bypasses the query filter named Company; agreements starting in the future are skipped
        // until they begin.
        var agreement = await db.TravelAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(x => x.FirmId == firm.Id
                && x.Status == AgreementStatus.Active
                && x.StartsUtc <= now)
            .OrderByDescending(x => x.StartsUtc)
            .FirstOrDefaultAsync(ct);

        // With no agreement, or one lacking an end date, control falls through to the fiscal line.
        if (agreement?.EndsUtc is { } ends)
        {
            if (agreement.CompanyId == companyId)
                return $"Yours until {ends:MMM yyyy}, at {Agreements.PercentText(agreement.Percent)}";
            if (!isPublic)
                return Agreements.HeldPrivatelyLine(ends);

            // Hidden stays false when the agreement has no holder company or no company row
            // matches.
            var hidden = agreement.CompanyId is { } holderCompanyId
                && await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Where(x => x.Id == holderCompanyId)
                    .Select(x => x.RankingsHidden)
                    .FirstOrDefaultAsync(ct);
            return $"Under a travel agreement with {Firms.PublicOperator(agreement.HolderName ?? "", hidden)} until {ends:MMMM}";
        }

        // For example, with a minimum of 20, a default-group firm with 25 travellers gets the
        // fiscal line, while one with 19 gets null.
        return firm.Group == default(ClientGroup) && firm.MaxTravellers >= _agreements.MinTravellers
            ? Agreements.FiscalLine(firm.Id)
            : null;
    }
}
