/*
 * Records a player's answer to a client complaint and applies its money and loyalty effects,
 * returning null on success or a message explaining the refusal. Checks run in order: the feature
 * switch, a real choice, the complaint exists, it is unanswered, and its deadline has not passed.
 * A refund books a negative ledger entry and lowers the client's spend tallies, while a credit
 * stores an amount and expiry on the complaint.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    public async Task<string?> AnswerComplaintAsync(Guid complaintId, ComplaintAnswer answer, CancellationToken ct = default)
    {
        // Both settings objects must be present and enabled; the pattern also binds amends, which
        // later supplies the percents and credit days.
        if (_clientLife is not { Enabled: true } cl ||
            cl.Amends is not { Enabled: true } amends)
            return "Answering complaints is turned off on this server.";

        // None also marks a complaint as unanswered, so accepting it here would record nothing.
        if (answer == ComplaintAnswer.Open)
            return "Choose a refund, a credit or nothing.";

        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var now = _time.GetUtcNow().UtcDateTime;
        var complaint = await db.ClientComplaints.FirstOrDefaultAsync(c => c.Id == complaintId, ct);
        if (complaint is null) return "There's no such complaint.";
        if (complaint.Answer != ComplaintAnswer.Open) return "You've already answered this complaint.";
        // The deadline is exclusive, so an answer at exactly AnswerByUtc is refused.
        if (now >= complaint.AnswerByUtc) return "The time to answer this complaint has passed.";

        complaint.Answer = answer;
        complaint.UpdatedUtc = now;

        // SingleAsync throws unless exactly one company row exists.
        var company = await db.Companies.SingleAsync(ct);

        if (answer == ComplaintAnswer.Refund)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = now,
                Category = LedgerCategory.Penalty,
                TripId = complaint.TripId,
                Amount = -ClientLife.Amount(complaint.TripRevenue, amends.RefundPercent),
                Description = "Goodwill refund to " + complaint.ClientName,
            });
        else if (answer == ComplaintAnswer.Credit)
        {
            complaint.CreditLeft = ClientLife.Amount(complaint.TripRevenue, amends.CreditPercent);
            complaint.CreditUntilUtc = now.AddDays(amends.CreditDays);
        }

        var state = await db.ClientRelations.FirstOrDefaultAsync(
            r => r.ClientId == complaint.ClientId && r.CompanyId == company.Id, ct);
        var loyaltyDrop = ClientLife.Loyalty(answer, amends);
        // Loyalty only moves for a positive value and an existing relation row.
        if (loyaltyDrop > 0 && state is not null)
            state.Loyalty = ReputationRules.Move(state.Loyalty, loyaltyDrop, _reputation?.GainBands);

        if (answer == ComplaintAnswer.Refund)
        {
            // Took the money, didn't come back: off the tally too.
            var refunded = ClientLife.Amount(complaint.TripRevenue, amends.RefundPercent);
            // Clamped at zero: a spend of 100 with a refund of 150 gives 0, not -50.
            if (state is not null)
                state.LifetimeSpend = Math.Max(0, state.LifetimeSpend - refunded);

            var who = await db.Clients.FirstOrDefaultAsync(x => x.Id == complaint.ClientId, ct);
            if (who is not null && who.TripYear == now.Year
                && !(complaint.TripId is { } tripId && await FirmSpend.FirmPaysAsync(db, tripId, ct)))
                who.SpentThisYear = Math.Max(0, who.SpentThisYear - refunded);
        }

        // Every change above is saved in this single call, so each early return leaves the
        // database untouched.
        await db.SaveChangesAsync(ct);
        return null;
    }
}
