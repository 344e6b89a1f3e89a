/*
 * Closes every open agreement whose bid deadline is at or before now, reading all companies' rows
 * past the "Company" query filter. Each bid is rechecked, and survivors are paired with a score
 * input in one list, so the index that Award returns points back to its bid. The results are
 * written onto the tracked entities, and messages go into the caller's news list through Tell.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class AgreementService : IAgreementService
{
    /// <summary>Close the bidding whose clock has run out; award each to its most-preferred bid that passes the firm's checks.</summary>
    public async Task CloseTendersAsync(SaveDbContext db, DateTime now, List<string> news, CancellationToken ct)
    {
        // The matching agreements are loaded into a list before the loop, so status changes made
        // inside it cannot alter what is enumerated.
        foreach (var agreement in await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(x => x.Status == AgreementStatus.Tendered && x.BidsCloseUtc <= now).ToListAsync(ct))
        {
            var bids = await db.AgreementBids.IgnoreQueryFilters(["Company"]).Where(b => b.AgreementId == agreement.Id).ToListAsync(ct); // the reputation gate must see every bid -- even a firm's own checked out
            var firm = await FirmAccountStore.StandingsAsync(db, agreement.FirmId, accounts, ct);
            // ToDictionary throws if the standings hold two entries for one company.
            var standing = firm.ToDictionary(s => s.CompanyId, s => s.Value);
            // Bids and inputs share one index here, and a bid that is set aside never enters, so
            // it can neither be scored nor win.
            var scored = new List<(AgreementBid Bid, AgreementScoreInput Input)>();
            foreach (var bid in bids)
            {
                // A bid with no company is taken unchecked, with a standing of 0 and its stored
                // on-time figure.
                if (bid.CompanyId is not { } bidder) { scored.Add((bid, new AgreementScoreInput(bid.Percent, bid.AircraftClass, bid.Reputation, 0, bid.OnTimePercent))); continue; } // the firm's own bid
                var (check, _) = await BidCheckAsync(db, bidder, bid.AircraftId, agreement, now, bid.Percent, ct); // the close's gate is the bid's event's: the same roll the bid passed
                // A bidder told here is left out of the loser notices below, so it gets one
                // message only.
                if (Agreements.BidBlockers(check, agreement.ExpectedHours, BlockPrice(agreement, bid.Percent), Tenders, options).Count > 0) { Tell(news, bidder, $"Your bid on {agreement.FirmName}'s travel agreement was set aside at the close: it no longer passed the firm's checks.", now); continue; } // a tick ago it did; it does not now -- a reputation that fell between
                // A bidder missing from the standings gets 0.
                bid.Standing = standing.GetValueOrDefault(bidder); // last quarter's collected revenue -- what the firm's seating reads
                var track = await OnTimeRecordAsync(db, bidder, now, ct); // the seating reads the touchdowns
                bid.OnTimePercent = track.Item2; // what the close weighed, fixed to the award: what the winner is paid from, what the runner-up is told
                scored.Add((bid, new AgreementScoreInput(bid.Percent, bid.AircraftClass, bid.Reputation, bid.Standing, track.Item2)));
            }
            // Scores are kept to four places: 0.812367 becomes 0.8124.
            foreach (var (b, input) in scored) b.Score = Math.Round(Agreements.Score(input, agreement.Class, Tenders, options), 4); // RECORDED from the one score the award sorts by (agreement-score.md): what every bid showed the firm, and what a "pass" is about
            Firm? brokered = await db.Firms.FirstOrDefaultAsync(f => f.Id == agreement.FirmId, ct); // the broker
            // A null index, for example when every bid was set aside, lapses the agreement.
            if (Agreements.Award(scored.Select(v => v.Input).ToList(), agreement.Class, Tenders, options) is not { } winnerIndex)
            {
                agreement.Status = AgreementStatus.Lapsed; agreement.EndedUtc = now; agreement.EndNote = "no bids";
                // Only the preference held by the company that passed is cleared, and only if it
                // is still the firm's preferred one.
                if (brokered is not null && agreement.PassedByCompanyId is { } passed && brokered.PreferredCompanyId == passed) { brokered.PreferredCompanyId = null; brokered.PreferredSinceUtc = null; } // none of the broker's firms came: formality only
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Agreement {Key}: no bids; lapsed (the firm tries again in its next fiscal month)", agreement.AgreementKey);
                continue;
            }
            var winner = scored[winnerIndex].Bid; winner.Won = true;
            // If the company that passed is the one that won, its preference stays.
            if (brokered is not null && agreement.PassedByCompanyId is { } wasPassed && winner.CompanyId != wasPassed && brokered.PreferredCompanyId == wasPassed) { brokered.PreferredCompanyId = null; brokered.PreferredSinceUtc = null; } // the bid reached the table: formality served -- any other firm could have had it
            Start(agreement, brokered, winner.CompanyId, winner.BidderName, winner.OperatorId, winner.AircraftId, winner.Percent, now, now); // the work starts AT the close
            await AnnounceSignedAsync(db, agreement, brokered, now, ct); // the SIGNED wire
            // A firm's own winning bid has no company, so nobody is told.
            if (winner.CompanyId is { } wonBy) Tell(news, wonBy, Agreements.WonLine(agreement.FirmName, winner.Percent), now);
            // The company filter skips the firm's own bid and any other bid from the winner's
            // company.
            foreach (var loser in scored.Select(v => v.Bid).Where(b => b.CompanyId is not null && b.CompanyId != winner.CompanyId)) Tell(news, loser.CompanyId, Agreements.LostLine(agreement.FirmName, winner.BidderName, winner.Percent), now);
            // The count includes bids that were set aside at the close.
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Agreement {Key} closed: {Winner} at {Percent}% of {Count} bids", agreement.AgreementKey, winner.BidderName, winner.Percent, bids.Count);
        }
    }
}
