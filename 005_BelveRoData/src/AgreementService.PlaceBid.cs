/*
 * Takes the game lock, rejects an agreement that is missing, not open or past its close, then runs
 * the shared bid checks on the computed price; if none block, it marks the company's earlier bids
 * deleted and saves one new bid, returning reasons or an empty list.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    public async Task<IReadOnlyList<string>> PlaceBidAsync(Guid agreementId, Guid companyId, Guid aircraftId,
        double percent, CancellationToken ct = default)
    {
        // Game write: the game lock owns bidding. Every rule below is
        // checked under it, against server time.
        using var _ = await _game.EnterAsync(ct);

        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Read once, so the close check, the retired bids and the new bid all carry one instant.
        var now = Now;
        var a = await db.TravelAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == agreementId, ct);
        // A missing agreement gets the same message as a closed one, and a close time equal to now
        // already counts as closed.
        if (a is null || a.Status != AgreementStatus.Tendered || a.BidsCloseUtc <= now)
            return ["Bidding has closed."];

        var (verdict, ac) = await BidCheckAsync(db, companyId, aircraftId, a, now, percent, ct);
        var blockers = Agreements.BidBlockers(verdict, a.ExpectedHours, BlockPrice(a, percent), Tenders, options);
        if (blockers.Count > 0) return blockers;

        var company = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .FirstAsync(c => c.Id == companyId, ct);

        // A company has one live bid per agreement: a revised one replaces
        // the earlier.
        var previous = await db.AgreementBids.IgnoreQueryFilters(["Company"])
            .Where(b => b.AgreementId == a.Id && b.CompanyId == companyId).ToListAsync(ct);
        // These rows are tracked, so the SaveChangesAsync below stores their deletion with the new
        // bid.
        foreach (var old in previous) old.DeletedUtc = now;

        db.AgreementBids.Add(new AgreementBid
        {
            AgreementId = a.Id, BidderName = company.Name, CompanyId = companyId,
            AircraftId = aircraftId, AircraftType = ac!.JetCardName, AircraftClass = ac.Class,
            Percent = percent, Reputation = company.Reputation(ClientGroup.Corporate), PlacedUtc = now
        });
        await db.SaveChangesAsync(ct);
        // An empty list means the bid was accepted.
        return [];
    }
}
